/*
 * Wraps a cookie-based HTTP document service, one request per public method, and each method locks
 * the instance for the whole exchange. The constructor loads the caller's cookie string into a
 * container that every request shares. getResponse merges any cookies the server returns into that
 * container, so the session carries across calls. createRequest and getResponse are the common
 * path: the first builds the request with timeouts and redirect limits, the second sends it and
 * logs the status. CheckIn takes the file key that Upload returns, and CancelCheckOut releases a
 * check-out without sending content.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using NodaTime.Text;
using NodaTime;
using NodaTime.Calendars;
using Cliver;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
namespace BriraVan
{
    public class DalvitixApi
    {
        PlatformApi pa;
        /// <summary>
        /// Shared by every request; holds the cookies parsed in the constructor plus any set by
        /// responses.
        /// </summary>
        CookieContainer cookieContainer;
        Uri baseUri;
        public readonly string BaseUrl;

        /// <summary>
        /// Request paths start with a slash, so resolving them against baseUrl replaces any path
        /// the base URL has and keeps only its scheme, host and port. A blank cookie string throws
        /// before anything is parsed.
        /// </summary>
        internal DalvitixApi(PlatformApi platformApi, string baseUrl, string cookies)
        {
            this.BaseUrl = baseUrl;
            if (string.IsNullOrWhiteSpace(cookies))
                throw new Exception("Cookies are empty.");
            Log.Write(PlatformApi.MessageType.INFORM, "Initializing DalvitixApi...: BaseUrl=" + baseUrl);

            lock (this)
            {
                this.pa = platformApi;
                this.baseUri = new Uri(baseUrl);
                this.cookieContainer = new CookieContainer();
                // Splits a header-style string into name/value pairs: "sid=ab12; lang=en" yields
                // (sid, ab12) and (lang, en). Spaces around '=' and before ';' are dropped, and
                // the last pair needs no trailing ';'.
                var cs = Regex.Matches(cookies, @"(?'Name'[^\s]*?)\s*=\s*(?'Value'.*?)\s*(;|$)", RegexOptions.Singleline);
                foreach (Match x in cs)
                    this.cookieContainer.Add(new Cookie(x.Groups["Name"].Value, x.Groups["Value"].Value, "/", baseUri.Host));
            }
        }

        enum Methods
        {
            POST,
            GET,
            DELETE
        }

        /// <summary>
        /// Builds a request that uses the shared cookie container; callers set a body or content
        /// length before passing it to getResponse.
        /// </summary>
        HttpWebRequest createRequest(Methods method, string url)
        {
            Log.Write(PlatformApi.MessageType.INFORM, method + "...: " + url);

            var r = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, url));
            r.Method = method.ToString();
            r.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            r.CookieContainer = this.cookieContainer;
            // WebTimeoutInSec is in seconds and these properties take milliseconds, so 30 becomes
            // 30000. Timeout bounds the wait for the response, and ReadWriteTimeout bounds each
            // stream read or write.
            r.Timeout = Settings.General.WebTimeoutInSec * 1000;
            r.ReadWriteTimeout = Settings.General.WebTimeoutInSec * 1000;
            r.AllowAutoRedirect = true;
            // At most two redirects are followed; a longer chain raises a WebException.
            r.MaximumAutomaticRedirections = 2;
            r.UserAgent = Program.AppName;
            // Every request gets this content type, including GET, DELETE and the JSON body of
            // CheckIn.
            r.ContentType = "application/x-www-form-urlencoded";
            return r;
        }

        /// <summary>
        /// Returns the response after merging its cookies into the shared container. HttpWebRequest
        /// raises a WebException for error statuses such as 401 or 404, so callers only see success
        /// or redirect codes here; on an exception the status is logged and the exception goes on
        /// to the caller.
        /// </summary>
        HttpWebResponse getResponse(HttpWebRequest r)
        {
            try
            {
                var x = (HttpWebResponse)r.GetResponse();
                this.cookieContainer.Add(x.Cookies);
                Log.Write(PlatformApi.MessageType.INFORM, "Response: " + x.StatusCode);
                return x;
            }
            catch (WebException e)
            {
                var x = (HttpWebResponse)e.Response;
                if (x != null)
                    Log.Write(PlatformApi.MessageType.ERROR, "Response: " + x.StatusCode);
                else
                    Log.Write(PlatformApi.MessageType.ERROR, "Response is NULL");
                throw e;
            }
        }

        /// <summary>
        /// True only when the server answered 401; a failure with no response, such as a timeout,
        /// gives false. Suits the exceptions that getResponse passes on.
        /// </summary>
        public static bool IsUnauthorizedException(WebException e)
        {
            var r = (HttpWebResponse)e.Response;
            return (r != null && r.StatusCode == HttpStatusCode.Unauthorized);
        }


        /// <summary>
        /// Metadata for one document, read from the info JSON.
        /// </summary>
        public class DocumentInfo
        {
            public readonly string Id;
            public readonly string ParentId;
            public readonly string Name;
            public readonly string CheckedOutByUserId;
            /// <summary>
            /// Stays DateTime.MinValue when parsing fails.
            /// </summary>
            public readonly DateTime LastWriteTimeUtc;

            /// <summary>
            /// Each field is read in its own try block, so a missing or malformed value is logged
            /// and leaves only that field at its default.
            /// </summary>
            internal DocumentInfo(PlatformApi pa, JObject document_info)
            {
                try { Id = (string)document_info["doc_id"]; } catch (Exception e) { Log.Write(PlatformApi.MessageType.ERROR, "Could not parse Id.\r\n" + e.Message); }
                try { ParentId = (string)document_info["parent_id"]; } catch (Exception e) { Log.Write(PlatformApi.MessageType.ERROR, "Could not parse ParentId.\r\n" + e.Message); }
                try { Name = (string)document_info["title"]; } catch (Exception e) { Log.Write(PlatformApi.MessageType.ERROR, "Could not parse Name.\r\n" + e.Message); }
                try
                {
                    CheckedOutByUserId = (string)document_info["metadata"]["checked_out_to"];
                    // A value of "0" counts as no holder and is stored as null. A missing value
                    // makes Trim throw, and the catch logs it, so the field is null in that case
                    // too.
                    if (CheckedOutByUserId.Trim() == "0")
                        CheckedOutByUserId = null;
                }
                catch (Exception e) { Log.Write(PlatformApi.MessageType.ERROR, "Could not parse CheckedOutByUserId.\r\n" + e.Message); }
                try
                {
                    // Joins the 14-digit local timestamp and a tz database zone id, such as
                    // "Europe/Berlin", with a space to fit the pattern. Value throws if parsing
                    // failed, and the catch logs that.
                    var pr = ZonedDateTimePattern.CreateWithInvariantCulture("yyyyMMddHHmmss z", DateTimeZoneProviders.Tzdb).Parse((string)document_info["date_last_modified"]["date"] + " " + (string)document_info["date_last_modified"]["timezone"]);
                    LastWriteTimeUtc = pr.Value.ToDateTimeUtc();
                }
                catch (Exception e) { Log.Write(PlatformApi.MessageType.ERROR, "Could not parse LastWriteTime.\r\n" + e.Message); }
            }
        }

        /// <summary>
        /// Fetches and parses the document's info. A success status other than 200 returns null,
        /// and error statuses throw from getResponse.
        /// </summary>
        public DocumentInfo GetDocumentInfo(string documentId)
        {
            lock (this)
            {
                HttpWebRequest request = createRequest(Methods.GET, "/intranet/rest/documents/document/" + documentId + "/info");
                using (HttpWebResponse r = getResponse(request))
                {
                    if (r == null || r.StatusCode != HttpStatusCode.OK)
                        return null;
                    using (var rs = r.GetResponseStream())
                    using (var sr = new StreamReader(rs))
                        return new DocumentInfo(this.pa, JObject.Parse(sr.ReadToEnd()));
                }
            }
        }

        /// <summary>
        /// Asks the server to check the document out; the result is true only for 204 No Content.
        /// </summary>
        public bool CheckOut(string documentId, string parentId = null)
        {
            lock (this)
            {
                // parentId goes in the query string when it is given; a null operand in the
                // concatenation adds nothing.
                HttpWebRequest request = createRequest(Methods.POST, "/intranet/rest/documents/document/" + documentId + "/checkout" + (parentId != null ? "?parent_id=" + parentId : null));
                // Declares an empty body so the POST can be sent without writing a request stream.
                request.ContentLength = 0;
                using (HttpWebResponse r = getResponse(request))
                    return r.StatusCode == HttpStatusCode.NoContent; // The document has been checked out and can now be modified
            }
        }
        /// <summary>
        /// Streams the response body into file, overwriting it, and reports progress between 0 and
        /// 1, then -1 once the file is closed.
        /// </summary>
        public bool Download(string documentId, string parentId,
                    string file,
                    Action<double> onProgress)
        {
            lock (this)
            {
                HttpWebRequest request = createRequest(Methods.GET, "/intranet/rest/documents/document/" + documentId + "/file");
                using (HttpWebResponse r = getResponse(request))
                {
                    if (r.StatusCode != HttpStatusCode.OK)
                        return false;
                    using (var rs = r.GetResponseStream())
                    {
                        // Sets a per-read timeout so a stalled body fails instead of hanging. The
                        // value is in milliseconds, like the request timeouts. A stream that takes
                        // no timeout (as on .NET Core) is left to the request's timeouts.
                        if (rs.CanTimeout)
                            rs.ReadTimeout = Settings.General.WebTimeoutInSec * 1000;
                        using (FileStream fs = new FileStream(file, FileMode.Create))
                        {
                            // Copies 1 KB at a time and flushes each chunk, so the file on disk
                            // keeps up with what has arrived.
                            byte[] buffer = new byte[1024];
                            // A double, so the progress division is not integer division: with
                            // Content-Length 4096, the first 1024 bytes report 0.25.
                            double length = 0;
                            while (true)
                            {
                                int n = rs.Read(buffer, 0, buffer.Length);
                                if (n < 1)
                                    break;
                                length += n;
                                fs.Write(buffer, 0, n);
                                fs.Flush();
                                // Progress is a fraction of Content-Length. If the server sends no
                                // length, ContentLength is -1 and no progress is reported.
                                if (r.ContentLength > 0)
                                    onProgress(length / r.ContentLength);
                            }
                        }
                    }
                }
                onProgress(-1);
                return true;
            }
        }

        /// <summary>
        /// Sends the file's bytes as the request body and returns the key the server gives them,
        /// for CheckIn to reference. fileKey is null when the status is not 200.
        /// </summary>
        public bool Upload(string file, string documentId,
                            out string fileKey,
                            Action<double> onProgress)
        {
            lock (this)
            {
                FileStream fileStream = null;
                // Tries to open the file for reading up to three times, one second apart, in case
                // an editor still holds it. If every attempt fails, the last error is thrown.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        // FileShare.ReadWrite lets the open succeed while another process still
                        // has the file open for writing.
                        fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        break;
                    }
                    catch (Exception e)
                    {
                        Log.Write(e);
                        if (i >= 2)
                            throw;
                        Thread.Sleep(1000);
                    }
                }
                using (FileStream fs = fileStream)
                {
                    HttpWebRequest request = createRequest(Methods.POST, "/intranet/rest/documents/dropbox/");
                    // The declared length comes from the file size, and the loop below has to
                    // write exactly that many bytes.
                    request.ContentLength = fs.Length;
                    using (Stream rs = request.GetRequestStream())
                    {
                        if (rs.CanTimeout)
                            rs.WriteTimeout = Settings.General.WebTimeoutInSec * 1000;
                        byte[] buffer = new byte[1024];
                        double length = 0;
                        while (true)
                        {
                            int n = fs.Read(buffer, 0, buffer.Length);
                            if (n < 1)
                                break;
                            length += n;
                            rs.Write(buffer, 0, n);
                            rs.Flush();

                            // If the file is still empty when it is read, the first read returns 0
                            // and the loop ends before this division.
                            onProgress(length / request.ContentLength);
                        }
                    }
                    // The request stream was closed above, which completes the body before the
                    // response is requested.
                    using (HttpWebResponse r = getResponse(request))
                    {
                        if (r.StatusCode != HttpStatusCode.OK)
                        {
                            fileKey = null;
                            return false;
                        }

                        using (var rs = r.GetResponseStream())
                        using (var sr = new StreamReader(rs))
                        {
                            JObject o = JObject.Parse(sr.ReadToEnd());
                            // If file_key is absent, the cast yields null and the method still
                            // returns true.
                            fileKey = (string)o["file_key"];
                            onProgress(-1);
                            return true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the document in with the uploaded content named by fileKey. The body is JSON such
        /// as {"Comment":"fix","IsDraft":0,"Parameters":[{"Key":"k1","Use":true}]}, and success is
        /// 204.
        /// </summary>
        public bool CheckIn(string documentId, string fileKey, string comment, bool isDraft)
        {
            lock (this)
            {
                var a = new { Comment = comment, IsDraft = isDraft ? 1 : 0, Parameters = new List<object>() { new { Key = fileKey, Use = true } } };

                HttpWebRequest request = createRequest(Methods.POST, "/intranet/rest/documents/checkin/" + documentId);
                // Disposing the writer closes the request stream, which must happen before
                // getResponse sends the request.
                using (Stream rs = request.GetRequestStream())
                using (StreamWriter sw = new StreamWriter(rs))
                    sw.Write(JsonConvert.SerializeObject(a));

                using (HttpWebResponse r = getResponse(request))
                    return r.StatusCode == HttpStatusCode.NoContent;
            }
        }

        /// <summary>
        /// Releases a check-out with a DELETE on the same checkin path; the result is true only for
        /// 204.
        /// </summary>
        public bool CancelCheckOut(string documentId)
        {
            lock (this)
            {
                HttpWebRequest request = createRequest(Methods.DELETE, "/intranet/rest/documents/checkin/" + documentId);
                using (HttpWebResponse r = getResponse(request))
                    return r.StatusCode == HttpStatusCode.NoContent;
            }
        }
    }
}
