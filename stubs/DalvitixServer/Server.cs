// Stand-in for the intranet document server and the update server that the program talks to: sessions from cookies,
// documents from a folder with their check-out state, the dropbox for uploads, check-in, and the update server's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DalvitixServer
{
    public class Server : IDisposable
    {
        /// <summary>
        /// What the server keeps of a document besides its file.
        /// </summary>
        public class DocumentState
        {
            public string CheckedOutTo;
            public string ParentId;
            public string LastComment;
            public bool LastIsDraft;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string documentsFolder;
        readonly string updatesFolder;
        readonly Dictionary<string, string> sessions;
        readonly Dictionary<string, DocumentState> documents = new Dictionary<string, DocumentState>();
        readonly Dictionary<string, byte[]> dropbox = new Dictionary<string, byte[]>();

        /// <param name="prefix">as http://127.0.0.1:8080/</param>
        /// <param name="sessions">session cookie value => user</param>
        public Server(string prefix, string documentsFolder, string updatesFolder, Dictionary<string, string> sessions)
        {
            this.documentsFolder = documentsFolder;
            this.updatesFolder = updatesFolder;
            this.sessions = sessions;
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await listener.GetContextAsync(); }
                    catch { return; }
                    _ = Task.Run(() => handle(c));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        public DocumentState GetState(string id)
        {
            lock (documents)
            {
                if (!documents.TryGetValue(id, out DocumentState s))
                    documents[id] = s = new DocumentState();
                return s;
            }
        }

        /// <summary>
        /// A document is a file named &lt;id&gt;_&lt;title&gt;.
        /// </summary>
        string findDocumentFile(string id)
        {
            return Directory.GetFiles(documentsFolder).FirstOrDefault(f => Path.GetFileName(f).StartsWith(id + "_"));
        }

        void handle(HttpListenerContext c)
        {
            try
            {
                string path = c.Request.Url.AbsolutePath;
                string method = c.Request.HttpMethod;
                if (!path.StartsWith("/intranet/"))
                {
                    string file = updatesFolder == null ? null : Path.Combine(updatesFolder, Path.GetFileName(path));
                    if (method != "GET" || file == null || !File.Exists(file))
                        answer(c, 404);
                    else
                        answer(c, 200, File.ReadAllBytes(file), "application/octet-stream");
                    return;
                }

                string user = c.Request.Cookies.Cast<Cookie>().Select(x => sessions.GetValueOrDefault(x.Value)).FirstOrDefault(x => x != null);
                if (user == null)
                {
                    answer(c, 401);
                    return;
                }

                if (method == "GET" && path == "/intranet/documents/")
                {
                    string rows = string.Concat(Directory.GetFiles(documentsFolder).Select(f => Path.GetFileName(f)).Where(n => n.Contains('_')).OrderBy(n => n).Select(n => "<li>" + WebUtility.HtmlEncode(n.Substring(0, n.IndexOf('_'))) + ": " + WebUtility.HtmlEncode(n.Substring(n.IndexOf('_') + 1)) + " (checked out to: " + WebUtility.HtmlEncode(GetState(n.Substring(0, n.IndexOf('_'))).CheckedOutTo ?? "nobody") + ")</li>"));
                    answer(c, 200, Encoding.UTF8.GetBytes("<html><body><h1>Documents</h1><ul>" + rows + "</ul></body></html>"), "text/html; charset=utf-8");
                    return;
                }

                if (method == "POST" && path == "/intranet/rest/documents/dropbox/")
                {
                    MemoryStream ms = new MemoryStream();
                    c.Request.InputStream.CopyTo(ms);
                    string key = Guid.NewGuid().ToString("N");
                    lock (dropbox)
                        dropbox[key] = ms.ToArray();
                    answerJson(c, 200, new JsonObject { ["file_key"] = key });
                    return;
                }

                string[] parts = path.Trim('/').Split('/');
                // intranet/rest/documents/document/{id}/{action} or intranet/rest/documents/checkin/{id}
                string id = parts.Length >= 5 && parts[1] == "rest" && parts[2] == "documents" ? parts[4] : null;
                string documentFile = id == null ? null : findDocumentFile(id);
                if (documentFile == null)
                {
                    answer(c, 404);
                    return;
                }
                DocumentState state = GetState(id);
                string action = parts[3] == "document" && parts.Length == 6 ? method + " " + parts[5] : method + " " + parts[3];
                lock (state)
                    switch (action)
                    {
                        case "GET info":
                            DateTime t = File.GetLastWriteTimeUtc(documentFile);
                            answerJson(c, 200, new JsonObject
                            {
                                ["doc_id"] = id,
                                ["parent_id"] = state.ParentId ?? "0",
                                ["title"] = Path.GetFileName(documentFile).Substring(id.Length + 1),
                                ["metadata"] = new JsonObject { ["checked_out_to"] = state.CheckedOutTo ?? "0" },
                                ["date_last_modified"] = new JsonObject { ["date"] = t.ToString("yyyyMMddHHmmss"), ["timezone"] = "Etc/UTC" },
                            });
                            return;
                        case "POST checkout":
                            if (state.CheckedOutTo != null && state.CheckedOutTo != user)
                            {
                                answerJson(c, 200, new JsonObject { ["error"] = "The document is checked out to another user." });
                                return;
                            }
                            state.CheckedOutTo = user;
                            state.ParentId = c.Request.QueryString["parent_id"] ?? state.ParentId;
                            answer(c, 204);
                            return;
                        case "GET file":
                            answer(c, 200, File.ReadAllBytes(documentFile), "application/octet-stream");
                            return;
                        case "POST checkin":
                            if (state.CheckedOutTo != user)
                            {
                                answer(c, 409);
                                return;
                            }
                            JsonNode checkIn = JsonNode.Parse(c.Request.InputStream);
                            string key = checkIn["Parameters"].AsArray().Where(p => (bool)p["Use"]).Select(p => (string)p["Key"]).FirstOrDefault();
                            byte[] bytes;
                            lock (dropbox)
                                if (key == null || !dropbox.Remove(key, out bytes))
                                {
                                    answer(c, 400);
                                    return;
                                }
                            File.WriteAllBytes(documentFile, bytes);
                            state.LastComment = (string)checkIn["Comment"];
                            state.LastIsDraft = (int)checkIn["IsDraft"] != 0;
                            state.CheckedOutTo = null;
                            answer(c, 204);
                            return;
                        case "DELETE checkin":
                            if (state.CheckedOutTo != null && state.CheckedOutTo != user)
                            {
                                answer(c, 409);
                                return;
                            }
                            state.CheckedOutTo = null;
                            answer(c, 204);
                            return;
                        default:
                            answer(c, 404);
                            return;
                    }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try { answer(c, 500); } catch { }
            }
        }

        static void answerJson(HttpListenerContext c, int status, JsonObject o)
        {
            answer(c, status, Encoding.UTF8.GetBytes(o.ToJsonString()), "application/json");
        }

        static void answer(HttpListenerContext c, int status, byte[] body = null, string contentType = null)
        {
            c.Response.StatusCode = status;
            if (body != null)
            {
                c.Response.ContentType = contentType;
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            c.Response.Close();
        }
    }

    static class Program
    {
        /// <summary>
        /// DalvitixServer &lt;url prefix&gt; &lt;documents folder&gt; [&lt;updates folder&gt;] &lt;session&gt;=&lt;user&gt; ...
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: DalvitixServer <url prefix> <documents folder> [<updates folder>] <session>=<user> ...");
                Environment.Exit(1);
            }
            string updatesFolder = args[2].Contains('=') ? null : args[2];
            Dictionary<string, string> sessions = args.Skip(updatesFolder == null ? 2 : 3).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
            using (Server server = new Server(args[0], args[1], updatesFolder, sessions))
            {
                server.Start();
                Console.WriteLine("Listening on " + args[0] + " (Ctrl+C stops)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
