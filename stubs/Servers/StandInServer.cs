// Stand-ins for two servers these machines lack, both on one port of 127.0.0.1:
// the ERP's AIS REST server (/jderest/...) and the vendor's licence server (/license), which always refuses.
// Start: Servers PORT AISVERSION ENVIRONMENT ROLE USER:PASSWORD...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// Serves JSON answers on one loopback port from a single background thread, one request at a
    /// time. Each request's Basic credentials are checked against the USER:PASSWORD pairs given at
    /// start, then the method and path pick the answer and status. A valid token request adds a
    /// fresh GUID token to a set that only logout removes from; no other route looks at tokens.
    /// Start opens the listener and starts that thread; Stop closes the listener, which ends the
    /// serving loop.
    /// </summary>
    public class StandInServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string aisVersion;
        private readonly string defaultEnvironment;
        private readonly string defaultRole;
        private readonly Dictionary<string, string> passwords;
        private readonly HashSet<string> tokens = new HashSet<string>();

        public StandInServer(int port, string aisVersion, string defaultEnvironment, string defaultRole, IEnumerable<string> users)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.aisVersion = aisVersion;
            this.defaultEnvironment = defaultEnvironment;
            this.defaultRole = defaultRole;
            passwords = users.ToDictionary(u => u.Substring(0, u.IndexOf(':')), u => u.Substring(u.IndexOf(':') + 1));
        }

        public static void Main(string[] args)
        {
            new StandInServer(int.Parse(args[0]), args[1], args[2], args[3], args.Skip(4)).Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    Answer(listener.GetContext());
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            }
        }

        // The user of valid Basic credentials, or null
        private string User(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
                return null;
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            string password;
            return pair.Length == 2 && passwords.TryGetValue(pair[0], out password) && password == pair[1] ? pair[0] : null;
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream))
                body = reader.ReadToEnd();
            string user = User(request.Headers["Authorization"]);
            int status = 200;
            object answer;
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "GET /jderest/defaultconfig":
                    answer = new { aisVersion, defaultEnvironment, defaultRole };
                    break;
                case "POST /jderest/tokenrequest":
                    if (user != null)
                    {
                        string token = Guid.NewGuid().ToString("N");
                        tokens.Add(token);
                        answer = new { userInfo = new { token } };
                    }
                    else
                    {
                        status = 403;
                        answer = new { message = "Authorization Failure: the user or password is not valid." };
                    }
                    break;
                case "POST /jderest/tokenrequest/logout":
                    // The token comes as {"token": "..."}
                    string released = null;
                    try
                    {
                        released = (string)JObject.Parse(body)["token"];
                    }
                    catch (JsonReaderException)
                    {
                    }
                    if (released != null && tokens.Remove(released))
                        answer = new { message = "Token released." };
                    else
                    {
                        status = 400;
                        answer = new { message = "The token is not valid." };
                    }
                    break;
                case "GET /jderest/adminservice":
                    status = user != null ? 200 : 401;
                    answer = new { message = user != null ? "Server cache successfully refreshed." : "Authorization Failure: the user or password is not valid." };
                    break;
                case "GET /license":
                    answer = new Dictionary<string, string>
                    {
                        { "Expiration Date", DateTime.Today.AddDays(-1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) },
                        { "Status", "Expired" },
                        { "License", request.QueryString["search"] }
                    };
                    break;
                default:
                    status = 404;
                    answer = new { message = "Not found: " + request.Url.AbsolutePath };
                    break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
