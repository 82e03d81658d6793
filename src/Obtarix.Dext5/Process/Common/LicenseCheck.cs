/*
 * Answers a license query for one of three products and writes the answer straight into the HTTP
 * response. Domain, product key and license key come from the request parameters, and the key is
 * Base64 decoded when licenseBase64 is "y"; the product comes from the User-Agent or the
 * productName parameter. If any of the three values is missing, a short refusal is sent without a
 * check; otherwise LicenseAuthorization.CheckCommonLicense decides between a failure message and a
 * greeting. Each reply is written the same way: clear the response, optionally wrap the text with
 * MakeParameterEx behind a "_" prefix, then pass it through GetResultMessage.
 */
namespace Obtarix.Dext5.Process.Common
{
    using Obtarix.Dext5.Common;
    using System;
    using System.Web;
    using Obtarix.Dext5.License.Library.General.Security;

    /// <summary>
    /// 라이센스 체크
    /// </summary>
    public class LicenseCheck : Base
    {
        public LicenseCheck(HttpContext context, bool bServerErrorMessageFlag, string strResponseStringMode)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
  
        }

        /// <summary>
        /// 실행
        /// </summary>
        public override object Run(
                            UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent
                          , UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx
                          , UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent
                          , UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx
                          , UploadHandlerDelegate pCompleteEvent
                          , UploadHandlerDelegateEx pCompleteEventEx
                          , OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx
                          , OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx
			              , ref Dext5CustomError pCustomError)
        {
            // "{0}" is a placeholder filled by each switch below; a process name other than
            // dext5e, dext5u or dext5p matches no case, so the literal "{0}" is what gets sent.
            string strResult = "{0}";

            string strDomain = _entity_dextParam.domain;
            string strProductKey = _entity_dextParam.productKey;
            string strLicensekey = _entity_dextParam.licenseKey;

            if (!string.IsNullOrEmpty(_entity_dextParam.licenseBase64))
            {
                // The comparison is case-insensitive, so "Y" also triggers decoding; any other
                // value leaves the key as received.
                if (_entity_dextParam.licenseBase64.ToLower().Equals("y"))
                {
                    strLicensekey = Dext5Utils.Base64Decoding(strLicensekey);
                }
            }

            // Product - Start
            string strProductName = string.Empty;
            // A User-Agent containing "DEXT5" (case-sensitive) replaces the parameter entirely,
            // and the whole agent string, lowercased, becomes the process name passed to the
            // authorizer and the switches.
            strProductName = hContext.Request.UserAgent;
            
            if (strProductName == null || strProductName.IndexOf("DEXT5") < 0)
            {
                strProductName = _entity_dextParam.productName;
            }

            string strProecessName = string.Empty;
            
            // An empty name or plain "dext5" in any case falls back to the upload product; for
            // example, a productName of "DEXT5" gives "dext5u", while "DEXT5E" gives "dext5e".
            if (string.IsNullOrEmpty(strProductName) || strProductName.ToLower().Equals("dext5"))
            {
                strProecessName = "dext5u";
            }
            else
            {
                strProecessName = strProductName.ToLower();
            }
            
            // Product - End

            if (string.IsNullOrEmpty(strDomain) || string.IsNullOrEmpty(strProductKey) || string.IsNullOrEmpty(strLicensekey))
            {
                // Reached when any of domain, product key or license key is empty; the reply is
                // "Invalid licensekey." followed by a vertical tab and the matching server
                // version.
                switch (strProecessName)
                {
                    case "dext5e":
                        strResult = strResult.Replace("{0}", "Invalid licensekey." + '\v' + _EditorServerVersion);
                        break;
                    case "dext5u":
                        strResult = strResult.Replace("{0}", "Invalid licensekey." + '\v' + _UploadServerVersion);
                        break;
                    case "dext5p":
                        strResult = strResult.Replace("{0}", "Invalid licensekey." + '\v' + _PhotoServerVersion);
                        break;
                }
                
                // Clearing drops anything already buffered, so the client receives only this one
                // message.
                hContext.Response.Clear();

                // Only the exact string "1" enables wrapping; null, empty or any other value sends
                // plain text.
                if (_entity_dextParam.responseEncrypt != null && _entity_dextParam.responseEncrypt == "1")
                {
                    strResult = "_" + Dext5Parameter.MakeParameterEx(strResult);
                }
                    
                
                // crossDomain counts as on only when it is exactly "1"; null or empty counts as
                // off.
                hContext.Response.Write(GetResultMessage(strResult, (!string.IsNullOrEmpty(_entity_dextParam.crossDomain) ? _entity_dextParam.crossDomain.Equals("1") : false)));

                return null;
            }

           
            // Validate holds "ok" for an accepted license; any other value is treated as a failure
            // and is echoed in the message.
            LicenseInfo info = LicenseAuthorization.CheckCommonLicense(
                                    strProecessName
                                    , strProductKey
                                    , strLicensekey
                                    ,  strDomain);



            string strExpireDate = string.Empty;
            
            // An expiry in year 9999 is sent as "0"; any other date is formatted with
            // DateTime.ToString in the server's current culture.
            if (info.ExpireDate.Year == 9999)
            {
                strExpireDate = "0";
            }
            else
            {
                strExpireDate = info.ExpireDate.ToString();
            }

            // Customer, system, domains, expiry and user count are joined with "|" in that fixed
            // order and encoded as one value.
            string strLicenseInfo = Dext5Parameter.MakeParameter(
                                                info.CustomName
                                                + "|" + info.SystemName
                                                + "|" + info.DomainList
                                                + "|" + strExpireDate
                                                + "|" + info.UserCount);

            if (info.Validate != "ok")
            {
                // For an ieplugin caller the failure text ends at the version; other callers also
                // get the encoded license details after a second vertical tab.
                if (CheckCaller("ieplugin"))
                {
                    switch (strProecessName)
                    {
                        case "dext5e":
                            strResult = strResult.Replace("{0}", "Licensekey is incorrect. Please contact us. " + info.Validate + '\v' + _EditorServerVersion);
                            break;
                        case "dext5u":
                            strResult = strResult.Replace("{0}", "Licensekey is incorrect. Please contact us. " + info.Validate + '\v' + _UploadServerVersion);
                            break;
                        case "dext5p":
                            strResult = strResult.Replace("{0}", "Licensekey is incorrect. Please contact us. " + info.Validate + '\v' + _PhotoServerVersion);
                            break;
                    }
                }
                else
                {
                    switch (strProecessName)
                    {
                        case "dext5e":
                            strResult = strResult.Replace("{0}", "Licensekey is incorrect. Please contact us. " + info.Validate + '\v' + _EditorServerVersion + '\v' + strLicenseInfo);
                            break;
                        case "dext5u":
                            strResult = strResult.Replace("{0}", "Licensekey is incorrect. Please contact us. " + info.Validate + '\v' + _UploadServerVersion + '\v' + strLicenseInfo);
                            break;
                        case "dext5p":
                            strResult = strResult.Replace("{0}", "Licensekey is incorrect. Please contact us. " + info.Validate + '\v' + _PhotoServerVersion + '\v' + strLicenseInfo);
                            break;
                    }
                }
                
                hContext.Response.Clear();

                if (_entity_dextParam.responseEncrypt != null && _entity_dextParam.responseEncrypt == "1")
                {
                    strResult = "_" + Dext5Parameter.MakeParameterEx(strResult);
                }

                hContext.Response.Write(GetResultMessage(strResult, (!string.IsNullOrEmpty(_entity_dextParam.crossDomain) ? _entity_dextParam.crossDomain.Equals("1") : false)));

                return null;

            }
            else
            {
                switch (strProecessName)
                {
                    case "dext5e":
                        // The greeting joins the version, check type, product name, interworking
                        // module and encoded details with "-", in that order.
                        strResult = strResult.Replace("{0}", "Hi, DEXT5 Editor !!!-" + _EditorServerVersion + "-" + info.LicenseCheckType + "-" + info.ProductName + "-" + info.InterworkingModule + "-" + strLicenseInfo);
                        break;
                    case "dext5u":
                        strResult = strResult.Replace("{0}", "Hi, DEXT5 Upload !!!-" + _UploadServerVersion + "-" + info.LicenseCheckType + "-" + info.ProductName + "-" + info.InterworkingModule + "-" + strLicenseInfo);
                        break;
                    case "dext5p":
                        strResult = strResult.Replace("{0}", "Hi, DEXT5 Photo !!!-" + _PhotoServerVersion + "-" + info.LicenseCheckType + "-" + info.ProductName + "-" + info.InterworkingModule + "-" + strLicenseInfo);
                        break;
                }
            }

            // This tail serves only the success path; both failure branches above repeat the same
            // steps and return before reaching it.
            hContext.Response.Clear();

            if (_entity_dextParam.responseEncrypt != null && _entity_dextParam.responseEncrypt == "1")
            {
                strResult = "_" + Dext5Parameter.MakeParameterEx(strResult);
            }

            hContext.Response.Write(GetResultMessage(strResult, (!string.IsNullOrEmpty(_entity_dextParam.crossDomain) ? _entity_dextParam.crossDomain.Equals("1") : false)));

            return null;
        }
    }
}
