/*
 * Holds one upload's byte counters, connection flag, temp file name and the naming fields read
 * from its form, all as plain settable properties with no checks.
 */
using System;

namespace Obtarix.Dext5.Process.Html4.Entity
{
    /// <summary>
    /// Progress record of one legacy-browser upload, kept in Application state under its key.
    /// </summary>
    public class UploadStatus
    {
        public UploadStatus()
        {
        }

        /// <summary>
        /// Sets only the key; every other property starts at its default.
        /// </summary>
        public UploadStatus(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
        public string Message { get; set; }
        public long TotalBytes { get; set; }
        public long CurrentBytesTransfered { get; set; }
        public bool CloseConnection { get; set; }
        public string TempFileName { get; set; }

        /// <summary>
        /// These have the same names as the FileProcessor properties that read these form fields.
        /// </summary>
        public string FileName { get; set; }
        public string FolderNameRule { get; set; }
        public string FileNameRule { get; set; }
        public string FileNameRuleEx { get; set; }
        public string D5_prefix { get; set; }
        public string D5_subfix { get; set; }
    }
}
