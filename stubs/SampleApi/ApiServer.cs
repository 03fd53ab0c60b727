// Stands in for the sample REST service of the shipped config: HttpListener over the JSON files in data/.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SampleApi
{
    public class ApiServer
    {
        class HttpError : Exception
        {
            public readonly int Code;
            public HttpError(int code, string msg) : base(msg) { Code = code; }
        }

        readonly int port;
        readonly string dir;
        readonly HashSet<string> loginTokens = new HashSet<string>(), accessTokens = new HashSet<string>();
        HttpListener listener;
        JArray users, orders, products, clients;
        JObject roles;

        public ApiServer(int port)
        {
            this.port = port;
            dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ApiServer).Assembly.CodeBase).LocalPath), "data");
        }

        public string BaseUrl => "http://localhost:" + port;

        JToken Load(string name) => JToken.Parse(File.ReadAllText(Path.Combine(dir, name + ".json")));

        public void Start()
        {
            users = new JArray(Load("users").OrderBy(u => (int)u["id"]));
            roles = (JObject)Load("roles");
            orders = (JArray)Load("orders");
            products = (JArray)Load("products");
            var oauth = Load("oauth");
            clients = (JArray)oauth["clients"];
            foreach (var t in oauth["access_tokens"])
                accessTokens.Add((string)t);
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        void Loop()
        {
            var l = listener;
            while (true)
            {
                HttpListenerContext c;
                try { c = l.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
        }

        void Handle(HttpListenerContext c)
        {
            int code = 200;
            JToken body;
            try { body = Route(c.Request); }
            catch (Exception e)
            {
                code = e is HttpError h ? h.Code : e is FormatException || e is JsonException ? 400 : 500;
                body = new JObject { ["error"] = e.Message };
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                c.Response.StatusCode = code;
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = bytes.Length;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
            catch { }
        }

        JToken Route(HttpListenerRequest req)
        {
            var path = req.Url.AbsolutePath.TrimEnd('/');
            var m = Regex.Match(path, "^/users/([^/]+)/roles$");
            var post = path == "/login" || path == "/oauth/token";
            if (!post && !m.Success && path != "/users" && path != "/orders" && path != "/products")
                throw new HttpError(404, "not found");
            if (req.HttpMethod != (post ? "POST" : "GET"))
                throw new HttpError(405, "wrong method");
            if (path == "/login")
                return Login(req);
            if (path == "/oauth/token")
                return Token(req);
            if (path == "/orders")
                return Orders(req.QueryString);
            if (path == "/products")
            {
                Auth(req, accessTokens);
                return products;
            }
            Auth(req, loginTokens);
            if (path == "/users")
                return Users(req.QueryString);
            var r = roles[m.Groups[1].Value];
            if (r == null)
                throw new HttpError(404, "unknown user");
            return new JObject { ["roles"] = r };
        }

        void Auth(HttpListenerRequest req, HashSet<string> valid)
        {
            var h = req.Headers["Authorization"] ?? "";
            lock (valid)
                if (!h.StartsWith("Bearer ") || !valid.Contains(h.Substring(7)))
                    throw new HttpError(401, "unauthorized");
        }

        static string Body(HttpListenerRequest req) => new StreamReader(req.InputStream).ReadToEnd();

        static NameValueCollection Form(string s)
        {
            var f = new NameValueCollection();
            foreach (var p in s.Split('&'))
            {
                var i = p.IndexOf('=');
                if (i > 0)
                    f[Decode(p.Substring(0, i))] = Decode(p.Substring(i + 1));
            }
            return f;
        }

        static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        static int Int(NameValueCollection q, string name, int def, int min)
        {
            var s = q[name];
            if (string.IsNullOrEmpty(s))
                return def;
            if (!int.TryParse(s, out var v) || v < min)
                throw new HttpError(400, "bad parameter " + name);
            return v;
        }

        JToken Login(HttpListenerRequest req)
        {
            string user, pass, body = Body(req);
            if ((req.ContentType ?? "").StartsWith("application/json"))
            {
                var o = JObject.Parse(body);
                user = (string)o["username"];
                pass = (string)o["password"];
            }
            else
            {
                var f = Form(body);
                user = f["username"];
                pass = f["password"];
            }
            if (user != "demo" || pass != "demo-pass")
                return new JObject { ["success"] = "false", ["errors"] = "Invalid credentials" };
            var token = "tok-" + Guid.NewGuid().ToString("N");
            lock (loginTokens)
                loginTokens.Add(token);
            return new JObject { ["success"] = "true", ["token"] = token };
        }

        JToken Users(NameValueCollection q)
        {
            var since = Int(q, "since", int.MinValue, int.MinValue);
            var rows = users.Where(u => (int)u["id"] > since).ToList();
            var byOffset = q["offset"] != null;
            int limit = Int(q, byOffset ? "limit" : "per_page", 3, 1);
            int page = byOffset ? Int(q, "offset", 0, 0) / limit + 1 : Int(q, "page", 1, 1);
            int offset = byOffset ? Int(q, "offset", 0, 0) : (page - 1) * limit;
            var res = new JObject
            {
                ["status"] = true,
                ["data"] = new JArray(rows.Skip(offset).Take(limit))
            };
            if (offset + limit < rows.Count)
                res["next_page"] = page + 1;
            return res;
        }

        JToken Orders(NameValueCollection q)
        {
            int cursor = Int(q, "cursor", 0, 0), limit = Int(q, "limit", 2, 1);
            return new JObject
            {
                ["items"] = new JArray(orders.Skip(cursor).Take(limit)),
                ["links"] = new JObject
                {
                    ["next"] = cursor + limit < orders.Count ? $"{BaseUrl}/orders?cursor={cursor + limit}&limit={limit}" : null
                }
            };
        }

        JToken Token(HttpListenerRequest req)
        {
            var f = Form(Body(req));
            string id = f["client_id"], secret = f["client_secret"];
            if (f["grant_type"] != "refresh_token")
                throw new HttpError(400, "unsupported_grant_type");
            var refresh = f["refresh_token"];
            if (!clients.Any(c => (string)c["client_id"] == id && (string)c["client_secret"] == secret && (string)c["refresh_token"] == refresh))
                throw new HttpError(400, "invalid_grant");
            var token = "at-" + Guid.NewGuid().ToString("N");
            lock (accessTokens)
                accessTokens.Add(token);
            return new JObject { ["access_token"] = token, ["expires_in"] = 3600, ["refresh_token"] = refresh };
        }
    }
}
