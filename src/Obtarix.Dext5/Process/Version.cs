/*
 * Exposes three public static version strings, each joined at class initialization from a fixed
 * prefix, an integer's decimal text and a fixed suffix.
 */
using System;

namespace Obtarix.Dext5.Process
{
    public static class Version
    {
        /// <summary>
        /// These are writable static fields, not constants, so any code can replace the string at
        /// runtime.
        /// </summary>
        public static string _EditorServerVersion = "3.5." + 1057868.ToString() + ".1425.02";
        public static string _UploadServerVersion = "2.7." + 1548512.ToString() + ".1555.05";
        public static string _PhotoServerVersion = "2.0." + 1125082.ToString() + ".0933.02";
    }
}
