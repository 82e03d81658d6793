/*
 * An HTTP module that intercepts multipart POST requests carrying a dext5CMD query value at
 * BeginRequest, before any handler reads the body. It keeps per-upload state in application state
 * under the key from the g query value. For "uh4fc" it only estimates the file size from the
 * Content-Length header and the multipart preamble, storing "size|n". For "uploadHtml4Request" it
 * streams the body through FileProcessor into a temp file, updating an "uploading|percent" message
 * as chunks arrive. When it has read body bytes itself, it rewrites private fields of the worker
 * request and HttpRequest by reflection so the rest of the pipeline sees a replacement body.
 * UploadStatus and UploadProgress later read the same application entry.
 */
using Obtarix.Dext5.Process.Html4.Entity;

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;


namespace Obtarix.Dext5.Process.Html4
{
    public class UploadModule : IHttpModule
    {
        /// <summary>
        /// Set on each uploadHtml4Request to the "temp" folder under the current request's mapped
        /// directory; IsInsideFolder checks the temp file name against it.
        /// </summary>
        private String _baseFileLocation = "";
        void IHttpModule.Dispose()
        {
        }

        public UploadModule()
        {
        }


        /// <summary>
        /// All upload work happens in BeginRequest, the first pipeline event, so the module reads
        /// the body before any page or handler does.
        /// </summary>
        void IHttpModule.Init(HttpApplication context)
        {
            context.BeginRequest += new EventHandler(context_BeginRequest);
            context.EndRequest += new EventHandler(context_EndRequest);
        }

        void context_EndRequest(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var context = application.Context;
        }


