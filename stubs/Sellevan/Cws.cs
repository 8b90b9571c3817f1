// Stand-in for the maker's Sellevan.Cws.Interfaces and Sellevan.Crestron.Cws libraries: a CWS
// controller that serves http://+:80/cws/<path>/<route> with HttpListener and hands each request
// to the handler registered for its route.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Sellevan.Cws.Interfaces;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Cws.Interfaces
{
    public interface IHttpCwsRequest
    {
        /// <summary>The full URL, query string included.</summary>
        string Url { get; }
        string HttpMethod { get; }
        string GetContents();
    }

    public interface IHttpCwsResponse
    {
        void SetStatusCode(int status);
        void SetContentType(string contentType);
        void SetContent(string content);
    }
}

namespace Sellevan.Crestron.Cws
{
    /// <summary>The request's headers, for the processor stand-in's own Web API.</summary>
    public interface IHttpCwsHeaders
    {
        string GetHeader(string name);
    }

    public class CwsController
    {
        public const int Port = 80;

        private readonly string _path;
        private readonly ILog _log;
        private readonly Dictionary<string, Action<IHttpCwsRequest, IHttpCwsResponse>> _handlers =
            new Dictionary<string, Action<IHttpCwsRequest, IHttpCwsResponse>>(StringComparer.OrdinalIgnoreCase);
        private HttpListener _listener;

        public CwsController(string path, ILog log)
        {
            _path = (path ?? "").Trim('/');
            _log = log;
        }

        public void RegisterHandler(string route, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            lock (_handlers) { _handlers[(route ?? "").Trim('/')] = handler; }
        }

        /// <summary>Starts listening; throws when the path is already served.</summary>
        public void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + Port + "/cws/" + _path + "/");
            listener.Start();
            _listener = listener;
            Task.Run(() => Listen(listener));
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null) listener.Close();
        }

        private async Task Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = new Response();
            try
            {
                string prefix = "/cws/" + _path + "/";
                string path = context.Request.Url.AbsolutePath;
                string route = path.Length > prefix.Length ? Uri.UnescapeDataString(path.Substring(prefix.Length)).Trim('/') : "";
                Action<IHttpCwsRequest, IHttpCwsResponse> handler;
                lock (_handlers) { _handlers.TryGetValue(route, out handler); }
                if (handler == null)
                {
                    response.SetStatusCode(404);
                    response.SetContent("No handler for cws/" + _path + "/" + route);
                }
                else
                {
                    handler(new Request(context.Request), response);
                }
            }
            catch (Exception exception)
            {
                if (_log != null) _log.Event(LogEventLevel.Error, "CWS request failed: {Error}", exception.GetBaseException().Message);
                response.SetStatusCode(500);
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(response.Content ?? "");
                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away.
            }
        }

        private sealed class Request : IHttpCwsRequest, IHttpCwsHeaders
        {
            private readonly HttpListenerRequest _request;
            public Request(HttpListenerRequest request) { _request = request; }
            public string Url { get { return _request.Url.ToString(); } }
            public string HttpMethod { get { return _request.HttpMethod; } }
            public string GetHeader(string name) { return _request.Headers[name]; }

            public string GetContents()
            {
                if (!_request.HasEntityBody) return "";
                using (var reader = new StreamReader(_request.InputStream, _request.ContentEncoding ?? Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        private sealed class Response : IHttpCwsResponse
        {
            public int Status = 200;
            public string ContentType = "text/plain";
            public string Content;
            public void SetStatusCode(int status) { Status = status; }
            public void SetContentType(string contentType) { ContentType = contentType; }
            public void SetContent(string content) { Content = content; }
        }
    }
}
