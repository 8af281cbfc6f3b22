using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint.Utilities;

namespace FarmHost
{
    /// <summary>
    /// Serves the farm's pages: a listener on 127.0.0.1 (the web application's port and Central
    /// Administration's, the next one) passing each request to the ASP.NET runtime of this domain.
    /// The host's virtual folders (/_admin, /_layouts, /_controltemplates) are links into the hive.
    /// </summary>
    public sealed class WebServer : IDisposable
    {
        readonly HttpListener m_listener = new HttpListener();
        readonly HostSettings m_settings;
        readonly Thread m_thread;

        public WebServer(HostSettings settings)
        {
            m_settings = settings;
            LinkVirtualFolders();
            // With Port 8080 the listener takes 8080 and 8081; both prefixes are served by the
            // same runtime and web root.
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", settings.Port));
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", settings.Port + 1));
            // Started before the thread so IsListening is already true when Listen first tests it;
            // otherwise the loop would end at once.
            m_listener.Start();
            // A background thread does not keep the process alive once Run returns.
            m_thread = new Thread(Listen) { IsBackground = true, Name = "WebServer" };
            m_thread.Start();
        }

        void LinkVirtualFolders()
        {
            string template = SPUtility.GetGenericSetupPath("TEMPLATE");
            Link(Path.Combine(template, "ADMIN"), "_admin");
            Link(Path.Combine(template, "CONTROLTEMPLATES"), "_controltemplates");
            // This link must exist before the next one: the images link is placed under
            // _layouts/15, which by then points into LAYOUTS, so that link is created inside the
            // hive's LAYOUTS folder.
            Link(Path.Combine(template, "LAYOUTS"), "_layouts/15");
            Link(Path.Combine(template, "images"), "_layouts/15/images");
        }

