// Stand-in for the maker's licence-check library, which is not part of this checkout and
// cannot be had. It does no licence check of its own: every call is refused, so that
// LicenseCheck answers with its refusal. Nothing here can make a licence pass.
using System;

namespace Obtarix.Dext5.License.Library.General.Security
{
    public class LicenseInfo
    {
        public DateTime ExpireDate { get; set; }
        public string Validate { get; set; }
        public string CustomName { get; set; }
        public string SystemName { get; set; }
        public string DomainList { get; set; }
        public string UserCount { get; set; }
        public string LicenseCheckType { get; set; }
        public string ProductName { get; set; }
        public string InterworkingModule { get; set; }
    }

    public static class LicenseAuthorization
    {
        public static LicenseInfo CheckCommonLicense(string processName, string productKey, string licenseKey, string domain)
        {
            LicenseInfo info = new LicenseInfo();
            info.ExpireDate = DateTime.MinValue;
            info.Validate = "the licence server cannot be reached (stand-in)";
            info.CustomName = string.Empty;
            info.SystemName = string.Empty;
            info.DomainList = string.Empty;
            info.UserCount = "0";
            return info;
        }
    }
}
