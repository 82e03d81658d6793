/*
 * Holds the request parameters as strings, each private field exposed through a plain get/set
 * property. The only logic is in the constructor. When any of the request values d00 to d03 is
 * non-empty, it sets decryptParameter from Dext5Parameter.GetParameter; otherwise it sets it to an
 * empty string. Other values keep their initial defaults until assigned through the setters.
 */
using System;
using System.Web;
using Obtarix.Dext5.Common;

namespace Obtarix.Dext5.Process.Entity
{
    public class ParamEntity
    {
        /// <summary>
        /// Initialized here to an empty string, but the constructor always overwrites it, either
        /// with GetParameter's result or with "".
        /// </summary>
        private string _decryptParameter = string.Empty;                // 암호화된 파라메타
        private string _mode = string.Empty;                            // 모드
        private string _secureMode = string.Empty;                      // 보안모드 유무
        private string _dext5CMD = string.Empty;                        // 명령
        private string _domain = string.Empty;                          // 도메인
        private string _productKey = string.Empty;                      // 제품키
        private string _licenseKey = string.Empty;                      // 제품 라이센스
        private string _licenseBase64 = string.Empty;                   // 제품 라이센스 Base64
        private string _productName = string.Empty;                     // 제품명
        private string _crossDomain = string.Empty;                     // 통신도메인 설정
        /// <summary>
        /// Kept as text with "0" as its default, so readers must parse it before using it as a
        /// number or flag.
        /// </summary>
        private string _displayFileSize = "0";                          // 파일사이즈 표시 유무
        private string _fileName = string.Empty;
        private string _folderNameRule = string.Empty;
        private string _fileNameRule = string.Empty;
        private string _fileNameRuleEx = string.Empty;
        private string _folderPath = string.Empty;
        private string _filePrefix = string.Empty;
        private string _fileSubfix = string.Empty;
        private string _fileExtensionDetector = string.Empty;
        private string _fileGroupID = string.Empty;
        private string _fileIndex = string.Empty;
        private string _fileDataIntegrity = string.Empty;
        private string _GUID = string.Empty;
        /// <summary>
        /// The chunk and size values use "-1" as their "not set" default and stay strings, so a
        /// consumer has to parse them and treat -1 as absent.
        /// </summary>
        private string _chunkSize = "-1";
        private string _fileSize = "-1";
        private string _chunkNumber = "-1";
        private string _numberOfChunks = "-1";
        private string _RESUMEUP = string.Empty;
        private string _fileDataEncrypt = string.Empty;
        private string _RESUMEGUID = string.Empty;
        /// <summary>
        /// The array fields start as null rather than empty, so callers must check for null before
        /// indexing or reading Length.
        /// </summary>
        private string[] _fiAry;
        private string _g = string.Empty;
        private string _p = string.Empty;
        private string _zipFileName = string.Empty;
        private string _fileVirtualPath = string.Empty;
        private string[] _fileVirtualPathAry;
        private string[] _fileOrgNameAry;
        /// <summary>
        /// From here on the fields have no initializer and start as null, unlike the earlier ones,
        /// which start as empty strings; String.IsNullOrEmpty covers both cases.
        /// </summary>
        private string _resumeMode;
        private string _crossDomainZipFileName;
        private string _viewerGUID;
        private string _documentDomain;
        private string _viewerPopupInit;
        private string _dext5Release;
        private string _downloadUrl;
        private string _fileExt;
        private string _skinName;
        private string _urlAddress;
        private string[] _urlAddressAry;
        private string _configFileName;
        private string _fileOrgName;
        private string _h5pbeInfo;
        private string _allowedZeroFileSize;
        private string _checkFileExtension;
        private string _limitOneFileSize;
        private string _kcmd;
        private string _kFileStartPos;
        private string _viewerUrl;
        private string _downloadZipFileName;
        private string _downloadSizeCheck;
        private string _directDownload;
        private string _responseEncrypt;

        public string decryptParameter
        {
            get => _decryptParameter;
            set => _decryptParameter = value;
        }

        public string mode
        {
            get => _mode;
            set => _mode = value;
        }