        void Link(string target, string virtualFolder)
        {
            // The target is created first, so the link never points at a missing folder.
            Directory.CreateDirectory(target);
            string link = Path.Combine(m_settings.WebRoot, virtualFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // A real folder already at the link's place is kept, and its contents are served
            // instead of the hive's; an existing link is replaced, because -f removes it and -n
            // keeps ln from following it into the old target.
            if (Directory.Exists(link) && (File.GetAttributes(link) & FileAttributes.ReparsePoint) == 0)
                return;
            // Waiting for ln means every link exists before the listener starts taking requests.
            using (var ln = Process.Start(new ProcessStartInfo("ln", string.Format("-sfn \"{0}\" \"{1}\"", target, link)) { UseShellExecute = false }))
                ln.WaitForExit();
        }

        void Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives.
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    // Closing the listener makes GetContext throw; any exception here ends the
                    // thread for good.
                    return;
                }
                // The context variable is declared inside the loop, so each queued work item
                // captures its own request.
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            try
            {
                HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context, m_settings.WebRoot));
            }
            catch (Exception ex)
            {
                // Reached when the runtime throws before ending the request: the client gets a 500
                // with the exception text.
                try
                {
                    context.Response.StatusCode = 500;
                    var body = Encoding.UTF8.GetBytes(ex.ToString());
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }

    /// <summary>One listener request as the ASP.NET runtime sees it.</summary>
    sealed class ListenerWorkerRequest : HttpWorkerRequest
    {
        readonly HttpListenerContext m_context;
        readonly string m_root;
        readonly byte[] m_body;
        /// <summary>
        /// Holds the entire response until EndOfRequest, so its length is known before anything is
        /// sent.
        /// </summary>
        readonly MemoryStream m_output = new MemoryStream();
        /// <summary>
        /// Guards against a second EndOfRequest writing to an already closed response.
        /// </summary>
        bool m_ended;

        public ListenerWorkerRequest(HttpListenerContext context, string root)
        {
            m_context = context;
            m_root = root;
            using (var body = new MemoryStream())
            {
                // Without a body m_body is an empty array, never null, so the length getters below
                // return 0.
                if (context.Request.HasEntityBody)
                    context.Request.InputStream.CopyTo(body);
                m_body = body.ToArray();
            }
        }

        HttpListenerRequest Request { get { return m_context.Request; } }

        /// <summary>
        /// A path such as "/a%20b.aspx" becomes "/a b.aspx" before the runtime maps it to a file.
        /// </summary>
        public override string GetUriPath() { return Uri.UnescapeDataString(Request.Url.AbsolutePath); }

        /// <summary>
        /// Url.Query keeps the leading "?": "?x=1" gives "x=1", and no query gives an empty string.
        /// </summary>
        public override string GetQueryString() { return Request.Url.Query.TrimStart('?'); }

        public override string GetRawUrl() { return Request.RawUrl; }

        public override string GetHttpVerbName() { return Request.HttpMethod; }

        /// <summary>
        /// A ProtocolVersion of 1.1 gives "HTTP/1.1".
        /// </summary>
        public override string GetHttpVersion() { return "HTTP/" + Request.ProtocolVersion; }

        public override string GetRemoteAddress() { return Request.RemoteEndPoint.Address.ToString(); }

        public override int GetRemotePort() { return Request.RemoteEndPoint.Port; }

        public override string GetLocalAddress() { return Request.LocalEndPoint.Address.ToString(); }

        public override int GetLocalPort() { return Request.LocalEndPoint.Port; }

        public override string GetServerName() { return Request.Url.Host; }

        /// <summary>
        /// The application sits at the root, so every request path maps under m_root.
        /// </summary>
        public override string GetAppPath() { return "/"; }

        public override string GetAppPathTranslated() { return m_root + Path.DirectorySeparatorChar; }

        public override string GetFilePath() { return GetUriPath(); }

        public override string GetFilePathTranslated() { return MapPath(GetFilePath()); }

        public override string GetPathInfo() { return string.Empty; }

        public override string MapPath(string virtualPath)
        {
            // The leading slash is trimmed because Path.Combine returns a rooted second argument
            // alone and would drop m_root; "/_layouts/15/x.aspx" becomes
            // m_root/_layouts/15/x.aspx, and null maps to m_root itself.
            return Path.Combine(m_root, (virtualPath ?? string.Empty).TrimStart('/'));
        }

        public override string GetKnownRequestHeader(int index)
        {
            return Request.Headers[GetKnownRequestHeaderName(index)];
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return Request.Headers[name];
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            var headers = new List<string[]>();
            // Only headers without a known index are listed; the known ones reach the runtime
            // through GetKnownRequestHeader.
            foreach (string name in Request.Headers.AllKeys)
                if (GetKnownRequestHeaderIndex(name) < 0)
                    headers.Add(new[] { name, Request.Headers[name] });
            return headers.ToArray();
        }

        public override string GetServerVariable(string name)
        {
            switch (name)
            {
                case "HTTPS":
                    // The listener has only http prefixes, so the connection is never secure.
                    return "off";
                case "SERVER_PORT":
                    return Request.LocalEndPoint.Port.ToString();
                default:
                    return string.Empty;
            }
        }

        public override byte[] GetPreloadedEntityBody() { return m_body; }

        public override int GetPreloadedEntityBodyLength() { return m_body.Length; }

        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        /// <summary>
        /// The whole body was already handed over as preloaded, so nothing is left to read.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override int GetTotalEntityBodyLength() { return m_body.Length; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            m_context.Response.StatusCode = statusCode;
            m_context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                // These headers are left to the listener's response, whose length is set from the
                // buffer in EndOfRequest.
                case "content-length":
                case "transfer-encoding":
                case "connection":
                case "keep-alive":
                    return;
                // Content type and redirect location go through their response properties instead
                // of the header list.
                case "content-type":
                    m_context.Response.ContentType = value;
                    return;
                case "location":
                    m_context.Response.RedirectLocation = value;
                    return;
                default:
                    m_context.Response.AddHeader(name, value);
                    return;
            }
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            m_output.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                // A negative length means up to the end of the file: a 1000-byte file read from
                // offset 200 gives 800 bytes; only the bytes actually read are written.
                var buffer = new byte[length < 0 ? file.Length - offset : length];
                int read = file.Read(buffer, 0, buffer.Length);
                m_output.Write(buffer, 0, read);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Flushes send nothing, so no output reaches the client before EndOfRequest.
        /// </summary>
        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            if (m_ended)
                return;
            m_ended = true;
            var response = m_context.Response;
            // The length comes from the buffer; Position is reset because the writes left it at
            // the end.
            response.ContentLength64 = m_output.Length;
            m_output.Position = 0;
            m_output.CopyTo(response.OutputStream);
            response.Close();
        }
    }
}
