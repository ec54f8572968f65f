using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SlackNet;
using SlackNet.Blocks;
using Xunit;

namespace ValdaTec.Tests
{
    public class SlackTests
    {
        private const string Blocks = "{\"blocks\": [{\"type\": \"header\", \"text\": {\"type\": \"plain_text\", \"text\": \"Run\"}}, {\"type\": \"divider\"}]}";

        private static readonly StandIn.Server Server;

        /// <summary>
        /// Starts the stand-in server on a free loopback port and points Slack at it.
        /// </summary>
        static SlackTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            Server = new StandIn.Server(port, Path.Combine(Folder, "workspace.json"));
            Server.Start();
            System.Environment.SetEnvironmentVariable("SLACK_API_URL", "http://127.0.0.1:" + port + "/api/");
            System.Environment.SetEnvironmentVariable("KEYGEN_ACCOUNT_URL", "http://127.0.0.1:" + port + "/v1/accounts/stand-in");
        }

        private static string Folder
        {
            get { return Path.GetDirectoryName(typeof(Slack).Assembly.Location); }
        }

        /// <summary>
        /// Where a passed Initialize would leave Slack: a client for the stand-in's bot token.
        /// </summary>
        private static Slack Initialized()
        {
            var slack = new Slack();
            typeof(Slack).GetField("slackApiClient", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(slack, new SlackApiClient("xoxb-your-bot-token"));
            return slack;
        }

        [Fact]
        public void EnvironmentListsTheLibraryFolderAndItsReferences()
        {
            Assert.Equal("", new Slack().Environment(out string path, out string[] names, out string[] paths));
            Assert.Equal(Folder, path);
            Assert.Contains(names, n => n.StartsWith("SlackNet,"));
            Assert.Equal(names.Length, paths.Length);
        }

        [Fact]
        public void InitializeStopsAtTheLicenceCheck()
        {
            var slack = new Slack();
            Assert.Equal("License Key some-key is invalid. License Key: code: NOT_FOUND detail: license key does not exist",
                slack.Initialize("xoxb-your-bot-token", "some-key"));
            Assert.Null(slack.LicenseKey);
            Assert.Null(slack.SlackToken);
        }

        [Fact]
        public void InitializeExStopsAtTheLicenceCheckWithTheShippedSettings()
        {
            var slack = new Slack();
            Assert.Equal("License Key  is invalid. code: NOT_FOUND detail: license key does not exist", slack.InitializeEx());
            Assert.Null(slack.Name);
            Assert.Null(slack.SlackToken);
        }

        [Fact]
        public void CheckLicenseKeyReportsTheServiceCode()
        {
            Assert.Equal("code: NOT_FOUND detail: license key does not exist", new Slack().CheckLicenseKey("some-key"));
        }

        [Fact]
        public void SetSlackConfigurationKeepsValuesForEmptyArguments()
        {
            var slack = new Slack();
            Assert.Equal("", slack.SetSlackConfiguration("bot", "http://icon", ":robot_face:"));
            Assert.Equal("", slack.SetSlackConfiguration(null, "", ":tada:"));
            Assert.Equal(new[] { "bot", "http://icon", ":tada:" }, new[] { slack.Name, slack.Icon, slack.Emoji });
        }

        [Fact]
        public void GenerateBlocksBuildsEachKnownType()
        {
            string json = "{\"blocks\": [" +
                "{\"type\": \"header\", \"text\": {\"type\": \"plain_text\", \"text\": \"Title\"}}," +
                "{\"type\": \"section\", \"text\": {\"type\": \"mrkdwn\", \"text\": \"*bold*\"}, \"fields\": [{\"type\": \"mrkdwn\", \"text\": \"a\"}, {\"type\": \"plain_text\", \"text\": \"b\"}, {\"type\": \"other\", \"text\": \"c\"}]}," +
                "{\"type\": \"section\", \"text\": {\"type\": \"plain_text\", \"text\": \"plain\"}}," +
                "{\"type\": \"divider\"}," +
                "{\"type\": \"unknown\"}," +
                "{\"type\": \"image\", \"image_url\": \"http://img\", \"alt_text\": \"alt\"}," +
                "{\"type\": \"context\"}," +
                "{\"type\": \"context\", \"elements\": [{\"type\": \"mrkdwn\", \"text\": \"m\"}, {\"type\": \"plain_text\", \"text\": \"p\"}, {\"type\": \"image\", \"image_url\": \"http://i\", \"alt_text\": \"i\"}]}]}";

            Assert.Equal("", new Slack().GenerateBlocks(json, out List<Block> blocks));
            Assert.Equal(new[] { "header", "section", "section", "divider", "image", "context" }, blocks.Select(b => b.Type));
            Assert.Equal("Title", ((HeaderBlock)blocks[0]).Text.Text);
            var fields = ((SectionBlock)blocks[1]).Fields;
            Assert.Null(((SectionBlock)blocks[1]).Text);
            Assert.Equal(new[] { "mrkdwn:a", "plain_text:b" }, fields.Select(f => f.Type + ":" + f.Text));
            Assert.IsType<PlainText>(((SectionBlock)blocks[2]).Text);
            Assert.Equal("http://img", ((ImageBlock)blocks[4]).ImageUrl);
            Assert.Equal(3, ((ContextBlock)blocks[5]).Elements.Count);
        }

        [Fact]
        public void GenerateBlocksReturnsTheParseErrorWithTheBlocksBuiltSoFar()
        {
            string json = "{\"blocks\": [{\"type\": \"divider\"}, {\"type\": \"section\"}, {\"type\": \"divider\"}]}";

            Assert.NotEqual("", new Slack().GenerateBlocks(json, out List<Block> blocks));
            Assert.Single(blocks);
        }

        [Fact]
        public void PostMessagePostsBlocksToAChannelOrAUser()
        {
            var slack = Initialized();
            slack.SetSlackConfiguration("ValdaTec", null, ":robot_face:");

            Assert.Equal("", slack.PostMessage("general", Blocks, out string ts));
            var message = Server.Messages.Single(m => (string)m["ts"] == ts);
            Assert.Equal(new object[] { "C01", "ValdaTec", ":robot_face:", "none" },
                new object[] { (string)message["channel"], (string)message["username"], (string)message["icon_emoji"], (string)message["parse"] });
            Assert.Equal("Run", (string)message["blocks"][0]["text"]["text"]);

            Assert.Equal("", slack.PostMessage("@alice", Blocks, out ts));
            message = Server.Messages.Single(m => (string)m["ts"] == ts);
            Assert.Equal(new object[] { "DU01", true, null }, new object[] { (string)message["channel"], (bool)message["as_user"], (string)message["username"] });
        }

        [Fact]
        public void PostMessageToAnUnknownChannelReturnsSlacksError()
        {
            Assert.Contains("channel_not_found", Initialized().PostMessage("nowhere", Blocks, out string ts));
            Assert.Equal("", ts);
        }

        [Fact]
        public void PostMessageThreadedRepliesUnderTheThread()
        {
            var slack = Initialized();
            slack.PostMessage("general", Blocks, out string ts);

            Assert.Equal("", slack.PostMessageThreaded("general", Blocks, ts));
            var reply = Server.Messages.Last();
            Assert.Equal(new[] { ts, "C01", "divider" }, new[] { (string)reply["thread_ts"], (string)reply["channel"], (string)reply["blocks"][1]["type"] });
        }

        [Fact]
        public void UploadFileSharesToTheChannelOrToNone()
        {
            var slack = Initialized();
            string path = Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "log line");
            slack.SetConversations();

            Assert.Equal("", slack.UploadFile("general", path, "", out string id, out string uri));
            var file = Server.Files.Single(f => (string)f["id"] == id);
            Assert.Equal(new object[] { "C01", Path.GetFileName(path), 8L, (string)file["permalink"] },
                new object[] { (string)file["channels"][0], (string)file["initial_comment"], (long)file["size"], uri });

            Assert.Equal("", slack.UploadFile("", path, "no channel", out id, out uri));
            Assert.Empty(Server.Files.Single(f => (string)f["id"] == id)["channels"]);
        }