        public string secureMode
        {
            get => _secureMode;
            set => _secureMode = value;
        }

        /// <summary>
        /// ViewerDownloadComplete acts only when this equals "vdc".
        /// </summary>
        public string dext5CMD
        {
            get => _dext5CMD;
            set => _dext5CMD = value;
        }

        public string domain
        {
            get => _domain;
            set => _domain = value;
        }

        public string productKey
        {
            get => _productKey;
            set => _productKey = value;
        }

        public string licenseKey
        {
            get => _licenseKey;
            set => _licenseKey = value;
        }

        public string licenseBase64
        {
            get => _licenseBase64;
            set => _licenseBase64 = value;
        }

        public string productName
        {
            get => _productName;
            set => _productName = value;
        }

        public string crossDomain
        {
            get => _crossDomain;
            set => _crossDomain = value;
        }

        public string displayFileSize
        {
            get => _displayFileSize;
            set => _displayFileSize = value;
        }

        /// <summary>
        /// UploadEmptyFolder reads this as the original name, normalizes it to FormC for html5
        /// requests from macOS, and puts it at the front of the non-plugin response.
        /// </summary>
        public string fileName
        {
            get => _fileName;
            set => _fileName = value;
        }

        public string folderNameRule
        {
            get => _folderNameRule;
            set => _folderNameRule = value;
        }

        public string fileNameRule
        {
            get => _fileNameRule;
            set => _fileNameRule = value;
        }

        public string fileNameRuleEx
        {
            get => _fileNameRuleEx;
            set => _fileNameRuleEx = value;
        }

        public string folderPath
        {
            get => _folderPath;
            set => _folderPath = value;
        }

        public string filePrefix
        {
            get => _filePrefix;
            set => _filePrefix = value;
        }

        public string fileSubfix
        {
            get => _fileSubfix;
            set => _fileSubfix = value;
        }

        public string fileExtensionDetector
        {
            get => _fileExtensionDetector;
            set => _fileExtensionDetector = value;
        }

        /// <summary>
        /// UploadEmptyFolder copies this into ResponseGroupId before the Ex before-complete
        /// callback, which may replace it.
        /// </summary>
        public string fileGroupID
        {
            get => _fileGroupID;
            set => _fileGroupID = value;
        }

        /// <summary>
        /// Copied as text into the FileIndex of the upload event entity handed to the
        /// before-complete Ex callback.
        /// </summary>
        public string fileIndex
        {
            get => _fileIndex;
            set => _fileIndex = value;
        }

        public string fileDataIntegrity
        {
            get => _fileDataIntegrity;
            set => _fileDataIntegrity = value;
        }

        public string GUID
        {
            get => this._GUID;
            set => this._GUID = value;
        }

        /// <summary>
        /// The setter accepts any string, with no check that the text is numeric or that it is not
        /// "-1".
        /// </summary>
        public string chunkSize
        {
            get => _chunkSize;
            set => _chunkSize = value;
        }

        public string fileSize
        {
            get => _fileSize;
            set => _fileSize = value;
        }

        public string chunkNumber
        {
            get => _chunkNumber;
            set => _chunkNumber = value;
        }

        public string numberOfChunks
        {
            get => _numberOfChunks;
            set => _numberOfChunks = value;
        }

        public string RESUMEUP
        {
            get => _RESUMEUP;
            set => _RESUMEUP = value;
        }

        public string fileDataEncrypt
        {
            get => _fileDataEncrypt;
            set => _fileDataEncrypt = value;
        }

        public string RESUMEGUID
        {
            get => _RESUMEGUID;
            set => _RESUMEGUID = value;
        }

        public string[] fiAry
        {
            get => _fiAry;
            set => _fiAry = value;
        }

        public string g
        {
            get => _g;
            set => _g = value;
        }

        public string p
        {
            get => _p;
            set => _p = value;
        }

        public string zipFileName
        {
            get => _zipFileName;
            set => _zipFileName = value;
        }

        public string fileVirtualPath
        {
            get => _fileVirtualPath;
            set => _fileVirtualPath = value;
        }

