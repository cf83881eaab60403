/*
 * Builds passwords of a given length from a given alphabet using a cryptographic random source.
 */
using System.Linq;
using System.Security.Cryptography;

namespace Tulpep.Zallario.Utils.Helpers
{
    public static class PasswordHelper
    {
        /// <summary>
        /// 57 characters: I, O, l, 0 and 1 are left out.
        /// </summary>
        public const string LettersAndDigits = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

        /// <summary>
        /// A random password of the given length drawn from the given characters.
        /// </summary>
        public static string Generate(int length, string characters)
        {
            byte[] randomBytes = new byte[length * 4];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(randomBytes);
            }
            // Each character uses 4 random bytes read as an unsigned 32-bit number modulo the
            // alphabet size; with 57 characters, a value of 1000 gives index 1000 % 57 = 31, which
            // is h.
            return new string(Enumerable.Range(0, length).Select(i => characters[(int)(System.BitConverter.ToUInt32(randomBytes, i * 4) % characters.Length)]).ToArray());
        }
    }
}
