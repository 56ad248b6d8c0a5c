/*
 * STAND-IN, NOT A MODEL: replaces a local Ollama server and an OpenAI-compatible chat-completions
 * endpoint so the sidekick's model calls can run in tests on a machine without either. It listens
 * with HttpListener on 127.0.0.1 at a free port and answers only what GalteVio calls: POST
 * /api/chat in Ollama's reply shape, and POST to a path ending in /chat/completions in the
 * chat-completions shape. The reply is computed from the request, as "[model] " plus the last
 * non-empty line of the last user message, and the last request is kept so a test can see what
 * was sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GalteVio.Stubs
{
    /// <summary>Local HTTP stand-in for the chat model servers GalteVio can be pointed at.</summary>
    public sealed class StandInModelServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>For example http://127.0.0.1:40123, without a trailing slash.</summary>
        public string BaseUrl { get; }
        public string LastPath { get; private set; }
        /// <summary>The Authorization header of the last request, or null.</summary>
        public string LastAuthorization { get; private set; }
        public string LastModel { get; private set; }
        /// <summary>Content of the last user message in the last request.</summary>
        public string LastPrompt { get; private set; }

        public StandInModelServer()
        {
            // Port 0 lets the system pick a free port, which the listener then takes.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }
                try
                {
                    Answer(ctx);
                }
                catch
                {
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            var path = ctx.Request.Url.AbsolutePath;
            var isOllama = path == "/api/chat";
            if (ctx.Request.HttpMethod != "POST" || (!isOllama && !path.EndsWith("/chat/completions")))
            {
                ctx.Response.StatusCode = 404;
                return;
            }

            var request = _json.Deserialize<Dictionary<string, object>>(body);
            var model = request["model"]?.ToString() ?? "";
            var prompt = ((ArrayList)request["messages"]).Cast<Dictionary<string, object>>()
                .Last(m => (m["role"] as string) == "user")["content"]?.ToString() ?? "";

            LastPath = path;
            LastAuthorization = ctx.Request.Headers["Authorization"];
            LastModel = model;
            LastPrompt = prompt;

            var lastLine = prompt.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
            var message = new { role = "assistant", content = "[" + model + "] " + lastLine };
            object reply = isOllama
                ? (object)new { model, message, done = true }
                : new { choices = new[] { new { index = 0, message } } };

            var bytes = Encoding.UTF8.GetBytes(_json.Serialize(reply));
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
