/*
 * Converts between bytes and the protocol's Base64 text. Encode maps standard Base64 output
 * through a position-for-position character table, and the decoders map back before
 * Convert.FromBase64String; Decode then reads the bytes as UTF-8.
 */
using System;
using System.Text;

namespace Obtarix.Dext5.Process.Core
{
    /// <summary>
    /// Base64 with the protocol's own alphabet: Base.charSetBody for the capitals, the same
    /// letters in lower case, then UploadHandler.charSetTail for the digits, "+", "/" and the pad.
    /// </summary>
    public static class Dext5Cipher
    {
        private const string _str_standardCharSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";

        private static string CharSet
        {
            // Rebuilt from the two shared parts on each access; the character at position n here
            // stands for position n of the standard alphabet.
            get { return Base.charSetBody + Base.charSetBody.ToLower() + UploadHandler.charSetTail; }
        }

        public static string Encode(byte[] pData)
        {
            return Translate(Convert.ToBase64String(pData), _str_standardCharSet, CharSet);
        }

        public static byte[] DecodeByte(string pData)
        {
            return Convert.FromBase64String(Translate(pData, CharSet, _str_standardCharSet));
        }

        public static string Decode(string pData)
        {
            return Encoding.UTF8.GetString(DecodeByte(pData));
        }

        private static string Translate(string pData, string pFrom, string pTo)
        {
            StringBuilder sb = new StringBuilder(pData.Length);
            foreach (char c in pData)
            {
                // Each character is swapped by position, so standard 'A' at index 0 becomes the
                // first character of charSetBody; a character outside the source alphabet throws
                // FormatException.
                int index = pFrom.IndexOf(c);
                if (index < 0)
                {
                    throw new FormatException("Invalid character in parameter : " + c);
                }
                sb.Append(pTo[index]);
            }
            return sb.ToString();
        }
    }
}
