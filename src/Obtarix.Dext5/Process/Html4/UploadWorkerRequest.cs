/*
 * Makes ASP.NET read the request body from a byte array already in memory instead of from the
 * connection. It reports that array as the whole body, already preloaded. Its length is given as
 * the preloaded length, the total length and the Content-Length header, and both streaming reads
 * return zero so nothing more is taken from the wire. Every other member passes straight to the
 * wrapped worker request, so response output, headers, paths, certificates and connection state
 * all stay with it. The array is fixed at construction, so the wrapper is only correct once the
 * body has been read in full.
 */
using System;
using System.Web;

namespace Obtarix.Dext5.Process.Html4
{
    /// <summary>
    /// The worker request UploadModule puts in the place of the original one once it has read the body:
    /// the body it has buffered is handed on as the entire, preloaded entity body, so the page still gets
    /// the request. Everything else is the original worker request's.
    /// </summary>
    public class UploadWorkerRequest : HttpWorkerRequest
    {
        #region members
        /// <summary>
        /// The worker request for the same connection. Every member outside the entity-body region
        /// delegates to it, so ending the request and sending the response act on the real
        /// connection.
        /// </summary>
        private HttpWorkerRequest _original;
        /// <summary>
        /// The full request body as already read. Its Length is what the preloaded length, the
        /// total length and the Content-Length header all report, so the three always agree.
        /// </summary>
        private byte[] _arr_EntityBody;
        #endregion

        /// <summary>
        /// Neither argument is checked. A null entityBody makes every body member throw, since each
        /// of them reads its Length.
        /// </summary>
        public UploadWorkerRequest(HttpWorkerRequest original, byte[] entityBody)
        {
            _original = original;
            _arr_EntityBody = entityBody;
        }

        #region Entity Body
        /// <summary>
        /// Returns the array itself, so anything a caller writes into it is seen by later calls and
        /// by the copying overload.
        /// </summary>
        public override byte[] GetPreloadedEntityBody()
        {
            return _arr_EntityBody;
        }

        /// <summary>
        /// Copies the whole body into buffer starting at offset and returns the count. The buffer
        /// needs room for offset plus the body length: offset 0 with a 512-byte body needs 512
        /// bytes, or BlockCopy throws.
        /// </summary>
        public override int GetPreloadedEntityBody(byte[] buffer, int offset)
        {
            Buffer.BlockCopy(_arr_EntityBody, 0, buffer, offset, _arr_EntityBody.Length);
            return _arr_EntityBody.Length;
        }

        public override int GetPreloadedEntityBodyLength()
        {
            return _arr_EntityBody.Length;
        }

        public override int GetTotalEntityBodyLength()
        {
            return _arr_EntityBody.Length;
        }

        /// <summary>
        /// Together with the zero returns of ReadEntityBody, this tells the runtime that nothing
        /// remains on the connection, so form and file parsing work from the array alone.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        /// <summary>
        /// Both read overloads report no further data, because everything was handed over as
        /// preloaded.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size)
        {
            return 0;
        }

        public override int ReadEntityBody(byte[] buffer, int offset, int size)
        {
            return 0;
        }