        public string[] fileVirtualPathAry
        {
            get => _fileVirtualPathAry;
            set => _fileVirtualPathAry = value;
        }

        public string[] fileOrgNameAry
        {
            get => _fileOrgNameAry;
            set => _fileOrgNameAry = value;
        }

        public string resumeMode
        {
            get => _resumeMode;
            set => _resumeMode = value;
        }

        public string crossDomainZipFileName
        {
            get => _crossDomainZipFileName;
            set => _crossDomainZipFileName = value;
        }

        /// <summary>
        /// Used by ViewerDownloadComplete as the application-state key under which an UploadStatus
        /// is looked up and then removed.
        /// </summary>
        public string viewerGUID
        {
            get => _viewerGUID;
            set => _viewerGUID = value;
        }

        public string documentDomain
        {
            get => _documentDomain;
            set => _documentDomain = value;
        }

        public string viewerPopupInit
        {
            get => _viewerPopupInit;
            set => _viewerPopupInit = value;
        }

        public string dext5Release
        {
            get => _dext5Release;
            set => _dext5Release = value;
        }

        public string downloadUrl
        {
            get => _downloadUrl;
            set => _downloadUrl = value;
        }

        public string fileExt
        {
            get => _fileExt;
            set => _fileExt = value;
        }

        public string skinName
        {
            get => _skinName;
            set => _skinName = value;
        }

        public string urlAddress
        {
            get => _urlAddress;
            set => _urlAddress = value;
        }

        public string[] urlAddressAry
        {
            get => _urlAddressAry;
            set => _urlAddressAry = value;
        }

        public string configFileName
        {
            get => _configFileName;
            set => _configFileName = value;
        }

        public string fileOrgName
        {
            get => _fileOrgName;
            set => _fileOrgName = value;
        }

        public string h5pbeInfo
        {
            get => _h5pbeInfo;
            set => _h5pbeInfo = value;
        }

        public string allowedZeroFileSize
        {
            get => _allowedZeroFileSize;
            set => _allowedZeroFileSize = value;
        }

        public string checkFileExtension
        {
            get => _checkFileExtension;
            set => _checkFileExtension = value;
        }

        public string limitOneFileSize
        {
            get => _limitOneFileSize;
            set => _limitOneFileSize = value;
        }

        public string kcmd
        {
            get => _kcmd;
            set => _kcmd = value;
        }

        public string kFileStartPos
        {
            get => _kFileStartPos;
            set => _kFileStartPos = value;
        }

        public string viewerUrl
        {
            get => _viewerUrl;
            set => _viewerUrl = value;
        }

        public string downloadZipFileName
        {
            get => _downloadZipFileName;
            set => _downloadZipFileName = value;
        }

        public string downloadSizeCheck
        {
            get => _downloadSizeCheck;
            set => _downloadSizeCheck = value;
        }

        public string directDownload
        {
            get => _directDownload;
            set => _directDownload = value;
        }

        public string responseEncrypt
        {
            get => _responseEncrypt;
            set => _responseEncrypt = value;
        }

        /// <summary>
        /// HttpRequest's indexer searches the query string, form, cookies and server variables in
        /// turn, so d00 to d03 count when present in any of them; a null hContext throws a
        /// NullReferenceException here.
        /// </summary>
        public ParamEntity(HttpContext hContext)
        {
            // A single non-empty value among the four is enough to call GetParameter; an empty
            // value counts the same as a missing one.
            if (  !String.IsNullOrEmpty(hContext.Request["d00"])
               || !String.IsNullOrEmpty(hContext.Request["d01"])
               || !String.IsNullOrEmpty(hContext.Request["d02"])
               || !String.IsNullOrEmpty(hContext.Request["d03"])) {
                // The whole HttpContext is passed along, so GetParameter decides for itself which
                // request values to read.
                this.decryptParameter = Dext5Parameter.GetParameter(hContext);
            } else {
                // Keeps the field at an empty string rather than null when none of the four values
                // is sent.
                this.decryptParameter = "";
            }
        }
    }
}
