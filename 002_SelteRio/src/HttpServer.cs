/*
 * Runs an HTTP file and data server on one local endpoint. start opens the listener and a
 * background thread whose run loop accepts each request and handles it on a pool task. Ordinary
 * requests are routed by path prefix to handlers that serve files under the base directory
 * (generating the iPXE boot script), hash lists as cached JSON, whole VHD disk files and writeback
 * files. WebSocket requests are only closed. stop tears the listener down and clears the shared
 * field, which ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using wLibrary;
using Newtonsoft.Json;
using System.IO;

namespace SelteRio
{
    public class HttpServer
    {
        /// <summary>
        /// Shared by start, stop and the accept thread; stop sets it to null, which is what makes
        /// run's loop condition false.
        /// </summary>
        private HttpListener httpListener;

        public void start(System.Net.IPEndPoint localIpEndPoint)
        {
            try
            {
                httpListener = new HttpListener();
                httpListener.Prefixes.Add(String.Format("http://{0}:{1}/", localIpEndPoint.Address.Equals(System.Net.IPAddress.Any) ? "*" : localIpEndPoint.Address.ToString(), localIpEndPoint.Port));
                httpListener.Start();

                // A background thread does not keep the process alive at exit.
                new Thread(run) { IsBackground = true, Name = "HttpServer" }.Start();

                Import.writeLog(String.Format("HTTP server is started! {0}", localIpEndPoint));
            }
            catch (Exception ex) { Import.writeLog(ex, String.Format("HTTP server failed to start! {0}", localIpEndPoint)); }
        }

        public void stop()
        {
            try
            {
                // Both calls are null-conditional and any exception is swallowed, so stop can be
                // called before start or twice.
                httpListener?.Abort();
                httpListener?.Stop();
                httpListener = null;
            }
            catch { }
        }

        private void run()
        {
            // Re-checked after each accept; once stop has cleared the field the loop ends.
            while (httpListener?.IsListening == true)
            {
                try
                {
                    // GetContext blocks until a request arrives; when the listener is torn down it
                    // throws, the outer catch swallows it and the loop condition is checked again.
                    var context = httpListener.GetContext();

                    // Each request is handled on a pool task, so a long file transfer does not
                    // hold up accepting the next request.
                    Task.Run(() =>
                    {
                        if (!context.Request.IsWebSocketRequest)
                        {
                            try
                            {
                                onAccepted(context);
                            }
                            catch (Exception ex)
                            {
                                // Logs remote endpoint, method, path, HResult in hex, exception
                                // type, message and stack trace; each recovery step has its own
                                // try so a failure in one still lets the next run.
                                try { Import.writeLog(String.Format("HTTP Error {0} {1} {2}{3}0x{4:X8} {5}: {6}{7}{8}", context.Request.RemoteEndPoint, context.Request.HttpMethod, context.Request.Url.AbsolutePath, Environment.NewLine, ex.HResult, ex.GetType(), ex.Message, Environment.NewLine, ex.StackTrace)); }
                                catch { }

                                // Setting the status can fail once headers have already gone out
                                // during a partial transfer; the close below is still attempted.
                                try { context.Response.StatusCode = 503; }
                                catch { }

                                try { context.Response.Close(); }
                                catch { }
                            }
                        }
                        else
                        {
                            try
                            {
                                onReceived(context);
                            }
                            catch
                            {
                                try { context.Response.Close(); }
                                catch { }
                            }
                        }
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// One cache per hasher key and updater flag, e.g. "abc_0" and "abc_1", shared by
        /// concurrent GetHashes requests.
        /// </summary>
        private ConcurrentDictionary<string, wIntervalDataCache<string>> getHashesDataCacheMap = new ConcurrentDictionary<string, wIntervalDataCache<string>>();

        private void onAccepted(HttpListenerContext context)
        {
            // AbsolutePath excludes the query string, so routing only looks at the path.
            var url = context.Request.Url.AbsolutePath;

            // Matching is by case-sensitive prefix, so "/Core/GetHashesX" is routed here as well.
            if (url.StartsWith("/Core/GetHashes"))
            {
                onAccepted_GetHashes(context);
            }
            else if (url.StartsWith("/Dump") || url.StartsWith("/EvriVex/") || url.StartsWith("/EvriVex_Debug/") || url.StartsWith("/PXE/"))
            {
                onAccepted_FileRequest(context);
            }
            else if (url.StartsWith("/VhdFile"))
            {
                onAccepted_VhdFile(context);
            }
            else if (url.StartsWith("/Writeback"))
            {
                onAccepted_Writeback(context);
            }
            else
            {
                // Any path with no matching prefix gets 403.
                context.Response.StatusCode = 403; // Forbidden
                context.Response.Close();
            }
        }

        private void onAccepted_FileRequest(HttpListenerContext context)
        {
            var url = context.Request.Url.AbsolutePath;
            // The route's folder, e.g. "EvriVex/"; /Dump serves from the base directory itself.
            var folder = url.StartsWith("/Dump") ? "" : url.Substring(1, url.IndexOf('/', 1));

            if (url.StartsWith("/Dump"))
            {
                // Strips "/Dump", e.g. "/Dump/a.dmp" becomes "/a.dmp"; only names ending in ".dmp"
                // or ".log" (case-sensitive) go on.
                url = url.Substring(5);

                if (!url.EndsWith(".dmp") && !url.EndsWith(".log"))
                {
                    context.Response.StatusCode = 404; // Not Found
                    context.Response.Close();
                    return;
                }
            }

            // Slashes become backslashes and escapes are decoded, e.g. "/PXE/boot%20x.bin" becomes
            // "PXE\boot x.bin" appended to wCommon.baseDirectory.
            var filePath = wCommon.baseDirectory + Uri.UnescapeDataString(url.Substring(1).Replace('/', '\\'));

            Import.writeLog(String.Format("HTTP Request {0} {1} ({2})", context.Request.RemoteEndPoint, context.Request.HttpMethod, filePath));

            // Checked before the boot.ipxe branch, so the generated script is only served for
            // paths inside the route's folder.
            if (!isInsideBaseDirectory(filePath, folder))
            {
                context.Response.StatusCode = 404; // Not Found
                context.Response.Close();
                return;
            }

            // No boot.ipxe file needs to exist on disk; the script is built per request. The
            // client is looked up by its IP as a uint, "--no-describe" is added unless that
            // client's connection type is iSCSI, and the target address is the local address this
            // request arrived on.
            if (filePath.EndsWith("boot.ipxe", StringComparison.OrdinalIgnoreCase))
            {
                var clientIp = wCommon.ipAddressToIpUInt(context.Request.RemoteEndPoint?.Address);
                var client = App.store?.getClientByAddressIp(clientIp);

                responseText(context,
                    "#!ipxe\r\n" +
                    "set initiator-iqn iqn.2010-04.org.ipxe:syravan_${net0/busid:hexraw}_${mac:hexraw}\r\n" +
                    $"sanboot{(client?.connectionType == ObvaZa.ConnectionType.iSCSI ? "" : " --no-describe")} iscsi:{context.Request.LocalEndPoint.Address}::::iqn.2020-11.kr.co.torremex\r\n" +
                    "reboot");
                return;
            }

            // Existence is checked only after the boot.ipxe branch, since that script has no file
            // behind it.
            var file = new wFileInfo(filePath);

            if (!file.existsAndIsFile)
            {
                context.Response.StatusCode = 404; // Not Found
                context.Response.Close();
                return;
            }

            // The MIME type is derived from the file extension.
            var fileMimeType = MimeMapping.GetMimeMapping(filePath);

            switch (context.Request.HttpMethod)
            {
                // HEAD reports the size and advertises byte ranges without opening the file.
                case "HEAD":
                    {
                        context.Response.StatusCode = 200; // OK
                        context.Response.ContentLength64 = file.length;
                        context.Response.AddHeader("Accept-Ranges", "bytes");
                        context.Response.AddHeader("Content-Type", fileMimeType);
                        context.Response.Close();
                        return;
                    }
                case "GET":
                    break;
                // Anything other than HEAD or GET gets 405.
                default:
                    {
                        context.Response.StatusCode = 405; // Method Not Allowed
                        context.Response.Close();
                        return;
                    }
            }

            // The header is lowercased before parsing; a request without one passes null.
            var range = HttpRange.parse(context.Request.Headers.Get("Range")?.ToLowerInvariant());

            // A range is rejected when it has no end, ends at or past the last byte, or is longer
            // than 65536 bytes, so a partial reply never allocates more than that.
            if (range != null && (range.end == null || range.end >= file.length || range.length > 65536))
            {
                context.Response.StatusCode = 400; // Bad Request
                context.Response.Close();
                return;
            }

            // FileShare.ReadWrite lets the file be served while another process holds it open for
            // writing.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (range != null)
                {
                    fileStream.Position = range.begin;

                    // Read may return fewer bytes than asked, so Content-Length uses the actual
                    // count, while Content-Range still echoes the requested begin and end.
                    var fileData = new byte[range.length];
                    var fileDataLength = fileStream.Read(fileData, 0, fileData.Length);

                    context.Response.StatusCode = 206; // Partial Content
                    context.Response.ContentLength64 = fileDataLength;
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + HttpUtility.UrlEncode(Path.GetFileName(filePath)) + "\"");
                    context.Response.AddHeader("Content-Range", $"bytes {range.begin}-{range.end}/{file.length}");
                    context.Response.AddHeader("Content-Type", "application/octet-stream");

                    context.Response.OutputStream.Write(fileData, 0, fileDataLength);
                    context.Response.Close();
                }
                else
                {
                    context.Response.StatusCode = 200; // OK
                    context.Response.ContentLength64 = fileStream.Length;
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + HttpUtility.UrlEncode(Path.GetFileName(filePath)) + "\"");
                    context.Response.AddHeader("Content-Type", fileMimeType);

                    // Without a range the whole file is streamed through a 4 MiB copy buffer.
                    fileStream.CopyTo(context.Response.OutputStream, 4 * 1024 * 1024);
                    context.Response.Close();
                }
            }
        }

        private void onAccepted_GetHashes(HttpListenerContext context)
        {
            string key;
            string isFromUpdater;

            var parameters = new HttpKeyValues(context);

            parameters.TryGetValue("ver", out string ver);
            parameters.TryGetValue("key", out key);
            parameters.TryGetValue("isFromUpdater", out isFromUpdater);

            // ver must be non-blank, though it is not otherwise used here; key must be non-blank
            // after trimming; isFromUpdater must be exactly one character.
            if (ver == null || ver.Trim().Length == 0 || key == null || (key = key.Trim()).Length == 0 || isFromUpdater?.Length != 1)
            {
                context.Response.StatusCode = 400; // Bad Request
                context.Response.Close();
                return;
            }

            // Any flag other than "0" counts as true, e.g. key "abc" with isFromUpdater "y" gives
            // "abc_1".
            var cacheKey = $"{key}_{(isFromUpdater != "0" ? 1 : 0)}";

            // A cache is created only for keys wHasher currently knows, so unknown keys get 400
            // and add no entry to the map.
            if (!getHashesDataCacheMap.TryGetValue(cacheKey, out var cache))
            {
                if (wHasher.get(key) == null)
                {
                    context.Response.StatusCode = 400; // Bad Request
                    context.Response.Close();
                    return;
                }

                getHashesDataCacheMap[cacheKey] = cache = new wIntervalDataCache<string>();
            }

            // The refresh function receives the previous JSON and returns it unchanged if the
            // hasher has since gone, so clients keep the last known list.
            var json = cache.get(1000, old =>
            {
                var hasher = wHasher.get(key);

                if (hasher == null)
                    return old;

                return JsonConvert.SerializeObject(hasher.get(isFromUpdater != "0", false));
            });

            // A null or empty result is reported as 404 rather than an empty body.
            if (String.IsNullOrEmpty(json))
            {
                context.Response.StatusCode = 404; // Not Found
                context.Response.Close();
                return;
            }

            // Set before responseText, which adds its plain-text type only when none is present.
            context.Response.AddHeader("Content-Type", "application/json");
            responseText(context, json);
        }

        private void onAccepted_VhdFile(HttpListenerContext context)
        {
            var parameters = new HttpKeyValues(context);

            parameters.TryGetValue("fileName", out string fileName);

            if (String.IsNullOrEmpty(fileName))
            {
                context.Response.StatusCode = 400; // Bad Request
                context.Response.Close();
                return;
            }

            Import.writeLog(String.Format("HTTP Request {0} {1} ({2})", context.Request.RemoteEndPoint, context.Request.HttpMethod, fileName));

            // The query value is used as a full path, but only paths that match a File-type disk
            // in the store are served.
            var file = new wFileInfo(fileName);

            // The path comparison ignores case; a null store or disk list, no match or a missing
            // file all give 404.
            if (App.store?.disks?.Exists(i => i.type == ObvaZa.Disk.Type.File && i.path.Equals(fileName, StringComparison.OrdinalIgnoreCase)) != true || !file.existsAndIsFile)
            {
                context.Response.StatusCode = 404; // Not Found
                context.Response.Close();
                return;
            }

            // The method is checked after existence, so a non-GET request for an unknown file gets
            // 404, not 405.
            if (context.Request.HttpMethod != "GET")
            {
                context.Response.StatusCode = 405; // Method Not Allowed
                context.Response.Close();
                return;
            }

            try
            {
                // The counter stays raised for the length of the transfer; finally lowers it even
                // when the copy throws.
                Interlocked.Increment(ref DiskFiles.uploadCount);

                using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    context.Response.StatusCode = 200; // OK
                    context.Response.ContentLength64 = fileStream.Length;
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + HttpUtility.UrlEncode(Path.GetFileName(fileName)) + "\"");
                    context.Response.AddHeader("Content-Type", "application/octet-stream");
                    context.Response.AddHeader("FileSize", fileStream.Length.ToString());
                    // "r" gives the RFC 1123 date for the standard header; LastWriteTimeUtc
                    // carries the same instant as raw ticks.
                    context.Response.AddHeader("Last-Modified", file.lastWriteTimeUtc.ToString("r"));
                    context.Response.AddHeader("LastWriteTimeUtc", file.lastWriteTimeUtc.Ticks.ToString());

                    fileStream.CopyTo(context.Response.OutputStream, 4 * 1024 * 1024);
                    context.Response.Close();
                }
            }
            finally
            {
                Interlocked.Decrement(ref DiskFiles.uploadCount);
            }
        }

        private void onAccepted_Writeback(HttpListenerContext context)
        {
            var parameters = new HttpKeyValues(context);

            ObvaZa.Disk disk;

            // The conditions short-circuit: diskKey must be present, parse as a long and name a
            // File-type disk, or the reply is 400.
            if (!parameters.TryGetValue("diskKey", out var diskKeyText) || !long.TryParse(diskKeyText, out var diskKey) || (disk = App.store?.getDisk(diskKey)) == null || disk.type != ObvaZa.Disk.Type.File)
            {
                context.Response.StatusCode = 400; // Bad Request
                context.Response.Close();
                return;
            }

            // Only the last path segment is kept, e.g. "/Writeback/sub/a.vhd" gives "a.vhd", so
            // directory parts in the URL do not change where the file is looked up.
            var fileName = Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(1).Replace('/', '\\')));

            Import.writeLog(String.Format("HTTP Request {0} {1} ({2})", context.Request.RemoteEndPoint, context.Request.HttpMethod, fileName));

            if (!fileName.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 400; // Bad Request
                context.Response.Close();
                return;
            }

            // The disk's own file directory is tried first, then the store's writeback path; the
            // name wFileInfo reports for the match is what gets opened.
            var file = new wFileInfo(disk.fileDirectory + fileName);

            if (file.existsAndIsFile)
                fileName = file.fileName;
            else
            {
                file = new wFileInfo(App.store?.getWritebackPath() + fileName);

                if (file.existsAndIsFile)
                    fileName = file.fileName;
                else
                {
                    context.Response.StatusCode = 404; // Not Found
                    context.Response.Close();
                    return;
                }
            }

            // As with VhdFile, existence is decided before the method, so a missing file answers
            // 404 for any method.
            if (context.Request.HttpMethod != "GET")
            {
                context.Response.StatusCode = 405; // Method Not Allowed
                context.Response.Close();
                return;
            }

            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                context.Response.StatusCode = 200; // OK
                context.Response.ContentLength64 = fileStream.Length;
                context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + HttpUtility.UrlEncode(Path.GetFileName(fileName)) + "\"");
                context.Response.AddHeader("Content-Type", "application/octet-stream");
                context.Response.AddHeader("FileSize", fileStream.Length.ToString());
                context.Response.AddHeader("Last-Modified", file.lastWriteTimeUtc.ToString("r"));
                context.Response.AddHeader("LastWriteTimeUtc", file.lastWriteTimeUtc.Ticks.ToString());

                fileStream.CopyTo(context.Response.OutputStream, 4 * 1024 * 1024);
                context.Response.Close();
            }
        }

        /// <summary>
        /// With an empty wCommon.baseDirectory the base is the current directory. GetFullPath
        /// resolves ".." segments, so "PXE\..\x" resolves outside "…\PXE\" and fails; any
        /// exception, such as from invalid path characters, also counts as outside.
        /// </summary>
        private static bool isInsideBaseDirectory(string path, string folder)
        {
            try
            {
                var basePath = Path.GetFullPath((String.IsNullOrEmpty(wCommon.baseDirectory) ? "." + Path.DirectorySeparatorChar : wCommon.baseDirectory) + folder);
                var fullPath = Path.GetFullPath(path);

                // basePath ends in a separator, so a sibling folder whose name begins with the
                // same name does not pass.
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void responseText(HttpListenerContext context, string text)
        {
            // A null text is sent as an empty UTF-8 body with status 200.
            var textBytes = Encoding.UTF8.GetBytes(text ?? "");

            context.Response.StatusCode = 200; // OK
            context.Response.ContentLength64 = textBytes.Length;
            // A Content-Type set earlier by the caller, such as JSON, is kept.
            if (context.Response.Headers["Content-Type"] == null)
                context.Response.AddHeader("Content-Type", "text/plain; charset=utf-8");

            context.Response.OutputStream.Write(textBytes, 0, textBytes.Length);
            context.Response.Close();
        }

        private void onReceived(HttpListenerContext context)
        {
            // WebSocket upgrades are not served; the response is closed straight away and any
            // error is ignored.
            try { context.Response.Close(); }
            catch { }
        }
    }
}
