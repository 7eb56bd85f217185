using System.Collections;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TORSATRA.Microservice.Common.Helpers.ValidateHelpers;

public static class ValidateHelper
{
    /// <summary>
    /// Check string is null or empty (or contains only white spaces)
    /// </summary>
    /// <param name="obj">Object need to check</param>
    /// <returns></returns>
    public static bool IsNullOrEmpty(this string obj)
    {
        // The string overload wins over the object overload for string arguments, so
        // whitespace-only text counts as empty here but not through the object overload.
        return obj == null || obj.Trim().Length == 0;
    }
    
    /// <summary>
    /// Check object is null or empty (or contain DBNull.Value)
    /// </summary>
    /// <param name="obj">Object need to check</param>
    /// <returns></returns>
    public static bool IsNullOrEmpty(this object obj)
    {
        // Any object whose ToString() returns an empty string also counts as empty, so an empty
        // StringBuilder is treated as empty while a boxed 0 is not.
        return obj is null || obj == DBNull.Value || obj.ToString() == string.Empty;
    }
    
    /// <summary>
    /// Check collection is null or empty
    /// </summary>
    /// <param name="objs">Object need to check</param>
    /// <returns></returns>
    public static bool IsNullOrEmpty(this IEnumerable<object> objs)
    {
        return objs == null || !objs.Any();
    }
    
    /// <summary>
    /// Check if string is valid decimal
    /// </summary>
    /// <param name="str">String need to check</param>
    /// <returns></returns>
    public static bool IsValidDecimal(this string str)
    {
        // The digits after the dot are optional, so "5." passes, while ".5", a sign and an empty
        // string fail.
        Regex regex = new Regex("^\\d+\\.?\\d*$");
        return regex.IsMatch(str);
    }
    
    /// <summary>
    /// Check if string is valid number
    /// </summary>
    /// <param name="str">String need to check</param>
    /// <returns></returns>
    public static bool IsValidNumber(this string str)
    {
        // Because of the * quantifier, an empty string counts as a valid number.
        Regex regex = new Regex("^[0-9]*$");
        return regex.IsMatch(str);
    }
    
    /// <summary>
    /// Check if string is valid regular string: starting by an English letter or a number
    /// and not containing white spaces
    /// </summary>
    /// <param name="str">String need to check</param>
    /// <returns></returns>
    public static bool IsValidRegularString(this string str)
    {
        Regex regex = new Regex(@"^[a-zA-Z0-9][^\s]*$");
        return regex.IsMatch(str);
    }
    
    public static bool IsValidUnicodeString(this string str)
    {
        // The lookahead rejects a leading space, apostrophe or hyphen, doubled spaces, apostrophes
        // or hyphens, a space or apostrophe next to a hyphen, and a word wrapped in apostrophes;
        // the lookbehind rejects a trailing space or hyphen. Letters, digits, space, apostrophe
        // and hyphen are the only characters allowed.
        Regex regex = new Regex(@"^(?![\x20\x27\x2D]|.*?[\x20]{2}|.*?[\x27]{2}|.*?[\x2D]{2}|.*?(\x20\x2D|\x2D\x20)|.*?(\x27\x2D|\x2D\x27)|.*?(\x27[\w]+\x27(\x20|$)))[\p{L}\p{N}\x20\x27\x2D]+$(?<![\x20\x2D])");
        return regex.IsMatch(str);
    }
    
