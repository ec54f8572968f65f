/*
 * Gives COM clients Slack messaging, file upload and channel and user lookups, gated by a license
 * check against a web licensing service. A client first calls Initialize or InitializeEx. These
 * validate the license for this machine's fingerprint, build the SlackApiClient and test its
 * token; the messaging and lookup methods then use that client. Channel and user name maps are
 * loaded into instance fields by SetConversations and SetUsers and shared across instances through
 * a process-wide one-hour cache. UploadFile and GetConversationMembers look names up in those
 * maps. The COM methods return an empty string on success and otherwise error text, with data
 * going out through out parameters.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.WindowsRuntime;
using DeviceId;
using SlackNet;
using SlackNet.Blocks;
using SlackNet.WebApi;

namespace ValdaTec
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class Slack : ISlack
    {
        /// <summary>
        /// Static so that each new instance can remove the handler added by the one before before
        /// adding its own.
        /// </summary>
        private static ResolveEventHandler assemblyResolve;
        /// <summary>
        /// Created by Initialize or InitializeEx, and every Slack call goes through it. It stays
        /// null until one of them has run, and calls made before then fail with an exception whose
        /// message is returned.
        /// </summary>
        private SlackApiClient slackApiClient;
        private string _license_key;
        private string _slack_token;
        private string _name;
        private string _icon;
        private string _emoji;
        /// <summary>
        /// Filled only by InitializeEx from slack.json, and read in this class only through their
        /// properties.
        /// </summary>
        private string _errorchannel;
        private string _errormessage;

        public string LicenseKey
        {
            get { return _license_key; }
        }
        public string SlackToken
        {
            get { return _slack_token; }
        }
        public string Name
        {
            get { return _name; }
        }
        public string Icon
        {
            get { return _icon; }
        }
        public string Emoji
        {
            get { return _emoji; }
        }
        public string ErrorChannel
        {
            get { return _errorchannel; }
        }
        public string ErrorMessage
        {
            get { return _errormessage; }
        }
        public Slack()
        {
            // This setting is process-wide, so it applies to every ServicePointManager-based
            // connection in the host, not just to this object's calls.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Dependencies are loaded from this assembly's own folder, because a COM host resolves
            // assemblies relative to its own executable and would otherwise fail to find them.
            // Names outside the list return null, so normal probing still applies to them.
            // Each instance replaces the handler of the one before, so only one stays registered.
            AppDomain.CurrentDomain.AssemblyResolve -= assemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += assemblyResolve = (sender, args) =>
            {
                Assembly foundAssembly = null;

                // Keeps only the simple name before the first comma. For example, "SlackNet,
                // Version=x, Culture=neutral" becomes "SlackNet", which then becomes
                // "SlackNet.dll" below.
                string assemblyName = args.Name.Contains(',') ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name;

                // The match is by substring, so a name such as "System.Memory.Data" also matches
                // and is looked for as System.Memory.Data.dll in this folder.
                if (assemblyName.Contains("SlackNet") ||
                    assemblyName.Contains("DeviceId") ||
                    assemblyName.Contains("Microsoft.Bcl.AsyncInterfaces") ||
                    assemblyName.Contains("Newtonsoft.Json") ||
                    assemblyName.Contains("RestSharp") ||
                    assemblyName.Contains("SuperSocket.ClientEngine") ||
                    assemblyName.Contains("System.Buffers") ||
                    assemblyName.Contains("System.IO.Pipelines") ||
                    assemblyName.Contains("System.Memory") ||
                    assemblyName.Contains("System.Numerics.Vectors") ||
                    assemblyName.Contains("System.Reactive") ||
                    assemblyName.Contains("System.Runtime.CompilerServices.Unsafe") ||
                    assemblyName.Contains("System.Text.Encodings.Web") ||
                    assemblyName.Contains("System.Text.Json") ||
                    assemblyName.Contains("System.Threading.Tasks.Extensions") ||
                    assemblyName.Contains("System.ValueTuple") ||
                    assemblyName.Contains("WebSocket4Net"))
                  
                {
                    assemblyName += ".dll";
                    Console.WriteLine(assemblyName);
                    // This is the folder of this assembly, not the host's executable or its
                    // working directory.
                    string codeBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    Console.WriteLine(codeBase);
                    string filePath = Path.Combine(codeBase, assemblyName);
                    try
                    {
                        // A missing or unloadable file is printed and the handler returns null, so
                        // the runtime goes on to raise its usual load failure.
                        foundAssembly = Assembly.LoadFile(filePath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }

                return foundAssembly;
            };
        }
        /// <summary>
        /// A diagnostic that reports this assembly's folder plus the full name and file location of
        /// each referenced assembly. Loading each reference may go through the resolver above. The
        /// first load failure returns its message and leaves both arrays empty, while executionpath
        /// is still set.
        /// </summary>
        public string Environment(out string executionpath, out string[] assemblynames, out string[] assemblypaths)
        {
            List<string> _assemblynames = new List<string>();
            List<string> _assemblypaths = new List<string>();
            assemblynames = new string[0];
            assemblypaths = new string[0];

            executionpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            try
            {
                AssemblyName[] assemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();

                foreach (AssemblyName assembly in assemblies)
                {
                    _assemblynames.Add(assembly.FullName);
                    _assemblypaths.Add(Assembly.Load(assembly).Location);
                }
                assemblynames = _assemblynames.ToArray();
                assemblypaths = _assemblypaths.ToArray();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
        public string Initialize(string token, string licensekey)
        {
            try
            {
                // The license is checked before the token. CheckLicenseKey returns empty for a
                // valid key and may register this machine with the licensing service on the way.
                string result = CheckLicenseKey(licensekey);

                if (result != string.Empty)
                {
                    // The appended result is either the licensing service's code and detail or an
                    // HTTP status, as built by CheckLicenseKey.
                    return "License Key " + licensekey + " is invalid. License Key: " + result;
                }
                _license_key = licensekey;
            }
            catch (Exception ex)
            {
                return "License Key Exception: " + ex.Message;
            }

            try
            {
                slackApiClient = new SlackApiClient(token);
            }
            catch (Exception ex)
            {
                return "SlackApiClient Exception: " + ex.Message;
            }

            try
            {
                // Auth.Test makes a real call with the token, so a bad token fails here instead of
                // on the first post. The token is stored below only after this passes.
                slackApiClient.Auth.Test().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return "SlackApiClient Auth Exception: " + ex.Message + ex.InnerException;
            }

            _slack_token = token;
            return string.Empty;
        }
        /// <summary>
        /// Follows the same license, client and auth sequence as Initialize, but reads the key,
        /// token, display settings and error settings from slack.json in this assembly's folder.
        /// Each failure returns at once, before any field is changed.
        /// </summary>
        public string InitializeEx()
        {
            string result = string.Empty;
            string json_file = string.Empty;
            string config_filename = "slack.json";

            string key = string.Empty;
            string token = string.Empty;

            string name = string.Empty;
            string icon = string.Empty;
            string emoji = string.Empty;
            string error_channel = string.Empty;
            string error_message = string.Empty;

            try
            {
                // For example, an assembly in C:\Tools gives C:\Tools\slack.json.
                json_file = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + config_filename;
                if (System.IO.File.Exists(json_file))
                {
                    JObject config = JObject.Parse(System.IO.File.ReadAllText(json_file));

                    // A property missing from the file makes GetValue return null and the cast
                    // yield null. An absent licensekey is therefore sent to CheckLicenseKey as
                    // null.
                    key = (string)config.GetValue("licensekey");
                    token = (string)config.GetValue("token");
                    name = (string)config.GetValue("name");
                    icon = (string)config.GetValue("icon");
                    emoji = (string)config.GetValue("emoji");
                    error_channel = (string)config.GetValue("errorchannel");
                    error_message = (string)config.GetValue("errormessage");
                }
                else
                {
                    return "Configuration File not found: " + json_file;
                }
            }
            catch (Exception ex)
            {
                return "Configuration File Exception: " + ex.Message;
            }

            try
            {
                result = CheckLicenseKey(key);
                if (result != string.Empty)
                {
                    return "License Key " + key + " is invalid. " + result;
                }
            }
            catch (Exception ex)
            {
                return "License Key Exception: " + ex.Message;
            }

            try
            {
                slackApiClient = new SlackApiClient(token);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            try
            {
                slackApiClient.Auth.Test().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            // Optional settings replace current values only when present and non-empty, so values
            // set earlier by SetSlackConfiguration survive a config file that omits them.
            if (!string.IsNullOrEmpty(name))
            {
                _name = name;
            }
            if (!string.IsNullOrEmpty(icon))
            {
                _icon = icon;
            }
            if (!string.IsNullOrEmpty(emoji))
            {
                _emoji = emoji;
            }
            if (!string.IsNullOrEmpty(error_channel))
            {
                _errorchannel = error_channel;
            }
            if (!string.IsNullOrEmpty(error_message))
            {
                _errormessage = error_message;
            }

            // The key and token are committed only after both checks have passed.
            _license_key = key;
            _slack_token = token;

            return string.Empty;
        }
        /// <summary>
        /// Null or empty arguments keep the current value, so one setting can be changed by passing
        /// empty strings for the others. For example, ("Bot", "", "") changes only the name. These
        /// values are used only for posts to channels that don't start with "@".
        /// </summary>
        public string SetSlackConfiguration(string name, string icon, string emoji)
        {
            try
            {
                if (!string.IsNullOrEmpty(name)) { _name = name; }
                if (!string.IsNullOrEmpty(icon)) { _icon = icon; }
                if (!string.IsNullOrEmpty(emoji)) { _emoji = emoji; }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
        public string GetMachineFingerprint()
        {
            // Built from the Windows device id. Both the validation request and the machine
            // registration send this string, so the license is tied to whatever it yields on this
            // machine.
            return new DeviceId.DeviceIdBuilder().OnWindows(windows => windows.AddWindowsDeviceId()).ToString();
        }
        public string GetMachineName()
        {
            return System.Environment.MachineName;
        }
        public string GetMachineOS()
        {
            return System.Environment.OSVersion.ToString();
        }
        /// <summary>
        /// Validates the key, scoped to this machine's fingerprint; an empty return means valid.
        /// For codes FINGERPRINT_SCOPE_MISMATCH and NO_MACHINES, the license id in the response is
        /// passed to ActivateKey, which registers this machine, and ActivateKey's result becomes
        /// this method's result. Every other non-VALID code returns "code: X detail: Y".
        /// </summary>
        public string CheckLicenseKey(string licensekey)
        {
            try
            {
                // The base URL comes from the KEYGEN_ACCOUNT_URL environment variable when it is
                // set. The request path below is relative to it.
                var client = new RestClient(System.Environment.GetEnvironmentVariable("KEYGEN_ACCOUNT_URL") ?? "https://api.keygen.sh/v1/accounts/YOUR_KEYGEN_ACCOUNT_ID");

                var request = new RestRequest("licenses/actions/validate-key", Method.Post);
                request.AddHeader("Content-Type", "application/vnd.api+json");
                request.AddHeader("Accept", "application/vnd.api+json");
                // Sends the body {"meta":{"key":..., "scope":{"fingerprint":...}}} using the
                // JSON:API media type set in the headers.
                request.AddJsonBody(new
                {
                    meta = new
                    {
                        key = licensekey,
                        scope = new
                        {
                            fingerprint = GetMachineFingerprint()
                        }
                    }
                });

                RestResponse response = client.Execute(request);

                // An HTTP failure returns the status name and RestSharp's error text, for example
                // "Unauthorized - " followed by ErrorMessage.
                if (!response.IsSuccessStatusCode)
                {
                    var status = response.StatusCode;
                    return status.ToString() + " - " + response.ErrorMessage;
                }

                var message = (string)JObject.Parse(response.Content)["meta"]["detail"];
                var code = (string)JObject.Parse(response.Content)["meta"]["code"];

                // Example: a code of NO_MACHINES reads data.id and returns whatever ActivateKey
                // returns, which is empty when the machine registration succeeds.
                if (code != "VALID")
                {
                    if (code == "FINGERPRINT_SCOPE_MISMATCH")
                    {
                        var keyid = (string)JObject.Parse(response.Content)["data"]["id"];
                        var maxMachines = (int)JObject.Parse(response.Content)["data"]["attributes"]["maxMachines"];
                        var count = (int)JObject.Parse(response.Content)["data"]["relationships"]["machines"]["meta"]["count"];

                        return ActivateKey(keyid, licensekey);
                    }
                    else if (code == "NO_MACHINES")
                    {
                        var keyid = (string)JObject.Parse(response.Content)["data"]["id"];

                        return ActivateKey(keyid, licensekey);
                    }
                    else if (code == "NOT_FOUND")
                    {
                        return "code: " + code + " detail: " + message;
                    }
                    else
                    {
                        return "code: " + code + " detail: " + message;
                    }
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Registers this machine with the license whose id is keyid, authenticating with the key
        /// itself in the Authorization header. It sends the same fingerprint that CheckLicenseKey
        /// uses, plus the OS version and machine name. An empty return means the service accepted
        /// the registration.
        /// </summary>
        public string ActivateKey(string keyid, string licensekey)
        {
            try
            {
                var client = new RestClient(System.Environment.GetEnvironmentVariable("KEYGEN_ACCOUNT_URL") ?? "https://api.keygen.sh/v1/accounts/YOUR_KEYGEN_ACCOUNT_ID");

                var request = new RestRequest("machines", Method.Post);
                request.AddHeader("Content-Type", "application/vnd.api+json");
                request.AddHeader("Accept", "application/vnd.api+json");
                request.AddHeader("Authorization", "License " + licensekey);
                request.AddJsonBody(new

                {
                    data = new
                    {
                        type = "machines",
                        attributes = new
                        {
                            fingerprint = GetMachineFingerprint(),
                            platform = GetMachineOS(),
                            name = GetMachineName()
                        },
                        relationships = new
                        {
                            license = new
                            {
                                data = new
                                {
                                    type = "licenses",
                                    id = keyid
                                }
                            }
                        }
                    }
                });

                RestResponse response = client.Execute(request);

                // On failure, the first entry of the response's errors array supplies the code and
                // detail. A body without that shape throws and returns the exception message
                // instead.
                if (!response.IsSuccessStatusCode)
                {
                    var code = (string)JObject.Parse(response.Content)["errors"][0]["code"];
                    var detail = (string)JObject.Parse(response.Content)["errors"][0]["detail"];

                    return "code: " + code + " detail: " + detail;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
        /// <summary>
        /// MemoryCache.Default is a single store for the whole process. Conversation and user maps
        /// cached by one instance are therefore reused by every other instance for up to an hour,
        /// and the cache keys don't include the token.
        /// </summary>
        private static readonly MemoryCache memoryCache = MemoryCache.Default;
        /// <summary>
        /// The message is sent as Text and is also parsed as block JSON by GenerateBlocks.
        /// GenerateBlocks catches its own errors and its return value isn't checked here. Plain
        /// text therefore yields an empty block list and is posted with its Text alone.
        /// </summary>
        public string PostMessage(string channel, string message, out string threadts)
        {
            threadts = string.Empty;

            List<Block> blocks;

            try { GenerateBlocks(message, out blocks); }
            catch (Exception ex) { return ex.Message; }

            PostMessageResponse response;

            // A null channel or an uninitialised client throws inside this try, and the exception
            // message is returned.
            try
            {
                // Names starting with "@" are posted as the token's user with full parsing. Other
                // channels are posted under the configured name, icon and emoji with no parsing.
                if (channel.StartsWith("@"))
                {
                    response = slackApiClient.Chat.PostMessage(new Message
                    {
                        Text = message,
                        Channel = channel,
                        Parse = ParseMode.Full,
                        AsUser = true,
                        UnfurlLinks = true,
                        UnfurlMedia = true,
                        Blocks = blocks
                    }).GetAwaiter().GetResult();
                }
                else
                {
                    response = slackApiClient.Chat.PostMessage(new Message
                    {
                        Text = message,
                        Channel = channel,
                        Parse = ParseMode.None,
                        Username = _name,
                        IconUrl = _icon,
                        IconEmoji = _emoji,
                        UnfurlLinks = true,
                        UnfurlMedia = true,
                        Blocks = blocks
                    }).GetAwaiter().GetResult();
                }
                // The timestamp of the new message. Pass it to PostMessageThreaded as threadts to
                // reply in its thread.
                threadts = response.Ts;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
        /// <summary>
        /// Works like PostMessage, but ThreadTs places the post in the thread of that message. Both
        /// branches use ParseMode.None, unlike PostMessage's "@" branch.
        /// </summary>
        public string PostMessageThreaded(string channel, string message, string threadts)
        {
            List<Block> blocks;

            try { GenerateBlocks(message, out blocks); }
            catch (Exception ex) { return ex.Message; }

            try
            {
                if (channel.StartsWith("@"))
                {
                    slackApiClient.Chat.PostMessage(new Message()
                    {
                        Text = message,
                        Channel = channel,
                        Parse = ParseMode.None,
                        ThreadTs = threadts,
                        AsUser = true,
                        UnfurlLinks = true,
                        UnfurlMedia = true,
                        Blocks = blocks
                    }).GetAwaiter().GetResult();
                }
                else
                {
                    slackApiClient.Chat.PostMessage(new Message()
                    {
                        Text = message,
                        Channel = channel,
                        Parse = ParseMode.None,
                        ThreadTs = threadts,
                        Username = _name,
                        IconUrl = _icon,
                        IconEmoji = _emoji,
                        UnfurlLinks = true,
                        UnfurlMedia = true,
                        Blocks = blocks
                    }).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
        /// <summary>
        /// Converts JSON of the form {"blocks":[...]} into SlackNet blocks of types header,
        /// section, divider, image and context; other types are skipped. Blocks are added item by
        /// item, so an exception leaves the blocks built before the failing item, and its message
        /// is returned. Example: {"blocks":[{"type":"divider"},{"type":"header","text":{"text":"Run
        /// done"}}]} gives a DividerBlock, then a HeaderBlock.
        /// </summary>
        public string GenerateBlocks(string json, out List<Block> blocks)
        {
            blocks = new List<Block>();
            try
            {
                // Text that isn't JSON fails to parse, and JSON without "blocks" gives a null
                // array that fails in the loop. Either way the catch is reached with blocks still
                // empty.
                JArray items = (JArray)JObject.Parse(json)["blocks"];

                foreach (var item in items)
                {
                    JObject obj = (JObject)item;
                    // An item without "type" gives null, which matches no branch, so the item is
                    // skipped.
                    string type = obj["type"]?.ToString();

                    if (type == "header")
                    {
                        HeaderBlock headerblock = new HeaderBlock
                        {
                            Text = obj["text"]["text"]?.ToString()
                        };

                        blocks.Add(headerblock);
                    }
                    else if (type == "section")
                    {
                        SectionBlock btext = new SectionBlock()
                        {
                        };

                        // When "fields" is present, the section is built only from it and any
                        // "text" is ignored. Fields of types other than mrkdwn and plain_text are
                        // dropped.
                        if (obj.ContainsKey("fields"))
                        {
                            btext.Fields = new List<TextObject>();

                            JArray fields = (JArray)obj["fields"];

                            foreach (var field in fields)
                            {
                                JObject obj2 = (JObject)field;
                                string text_type = obj2["type"].ToString();

                                if (text_type == "mrkdwn")
                                {
                                    btext.Fields.Add(new Markdown("") { Text = obj2["text"].ToString() });
                                }
                                else if (text_type == "plain_text")
                                {
                                    btext.Fields.Add(new PlainText("") { Text = obj2["text"].ToString() });
                                }
                            }
                            blocks.Add(btext);
                        }
                        else
                        {
                            // Without fields, "text" and its "type" are required. A text type
                            // other than the two handled leaves the section without text, but it
                            // is still added.
                            string text_type = obj["text"]["type"].ToString();

                            if (text_type == "mrkdwn")
                            {
                                btext.Text = new Markdown("") { Text = obj["text"]["text"].ToString() };
                            }
                            else if (text_type == "plain_text")
                            {
                                btext.Text = obj["text"]["text"].ToString();
                            }

                            blocks.Add(btext);
                        }
                    }
                    else if (type == "divider")
                    {
                        DividerBlock divider = new DividerBlock();

                        blocks.Add(divider);
                    }
                    else if (type == "image")
                    {
                        ImageBlock image = new ImageBlock()
                        {
                            ImageUrl = obj["image_url"]?.ToString(),
                            AltText = obj["alt_text"]?.ToString()
                        };

                        blocks.Add(image);
                    }
                    else if (type == "context")
                    {
                        ContextBlock context = new ContextBlock()
                        {
                        };

                        // A context without "elements" is never added, unlike a section, which is
                        // always added.
                        if (obj.ContainsKey("elements"))
                        {
                            context.Elements = new List<IContextElement>();

                            JArray elements = (JArray)obj["elements"];

                            foreach (var element in elements)
                            {
                                JObject obj3 = (JObject)element;
                                string element_type = obj3["type"].ToString();
                                Console.WriteLine(element_type);

                                if (element_type == "mrkdwn")
                                {
                                    Console.WriteLine("mrkdwn");
                                    context.Elements.Add(new Markdown("") { Text = obj3["text"].ToString() });
                                }
                                if (element_type == "plain_text")
                                {
                                    context.Elements.Add(new PlainText("") { Text = obj3["text"].ToString() });
                                }
                                if (element_type == "image")
                                {
                                    // Image elements need both image_url and alt_text; a missing
                                    // one throws and ends the whole conversion.
                                    context.Elements.Add(new Image
                                    {
                                        ImageUrl = obj3["image_url"].ToString(),
                                        AltText = obj3["alt_text"].ToString()
                                    });
                                }
                            }
                            blocks.Add(context);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
        /// <summary>
        /// Checks that the file exists and isn't empty. It then copies the file into a fixed
        /// uploads folder, uploads the bytes of that copy and fetches the file's info to return its
        /// permalink. A non-empty channel must be a key in Conversations, so SetConversations or
        /// GetConversations must have run first. Otherwise the lookup throws and its message is
        /// returned.
        /// </summary>
        public string UploadFile(string channel, string filepath, string initialcomment, out string fileid, out string fileuri)
        {
            string filename = string.Empty;
            byte[] bdata = new byte[] { };
            fileid = string.Empty;
            fileuri = string.Empty;

            try
            {
                if (!System.IO.File.Exists(filepath))
                {
                    return "File not found: " + filepath;
                }
                var _finfo = new FileInfo(filepath);
                if (_finfo.Length == 0)
                {
                    return "File is empty: " + filepath;
                }
                if (channel != string.Empty)
                {
                    Conversation conversation;

                    if (!Conversations.TryGetValue(channel, out conversation))
                    {
                        return "channel: " + channel + " not found.";
                    }
                }

                filename = Path.GetFileName(filepath);
                // The folder is created if it doesn't exist. A file with the same name already
                // there is overwritten by the copy, because overwrite is true.
                string web_dir = @"C://Program Files (x86)//HAMILTON//LogFiles//Slack//Uploads//";
                string save_path = web_dir + filename;
                System.IO.Directory.CreateDirectory(web_dir);
                System.IO.File.Copy(filepath, save_path, true);
                bdata = System.IO.File.ReadAllBytes(save_path);

                // Only an empty comment is replaced. For example, C:\data\run.csv gets the comment
                // "run.csv", while a null comment stays null.
                if (initialcomment == string.Empty)
                {
                    initialcomment = filename;
                }

                FileUpload upload = new SlackNet.WebApi.FileUpload(filename, bdata);

                if (channel == string.Empty)
                {
                    // With no channel, null is passed for the channel argument.
                    ExternalFileReference newFile = slackApiClient.Files.Upload(upload, null, null, initialcomment).GetAwaiter().GetResult();
                
                    fileid = newFile.Id;
                    FileAndCommentsResponse fileinfo = slackApiClient.Files.Info(fileid, 100, 1).GetAwaiter().GetResult();

                    fileuri = fileinfo.File.Permalink;
                }
                else
                {
                    Conversation channelinfo;
                    // This repeats the lookup that passed above, to get the conversation's id.
                    Conversations.TryGetValue(channel, out channelinfo);
                    ExternalFileReference newFile = slackApiClient.Files.Upload(upload, channelinfo.Id, null, initialcomment).GetAwaiter().GetResult();

                    fileid = newFile.Id;
                    FileAndCommentsResponse fileinfo = slackApiClient.Files.Info(fileid, 100, 1).GetAwaiter().GetResult();

                    fileuri = fileinfo.File.Permalink;
                }
            }
            catch (Exception ex) { return ex.Message; }
            return string.Empty;
        }
        /// <summary>
        /// Fills Conversations from the cache entry "Conversations" when present. Otherwise it
        /// lists the conversations from Slack keyed by channel name and caches them for one hour
        /// from now. Duplicate names make ToDictionary throw before the assignment, so the field
        /// keeps its old value and the message is returned. On a cache hit, the field refers to the
        /// same dictionary object as other instances.
        /// </summary>
        public string SetConversations()
        {
            try
            {
                if (memoryCache.Contains("Conversations"))
                {
                    Conversations = (Dictionary<string, Conversation>)memoryCache.Get("Conversations");
                }
                else
                {
                    ConversationListResponse response = slackApiClient.Conversations.List(true, 2000).GetAwaiter().GetResult();

                    Conversations = response.Channels.ToDictionary(c => c.Name, c => c);

                    memoryCache.Set("Conversations", Conversations, DateTimeOffset.Now.AddHours(1));
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
        /// <summary>
        /// Maps channel names to conversations. It stays null until SetConversations succeeds, and
        /// UploadFile and GetConversationMembers read it.
        /// </summary>
        public Dictionary<string, Conversation> Conversations;

        /// <summary>
        /// Loads only when the field is null. After the first load this instance keeps its map even
        /// after the cache entry expires, so call SetConversations to refresh it.
        /// </summary>
        public string GetConversations(out string[] conversations)
        {
            conversations = new string[0];

            if (Conversations == null)
            {
                string result = SetConversations();
                if (result != string.Empty) { return result; }
            }

            conversations = Conversations.Keys.ToArray();

            return string.Empty;
        }
        /// <summary>
        /// Follows the same cache-or-fetch pattern as SetConversations, under the key "Users" and
        /// keyed by user Name. Duplicate names likewise return an error and leave Users unchanged.
        /// </summary>
        public string SetUsers()
        {
            try
            {
                if (memoryCache.Contains("Users"))
                {
                    Users = (Dictionary<string, User>)memoryCache.Get("Users");
                }
                else
                {
                    UserListResponse response = slackApiClient.Users.List().GetAwaiter().GetResult();

                    Users = response.Members.ToDictionary(u => u.Name, u => u);

                    memoryCache.Set("Users", Users, DateTimeOffset.Now.AddHours(1));
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
        /// <summary>
        /// Maps user names to users. GetConversationMembers uses it to turn member ids back into
        /// names.
        /// </summary>
        public Dictionary<string, User> Users;

        /// <summary>
        /// Unlike GetConversations, this always calls SetUsers, so the map is refreshed from the
        /// cache or from Slack on every call.
        /// </summary>
        public string GetUsers(out string[] users)
        {
            users = new string[0];

            string result = SetUsers();
            if (result != string.Empty) { return result; }

            users = Users.Keys.ToArray();

            return string.Empty;
        }
        public string GetConversationMembers(string channelname, out string[] members)
        {
            members = new string[0];

            List<string> _members = new List<string>();
            Conversation conversation;

            // Conversations must be loaded first. This lookup sits outside the try block, so with
            // no map it raises an exception to the caller instead of returning text.
            if (!Conversations.TryGetValue(channelname, out conversation))
            {
                return "Channel: " + channelname + " not found";
            }

            try
            {
                var response = slackApiClient.Conversations.Members(conversation.Id).GetAwaiter().GetResult();

                foreach (var member in response.Members)
                {
                    // Each member id is found by a linear search over Users, which must be loaded
                    // by SetUsers or GetUsers. An id with no matching user adds null, because the
                    // default pair's Key is null. For example, three members with one unknown give
                    // an array of three with one null entry.
                    _members.Add(Users.FirstOrDefault(x => x.Value.Id == member).Key);
                }

                members = _members.ToArray();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }
    }
}
