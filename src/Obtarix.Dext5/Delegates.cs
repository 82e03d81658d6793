/*
 * Declares the callback signatures the upload and download handlers take. Each non-Ex form
 * receives the HttpContext plus paths and names, while each Ex form and LoggerDelegate receive a
 * single UploadEventEntity.
 */
using System.Web;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5
{
    /// <summary>
    /// The ref parameters let the handler replace the save location and the file name returned to
    /// the client.
    /// </summary>
    public delegate void UploadHandlerBeforeInitializeDelegate(HttpContext context, ref string newFileLocation, ref string responseFileName);
    public delegate void UploadHandlerBeforeInitializeDelegateEx(UploadEventEntity e);
    public delegate void UploadHandlerBeforeCompleteDelegate(HttpContext context, ref string newFileLocation, ref string responseFileServerPath, ref string responseFileName, ref string responseCustomValue);
    public delegate void UploadHandlerBeforeCompleteDelegateEx(UploadEventEntity e);
    public delegate void UploadHandlerDelegate(HttpContext context, string newFileLocation, string responseFileServerPath, string responseFileName);
    public delegate void UploadHandlerDelegateEx(UploadEventEntity e);
    public delegate void OpenDownloadHandlerDelegate(HttpContext context, string[] downloadFilePath, string[] downloadFileName, string[] customValue);
    public delegate void OpenDownloadHandlerDelegateEx(UploadEventEntity e);
    public delegate void OpenDownloadBeforeInitializeDelegateEx(UploadEventEntity e);
    public delegate void OpenDownloadPathChangeDelegateEx(UploadEventEntity e);
    public delegate void LoggerDelegate(UploadEventEntity e);
}
