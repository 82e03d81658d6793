/*
 * Static helpers used by the parameter code: a null-or-empty test, and UTF-8 Base64 encoding and
 * decoding that rethrow errors with a method-specific message. Also extracts the extension, bare
 * name or file name from paths that use either slash, and builds GUID-based keys. No method keeps
 * any state.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing.Imaging;

namespace Obtarix.Dext5.Common
{
    public class Dext5Utils
    {
        /// <summary>
        /// Null 또는 Empty 체크
        /// </summary>
        public static bool GetNullOrEmpty(object pObj)
        {
            try
            {
                // Only null, the empty string and a zero-length string[] count as empty;
                // whitespace-only strings and empty arrays of other types return false.
                if (pObj == null || (pObj.GetType() == typeof(string) && ((string)pObj) == "") || (pObj.GetType() == typeof(string[]) && ((string[])pObj).Length == 0))
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                throw new Exception("Error in getNullOrEmpty : " + e.Message);
            }
        }

        /// <summary>
        /// 문자열의 Base64 인코딩
        /// </summary>
        public static string Base64Encoding(string data)
        {
            try
            {
                byte[] encodeData = new byte[data.Length];
                // Text is encoded as UTF-8 first, so "é" becomes two bytes and four Base64
                // characters. A null argument throws, and the catch rewraps the error as a plain
                // Exception.
                return (Convert.ToBase64String(Encoding.UTF8.GetBytes(data)));
            }
            catch (Exception e)
            {
                throw new Exception("Error in base64Encode : " + e.Message);
            }
        }

        /// <summary>
        /// 문자열의 Base64 디코딩
        /// </summary>
        public static string Base64Decoding(string data)
        {
            try
            {
                System.Text.Decoder utf8Decoder = new UTF8Encoding().GetDecoder();
                // Invalid Base64 throws FormatException, which the catch rewraps; GetParameter
                // lets that exception propagate to its caller.
                byte[] binaryData = Convert.FromBase64String(data);
                int charCount = utf8Decoder.GetCharCount(binaryData, 0, binaryData.Length);
                char[] decodedChar = new char[charCount];
                // Byte sequences that are not valid UTF-8 become replacement characters rather
                // than throwing.
                utf8Decoder.GetChars(binaryData, 0, binaryData.Length, decodedChar, 0);
                return new string(decodedChar);
            }
            catch (Exception e)
            {
                throw new Exception("Error in base64Decode : " + e.Message);
            }
        }

        /// <summary>
        /// 파일명 또는 파일 경로에서 확장자명을 반환
        /// </summary>
        public static string GetFileExtension(string pFilePathOrName)
        {
            // Cuts the text after whichever separator comes last, so "C:\dir/a.tar.gz" is reduced
            // to "a.tar.gz".
            if ((pFilePathOrName.IndexOf("/") > -1) || (pFilePathOrName.IndexOf("\\") > -1))
            {
                int tmp1 = pFilePathOrName.LastIndexOf("/");
                int tmp2 = pFilePathOrName.LastIndexOf("\\");

                if (tmp1 > tmp2)
                {
                    pFilePathOrName = pFilePathOrName.Substring(tmp1 + 1);
                }
                else
                {
                    pFilePathOrName = pFilePathOrName.Substring(tmp2 + 1);
                }
            }

            string rtn = string.Empty;
            int idx = pFilePathOrName.LastIndexOf(".");

            if (idx > -1)
            {
                // Returns the part after the last dot, without the dot: "a.tar.gz" gives "gz", a
                // name without a dot gives "", and ".bashrc" gives "bashrc".
                rtn = pFilePathOrName.Substring(idx + 1);
            }

            return rtn;
        }

        /// <summary>
        /// 파일명 또는 파일 경로에서 확장자명을 반환
        /// </summary>
        public static string GetFileExtensionEx(string pFilePathOrName)
        {
            if ((pFilePathOrName.IndexOf("/") > -1) || (pFilePathOrName.IndexOf("\\") > -1))
            {
                int tmp1 = pFilePathOrName.LastIndexOf("/");
                int tmp2 = pFilePathOrName.LastIndexOf("\\");

                if (tmp1 > tmp2)
                {
                    pFilePathOrName = pFilePathOrName.Substring(tmp1 + 1);
                }
                else
                {
                    pFilePathOrName = pFilePathOrName.Substring(tmp2 + 1);
                }
            }

            string rtn = string.Empty;
            int idx = pFilePathOrName.LastIndexOf(".");

            if (idx > -1)
            {
                // Unlike GetFileExtension, this keeps the dot, so "a.tar.gz" gives ".gz" and a
                // name without a dot still gives "".
                rtn = pFilePathOrName.Substring(idx);
            }

            return rtn;
        }

        /// <summary>
        /// 파일경로 또는 파일 명에서 확장자를 제외한 파일명만 반환
        /// </summary>
        public static string GetFileNameOnly(string pFileName)
        {
            if ((pFileName.IndexOf("/") > -1) || (pFileName.IndexOf("\\") > -1))
            {
                int tmp1 = pFileName.LastIndexOf("/");
                int tmp2 = pFileName.LastIndexOf("\\");

                if (tmp1 > tmp2)
                {
                    pFileName = pFileName.Substring(tmp1 + 1);
                }
                else
                {
                    pFileName = pFileName.Substring(tmp2 + 1);
                }
            }

            string rtn = string.Empty;
            int idx = pFileName.LastIndexOf(".");

            if (idx > -1)
            {
                // Only the last extension is removed, so "a.tar.gz" gives "a.tar"; a name with no
                // dot is returned whole.
                rtn = pFileName.Substring(0, idx);
            }
            else
            {
                rtn = pFileName;
            }

            return rtn;
        }

        /// <summary>
        /// 유니크 키값을 생성
        /// </summary>
        public static string GenerateUniqueKey(bool pLower, bool pRemoveDash)
        {
            Guid unique = System.Guid.NewGuid();
            // Guid.ToString gives 36 lowercase hex-and-dash characters, or 32 once the dashes are
            // removed; pLower false upper-cases them.
            string genKey = unique.ToString();

            if (pRemoveDash)
            {
                genKey = genKey.Replace("-", "");
            }
            if (pLower == false)
            {
                genKey = genKey.ToUpper();
            }
            return genKey;
        }

        /// <summary>
        /// 파일경로에서 파일명만 반환
        /// </summary>
        public static string GetFileNameByPath(string pFilePath)
        {
            // Returns the text after the last directory separator that the platform recognises.
            return System.IO.Path.GetFileName(pFilePath);
        }
    }
}
