/*
 * Checks that the d00, d01, d02 and d03 request forms give the same answer as the plain dext5CMD
 * query, and that response modes 1, 2 and 4 decode to the plain text. Each form packs the same
 * name/value pairs, separated by form feed and vertical tab, in a different encoding, and answers
 * are compared through a fresh handler on an empty folder. The local Aes helper matches the
 * client's cipher for d03 and mode 4: the key text doubles as the IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Core;
using Xunit;

namespace Obtarix.Dext5.Tests
{
    /// <summary>
    /// The d00-d03 request forms and the response modes, as the client packs and reads them.
    /// </summary>
    public class ParameterTests
    {
        private const string PlainQuery = "dext5CMD=initRequest&domain=127.0.0.1&productKey=P-1&licenseKey=K-1";
        /// <summary>
        /// The same four values as PlainQuery, each short name followed by form feed and its value,
        /// pairs joined by vertical tab.
        /// </summary>
        private const string Packed = "d01\finitRequest\vd40\f127.0.0.1\vd02\fP-1\vd03\fK-1";
        /// <summary>
        /// 15 characters: the d03 form puts this key in front of the encrypted data.
        /// </summary>
        private const string ClientKey = "0123456789abcde";

        private static byte[] Aes(string key, byte[] data, bool encrypt)
        {
            // The key's UTF-8 bytes are cut or zero-filled to 16; the 15-character ClientKey
            // leaves its last byte zero.
            byte[] keyBytes = new byte[16];
            byte[] bytes = Encoding.UTF8.GetBytes(key);
            Array.Copy(bytes, keyBytes, Math.Min(keyBytes.Length, bytes.Length));
            // CBC with PKCS7 padding, using the same 16 bytes as key and IV.
            using (RijndaelManaged aes = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = keyBytes, IV = keyBytes })
            {
                ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private static string Answer(string query)
        {
            return TestSite.Process(TestSite.NewHandler(TestSite.NewFolder()), query);
        }

        [Fact]
        public void PlainD00AndD01AreReadAlike()
        {
            string plain = Answer(PlainQuery);

            // With no valid licence the init request answers with a licence error, which is enough
            // to compare the forms.
            Assert.StartsWith("Licensekey is incorrect. Please contact us.", plain);
            // "%2B" is turned back into "+" so that EscapeDataString encodes each plus once.
            Assert.Equal(plain, Answer("d00=" + Uri.EscapeDataString(Dext5Parameter.MakeParameter(Packed).Replace("%2B", "+"))));
            // d01 is response mode 3's encoding
            Assert.Equal(plain, Answer("d01=" + Uri.EscapeDataString(Dext5Parameter.MakeParameterEx(Packed).Replace("%2B", "+"))));
        }

        [Fact]
        public void D02IsReadAsThePlainForm()
        {
            string d02 = Dext5Cipher.Encode(Encoding.UTF8.GetBytes(Packed));

            Assert.Equal(Answer(PlainQuery), Answer("d02=" + Uri.EscapeDataString(d02)));
        }

        [Fact]
        public void D03IsReadAsThePlainForm()
        {
            // d03 is the clear key followed by the Dext5Cipher text of the AES output made with
            // that key.
            string d03 = ClientKey + Dext5Cipher.Encode(Aes(ClientKey, Encoding.UTF8.GetBytes(Packed), true));

            Assert.Equal(Answer(PlainQuery), Answer("d03=" + Uri.EscapeDataString(d03)));
        }

        [Fact]
        public void InvalidD03IsAWrongOperationInMode4()
        {
            // The part after the key is not valid cipher text, so the request is refused, and the
            // refusal comes back in mode 4.
            string answer = Answer("d03=" + ClientKey + "not-the-alphabet!");

            Assert.Equal("error|001|Wrong operation type", Mode4Plain(answer));
        }

        [Fact]
        public void ResponseModesDecodeToThePlainAnswer()
        {
            const string text = "error|001|Wrong operation type";

            Assert.Equal(text, TestSite.Plain(Obtarix.Dext5.Process.Base.GetResponseString(text, "1")));
            Assert.Equal(text, Dext5Utils.Base64Decoding(Obtarix.Dext5.Process.Base.GetResponseString(text, "2")));
            Assert.Equal(text, Mode4Plain(Obtarix.Dext5.Process.Base.GetResponseString(text, "4")));
        }

        private static string Mode4Plain(string answer)
        {
            // The mode 4 body is wrapped in <DEXT5> tags: a 14-character key, then cipher text to
            // the closing tag.
            string body = answer.Replace("%2B", "+");
            int start = body.IndexOf("<DEXT5>") + "<DEXT5>".Length;
            // A 14-character key is zero-filled to 16 bytes by Aes before it decrypts.
            string key = body.Substring(start, 14);
            string data = body.Substring(start + 14, body.IndexOf("</DEXT5>") - start - 14);
            return Encoding.UTF8.GetString(Aes(key, Dext5Cipher.DecodeByte(data), false));
        }
    }
}