        [Fact]
        public void UploadFileRefusesMissingEmptyAndUnknown()
        {
            var slack = Initialized();
            string empty = Path.GetTempFileName();
            slack.SetConversations();

            Assert.Equal("File not found: /no/such/file", slack.UploadFile("general", "/no/such/file", "", out string id, out string uri));
            Assert.Equal("File is empty: " + empty, slack.UploadFile("general", empty, "", out id, out uri));
            System.IO.File.WriteAllText(empty, "x");
            Assert.Equal("channel: nowhere not found.", slack.UploadFile("nowhere", empty, "", out id, out uri));
            Assert.Equal("", id + uri);
        }

        [Fact]
        public void GetConversationsListsTheUnarchivedChannels()
        {
            Assert.Equal("", Initialized().GetConversations(out string[] conversations));
            Assert.Equal(new[] { "general", "errors" }, conversations);
        }

        [Fact]
        public void GetUsersListsTheUserNames()
        {
            Assert.Equal("", Initialized().GetUsers(out string[] users));
            Assert.Equal(new[] { "valdatec", "alice", "bob" }, users);
        }

        [Fact]
        public void GetConversationMembersNamesTheMembers()
        {
            var slack = Initialized();
            slack.SetConversations();
            slack.SetUsers();

            Assert.Equal("", slack.GetConversationMembers("errors", out string[] members));
            Assert.Equal(new[] { "valdatec", "alice" }, members);
            Assert.Equal("Channel: nowhere not found", slack.GetConversationMembers("nowhere", out members));
            Assert.Empty(members);
        }

        [Fact]
        public void SlackExecutablePrintsEachStepWithItsSettings()
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                Assembly.Load("SlackExecutable").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(original);
            }

            Assert.Contains("Initialize: License Key  is invalid. License Key: code: NOT_FOUND", output.ToString());
            Assert.Contains("Slack Name: ValdaTec", output.ToString());
            Assert.Contains("PostMessage: ", output.ToString());
        }
    }
}