        /// <summary>
        /// Content-Length is answered from the buffered body, so it matches the preloaded length
        /// whatever the client sent. Every other known header, such as Content-Type with its
        /// multipart boundary, comes from the original request.
        /// </summary>
        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentLength)
            {
                return _arr_EntityBody.Length.ToString();
            }
            return _original.GetKnownRequestHeader(index);
        }
        #endregion

        #region Forwarded to the original
        /// <summary>
        /// From here on each member only forwards to the original and adds nothing of its own.
        /// </summary>
        public override void EndOfRequest()
        {
            _original.EndOfRequest();
        }

        public override void FlushResponse(bool finalFlush)
        {
            _original.FlushResponse(finalFlush);
        }

        public override string GetHttpVerbName()
        {
            return _original.GetHttpVerbName();
        }

        public override string GetHttpVersion()
        {
            return _original.GetHttpVersion();
        }

        public override string GetLocalAddress()
        {
            return _original.GetLocalAddress();
        }

        public override int GetLocalPort()
        {
            return _original.GetLocalPort();
        }

        public override string GetQueryString()
        {
            return _original.GetQueryString();
        }

        public override string GetRawUrl()
        {
            return _original.GetRawUrl();
        }

        public override string GetRemoteAddress()
        {
            return _original.GetRemoteAddress();
        }

        public override int GetRemotePort()
        {
            return _original.GetRemotePort();
        }

        public override string GetUriPath()
        {
            return _original.GetUriPath();
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            _original.SendKnownResponseHeader(index, value);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            _original.SendResponseFromFile(handle, offset, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            _original.SendResponseFromFile(filename, offset, length);
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            _original.SendResponseFromMemory(data, length);
        }

        public override void SendResponseFromMemory(IntPtr data, int length)
        {
            _original.SendResponseFromMemory(data, length);
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _original.SendStatus(statusCode, statusDescription);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            _original.SendUnknownResponseHeader(name, value);
        }

        public override void SendCalculatedContentLength(int contentLength)
        {
            _original.SendCalculatedContentLength(contentLength);
        }

        public override void SendCalculatedContentLength(long contentLength)
        {
            _original.SendCalculatedContentLength(contentLength);
        }

        public override void SetEndOfSendNotification(EndOfSendNotification callback, object extraData)
        {
            _original.SetEndOfSendNotification(callback, extraData);
        }

        public override void CloseConnection()
        {
            _original.CloseConnection();
        }

        public override bool HeadersSent()
        {
            return _original.HeadersSent();
        }

        public override bool IsClientConnected()
        {
            return _original.IsClientConnected();
        }

        public override bool IsSecure()
        {
            return _original.IsSecure();
        }

        public override string GetAppPath()
        {
            return _original.GetAppPath();
        }

        public override string GetAppPathTranslated()
        {
            return _original.GetAppPathTranslated();
        }

        public override string GetAppPoolID()
        {
            return _original.GetAppPoolID();
        }

        /// <summary>
        /// This is the original request's own figure and is not tied to the length of the buffered
        /// array.
        /// </summary>
        public override long GetBytesRead()
        {
            return _original.GetBytesRead();
        }

        public override byte[] GetClientCertificate()
        {
            return _original.GetClientCertificate();
        }

        public override byte[] GetClientCertificateBinaryIssuer()
        {
            return _original.GetClientCertificateBinaryIssuer();
        }

        public override int GetClientCertificateEncoding()
        {
            return _original.GetClientCertificateEncoding();
        }

        public override byte[] GetClientCertificatePublicKey()
        {
            return _original.GetClientCertificatePublicKey();
        }

        public override DateTime GetClientCertificateValidFrom()
        {
            return _original.GetClientCertificateValidFrom();
        }

        public override DateTime GetClientCertificateValidUntil()
        {
            return _original.GetClientCertificateValidUntil();
        }

        public override long GetConnectionID()
        {
            return _original.GetConnectionID();
        }

        public override string GetFilePath()
        {
            return _original.GetFilePath();
        }

        public override string GetFilePathTranslated()
        {
            return _original.GetFilePathTranslated();
        }

        public override string GetPathInfo()
        {
            return _original.GetPathInfo();
        }

        public override string GetProtocol()
        {
            return _original.GetProtocol();
        }

        public override byte[] GetQueryStringRawBytes()
        {
            return _original.GetQueryStringRawBytes();
        }

        public override string GetRemoteName()
        {
            return _original.GetRemoteName();
        }

        public override int GetRequestReason()
        {
            return _original.GetRequestReason();
        }

        public override string GetServerName()
        {
            return _original.GetServerName();
        }

        /// <summary>
        /// Server variables are forwarded unchanged, so this class does not rewrite a
        /// content-length value read through here the way GetKnownRequestHeader rewrites
        /// HeaderContentLength.
        /// </summary>
        public override string GetServerVariable(string name)
        {
            return _original.GetServerVariable(name);
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return _original.GetUnknownRequestHeader(name);
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return _original.GetUnknownRequestHeaders();
        }

        public override long GetUrlContextID()
        {
            return _original.GetUrlContextID();
        }

        public override IntPtr GetUserToken()
        {
            return _original.GetUserToken();
        }

        public override IntPtr GetVirtualPathToken()
        {
            return _original.GetVirtualPathToken();
        }

        public override string MapPath(string virtualPath)
        {
            return _original.MapPath(virtualPath);
        }

        public override string MachineConfigPath
        {
            get { return _original.MachineConfigPath; }
        }

        public override string MachineInstallDirectory
        {
            get { return _original.MachineInstallDirectory; }
        }

        public override Guid RequestTraceIdentifier
        {
            get { return _original.RequestTraceIdentifier; }
        }

        public override string RootWebConfigPath
        {
            get { return _original.RootWebConfigPath; }
        }
        #endregion
    }
}
