/*
 * Turns the parameters of an incoming request into a filled ParamEntity, and builds the encoded
 * parameter strings the server sends back. GetParameter reads the first non-empty field among d00,
 * d01, d02 and d03 and reverses one of four encodings: double Base64 with a prefix character,
 * Base64 with inserted letters, Dext5Cipher, or AES-CBC with the key text carried in front of the
 * data. MakeParameter and MakeParameterEx build the forms that the d00 and d01 branches undo, and
 * MakeParameterEx2 produces an AES-wrapped form. SetParameter picks secure or normal mode from the
 * same four fields and gets a request-name table from SetDextContextTable. It then writes each
 * value into the ParamEntity property named by that table, by reflection through SetPropertyValue.
 * In secure mode it reads name/value units from dextParam.decryptParameter, so that property must
 * already hold them. Parse failures end in ParameterErrorHandle, which writes an error response.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Reflection;
using System.Collections;
using System.Security.Cryptography;

using Obtarix.Dext5.Process;
using Obtarix.Dext5.Process.Core;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5.Common
{
    public class Dext5Parameter
    {
        /// <summary>
        /// Separates one name/value unit from the next inside the secure parameter text that
        /// SetParameter splits.
        /// </summary>
        public static string trans_unitDelimiter = "\x0B";
        /// <summary>
        /// Separates a unit's name from its value; SetParameter reads only the first two pieces and
        /// ignores any further ones.
        /// </summary>
        public static string trans_unitAttributeDelimiter = "\x0C";

        /// <summary>
        /// Insertion and removal positions shared by MakeParameterEx and the d01 branch of
        /// GetParameter. The order in which those methods use them is what lets the removals undo
        /// the insertions, so changing a value means changing both sides.
        /// </summary>
        public static int[] aryEdsk1 = new int[] { 8, 6, 9, 7 };
        /// <summary>
        /// Filler letters that MakeParameterEx inserts at the aryEdsk1 positions. The decoder
        /// removes characters by position only, so any single characters would decode the same.
        /// </summary>
        public static string[] aryEdsk2 = new string[] { "a", "b", "c", "d", "e", "f", "g" };

        /// <summary>
        /// Bytes in the AES key. Key text shorter than this is padded with zero bytes, and longer
        /// text is cut to this length.
        /// </summary>
        private static int _cipherKeySize = 16; //Cipher.AES - key size

        #region d0x Parameter
        /// <summary>
        /// Returns the decoded text from the first non-empty field among d00, d01, d02 and d03,
        /// checked in that order, or an empty string when none is present; only the chosen field is
        /// read.
        /// </summary>
        public static string GetParameter(HttpContext hContext)
        {
            string strD = string.Empty;

            if (!string.IsNullOrEmpty(hContext.Request["d00"]))
            {
                strD = hContext.Request["d00"];

                // Spaces, CR and LF are dropped and a literal "%2B" is turned back into "+",
                // undoing the escape the MakeParameter methods apply; the same cleanup opens every
                // branch.
                strD = strD.Replace(" ", "");
                strD = strD.Replace("\r", ""); //for filter
                strD = strD.Replace("\n", ""); //for filter
                strD = strD.Replace("%2B", "+"); //for filter

                //secure 1
                strD = Dext5Utils.Base64Decoding(strD);
                // Drops the one character placed in front of the inner Base64 text (the "R" that
                // MakeParameter adds) before the second decode. Invalid Base64 at either step
                // throws out of this method.
                strD = strD.Substring(1);
                strD = Dext5Utils.Base64Decoding(strD);
            }
            else if (!string.IsNullOrEmpty(hContext.Request["d01"]))
            {
                strD = hContext.Request["d01"];

                strD = strD.Replace(" ", "");
                strD = strD.Replace("\r", ""); //for filter
                strD = strD.Replace("\n", ""); //for filter
                strD = strD.Replace("%2B", "+"); //for filter

                //secure 2
                if (strD.Length >= 15)
                {
                    // The seven removals run MakeParameterEx's insertions in reverse, at positions
                    // 9, 6, 8, then 7, 9, 6, 8. Traced on encoded text, they remove g, f, e, d, c,
                    // b, a in that order and leave the original Base64.
                    strD = strD.Remove(aryEdsk1[2], 1);
                    strD = strD.Remove(aryEdsk1[1], 1);
                    strD = strD.Remove(aryEdsk1[0], 1);

                    strD = strD.Remove(aryEdsk1[3], 1);
                    strD = strD.Remove(aryEdsk1[2], 1);
                    strD = strD.Remove(aryEdsk1[1], 1);
                    strD = strD.Remove(aryEdsk1[0], 1);
                }
                else
                {
                    // Base64 text never contains "#" or "$", so removing them cannot touch the
                    // payload.
                    strD = strD.Replace("#", "");
                    strD = strD.Replace("$", "");
                }
                strD = Dext5Utils.Base64Decoding(strD);
            }
            else if (!string.IsNullOrEmpty(hContext.Request["d02"]))
            {
                strD = hContext.Request["d02"];

                strD = strD.Replace(" ", "");
                strD = strD.Replace("\r", ""); //for filter
                strD = strD.Replace("\n", ""); //for filter
                strD = strD.Replace("%2B", "+"); //for filter

                // Decoding of this form is left entirely to Dext5Cipher.Decode.
                strD = Dext5Cipher.Decode(strD);
            }
            else if (!string.IsNullOrEmpty(hContext.Request["d03"]))
            {
                strD = hContext.Request["d03"];

                strD = strD.Replace(" ", "");
                strD = strD.Replace("\r", ""); //for filter
                strD = strD.Replace("\n", ""); //for filter
                strD = strD.Replace("%2B", "+"); //for filter

                // The first 15 characters are the key text and the rest is Dext5Cipher-encoded
                // ciphertext. A value shorter than 15 characters makes Substring throw here,
                // outside the try below.
                string strIV = strD.Substring(0, (_cipherKeySize - 1));
                strD = strD.Substring((_cipherKeySize - 1));

                try
                {
                    byte[] keyBytes = new byte[_cipherKeySize];
                    byte[] ivBytes = Encoding.UTF8.GetBytes(strIV);
                    // The key text's UTF-8 bytes fill the 16-byte array from the start. With 15
                    // ASCII characters the last byte stays zero, and any bytes past 16 are cut
                    // off.
                    Array.Copy(ivBytes, keyBytes, Math.Min(keyBytes.Length, ivBytes.Length));

                    RijndaelManaged myRijndael = new RijndaelManaged();
                    myRijndael.KeySize = 128;
                    myRijndael.BlockSize = 128;
                    myRijndael.Mode = CipherMode.CBC;
                    myRijndael.Padding = PaddingMode.PKCS7;
                    myRijndael.Key = keyBytes;
                    // The same 16-byte array is used as both key and IV, so the sender has to
                    // encrypt with that same pairing.
                    myRijndael.IV = keyBytes;

                    ICryptoTransform decryptor = myRijndael.CreateDecryptor(myRijndael.Key, myRijndael.IV);

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                        {
                            byte[] inputBytes = Dext5Cipher.DecodeByte(strD);
                            cryptoStream.Write(inputBytes, 0, inputBytes.Length);
                            // FlushFinalBlock decrypts the last block and strips the PKCS7
                            // padding. A wrong key or damaged data can fail here with a
                            // CryptographicException, which the catch turns into an empty result.
                            cryptoStream.FlushFinalBlock();
                            cryptoStream.Close();

                            // MemoryStream.ToArray still works after the CryptoStream has closed
                            // the underlying stream, so the plaintext bytes are read here as
                            // UTF-8.
                            strD = Encoding.UTF8.GetString(memoryStream.ToArray());
                            memoryStream.Close();
                        }
                    }
                    decryptor.Dispose();
                    myRijndael.Dispose();
                }
                catch (Exception) { strD = string.Empty; }
            }

            return strD;
        }
        #endregion d0x Parameter

        #region MakeParameter - For Server
        /// <summary>
        /// Builds the d00 form: Base64 of the UTF-8 text, an "R" prefix, Base64 again, then each
        /// "+" written as "%2B". GetParameter's d00 branch reverses each step. Null input is
        /// treated as empty.
        /// </summary>
        public static string MakeParameter(string str)
        {
            if (string.IsNullOrEmpty(str)) { str = ""; }

            string strEncData = Dext5Utils.Base64Encoding(str);
            strEncData = "R" + strEncData;
            strEncData = Dext5Utils.Base64Encoding(strEncData);

            // Only "+" is escaped; "/" and "=" from Base64 are left as they are.
            strEncData = strEncData.Replace("+", "%2B");

            return strEncData;
        }

        /// <summary>
        /// Builds the d01 form that GetParameter's d01 branch decodes, followed by the same "+"
        /// escape.
        /// </summary>
        public static string MakeParameterEx(string str)
        {
            if (string.IsNullOrEmpty(str)) { str = ""; }

            string strEncData = str;
            strEncData = Dext5Utils.Base64Encoding(strEncData);

            // Base64 output of 10 or more characters (in practice 12 or more) gets seven letters
            // inserted and ends seven characters longer. Shorter output gets only the two "$"
            // marks.
            if(strEncData.Length >= 10)
            {
                // Each insert shifts later characters right, so every position applies to the text
                // as already changed; for example, inserting at 8 and then at 6 moves the first
                // letter to index 9. This sequence must stay in step with the removals in
                // GetParameter.
                strEncData = strEncData.Insert(aryEdsk1[0], aryEdsk2[0]);
                strEncData = strEncData.Insert(aryEdsk1[1], aryEdsk2[1]);
                strEncData = strEncData.Insert(aryEdsk1[2], aryEdsk2[2]);
                strEncData = strEncData.Insert(aryEdsk1[3], aryEdsk2[3]);

                strEncData = strEncData.Insert(aryEdsk1[0], aryEdsk2[4]);
                strEncData = strEncData.Insert(aryEdsk1[1], aryEdsk2[5]);
                strEncData = strEncData.Insert(aryEdsk1[2], aryEdsk2[6]);
            }
            else
            {
                // For short text, one "$" goes before the last character and one at the start, so
                // "YQ==" becomes "$YQ=$=". Empty input gives empty Base64, and Insert at position
                // -1 throws ArgumentOutOfRangeException.
                strEncData = strEncData.Insert((strEncData.Length - 1), "$");
                strEncData = strEncData.Insert(0, "$");
            }

            strEncData = strEncData.Replace("+", "%2B");

            return strEncData;
        }

        /// <summary>
        /// Encrypts the UTF-8 text with AES-128 in CBC mode under a freshly generated key, and
        /// returns "&lt;DEXT5&gt;" + key text + ciphertext + "&lt;/DEXT5&gt;".
        /// </summary>
        public static string MakeParameterEx2(string str)
        {
            string strGeneratedKey = System.Guid.NewGuid().ToString().Replace("-", "");
            // The key text is the first 14 hex characters of a new GUID with dashes removed
            // (_cipherKeySize - 2). Copied into the 16-byte array, it leaves the last two bytes
            // zero.
            strGeneratedKey = strGeneratedKey.Substring(0, (_cipherKeySize - 2));

            string strEncData = string.Empty;

            try
            {
                byte[] keyBytes = new byte[_cipherKeySize];
                byte[] ivBytes = Encoding.UTF8.GetBytes(strGeneratedKey);
                Array.Copy(ivBytes, keyBytes, Math.Min(keyBytes.Length, ivBytes.Length));

                RijndaelManaged myRijndael = new RijndaelManaged();
                myRijndael.KeySize = 128;
                myRijndael.BlockSize = 128;
                myRijndael.Mode = CipherMode.CBC;
                myRijndael.Padding = PaddingMode.PKCS7;
                myRijndael.Key = keyBytes;
                // One array again serves as both key and IV.
                myRijndael.IV = keyBytes;

                ICryptoTransform encryptor = myRijndael.CreateEncryptor();

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        byte[] inputBytes = Encoding.UTF8.GetBytes(str);
                        cryptoStream.Write(inputBytes, 0, inputBytes.Length);
                        cryptoStream.FlushFinalBlock();
                        cryptoStream.Close();

                        // Dext5Cipher.Encode turns the ciphertext bytes into text, and any NUL
                        // characters are removed from that text.
                        strEncData = Dext5Cipher.Encode(memoryStream.ToArray()).Replace("\0", "");
                        memoryStream.Close();
                    }
                }
            }
            catch (System.Exception) { }

            // If encryption threw, strEncData is still empty here, and the wrapper then holds only
            // the key text.
            strEncData = strEncData.Replace("+", "%2B");
            strEncData = "<DEXT5>" + strGeneratedKey + strEncData + "</DEXT5>";

            return strEncData;
        }
        #endregion MakeParameter - For Server

        #region Parameter Setting
        /// <summary>
        /// Fills dextParam from the request. Returns "error" when encrypted parameters are required
        /// but none of d00 to d03 is present, unless dext5CMD is "configRequest"; otherwise returns
        /// "". A parse failure also returns "", after ParameterErrorHandle has written the error
        /// response, so the return value alone does not separate success from a handled failure.
        /// </summary>
        public static string SetParameter(HttpContext hContext, ParamEntity dextParam, bool bServerErrorMessageFlag, bool bEnforceEncryptParameter, string strResponseStringMode)
        {
            if ((bEnforceEncryptParameter) && (
                string.IsNullOrEmpty(hContext.Request["d00"]) &&
                string.IsNullOrEmpty(hContext.Request["d01"]) &&
                string.IsNullOrEmpty(hContext.Request["d02"]) &&
                string.IsNullOrEmpty(hContext.Request["d03"])))
            {
                //allow config request
                if (hContext.Request["dext5CMD"] != null && hContext.Request["dext5CMD"] == "configRequest")
                {
                }
                else
                {
                    return "error";
                }
            }

            Hashtable hashDextContext = new Hashtable();
            // The table maps each expected request name to a ParamEntity property name. Which
            // names it holds depends on whether a d0x field is present, matching the branch taken
            // below.
            SetDextContextTable(hContext, hashDextContext);

            try
            {
                if (
                    ((!string.IsNullOrEmpty(hContext.Request["d00"])) ||
                    (!string.IsNullOrEmpty(hContext.Request["d01"])) ||
                    (!string.IsNullOrEmpty(hContext.Request["d02"])) ||
                    (!string.IsNullOrEmpty(hContext.Request["d03"]))))
                {
                    // In secure mode, secureMode records which field carried the data, "1" to "4"
                    // for d00 to d03, in the same priority order as GetParameter.
                    SetPropertyValue(dextParam, "mode", "secure");

                    if (!string.IsNullOrEmpty(hContext.Request["d00"]))
                    {
                        SetPropertyValue(dextParam, "secureMode", "1");
                    }
                    else if (!string.IsNullOrEmpty(hContext.Request["d01"]))
                    {
                        SetPropertyValue(dextParam, "secureMode", "2");
                    }
                    else if (!string.IsNullOrEmpty(hContext.Request["d02"]))
                    {
                        SetPropertyValue(dextParam, "secureMode", "3");
                    }
                    else if (!string.IsNullOrEmpty(hContext.Request["d03"]))
                    {
                        SetPropertyValue(dextParam, "secureMode", "4");
                    }

                    // fdi is read straight from the request even in secure mode, because the
                    // secure table has no entry for it.
                    dextParam.fileDataIntegrity = hContext.Request["fdi"];

                    // decryptParameter is expected to hold units joined by trans_unitDelimiter,
                    // each being a name and a value joined by trans_unitAttributeDelimiter; empty
                    // units are skipped. If decryptParameter is null, Split throws and the outer
                    // catch reports an error.
                    foreach (string strTransUnit in dextParam.decryptParameter.Split(new[] { trans_unitDelimiter }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] aryTransUnit = strTransUnit.Split(new[] { trans_unitAttributeDelimiter }, StringSplitOptions.None);

                        // A unit without an attribute delimiter has no index 1, and the resulting
                        // exception also goes to the outer catch.
                        string keyName = aryTransUnit[0];
                        string keyValue = aryTransUnit[1];

                        if (keyName == "d40")
                        {
                            // An empty d40 value falls back to the host name the request was sent
                            // to.
                            keyValue = string.IsNullOrEmpty(keyValue) ? hContext.Request.Url.Host : keyValue;
                        }
                        else if (keyName == "d25")
                        {
                            // A single trailing "|" is dropped before splitting, so "a|b|" gives
                            // ["a","b"] and no third empty entry; d26 and d32 are handled the same
                            // way.
                            if (!string.IsNullOrEmpty(keyValue) && keyValue.Substring(keyValue.Length - 1) == "|")
                            {
                                keyValue = keyValue.Substring(0, (keyValue.Length - 1));
                            }

                            // An empty value still yields a one-element array holding an empty
                            // string.
                            string[] keyValueAry = keyValue.Split(new[] { "|" }, StringSplitOptions.None);
                            SetPropertyValue(dextParam, "fileVirtualPathAry", keyValueAry);
                        }
                        else if (keyName == "d26")
                        {
                            if (!string.IsNullOrEmpty(keyValue) && keyValue.Substring(keyValue.Length - 1) == "|")
                            {
                                keyValue = keyValue.Substring(0, (keyValue.Length - 1));
                            }

                            string[] keyValueAry = keyValue.Split(new[] { "|" }, StringSplitOptions.None);
                            SetPropertyValue(dextParam, "fileOrgNameAry", keyValueAry);
                        }
                        else if (keyName == "d32")
                        {
                            if (!string.IsNullOrEmpty(keyValue) && keyValue.Substring(keyValue.Length - 1) == "|")
                            {
                                keyValue = keyValue.Substring(0, (keyValue.Length - 1));
                            }

                            string[] keyValueAry = keyValue.Split(new[] { "|" }, StringSplitOptions.None);
                            SetPropertyValue(dextParam, "urlAddressAry", keyValueAry);
                        }
                        else if (keyName == "d23")
                        {
                            // d23 is split without trimming a trailing "|", so "a|b|" yields three
                            // entries, the last one empty.
                            SetPropertyValue(dextParam, "fiAry", keyValue.Split(new[] { "|" }, StringSplitOptions.None));
                        }

                        try
                        {
                            // Every unit, including the four above, is also stored as a plain
                            // string under its mapped property name; for example, d25 also sets
                            // fileVirtualPath. A name missing from the table gives a null lookup,
                            // and a missing property or a type mismatch makes SetPropertyValue
                            // throw. All of these are swallowed, so such units are ignored.
                            SetPropertyValue(dextParam, hashDextContext[keyName].ToString(), keyValue);
                        }
                        catch (Exception) { }
                    }

                    // d5_prefix and d5_subfix come from the plain request and are applied after
                    // the loop, so they override any filePrefix or fileSubfix set from d13 or d14.
                    if (!string.IsNullOrEmpty(hContext.Request["d5_prefix"]))
                    {
                        SetPropertyValue(dextParam, hashDextContext["d5_prefix"].ToString(), hContext.Request["d5_prefix"]);
                    }
                    if (!string.IsNullOrEmpty(hContext.Request["d5_subfix"]))
                    {
                        SetPropertyValue(dextParam, hashDextContext["d5_subfix"].ToString(), hContext.Request["d5_subfix"]);
                    }
                }
                else
                {
                    // In normal mode every form key and every query-string key is examined, form
                    // keys first.
                    SetPropertyValue(dextParam, "mode", "normal");

                    string[] aryFormKey = hContext.Request.Form.AllKeys;
                    string[] aryQueryKey = hContext.Request.QueryString.AllKeys;

                    // A name sent in both the form and the query string appears twice in this
                    // array and is processed twice.
                    string[] aryKey = new string[aryFormKey.Length + aryQueryKey.Length];

                    if (aryFormKey.Length > 0)
                        Array.Copy(aryFormKey, aryKey, aryFormKey.Length);
                    if (aryQueryKey.Length > 0)
                        Array.Copy(aryQueryKey, 0, aryKey, aryFormKey.Length, aryQueryKey.Length);

                    string tmpVal = string.Empty;

                    foreach (string kName in aryKey)
                    {
                        // The HttpRequest indexer searches the query string before the form,
                        // cookies and server variables, so a name present in both uses the
                        // query-string value. Repeated values of one name come back joined by
                        // commas.
                        tmpVal = hContext.Request[kName];

                        if (kName == "domain")
                        {
                            tmpVal = string.IsNullOrEmpty(tmpVal) ? hContext.Request.Url.Host : tmpVal;
                        }
                        else if (kName == "fileVirtualPath")
                        {
                            if (!string.IsNullOrEmpty(tmpVal))
                            {
                                // GetValues keeps repeated values as separate entries, taken from
                                // the form, or from the query string only when the form lacks the
                                // name. fileOrgName and urlAddress follow the same pattern.
                                string[] aryVal = hContext.Request.Form.GetValues(kName);
                                if (aryVal == null)
                                {
                                    aryVal = hContext.Request.QueryString.GetValues(kName);
                                }

                                SetPropertyValue(dextParam, "fileVirtualPathAry", aryVal);
                            }
                        }
                        else if (kName == "fileOrgName")
                        {
                            if (!string.IsNullOrEmpty(tmpVal))
                            {
                                string[] aryVal = hContext.Request.Form.GetValues(kName);
                                if (aryVal == null)
                                {
                                    aryVal = hContext.Request.QueryString.GetValues(kName);
                                }

                                SetPropertyValue(dextParam, "fileOrgNameAry", aryVal);
                            }
                        }
                        else if (kName == "urlAddress")
                        {
                            if (!string.IsNullOrEmpty(tmpVal))
                            {
                                string[] aryVal = hContext.Request.Form.GetValues(kName);
                                if (aryVal == null)
                                {
                                    aryVal = hContext.Request.QueryString.GetValues(kName);
                                }

                                SetPropertyValue(dextParam, "urlAddressAry", aryVal);
                            }
                        }
                        else if (kName == "fi")
                        {
                            // Unlike the three names above, fiAry is assigned without first
                            // checking for an empty value.
                            SetPropertyValue(dextParam, "fiAry", hContext.Request.Form.GetValues(kName) ?? hContext.Request.QueryString.GetValues(kName));
                        }

                        try
                        {
                            // As in secure mode, unmapped names and failing assignments are
                            // ignored. fileNameEx and fileName both map to the fileName property,
                            // so whichever comes later in key order wins.
                            SetPropertyValue(dextParam, hashDextContext[kName].ToString(), tmpVal);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure not caught inside the loops ends here, and the error response is
                // written directly to hContext.
                ParameterErrorHandle(hContext, dextParam, bServerErrorMessageFlag, strResponseStringMode);
                return "";
            }

            return "";
        }

        /// <summary>
        /// Fills the given table with request-name-to-property-name pairs: d-numbered names when
        /// any of d00 to d03 is non-empty, readable names otherwise. Hashtable.Add throws on a
        /// repeated key, so each name may appear only once per branch, and lookups match case
        /// exactly.
        /// </summary>
        private static void SetDextContextTable(HttpContext hContext, Hashtable secureParamTable)
        {
            if (
                ((!string.IsNullOrEmpty(hContext.Request["d00"])) ||
                (!string.IsNullOrEmpty(hContext.Request["d01"])) ||
                (!string.IsNullOrEmpty(hContext.Request["d02"])) ||
                (!string.IsNullOrEmpty(hContext.Request["d03"]))))
            {
                secureParamTable.Add("mode", "secure");

                secureParamTable.Add("d01", "dext5CMD");
                secureParamTable.Add("d02", "productKey");
                secureParamTable.Add("d03", "licenseKey");
                secureParamTable.Add("d04", "crossDomain");
                secureParamTable.Add("d05", "licenseBase64");
                secureParamTable.Add("d06", "productName");
                secureParamTable.Add("d07", "GUID");
                secureParamTable.Add("d08", "fileName");
                secureParamTable.Add("d09", "fileNameRule");
                secureParamTable.Add("d10", "fileNameRuleEx");
                secureParamTable.Add("d11", "folderNameRule");
                secureParamTable.Add("d12", "fileGroupID");
                secureParamTable.Add("d13", "filePrefix");
                secureParamTable.Add("d14", "fileSubfix");
                secureParamTable.Add("d15", "fileExtensionDetector");
                secureParamTable.Add("d17", "fileDataEncrypt");
                secureParamTable.Add("d18", "chunkNumber");
                secureParamTable.Add("d19", "numberOfChunks");
                secureParamTable.Add("d20", "RESUMEUP");
                secureParamTable.Add("d21", "RESUMEGUID");
                secureParamTable.Add("d22", "p");
                secureParamTable.Add("d23", "fi");
                secureParamTable.Add("d24", "zipFileName");
                secureParamTable.Add("d25", "fileVirtualPath");
                secureParamTable.Add("d26", "fileOrgName");
                secureParamTable.Add("d27", "resumeMode");
                secureParamTable.Add("d28", "crossDomainZipFileName");
                secureParamTable.Add("d29", "viewerGUID");
                secureParamTable.Add("d30", "documentDomain");
                secureParamTable.Add("d31", "skinName");
                secureParamTable.Add("d32", "urlAddress");
                secureParamTable.Add("d33", "configFileName");
                secureParamTable.Add("d34", "h5pbeInfo");
                secureParamTable.Add("d35", "checkFileExtension");
                secureParamTable.Add("d36", "allowedZeroFileSize");
                secureParamTable.Add("d37", "chunkSize");
                secureParamTable.Add("d38", "fileIndex");
                secureParamTable.Add("d39", "displayFileSize");
                secureParamTable.Add("d40", "domain");
                secureParamTable.Add("d41", "dext5Release");
                secureParamTable.Add("d42", "downloadUrl");
                secureParamTable.Add("d43", "fileExt");
                secureParamTable.Add("d44", "viewerPopupInit");
                secureParamTable.Add("d45", "g");
                secureParamTable.Add("d46", "folderPath");
                secureParamTable.Add("d47", "fileSize");
                secureParamTable.Add("d48", "limitOneFileSize");
                secureParamTable.Add("d49", "viewerUrl");
                secureParamTable.Add("d50", "downloadZipFileName");
                secureParamTable.Add("d51", "downloadSizeCheck");
                secureParamTable.Add("d52", "directDownload");
                secureParamTable.Add("d53", "responseEncrypt");
                secureParamTable.Add("d70", "kcmd");
                secureParamTable.Add("d71", "kFileStartPos");
                // SetParameter looks these two entries up for the plain request fields of the same
                // names once the decrypted units are done.
                secureParamTable.Add("d5_prefix", "filePrefix");
                secureParamTable.Add("d5_subfix", "fileSubfix");
            }
            else
            {
                secureParamTable.Add("mode", "normal");

                secureParamTable.Add("dext5CMD", "dext5CMD");
                secureParamTable.Add("productKey", "productKey");
                secureParamTable.Add("licenseKey", "licenseKey");
                // In normal mode several short request names map to longer property names, and the
                // request must use exactly these spellings.
                secureParamTable.Add("cd", "crossDomain");
                secureParamTable.Add("Se", "licenseBase64");
                secureParamTable.Add("pn", "productName");
                secureParamTable.Add("GUID", "GUID");
                secureParamTable.Add("fileName", "fileName");
                secureParamTable.Add("fileNameRule", "fileNameRule");
                secureParamTable.Add("fileNameRuleEx", "fileNameRuleEx");
                secureParamTable.Add("folderNameRule", "folderNameRule");
                secureParamTable.Add("gpid", "fileGroupID");
                secureParamTable.Add("d5_prefix", "filePrefix");
                secureParamTable.Add("d5_subfix", "fileSubfix");
                secureParamTable.Add("fed", "fileExtensionDetector");
                secureParamTable.Add("fdi", "fileDataIntegrity");
                secureParamTable.Add("fde", "fileDataEncrypt");
                secureParamTable.Add("chunkNumber", "chunkNumber");
                secureParamTable.Add("numberOfChunks", "numberOfChunks");
                secureParamTable.Add("RESUMEUP", "RESUMEUP");
                secureParamTable.Add("RESUMEGUID", "RESUMEGUID");
                secureParamTable.Add("p", "p");
                secureParamTable.Add("fi", "fi");
                secureParamTable.Add("zfn", "zipFileName");
                secureParamTable.Add("fileVirtualPath", "fileVirtualPath");
                secureParamTable.Add("fileOrgName", "fileOrgName");
                secureParamTable.Add("resumeMode", "resumeMode");
                secureParamTable.Add("c2", "crossDomainZipFileName");
                secureParamTable.Add("viewerguid", "viewerGUID");
                secureParamTable.Add("documentDomain", "documentDomain");
                secureParamTable.Add("skinName", "skinName");
                secureParamTable.Add("urlAddress", "urlAddress");
                secureParamTable.Add("f", "configFileName");
                secureParamTable.Add("info", "h5pbeInfo");
                secureParamTable.Add("cfe", "checkFileExtension");
                secureParamTable.Add("allowedZeroFileSize", "allowedZeroFileSize");
                secureParamTable.Add("cs", "chunkSize");
                secureParamTable.Add("fidx", "fileIndex");
                secureParamTable.Add("ds", "displayFileSize");
                secureParamTable.Add("domain", "domain");
                secureParamTable.Add("dext5Release", "dext5Release");
                secureParamTable.Add("downloadUrl", "downloadUrl");
                secureParamTable.Add("fileExt", "fileExt");
                secureParamTable.Add("PopupInit", "viewerPopupInit");
                secureParamTable.Add("g", "g");
                secureParamTable.Add("folderPath", "folderPath");
                secureParamTable.Add("fs", "fileSize");
                // A second request name that also targets the fileName property.
                secureParamTable.Add("fileNameEx", "fileName");
                secureParamTable.Add("lofs", "limitOneFileSize");
                secureParamTable.Add("kcmd", "kcmd");
                secureParamTable.Add("k71", "kFileStartPos");
                secureParamTable.Add("vu", "viewerUrl");
                secureParamTable.Add("dzfn", "downloadZipFileName");
                secureParamTable.Add("dsc", "downloadSizeCheck");
                secureParamTable.Add("dd", "directDownload");
                secureParamTable.Add("h", "responseEncrypt");
            }
        }

        /// <summary>
        /// Assigns values to the public property named propertyName through reflection. An unknown
        /// name leaves pi null, so SetValue throws NullReferenceException; a value of the wrong
        /// type throws ArgumentException. Callers rely on their own catch blocks.
        /// </summary>
        private static void SetPropertyValue(object obj, string propertyName, object values)
        {
            Type objType = obj.GetType();
            PropertyInfo pi = objType.GetProperty(propertyName);

            pi.SetValue(obj, values, null);
        }
        #endregion Parameter Setting

        /// <summary>
        /// Builds an "error|001|" response through Base.GetResponseString, adding the text "Wrong
        /// operation type" only when bServerErrorMessageFlag is set. It writes this after clearing
        /// anything already buffered in the response.
        /// </summary>
        private static void ParameterErrorHandle(HttpContext hContext, ParamEntity dextParam, bool bServerErrorMessageFlag, string strResponseStringMode)
        {
            // The template is exactly "{0}" and is replaced whole, so the message equals the text
            // substituted into it.
            string strDownloadCompleteResult = "{0}";
            string strErrorMessage = string.Empty;

            // The downloadRequest, mdr and mzf commands get "[FAIL]" in front of the response
            // string; any other command, or none, gets the string alone. dext5CMD holds whatever
            // was set before parsing failed.
            if (!string.IsNullOrEmpty(dextParam.dext5CMD))
            {
                switch (dextParam.dext5CMD)
                {
                    case "downloadRequest":
                        strErrorMessage = strDownloadCompleteResult.Replace("{0}", "[FAIL]" + Base.GetResponseString("error|001|" + (bServerErrorMessageFlag ? "Wrong operation type" : ""), strResponseStringMode));
                        break;
                    case "mdr":
                        strErrorMessage = strDownloadCompleteResult.Replace("{0}", "[FAIL]" + Base.GetResponseString("error|001|" + (bServerErrorMessageFlag ? "Wrong operation type" : ""), strResponseStringMode));
                        break;
                    case "mzf":
                        strErrorMessage = strDownloadCompleteResult.Replace("{0}", "[FAIL]" + Base.GetResponseString("error|001|" + (bServerErrorMessageFlag ? "Wrong operation type" : ""), strResponseStringMode));
                        break;
                    default:
                        strErrorMessage = strDownloadCompleteResult.Replace("{0}", Base.GetResponseString("error|001|" + (bServerErrorMessageFlag ? "Wrong operation type" : ""), strResponseStringMode));
                        break;
                }
            }
            else
            {
                strErrorMessage = strDownloadCompleteResult.Replace("{0}", Base.GetResponseString("error|001|" + (bServerErrorMessageFlag ? "Wrong operation type" : ""), strResponseStringMode));
            }

            hContext.Response.Clear();
            // Base.GetResultMessage is told whether crossDomain is set, which depends on how far
            // parsing got before the failure.
            hContext.Response.Write(Base.GetResultMessage(strErrorMessage, !string.IsNullOrEmpty(dextParam.crossDomain)));
        }
    }
}
