// Stand-in for the SlackNet package, which NuGet does not serve: only the types and members that
// ValdaTec's Slack.cs uses. Each call is a Slack Web API call over HTTP to the base URL in the
// environment setting SLACK_API_URL (default https://slack.com/api/), with the token as a bearer
// token. A reply with "ok": false throws an exception that names Slack's error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SlackNet.WebApi;

namespace SlackNet
{
    public class SlackApiClient
    {
        private static readonly HttpClient http = new HttpClient();

        // Slack's JSON: snake_case names, enums as snake_case strings, nulls left out.
        internal static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter(new SnakeCaseNamingStrategy()) }
        });

        private readonly string _token;

        public SlackApiClient(string token)
        {
            _token = token;
            Auth = new AuthApi(this);
            Chat = new ChatApi(this);
            Files = new FilesApi(this);
            Conversations = new ConversationsApi(this);
            Users = new UsersApi(this);
        }

        public AuthApi Auth { get; }
        public ChatApi Chat { get; }
        public FilesApi Files { get; }
        public ConversationsApi Conversations { get; }
        public UsersApi Users { get; }

        /// <summary>
        /// Calls one Web API method and returns the reply, or its field when one is named.
        /// </summary>
        internal async Task<T> Call<T>(string method, HttpContent content, string field = null)
        {
            string baseUrl = System.Environment.GetEnvironmentVariable("SLACK_API_URL") ?? "https://slack.com/api/";
            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + method) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

            var response = await http.SendAsync(request).ConfigureAwait(false);
            var reply = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

            if (!(bool)reply["ok"])
            {
                throw new Exception("Slack API error: " + reply["error"]);
            }
            return (field == null ? reply : reply[field]).ToObject<T>(Json);
        }

        /// <summary>
        /// The method's arguments; null values are left out.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> Args(params (string name, string value)[] args)
        {
            return args.Where(a => a.value != null).Select(a => new KeyValuePair<string, string>(a.name, a.value));
        }

        internal static HttpContent Form(params (string name, string value)[] args)
        {
            return new FormUrlEncodedContent(Args(args));
        }

        internal static HttpContent JsonBody(object body)
        {
            return new StringContent(JObject.FromObject(body, Json).ToString(Formatting.None), Encoding.UTF8, "application/json");
        }
    }

    public class Conversation
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class User
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class File
    {
        public string Id { get; set; }
        public string Permalink { get; set; }
    }

    public class ExternalFileReference
    {
        public string Id { get; set; }
    }
}

namespace SlackNet.WebApi
{
    public enum ParseMode
    {
        None,
        Full
    }

    public class Message
    {
        public string Channel { get; set; }
        public string Text { get; set; }
        public ParseMode Parse { get; set; }
        public string ThreadTs { get; set; }
        public string Username { get; set; }
        public string IconUrl { get; set; }
        public string IconEmoji { get; set; }
        public bool? AsUser { get; set; }
        public bool UnfurlLinks { get; set; }
        public bool UnfurlMedia { get; set; }
        public IList<Blocks.Block> Blocks { get; set; }
    }

    public class FileUpload
    {
        public FileUpload(string fileName, byte[] data)
        {
            FileName = fileName;
            Data = data;
        }

        public string FileName { get; }
        public byte[] Data { get; }
    }

    public class PostMessageResponse
    {
        public string Ts { get; set; }
    }

    public class FileAndCommentsResponse
    {
        public File File { get; set; }
    }

    public class ConversationListResponse
    {
        public IList<Conversation> Channels { get; set; }
    }

    public class ConversationMembersResponse
    {
        public IList<string> Members { get; set; }
    }

    public class UserListResponse
    {
        public IList<User> Members { get; set; }
    }

    public class AuthApi
    {
        private readonly SlackApiClient _client;
        internal AuthApi(SlackApiClient client) { _client = client; }

        public Task Test()
        {
            return _client.Call<JObject>("auth.test", SlackApiClient.Form());
        }
    }

    public class ChatApi
    {
        private readonly SlackApiClient _client;
        internal ChatApi(SlackApiClient client) { _client = client; }

        public Task<PostMessageResponse> PostMessage(Message message)
        {
            return _client.Call<PostMessageResponse>("chat.postMessage", SlackApiClient.JsonBody(message));
        }
    }

    public class FilesApi
    {
        private readonly SlackApiClient _client;
        internal FilesApi(SlackApiClient client) { _client = client; }

        public Task<ExternalFileReference> Upload(FileUpload file, string channelId = null, string threadTs = null, string initialComment = null)
        {
            var content = new MultipartFormDataContent { { new ByteArrayContent(file.Data), "file", file.FileName } };
            foreach (var arg in SlackApiClient.Args(("filename", file.FileName), ("channels", channelId), ("thread_ts", threadTs), ("initial_comment", initialComment)))
            {
                content.Add(new StringContent(arg.Value), arg.Key);
            }
            return _client.Call<ExternalFileReference>("files.upload", content, "file");
        }

        public Task<FileAndCommentsResponse> Info(string fileId, int count, int page)
        {
            return _client.Call<FileAndCommentsResponse>("files.info", SlackApiClient.Form(("file", fileId), ("count", count.ToString()), ("page", page.ToString())));
        }
    }

    public class ConversationsApi
    {
        private readonly SlackApiClient _client;
        internal ConversationsApi(SlackApiClient client) { _client = client; }

        public Task<ConversationListResponse> List(bool excludeArchived, int limit)
        {
            return _client.Call<ConversationListResponse>("conversations.list", SlackApiClient.Form(("exclude_archived", excludeArchived ? "true" : "false"), ("limit", limit.ToString())));
        }

        public Task<ConversationMembersResponse> Members(string channelId)
        {
            return _client.Call<ConversationMembersResponse>("conversations.members", SlackApiClient.Form(("channel", channelId)));
        }
    }

    public class UsersApi
    {
        private readonly SlackApiClient _client;
        internal UsersApi(SlackApiClient client) { _client = client; }

        public Task<UserListResponse> List()
        {
            return _client.Call<UserListResponse>("users.list", SlackApiClient.Form());
        }
    }
}
