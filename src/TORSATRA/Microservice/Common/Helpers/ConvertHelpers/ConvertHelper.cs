/*
 * Turns a camelCase or PascalCase name into snake_case and pluralizes only its last word.
 */
namespace TORSATRA.Microservice.Common.Helpers.ConvertHelpers
{
    using Newtonsoft.Json.Serialization;
    using PluralizeService.Core;

    public static class ConvertHelper
    {
        public static string ConvertCamelCaseToSnakeCasePlural(this string input)
        {
            SnakeCaseNamingStrategy snakeCase = new ();

            string snakeCaseInput = snakeCase.GetPropertyName(input, false);

            string[] parts = snakeCaseInput.Split("_");

            string lastPart = parts[parts.Count() - 1];

            // Only the last segment is pluralized, e.g. OrderItem gives order_item and then
            // order_items.
            parts[parts.Count() - 1] = PluralizationProvider.Pluralize(lastPart);

            return string.Join("_", parts);
        }
    }
}
