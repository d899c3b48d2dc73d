// Stand-in for the Ivideon cloud API (https://openapi-alpha-eu01.ivideon.com, not reachable here) that the client's
// cameras window (CamerasViewModel) and stream window (StreamPlayerViewModel) ask through IvideonRestRequest.
// An HttpListener on 127.0.0.1:<port> answering the two calls the client makes, computed from "iv_accounts" of the
// server stand-in's seed.json: per domain the token stubs/DozorServer hands out on IV_GET_TOKEN, the cameras and their
// stream addresses.
//   GET /cameras?op=FIND&access_token=T               -> 200 {"success": true, "result": {"items": [{"id", "name"}, ...]}}
//   GET /cameras/{id}/live_stream?access_token=T&...  -> 302, Location: the camera's stream address
// A token no account holds: 401 {"success": false}; anything else (another account's camera, other calls): 404.
// Usage: IvideonServer [port (9001)] [seed file (stubs/DozorServer/seed.json, copied next to the program)]
// The client asks it when config.json has "ThirdPartyServices_IvideonApiServer": "http://127.0.0.1:<port>".
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace IvideonServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9001;
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
            new Api(File.ReadAllText(seed), port);
            Console.WriteLine($"IvideonServer stand-in listening on 127.0.0.1:{port}, data from {seed}");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class Api : IDisposable
    {
        private readonly JsonArray accounts;
        private readonly HttpListener listener = new HttpListener();

        public Api(string seed, int port)
        {
            accounts = JsonNode.Parse(seed)["iv_accounts"] as JsonArray ?? new JsonArray();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true) Answer(listener.GetContext());
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                // Dispose stopped the listener
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine($"{request.HttpMethod} {request.RawUrl}");
            string[] path = request.RawUrl.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var account = accounts.FirstOrDefault(a => (string)a["access_token"] == request.QueryString["access_token"]);
            var cameras = account?["cameras"]?.AsArray() ?? new JsonArray();
            var camera = path.Length == 3 ? cameras.FirstOrDefault(c => (string)c["id"] == path[1]) : null;
            if (account == null)
                Reply(context, 401, new JsonObject { ["success"] = false });
            else if (path.Length == 1 && path[0] == "cameras" && request.QueryString["op"] == "FIND")
                Reply(context, 200, new JsonObject
                {
                    ["success"] = true,
                    ["result"] = new JsonObject { ["items"] = new JsonArray(cameras.Select(c => (JsonNode)new JsonObject { ["id"] = c["id"].DeepClone(), ["name"] = c["name"].DeepClone() }).ToArray()) }
                });
            else if (camera != null && path[0] == "cameras" && path[2] == "live_stream")
            {
                context.Response.StatusCode = 302;
                context.Response.Headers["Location"] = (string)camera["stream"];
                context.Response.Close();
            }
            else
                Reply(context, 404, new JsonObject { ["success"] = false });
        }

        private static void Reply(HttpListenerContext context, int status, JsonObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
