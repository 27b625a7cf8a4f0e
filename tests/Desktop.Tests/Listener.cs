/*
 * Test helpers: an HTTP listener on localhost at one of the ports Host names for the local
 * servers, recording each request; a request object for calling the browser handlers directly;
 * and the text a stand-in browser page shows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;

namespace Desktop.Tests
{
    class Listener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Request> _requests = new List<Request>();

        public class Request
        {
            public string Method;
            public string Url;
            public NameValueCollection Headers;
            public byte[] Body;
        }

        /// <summary>
        /// The handler writes the response; it is closed afterwards unless the handler took a
        /// WebSocket from it.
        /// </summary>
        public Listener(int port, Func<HttpListenerContext, Task> handler)
        {
            // The fixture points the program at the local servers before Host is first read.
            Fixture.Run(() => { });
            _listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    lock (_requests)
                    {
                        _requests.Add(new Request
                        {
                            Method = context.Request.HttpMethod,
                            Url = context.Request.Url.ToString(),
                            Headers = context.Request.Headers,
                            Body = body.ToArray()
                        });
                    }
                    var ignored = Task.Run(async () =>
                    {
                        await handler(context);
                        if (!context.Request.IsWebSocketRequest)
                        {
                            context.Response.Close();
                        }
                    });
                }
            });
        }

        public static Func<HttpListenerContext, Task> Reply(int status, byte[] body = null)
        {
            return context =>
            {
                context.Response.StatusCode = status;
                if (body != null)
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                return Task.FromResult(0);
            };
        }

        public Request[] Requests
        {
            get
            {
                lock (_requests)
                {
                    return _requests.ToArray();
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static string PageText(Control control)
        {
            return control.Text + "\n" + string.Join("\n", control.Controls.Cast<Control>().Select(PageText));
        }
    }

    class Request : IRequest
    {
        public Request(string url, string method = "GET")
        {
            Url = url;
            Method = method;
            Headers = new NameValueCollection();
        }

        public string Url { get; set; }
        public string Method { get; private set; }
        public NameValueCollection Headers { get; set; }
    }
}
