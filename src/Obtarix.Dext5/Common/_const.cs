/*
 * Groups the download protocol's fixed strings by use: request mode, field name, result marker,
 * download-info record types, log statuses, and error codes with their descriptions. All are
 * compile-time constants, so a changed value reaches callers in other assemblies only when they
 * are rebuilt.
 */
namespace Obtarix.Dext5.Common
{
    /// <summary>
    /// Values that the download code writes as literals elsewhere.
    /// </summary>
    public static class _const
    {
        /// <summary>
        /// A form-feed character used as a separator between values.
        /// </summary>
        public const string TEMP_FILE_SEPERATOR = "\f";

        public static class RequestValue
        {
            public const string MODE_NORMAL = "normal";
        }

        public static class DextField
        {
            public const string CUSTOM_VALUE = "customValue";
        }

        public static class Reason
        {
            public const string FAIL = "[FAIL]";
        }

        public static class DownloadInfo
        {
            /// <summary>
            /// One-letter record types for a written or deleted entry; DELETED is a text suffix.
            /// </summary>
            public const string TYPE_WRITE = "W";
            public const string TYPE_DELETE = "D";
            public const string DELETED = " (Deleted)";
        }

        public static class LogType
        {
            /// <summary>
            /// One-letter log statuses for fail, ready, complete and cancel; NA is the text used
            /// for a value that is not available.
            /// </summary>
            public const string STATUS_FAIL = "F";
            public const string STATUS_READY = "R";
            public const string STATUS_COMPLETE = "E";
            public const string STATUS_CANCEL = "C";
            public const string NA = "N/A";
        }

        public static class Error
        {
            /// <summary>
            /// Each code is "error|" plus three digits. GetFileSize builds the same strings as
            /// literals and adds "|" and the description only when server error messages are on.
            /// </summary>
            public const string INVALID_PARAMETER = "error|009";
            public const string INVALID_PARAMETER_DESC = "Invalid parameter on server";
            public const string NOT_FOUND_FILE = "error|010";
            public const string NOT_FOUND_FILE_DESC = "Not found file on server";
            public const string NOT_ALLOWED_FILE_EXTENSION = "error|012";
            public const string NOT_ALLOWED_FILE_EXTENSION_DESC = "Not allowed file extension";
            public const string NOT_ALLOW_STRING_IN_FILENAME = "error|018";
            public const string NOT_ALLOW_STRING_IN_FILENAME_DESC = "There does not allow the string included in file name";
            public const string NOT_ALLOW_DOWNLOAD_DIRECTORY_PATH = "error|028";
            public const string NOT_ALLOW_DOWNLOAD_DIRECTORY_PATH_DESC = "Not a downloadable path";
            public const string NULL_BYTE_ATTACK_STRING = "error|031";
            public const string NULL_BYTE_ATTACK_STRING_DESC = "The file path contains a null byte attack string";
            public const string INACCESSIBLE_URL = "error|032";
            public const string INACCESSIBLE_URL_DESC = "It is not a downloadable / openable url.";
            public const string SERVER_EXCEPTION = "error|100";
            /// <summary>
            /// Prefixes ending in " : ", each naming a custom event, for the message of an
            /// exception raised there.
            /// </summary>
            public const string OPEN_BEFORE_CUSTOM_EXCEPTION_DESC = "Dext5_OpenDownloadBeforeInitializeEventEx Exception : ";
            public const string OPEN_AFTER_CUSTOM_EXCEPTION_DESC = "Dext5_OpenDownloadPathChangeEventEx Exception : ";
            public const string CUSTOM_EXCEPTION = "error";
        }
    }
}