        void context_BeginRequest(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var context = application.Context;
            

            // Only POST requests are inspected; both command blocks below also require a
            // multipart/form-data content type and differ only in the dext5CMD value.
            if (string.Compare(context.Request.HttpMethod, "POST", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // Becomes true once this module has read body bytes straight from the worker
                // request; that consumption is why the request's body is replaced by reflection
                // afterwards.
                bool isPreloaded = false;

                if (!string.IsNullOrEmpty(context.Request.QueryString["dext5CMD"]) &&
                context.Request.ContentType.StartsWith("multipart/form-data", StringComparison.InvariantCultureIgnoreCase) &&
                context.Request.QueryString["dext5CMD"] == "uh4fc")
                {
                    // The g value keys the status object in application state, where UploadStatus
                    // polls it and UploadProgress finishes the upload.
                    string strGetKey = context.Request.QueryString["g"];
                    Trace.WriteLine("[START Get size] : " + strGetKey + "\n");

                    Entity.UploadStatus status = new Entity.UploadStatus(strGetKey);
                    context.Application.Add(strGetKey, status);
                    // -1 marks the size as not yet known; the catch block sets it to 0 on failure.
                    status.TotalBytes = -1;
                    status.Message = "";

                    // HttpContext implements IServiceProvider, which exposes the raw worker
                    // request so the body can be read directly instead of through HttpRequest.
                    HttpWorkerRequest r = (HttpWorkerRequest)((IServiceProvider)application.Context).GetService(typeof(HttpWorkerRequest));

                    long contentLenth = Int64.Parse(r.GetKnownRequestHeader(HttpWorkerRequest.HeaderContentLength));
                    if (r.HasEntityBody())
                    {
                        // Here the processor is only asked for the field separator and the data
                        // start offset, so no file paths are given.
                        FileProcessor p = new FileProcessor("", "");

                        try
                        {
                            byte[] preloadBuffer = r.GetPreloadedEntityBody();
                            int startLocation = 0;
                            if (preloadBuffer == null)
                            {
                                preloadBuffer = new byte[0];
                            }
                            else
                            {
                                p.GetFieldSeperators(ref preloadBuffer);
                                // An offset found from the "Content-Type: " marker; a result of 0
                                // makes the block below read more of the body and search again.
                                startLocation = p.GetProcessBufferStartLocation(ref preloadBuffer, true, "Content-Type: ");
                            }

                            if ((r.IsEntireEntityBodyIsPreloaded() == false) && (startLocation == 0))
                            {
                                // Up to 10485760 bytes (10 MB) are read in one call so the part
                                // headers can be found when the preload was too short; the bytes
                                // are only inspected, not kept.
                                byte[] processBuffer = new byte[10485760];
                                r.ReadEntityBody(processBuffer, processBuffer.Length);
                                isPreloaded = true;

                                if (string.IsNullOrEmpty(p.FieldSeperator))
                                {
                                    p.GetFieldSeperators(ref processBuffer);
                                }

                                startLocation = p.GetProcessBufferStartLocation(ref processBuffer, true, "Content-Type: ");
                            }

                            // Removes the preamble, the closing separator and the 6 characters of
                            // "--\r\n\r\n"; e.g. Content-Length 10000, startLocation 200 and a
                            // 40-character separator give 10000 - 200 - 40 - 6 = 9754.
                            contentLenth = contentLenth - startLocation - p.FieldSeperator.Length - "--\r\n\r\n".Length;
                            // "size|n" is the text a polling client receives through UploadStatus.
                            status.Message = "size|" + contentLenth.ToString();
                            status.TotalBytes = contentLenth;

                            Trace.WriteLine("[GetSize] : " + contentLenth.ToString() + "\n");
                        }
                        catch (Exception ex)
                        {
                            // A parsing failure becomes an error|015 status with TotalBytes 0
                            // instead of leaving the module as an exception.
                            status.Message = "error|015|Http Module Error - " + ex.Message;
                            status.TotalBytes = 0;
                        }
                        finally
                        {
                            p.CloseStreams();
                        }
                    }

                    // Part of the body was consumed, so the request gets a replacement body from
                    // memoryStreamReceiveBuffer; that stream is never written here, so downstream
                    // code sees a body of length 0. The loop walks the worker request's type
                    // hierarchy until it reaches a host type whose private fields it sets.
                    if (isPreloaded)
                    {
                        Type type2 = r.GetType();
                        BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;


                        MemoryStream memoryStreamReceiveBuffer = new MemoryStream();

                        int count = 0;
                        while (type2 != null)
                        {
                            string strFullname;

                            count++;
                            strFullname = type2.FullName;

                            Trace.WriteLine("[[RUN loop Get size] : " + type2.FullName + "\n");


                            // ISAPI host: the preload fields point at the replacement buffer and
                            // are marked as already read, and HttpRequest's cached _contentLength
                            // is set to match.
                            if (string.Compare(strFullname, "System.Web.Hosting.ISAPIWorkerRequest", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                Trace.WriteLine("[[RUN loop] : AAAA\n");
                                type2.GetField("_contentAvailLength", bindingFlags).SetValue(r, (int)memoryStreamReceiveBuffer.Length);
                                type2.GetField("_contentTotalLength", bindingFlags).SetValue(r, (int)memoryStreamReceiveBuffer.Length);
                                type2.GetField("_preloadedContent", bindingFlags).SetValue(r, memoryStreamReceiveBuffer.GetBuffer());
                                type2.GetField("_preloadedContentRead", bindingFlags).SetValue(r, true);
                                application.Context.Request.GetType().GetField("_contentLength", bindingFlags).SetValue(application.Request, (int)memoryStreamReceiveBuffer.Length);
                                break;
                            }
                            else if (string.Compare(strFullname, "System.Web.Hosting.IIS7WorkerRequest", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                Trace.WriteLine("[[RUN loop] : BBBB\n");
                                type2 = type2.BaseType;
                                UploadWorkerRequest wr = new UploadWorkerRequest(r, memoryStreamReceiveBuffer.GetBuffer());
                                BindingFlags NpbindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
                                application.Context.Request.GetType().GetField("_wr", NpbindingFlags).SetValue(application.Context.Request, wr);
                                application.Context.Request.GetType().GetField("_contentLength", NpbindingFlags).SetValue(application.Request, (int)memoryStreamReceiveBuffer.Length);
                                break;
                            }
                            else if (string.Compare(strFullname, "Microsoft.VisualStudio.WebHost.Request", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                // type2 is not advanced in this branch, so the same assignments
                                // repeat until count passes 1000 and the break ends the loop.
                                Trace.WriteLine("[[RUN loop] : " + type2.BaseType + "\n");
                                type2.GetField("_contentLength", bindingFlags).SetValue(r, (int)memoryStreamReceiveBuffer.Length);
                                type2.GetField("_preloadedContent", bindingFlags).SetValue(r, memoryStreamReceiveBuffer.GetBuffer());
                                type2.GetField("_preloadedContentLength", bindingFlags).SetValue(r, (int)memoryStreamReceiveBuffer.Length);
                                application.Context.Request.GetType().GetField("_contentLength", bindingFlags).SetValue(application.Request, (int)memoryStreamReceiveBuffer.Length);

                                if (count > 1000)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // Any other type: step to its base type and set the same field
                                // names there.
                                Trace.WriteLine("[[RUN loop] : DDDD\n");
                                type2 = type2.BaseType;
                                type2.GetField("_contentLength", bindingFlags).SetValue(r, (int)memoryStreamReceiveBuffer.Length);
                                type2.GetField("_preloadedContent", bindingFlags).SetValue(r, memoryStreamReceiveBuffer.GetBuffer());
                                type2.GetField("_preloadedContentLength", bindingFlags).SetValue(r, (int)memoryStreamReceiveBuffer.Length);
                                application.Context.Request.GetType().GetField("_contentLength", bindingFlags).SetValue(application.Request, (int)memoryStreamReceiveBuffer.Length);
                            }
                        }
                    }
                    Trace.WriteLine("[END Get size] : " + strGetKey + "\n");
                }






                // Full upload: the multipart body is streamed through FileProcessor into a temp
                // file named after the g key, with progress kept in application state.
                if (!string.IsNullOrEmpty(context.Request.QueryString["dext5CMD"]) &&
                    context.Request.ContentType.StartsWith("multipart/form-data", StringComparison.InvariantCultureIgnoreCase) &&
                    context.Request.QueryString["dext5CMD"] == "uploadHtml4Request")
                {
                    _baseFileLocation = Path.Combine(HttpContext.Current.Server.MapPath("./"), "temp");
                    string strGetKey = context.Request.QueryString["g"];

                    // Rejects a key whose file name would resolve outside the temp folder. An
                    // error status is still stored so a poller for that key sees the failure.
                    if (!IsInsideFolder(_baseFileLocation, strGetKey + ".tmp"))
                    {
                        Entity.UploadStatus invalidStatus = new Entity.UploadStatus(strGetKey);
                        invalidStatus.Message = "error|015|Http Module Error - Invalid upload key";
                        context.Application.Add(strGetKey, invalidStatus);
                        return;
                    }

                    FileProcessor _Processor = new FileProcessor(_baseFileLocation, strGetKey + ".tmp");
                    // This status is only placed in application state once the request has a body;
                    // otherwise it is dropped.
                    Entity.UploadStatus status = new Entity.UploadStatus(strGetKey);

                    HttpWorkerRequest r = (HttpWorkerRequest)((IServiceProvider)context).GetService(typeof(HttpWorkerRequest));


                    if (r.HasEntityBody())
                    {
                        var memorySteamReceiveBuffer = new MemoryStream();
                        try
                        { 
                            context.Application.Add(strGetKey, status);
                            status.Message = "uploading|0";


                            // TotalBytes is the whole Content-Length including part headers and
                            // boundaries, so the percentage counts raw body bytes, not file bytes.
                            long contentLenth = Int64.Parse(r.GetKnownRequestHeader(HttpWorkerRequest.HeaderContentLength));

                            status.TotalBytes = contentLenth;
                            long readSize = 0;
                            // Per-read chunk size; near the end of the body it shrinks to the
                            // remaining byte count and never grows back.
                            int maxsize = 10485760; //10MB
                            

                            byte[] preloadBuffer = r.GetPreloadedEntityBody();

                            if (preloadBuffer == null)
                            {
                                preloadBuffer = new byte[0];
                            }
                            else
                            {
                                _Processor.GetFieldSeperators(ref preloadBuffer);
                                // Preloaded bytes get the same processing as later chunks and
                                // count toward progress before any further read.
                                _Processor.ProcessBuffer(ref preloadBuffer, true, "Content-Type: ", ref memorySteamReceiveBuffer);
                                status.CurrentBytesTransfered += preloadBuffer.Length;
                                // Rounded up; e.g. 2501 of 10000 bytes gives 25.01, reported as
                                // "uploading|26".
                                status.Message = "uploading|" + Math.Ceiling((double)status.CurrentBytesTransfered / (double)status.TotalBytes * 100).ToString();
                            }

                            if (r.IsEntireEntityBodyIsPreloaded() == false)
                            {
                                while (true)
                                {
                                    // A disconnect or a cancel flag set on the shared status
                                    // object throws, so the catch records the message and finally
                                    // still runs.
                                    if (r.IsClientConnected() == false)
                                    {
                                        throw new Exception("The Application was disconnected");
                                    }
                                    // ***cancel값 확인.
                                    if (status.CloseConnection)
                                    {
                                        status.Message = "cancel";
                                        throw new Exception("The Application was disconnected"); // exception 발생으로 Connection을 끊는다.
                                    }
                                    // E.g. TotalBytes 26214400 with 20971520 counted leaves
                                    // 5242880, which is below 10485760, so the next read asks for
                                    // 5242880 bytes.
                                    long remainingSizeVal = status.TotalBytes - status.CurrentBytesTransfered;
                                    if (remainingSizeVal < maxsize)
                                    {
                                        maxsize = (int)remainingSizeVal;
                                    }

                                    // Zero remaining means the whole Content-Length has been
                                    // counted.
                                    if (maxsize == 0)
                                    {
                                        break;
                                    }

                                    byte[] subbytes = new byte[maxsize];
                                    readSize = r.ReadEntityBody(subbytes, subbytes.Length);
                                    // Trimmed to the bytes actually read, so ProcessBuffer and the
                                    // progress count never see the unused tail of the array.
                                    Array.Resize(ref subbytes, (int)readSize);
                                    isPreloaded = true;

                                    // If the preload was missing, the separator is taken from the
                                    // first chunk read here.
                                    if (string.IsNullOrEmpty(_Processor.FieldSeperator))
                                    {
                                        _Processor.GetFieldSeperators(ref subbytes);
                                    }
                                    _Processor.ProcessBuffer(ref subbytes, true, "Content-Type: ", ref memorySteamReceiveBuffer);
                                    status.CurrentBytesTransfered += subbytes.Length;
                                    status.Message = "uploading|" + Math.Ceiling((double)status.CurrentBytesTransfered / (double)status.TotalBytes * 100).ToString();

                                    // A 0-byte read ends the loop even if fewer than TotalBytes
                                    // arrived.
                                    if (readSize == 0)
                                    {
                                        break;
                                    }
                                }
                            }

                            // The first finished file becomes the temp file that UploadProgress
                            // later moves to its final location.
                            status.TempFileName = _Processor.FinishedFiles[0];
                        }
                        catch (Exception ex)
                        {
                            // Any failure, including disconnect and cancel, replaces the progress
                            // text with an error|015 message for the poller.
                            status.Message = "error|015|Http Module Error - " + ex.Message;
                        }
                        finally
                        {
                            // Temp file streams are closed first; then, if this module read from
                            // the worker, the request body is replaced as in the size step.
                            _Processor.CloseStreams();
                            if (isPreloaded)
                            {
                                Type type2 = r.GetType();
                                BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
                                while (type2 != null)
                                {
                                    string strFullname;
                                    strFullname = type2.FullName;
                                    Trace.WriteLine("[DEXT5 Check UploadFile] : " + type2.FullName);
                                    // ISAPI is matched by substring here and handled like the
                                    // integrated host, by swapping _wr. Each reflection attempt
                                    // below sits in an empty catch, so a missing field leaves the
                                    // request as it was without stopping the module.
                                    if (strFullname.IndexOf("System.Web.Hosting.ISAPIWorkerRequest") > -1)
                                    {
                                        try
                                        {
                                            type2 = type2.BaseType;

                                            UploadWorkerRequest wr = new UploadWorkerRequest(r, memorySteamReceiveBuffer.GetBuffer());
                                            BindingFlags NpbindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
                                            context.Request.GetType().GetField("_wr", NpbindingFlags).SetValue(context.Request, wr);
                                            context.Request.GetType().GetField("_contentLength", NpbindingFlags).SetValue(application.Request, (int)memorySteamReceiveBuffer.Length);
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                        break;
                                    }
                                    else if (string.Compare(strFullname, "System.Web.Hosting.IIS7WorkerRequest", StringComparison.InvariantCultureIgnoreCase) == 0)
                                    {
                                        try
                                        {
                                            type2 = type2.BaseType;
                                            UploadWorkerRequest wr = new UploadWorkerRequest(r, memorySteamReceiveBuffer.GetBuffer());
                                            BindingFlags NpbindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
                                            context.Request.GetType().GetField("_wr", NpbindingFlags).SetValue(context.Request, wr);
                                            context.Request.GetType().GetField("_contentLength", NpbindingFlags).SetValue(application.Request, (int)memorySteamReceiveBuffer.Length);
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                        break;
                                    }
                                    else if (string.Compare(strFullname, "Microsoft.VisualStudio.WebHost.Request", StringComparison.InvariantCultureIgnoreCase) == 0)
                                    {
                                        try
                                        {
                                            // Development server host: fields are set on the
                                            // current type, then the loop ends.
                                            type2.GetField("_contentLength", bindingFlags).SetValue(r, (int)memorySteamReceiveBuffer.Length);
                                            type2.GetField("_preloadedContent", bindingFlags).SetValue(r, memorySteamReceiveBuffer.GetBuffer());
                                            type2.GetField("_preloadedContentLength", bindingFlags).SetValue(r, (int)memorySteamReceiveBuffer.Length);
                                            context.Request.GetType().GetField("_contentLength", bindingFlags).SetValue(application.Request, (int)memorySteamReceiveBuffer.Length);
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Otherwise step to the base type and try the same
                                            // field names there.
                                            type2 = type2.BaseType;
                                            type2.GetField("_contentLength", bindingFlags).SetValue(r, (int)memorySteamReceiveBuffer.Length);
                                            type2.GetField("_preloadedContent", bindingFlags).SetValue(r, memorySteamReceiveBuffer.GetBuffer());
                                            type2.GetField("_preloadedContentLength", bindingFlags).SetValue(r, (int)memorySteamReceiveBuffer.Length);
                                            context.Request.GetType().GetField("_contentLength", bindingFlags).SetValue(application.Request, (int)memorySteamReceiveBuffer.Length);
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                    // The walk also stops at the HttpWorkerRequest base or once
                                    // the message holds "|100", e.g. "uploading|100" after the
                                    // whole body was counted.
                                    if (type2.FullName == "System.Web.HttpWorkerRequest" || status.Message.IndexOf("|100") > -1)
                                    {
                                        break;
                                    }
                                }
                                // A null type2 means the hierarchy ran out without a known host
                                // type; this is reported as an unsupported platform.
                                if (type2 == null)
                                {
                                    status.Message = "error|015|Http Module Error - Unsupported Platform";
                                }
                            }
                        }

                        // Naming rules parsed from the form are copied onto the status so
                        // UploadProgress can pass them to GetFileLocationInfo.
                        status.FileName = _Processor.FileName;
                        status.FolderNameRule = _Processor.FolderNameRule;
                        status.FileNameRule = _Processor.FileNameRule;
                        status.FileNameRuleEx = _Processor.FileNameRuleEx;
                        status.D5_prefix = _Processor.D5_prefix;
                        status.D5_subfix = _Processor.D5_subfix;

                        // Disposed only after the copies above, because those values are read from
                        // the processor.
                        _Processor.Dispose();
                        memorySteamReceiveBuffer.Dispose();
                    }
                }
            }
        }


        private static bool IsInsideFolder(string baseFolder, string fileName)
        {
            try
            {
                // The trailing separator prevents prefix matches on sibling folders: with base
                // C:\site\temp, a key "..\web" resolves to C:\site\web.tmp, and
                // C:\site\temp2\x.tmp would also fail against "C:\site\temp\".
                string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(baseFolder, fileName));
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Invalid path characters and other path errors count as outside the folder.
                return false;
            }
        }

        /// <summary>
        /// Reads maxRequestLength (in kilobytes) from the httpRuntime configuration section,
        /// falling back to 1024 when the section isn't an HttpRuntimeSection.
        /// </summary>
        private int GetMaxRequestLength(HttpContext context)
        {
            const int DefaultMaxRequestLength = 1024;
            object section = context.GetSection("system.web/httpRuntime");
            HttpRuntimeSection runtimeSection = section as HttpRuntimeSection;
            if (runtimeSection != null)
                return runtimeSection.MaxRequestLength;
            return DefaultMaxRequestLength;
        }
    }
}
