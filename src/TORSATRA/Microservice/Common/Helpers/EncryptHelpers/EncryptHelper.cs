namespace TORSATRA.Microservice.Common.Helpers.EncryptHelpers
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using TORSATRA.Microservice.Common.Consts;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// Cung cấp các phương thức mã hóa và giải mã dữ liệu sử dụng thuật toán AES (Advanced Encryption Standard).
    /// Các phương thức này hỗ trợ mã hóa và giải mã dữ liệu.
    /// </summary>
    /// <remarks>
    /// Lớp này yêu cầu cần truyền khóa mã hóa và vector khởi tạo (IV) để thực hiện việc mã hóa hoặc giải mã.
    /// Nó cũng cung cấp phương thức chung để thực hiện các thao tác mã hóa và giải mã.
    /// </remarks>
    public static class EncryptHelper
    {
        /// <summary>
        /// Mã hóa văn bản bằng phương pháp AES.
        /// </summary>
        /// <param name="key">Khóa mã hóa, có độ dài 32 ký tự (32 byte).</param>
        /// <param name="iv">Vector khởi tạo (IV) cho quá trình mã hóa, có độ dài 16 ký tự (16 byte).</param>
        /// <param name="text">Chuỗi văn bản cần mã hóa.</param>
        /// <returns>Kết quả mã hóa của văn bản đầu vào.</returns>
        public static async Task<string> EncryptText(string key, string iv, string text)
        {
            // Encoding.Unicode is UTF-16, two bytes per character, so DecryptText must decode with
            // the same encoding. For example, "ab" gives 4 bytes, which are padded to one 16-byte
            // block and become 24 Base64 characters.
            byte[] data = Encoding.Unicode.GetBytes(text);

            data = await PerformCryptography(key, iv, data, BaseConst.CryptoTransformType.Encrypt);

            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Giải mã văn bản bằng phương pháp AES.
        /// </summary>
        /// <param name="key">Khóa mã hóa, có độ dài 32 ký tự (32 byte).</param>
        /// <param name="iv">Vector khởi tạo (IV) cho quá trình giải mã, có độ dài 16 ký tự (16 byte).</param>
        /// <param name="text">Chuỗi văn bản cần giải mã.</param>
        /// <returns>Kết quả giải mã của văn bản đầu vào.</returns>
        public static async Task<string> DecryptText(string key, string iv, string text)
        {
            // Text that is not valid Base64 throws FormatException before any decryption is
            // attempted.
            byte[] data = Convert.FromBase64String(text);

            data = await PerformCryptography(key, iv, data, BaseConst.CryptoTransformType.Decrypt);

            return Encoding.Unicode.GetString(data);
        }

        /// <summary>
        /// Mã hóa mảng byte bằng phương pháp AES.
        /// </summary>
        /// <param name="key">Khóa mã hóa, có độ dài 32 ký tự (32 byte).</param>
        /// <param name="iv">Vector khởi tạo (IV) cho quá trình mã hóa, có độ dài 16 ký tự (16 byte).</param>
        /// <param name="buffer">Mảng byte cần mã hóa.</param>
        /// <returns>Mảng byte đã được mã hóa của đầu vào.</returns>
        public static async Task<byte[]> EncryptArray(string key, string iv, byte[] buffer)
        {
            return await PerformCryptography(key, iv, buffer, BaseConst.CryptoTransformType.Encrypt);
        }

        /// <summary>
        /// Giải mã mảng byte bằng phương pháp AES.
        /// </summary>
        /// <param name="key">Khóa mã hóa, có độ dài 32 ký tự (32 byte).</param>
        /// <param name="iv">Vector khởi tạo (IV) cho quá trình giải mã, có độ dài 16 ký tự (16 byte).</param>
        /// <param name="buffer">Mảng byte cần giải mã.</param>
        /// <returns>Mảng byte đã được giải mã của đầu vào.</returns>
        public static async Task<byte[]> DecryptArray(string key, string iv, byte[] buffer)
        {
            return await PerformCryptography(key, iv, buffer, BaseConst.CryptoTransformType.Decrypt);
        }

        /// <summary>
        /// Thực hiện quá trình mã hóa hoặc giải mã dữ liệu sử dụng thuật toán AES.
        /// </summary>
        /// <param name="key">Khóa mã hóa, có độ dài 32 ký tự (32 byte).</param>
        /// <param name="iv">Vector khởi tạo (IV) cho quá trình mã hóa hoặc giải mã, có độ dài 16 ký tự (16 byte).</param>
        /// <param name="data">Mảng byte cần mã hóa hoặc giải mã.</param>
        /// <param name="cryptoTransformType">Kiểu thao tác mã hóa hay giải mã.</param>
        /// <returns>Mảng byte đã được mã hóa hoặc giải mã của đầu vào.</returns>
        public static async Task<byte[]> PerformCryptography(string key, string iv, byte[] data, BaseConst.CryptoTransformType cryptoTransformType)
        {
            using Aes aes = Aes.Create();

            // The key is measured in UTF-8 bytes, not characters, and must be 16, 24 or 32 bytes
            // long. Any other length makes this setter throw CryptographicException, and a
            // non-ASCII character takes more than one byte.
            aes.Key = Encoding.UTF8.GetBytes(key);
            // The IV must be exactly 16 bytes in UTF-8, the AES block size, or the setter throws.
            aes.IV = Encoding.UTF8.GetBytes(iv);

            using ICryptoTransform cryptoTransform = cryptoTransformType == BaseConst.CryptoTransformType.Encrypt
                ? aes.CreateEncryptor(aes.Key, aes.IV)
                : aes.CreateDecryptor(aes.Key, aes.IV);

            using MemoryStream memoryStream = new ();
            using CryptoStream cryptoStream = new (memoryStream, cryptoTransform, CryptoStreamMode.Write);

            await cryptoStream.WriteAsync(data, 0, data.Length);

            // This writes the final padded block when encrypting, or checks and removes the
            // padding when decrypting. Without it the output would miss its last block. Empty
            // input still yields one 16-byte block when encrypted.
            await cryptoStream.FlushFinalBlockAsync();

            return memoryStream.ToArray();
        }
    }
}
