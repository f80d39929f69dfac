// Stand-in for the sync service (POST /api/sync3) and for the boards' dat hosts
// (GET /{board}/dat/{key}.dat), neither of which can be reached here. It is not the real service:
// accounts live in memory only, and values are stored as the client sends them, never decrypted.
// Run: mono SyncServer.exe PORT DATFOLDER, then start the program with -host 127.0.0.1:PORT nossl.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SyncServer
{
    public class Server
    {
        class Account
        {
            public int SyncNumber;
            public Dictionary<string, XElement> Groups = new Dictionary<string, XElement>();
            public Dictionary<string, XElement> Threads = new Dictionary<string, XElement>();
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _datFolder;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private int _lastClientId;

        public Server(int port, string datFolder)
        {
            _datFolder = datFolder;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    var path = context.Request.Url.AbsolutePath;
                    var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (context.Request.HttpMethod == "POST" && path == "/api/sync3")
                    {
                        sync(context);
                    }
                    else if (context.Request.HttpMethod == "GET" && segments.Length == 3 && segments[1] == "dat" && segments[2].EndsWith(".dat"))
                    {
                        dat(context, Path.Combine(_datFolder, segments[0], segments[2]));
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void dat(HttpListenerContext context, string file)
        {
            var response = context.Response;
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            // HTTP dates carry whole seconds, so the file's time is compared at that precision.
            var modified = File.GetLastWriteTimeUtc(file);
            modified = modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond));
            response.Headers["Last-Modified"] = modified.ToString("r");
            DateTime since;
            var sinceHeader = context.Request.Headers["If-Modified-Since"];
            if (sinceHeader != null && DateTime.TryParse(sinceHeader, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out since) && since >= modified)
            {
                response.StatusCode = 304;
                return;
            }
            var bytes = File.ReadAllBytes(file);
            long from = 0;
            var range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-")
                && long.TryParse(range.Substring(6, range.Length - 7), out from))
            {
                if (from >= bytes.Length)
                {
                    response.StatusCode = 416;
                    return;
                }
                response.StatusCode = 206;
                response.Headers["Content-Range"] = "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length;
            }
            response.ContentType = "text/plain";
            response.ContentLength64 = bytes.Length - from;
            response.OutputStream.Write(bytes, (int)from, (int)(bytes.Length - from));
        }

        private void sync(HttpListenerContext context)
        {
            var id = accountId(context.Request.Headers["Authorization"]);
            if (string.IsNullOrEmpty(id))
            {
                context.Response.StatusCode = 401;
                return;
            }
            Stream body = context.Request.InputStream;
            if (context.Request.Headers["Encoding"] == "gzip")
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }
            XElement request = XDocument.Load(body).Root;

            Account account;
            if (!_accounts.TryGetValue(id, out account))
            {
                account = _accounts[id] = new Account();
            }
            // A client that sends the stored number has seen the latest state, so its groups win;
            // any other client gets the stored groups back.
            bool upToDate = (string)request.Attribute("sync_number") == account.SyncNumber.ToString();
            var sent = new Dictionary<string, XElement>();
            foreach (var thread in request.Descendants("thread"))
            {
                sent[(string)thread.Attribute("url")] = thread;
            }

            var entities = new XElement("entities");
            var entityIds = new Dictionary<string, string>();
            var groups = new List<XElement>();
            foreach (var group in request.Elements("thread_group"))
            {
                var category = (string)group.Attribute("category");
                XElement merged;
                if (upToDate || !account.Groups.TryGetValue(category, out merged))
                {
                    merged = new XElement(group);
                }
                else
                {
                    var stored = new HashSet<string>(merged.Descendants("thread").Select(t => (string)t.Attribute("url")));
                    merged.Add(group.Descendants("thread").Where(t => !stored.Contains((string)t.Attribute("url"))));
                }
                account.Groups[category] = merged;

                var reply = new XElement("thread_group", new XAttribute("category", category), references(merged, account, entities, entityIds, sent, upToDate));
                if (upToDate)
                {
                    reply.SetAttributeValue("s", "n");
                }
                groups.Add(reply);
            }

            account.SyncNumber++;
            var clientId = (string)request.Attribute("client_id");
            if (string.IsNullOrEmpty(clientId) || clientId == "0")
            {
                clientId = (++_lastClientId).ToString();
            }
            var response = new XElement("sync2ch_response",
                new XAttribute("sync_number", account.SyncNumber),
                new XAttribute("client_id", clientId),
                new XAttribute("remain", "-1"),
                new XAttribute("account_type", "free"),
                entities, groups);

            var bytes = Encoding.UTF8.GetBytes(new XDeclaration("1.0", "utf-8", null) + "\n" + response);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static string accountId(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
            {
                return null;
            }
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6)));
                // Only the text before the first colon picks the account and the password is never
                // compared, so any password opens it, whereas the real sync service checks it.
                return pair.Split(':')[0];
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a stored group's children into the reply's references by id, adding one entity for
        /// each thread and board met for the first time.
        /// </summary>
        private static IEnumerable<XElement> references(XElement parent, Account account, XElement entities,
            Dictionary<string, string> entityIds, Dictionary<string, XElement> sent, bool upToDate)
        {
            var result = new List<XElement>();
            foreach (var child in parent.Elements())
            {
                var url = (string)child.Attribute("url");
                if (child.Name == "dir")
                {
                    result.Add(new XElement("dir", new XAttribute("name", (string)child.Attribute("name") ?? ""),
                        references(child, account, entities, entityIds, sent, upToDate)));
                }
                else if (child.Name == "thread" && url != null)
                {
                    if (!entityIds.ContainsKey(url))
                    {
                        XElement request;
                        sent.TryGetValue(url, out request);
                        if (upToDate || !account.Threads.ContainsKey(url))
                        {
                            account.Threads[url] = request;
                        }
                        var stored = account.Threads[url];
                        var entity = new XElement("th", new XAttribute("id", entityIds[url] = (entityIds.Count + 1).ToString()),
                            stored.Attributes().Where(a => a.Name != "exclude"));
                        entity.SetAttributeValue("s", upToDate ? "n" : request == null ? "a" : differs(stored, request) ? "u" : "n");
                        entities.Add(entity);
                    }
                    result.Add(new XElement("th", new XAttribute("id", entityIds[url])));
                }
                else if (child.Name == "bd" && url != null)
                {
                    if (!entityIds.ContainsKey(url))
                    {
                        entities.Add(new XElement("bd", new XAttribute("id", entityIds[url] = (entityIds.Count + 1).ToString()),
                            new XAttribute("url", url), new XAttribute("title", (string)child.Attribute("title") ?? "")));
                    }
                    result.Add(new XElement("bd", new XAttribute("id", entityIds[url])));
                }
            }
            return result;
        }

        private static bool differs(XElement stored, XElement request)
        {
            return new[] { "title", "read", "count" }.Any(name => (string)stored.Attribute(name) != (string)request.Attribute(name));
        }
    }
}