    /// <summary>
    /// Check if string is valid unicode name
    /// </summary>
    /// <param name="str">String need to check</param>
    /// <returns></returns>
    public static bool IsValidUnicodeName(this string str)
    {
        // Same rules as IsValidUnicodeString, except digits are not allowed and two uppercase
        // letters in a row are rejected, so "McDonald" passes but "JOHN" fails.
        Regex regex = new Regex(@"^(?![\x20\x27\x2D]|.*?[\p{Lu}]{2}|.*?[\x20]{2}|.*?[\x27]{2}|.*?[\x2D]{2}|.*?(\x20\x2D|\x2D\x20)|.*?(\x27\x2D|\x2D\x27)|.*?(\x27[\w]+\x27(\x20|$)))[\p{L}\x20\x27\x2D]+$(?<![\x20\x2D])");
        return regex.IsMatch(str);
    }
    public static bool IsValidEmail(this string email)
    {
        string trimmedEmail = email.Trim();
        if (trimmedEmail.EndsWith('.') == true)
        {
            return false;
        }

        try
        {
            var addr = new MailAddress(email);
            return addr.Address == trimmedEmail;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Check if string is valid phone (international format)
    /// </summary>
    /// <param name="phone">Phone number</param>
    /// <returns></returns>
    public static bool IsValidPhone(this string phone)
    {
        if (phone.IsNullOrEmpty()) return false;
        // The optional separators give a 3-3-4..6 digit grouping, so "(123) 456-7890" and
        // "+123.456.7890" both match, while a country code longer than three digits does not.
        Regex regex = new Regex(@"^[\+]?[(]?[0-9]{3}[)]?[-\s\.]?[0-9]{3}[-\s\.]?[0-9]{4,6}$");
        return regex.IsMatch(phone);
    }
    
    /// <summary>
    /// Check if string is valid Vietnam phone (format: 09n, 08n, +849n, 0084...)
    /// </summary>
    /// <param name="phone">Phone number</param>
    /// <returns></returns>
    public static bool IsValidVietnamPhone(this string phone)
    {
        if (phone.IsNullOrEmpty()) return false;
        // The whole string must be the number: "0912345678" matches as 0 + 9 + 1 + 2345678, ten
        // digits in total.
        Regex regex =  new Regex(@"^(?:\+84|0084|0)[235789][0-9]{1,2}[0-9]{7}$");
        return regex.IsMatch(phone);
    }

    /// <summary>
    /// Check if string is valid Id (guid) or not
    /// </summary>
    /// <param name="id">Id need to check</param>
    /// <returns></returns>
    public static bool IsValidId(this string id)
    {
        return Guid.TryParse(id, out _);
    }
    
    
    /// <summary>
    /// Check password is valid or not
    /// </summary>
    /// <param name="password">password need to check</param>
    /// <returns></returns>
    public static bool IsValidPassword(this string password)
    {
        if (password.IsNullOrEmpty()) return false;
        // At least eight characters with one uppercase letter, one lowercase letter, one digit and
        // one of the listed symbols; "Abcdef1!" is the shortest shape that passes.
        Regex regex = new Regex(@"^(?=.*?[A-Z])(?=.*?[a-z])(?=.*?[0-9])(?=.*?[#?!@$%^&*-]).{8,}$");
        return regex.IsMatch(password);
    }

    /// <summary>
    /// Check whether string is valid json or not
    /// </summary>
    /// <param name="strInput">String need to check</param>
    /// <returns></returns>
    public static bool IsValidJson(this string strInput)
    {
        if (string.IsNullOrWhiteSpace(strInput))
        {
            return false;
        }
        strInput = strInput.Trim();
        // Only objects and arrays count as JSON here, so bare values such as "1", "true" or a
        // quoted string return false without being parsed.
        if ((strInput.StartsWith('{') && strInput.EndsWith('}')) || //For object
            (strInput.StartsWith('[') && strInput.EndsWith(']'))) //For array
        {
            try
            {
                JToken.Parse(strInput);
                return true;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
        }

        return false;
    }
    
    /// <summary>
    ///  Check whether types is system type or not
    /// </summary>
    /// <param name="t">Type need to check</param>
    /// <returns></returns>
    public static bool IsSystemObjectType(this Type t)
    {
        // A type with no namespace, such as one declared at global scope, counts as non-system
        // here and so as custom in IsCustomObjectType.
        return !t.Namespace.IsNullOrEmpty() && (t.Namespace.StartsWith("Microsoft") || t.Namespace.StartsWith("System"));
    }
    
    /// <summary>
    /// Check whether types is enumerable type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Type need to check</param>
    /// <returns></returns>
    public static bool IsEnumerableType(this Type t)
    {
        // Arrays and string fail this check because neither is a generic type, while any generic
        // type implementing IEnumerable, such as List<int> or Dictionary<string, int>, passes it.
        return t.IsGenericType && typeof(IEnumerable).IsAssignableFrom(t);
    }
    
    /// <summary>
    /// Check whether types is enumerable system type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Type need to check</param>
    /// <returns></returns>
    public static bool IsEnumerableSystemType(this Type t)
    {
        // Only the first generic argument is checked, so for a two-argument generic such as
        // Dictionary<TKey, TValue> the result depends on the key type alone.
        return IsEnumerableType(t) && IsSystemObjectType(t.GetGenericArguments()[0]);
    }
    
    /// <summary>
    /// Check whether types is custom type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Type need to check</param>
    /// <returns></returns>
    public static bool IsCustomObjectType(this Type t)
    {
        return !IsEnumerableType(t) && !IsSystemObjectType(t);
    }
    
    /// <summary>
    /// Check whether types is enumerable custom type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Type need to check</param>
    /// <returns></returns>
    public static bool IsEnumerableCustomObjectType(this Type t)
    {
        return IsEnumerableType(t) && !IsSystemObjectType(t.GetGenericArguments()[0]);
    }
    
    /// <summary>
    /// Check whether object is system type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Object need to check</param>
    /// <returns></returns>
    public static bool IsSystemObject(this object t)
    {
        return IsSystemObjectType(t.GetType());
    }
    
    /// <summary>
    /// Check whether object is enumerable system type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Object need to check</param>
    /// <returns></returns>
    public static bool IsEnumerableSystem(this object t)
    {
        return IsEnumerableType(t.GetType()) && IsSystemObjectType(t.GetType().GetGenericArguments()[0]);
    }
    
    /// <summary>
    /// Check whether object is enumerable type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Object need to check</param>
    /// <returns></returns>
    public static bool IsEnumerable(this object t)
    {
        return IsEnumerableType(t.GetType());
    }
    
    /// <summary>
    /// Check whether object is custom type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Object need to check</param>
    /// <returns></returns>
    public static bool IsCustomObject(this object t)
    {
        return IsCustomObjectType(t.GetType());
    }
    
    /// <summary>
    /// Check whether object is enumerable custom type or not, string and array type are not enumerable type
    /// </summary>
    /// <param name="t">Object need to check</param>
    /// <returns></returns>
    public static bool IsEnumerableCustomObject(this object t)
    {
        return IsEnumerableCustomObjectType(t.GetType());
    }
}
