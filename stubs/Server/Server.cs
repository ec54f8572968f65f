// Stand-in for Slack's Web API and for the licence service, on 127.0.0.1 only, for the tests and
// for tries by hand: mono Server.exe PORT WORKSPACE_FILE. Slack: a workspace read from
// workspace.json that keeps what is posted and uploaded. Licence service: refuses every key; it
// holds no licences and makes none. It prints one line for each call it serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly JObject _workspace;
        private int _count;

        public readonly List<JObject> Messages = new List<JObject>();
        public readonly List<JObject> Files = new List<JObject>();

        public Server(int port, string workspaceFile)
        {
            _prefix = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_prefix);
            _workspace = JObject.Parse(File.ReadAllText(workspaceFile));
        }

        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("listening on " + server._prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    Serve(await _listener.GetContextAsync());
                }
            });
        }

        private void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            JObject reply;
            context.Response.StatusCode = 200;

            if (path.StartsWith("/api/"))
            {
                reply = Slack(path.Substring(5), context.Request.Headers["Authorization"], ReadArguments(context.Request));
            }
            else if (path.EndsWith("/licenses/actions/validate-key"))
            {
                reply = new JObject { ["meta"] = new JObject { ["valid"] = false, ["detail"] = "license key does not exist", ["code"] = "NOT_FOUND" }, ["data"] = null };
            }
            else
            {
                context.Response.StatusCode = 404;
                reply = new JObject { ["errors"] = new JArray(new JObject { ["title"] = "Not found", ["detail"] = "no such resource", ["code"] = "NOT_FOUND" }) };
            }

            string text = reply.ToString(Formatting.None);
            Console.WriteLine(path + " -> " + text);
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private JObject Slack(string method, string authorization, JObject args)
        {
            if (authorization != "Bearer " + _workspace["bot"]["token"])
            {
                return Error("invalid_auth");
            }

            var channels = _workspace["channels"].Children<JObject>();
            switch (method)
            {
                case "auth.test":
                    return Ok(new JObject { ["user_id"] = _workspace["bot"]["user_id"], ["user"] = _workspace["bot"]["user"] });
                case "chat.postMessage":
                    {
                        string channel = FindChannel((string)args["channel"]);
                        if (channel == null)
                        {
                            return Error("channel_not_found");
                        }
                        args["channel"] = channel;
                        args["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "." + (++_count).ToString("D6");
                        Messages.Add(args);
                        return Ok(new JObject { ["channel"] = channel, ["ts"] = args["ts"], ["message"] = args });
                    }
                case "files.upload":
                    {
                        string channel = FindChannel((string)args["channels"]);
                        if (args["channels"] != null && channel == null)
                        {
                            return Error("channel_not_found");
                        }
                        args["id"] = "F" + (++_count).ToString("D6");
                        args["channels"] = channel == null ? new JArray() : new JArray(channel);
                        args["permalink"] = _prefix + "files/" + args["id"] + "/" + args["filename"];
                        Files.Add(args);
                        return Ok(new JObject { ["file"] = args });
                    }
                case "files.info":
                    {
                        var file = Files.FirstOrDefault(f => (string)f["id"] == (string)args["file"]);
                        return file == null ? Error("file_not_found") : Ok(new JObject { ["file"] = file });
                    }
                case "conversations.list":
                    {
                        bool excludeArchived = (bool?)args["exclude_archived"] ?? false;
                        var list = channels.Where(c => !(excludeArchived && (bool)c["is_archived"])).Take((int?)args["limit"] ?? 100);
                        return Ok(new JObject { ["channels"] = new JArray(list) });
                    }
                case "conversations.members":
                    {
                        var channel = channels.FirstOrDefault(c => (string)c["id"] == (string)args["channel"]);
                        return channel == null ? Error("channel_not_found") : Ok(new JObject { ["members"] = channel["members"] });
                    }
                case "users.list":
                    return Ok(new JObject { ["members"] = _workspace["users"] });
                default:
                    return Error("unknown_method");
            }
        }

        /// <summary>
        /// A channel's id from its id or name, or for "@name" the id of that user's direct messages.
        /// </summary>
        private string FindChannel(string channel)
        {
            if (channel != null && channel.StartsWith("@"))
            {
                var user = _workspace["users"].FirstOrDefault(u => (string)u["name"] == channel.Substring(1));
                return user == null ? null : "D" + user["id"];
            }
            var found = _workspace["channels"].FirstOrDefault(c => (string)c["id"] == channel || (string)c["name"] == channel);
            return (string)found?["id"];
        }

        private static JObject Ok(JObject reply)
        {
            reply.AddFirst(new JProperty("ok", true));
            return reply;
        }

        private static JObject Error(string error)
        {
            return new JObject { ["ok"] = false, ["error"] = error };
        }

        /// <summary>
        /// The call's arguments from a JSON, form or multipart body; an uploaded file is kept as its
        /// name and size.
        /// </summary>
        private static JObject ReadArguments(HttpListenerRequest request)
        {
            var latin1 = Encoding.GetEncoding(28591);
            string body = new StreamReader(request.InputStream, latin1).ReadToEnd();
            string type = request.ContentType ?? "";
            var args = new JObject();

            if (type.StartsWith("application/json"))
            {
                return JObject.Parse(Encoding.UTF8.GetString(latin1.GetBytes(body)));
            }
            if (type.StartsWith("multipart/form-data"))
            {
                string boundary = "--" + Regex.Match(type, "boundary=\"?([^\";]+)").Groups[1].Value;
                foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None))
                {
                    int split = part.IndexOf("\r\n\r\n");
                    if (split < 0)
                    {
                        continue;
                    }
                    string value = part.Substring(split + 4, part.Length - split - 6);
                    string name = Regex.Match(part.Substring(0, split), "\\bname=\"?([^\";\r]+)").Groups[1].Value;
                    if (name == "file")
                    {
                        args["size"] = value.Length;
                    }
                    else
                    {
                        args[name] = Encoding.UTF8.GetString(latin1.GetBytes(value));
                    }
                }
                return args;
            }
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = pair.Split('=');
                args[Uri.UnescapeDataString(nameValue[0].Replace('+', ' '))] = Uri.UnescapeDataString(nameValue[1].Replace('+', ' '));
            }
            return args;
        }
    }
}
