/*
 * Reads a JSON configuration file next to the running assembly and uses its values to drive a
 * Slack object through three calls in order: Initialize with the token and license key,
 * SetSlackConfiguration with name, icon and emoji, then PostMessage to the configured channel.
 * Each call's return value and the settings the object holds are echoed to the console. A missing
 * file or any exception prints a message and waits for a line of input, so a console window stays
 * open.
 */
using System;
using System.IO;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValdaTec
{
    class SlackExecutable
    {
        static void Main(string[] args)
        {                        
            // The file name is fixed and is resolved against the assembly's directory rather than
            // the current working directory, so the file is still found when the program is
            // launched from elsewhere.
            string configFilename = "slackexecutable.json";
            string execPath = string.Empty;
            string configPath = string.Empty;

            string authToken;
            string licenseKey;

            string slackName;
            string slackIcon;
            string slackEmoji;

            string slackChannel;
			string slackMessage;
            
			string response = null;

            try
            {
                // Location is the full path of the loaded assembly file, and GetDirectoryName
                // strips off the file name.
                execPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Console.WriteLine("execution path: " + execPath);

                configPath = Path.Combine(execPath, configFilename);
                Console.WriteLine("configuration path: " + configPath);

                if (File.Exists(configPath))
                {
                    // Malformed JSON throws here and is handled by the catch block below.
                    JObject config = JObject.Parse(File.ReadAllText(configPath));

                    // get authorization token
                    authToken = (string)config.GetValue("token");
                    // For a missing key GetValue returns null and the string cast keeps it null,
                    // so absent settings reach the Slack calls as null instead of failing here.
                    licenseKey = (string)config.GetValue("licensekey");

                    // get slack setting
                    slackName = (string)config.GetValue("name");
                    slackIcon = (string)config.GetValue("icon");
                    slackEmoji = (string)config.GetValue("emoji");

                    // get slack message
                    slackChannel = (string)config.GetValue("channel");
					slackMessage = (string)config.GetValue("message");

                    // initialize slack and post message
                    var slack = new Slack();
                    var retVal = slack.Initialize(authToken, licenseKey);
                    Console.WriteLine("Initialize: {0}", retVal);

                    retVal = slack.SetSlackConfiguration(slackName, slackIcon, slackEmoji);
                    Console.WriteLine("SetSlackConfiguration: {0}", retVal);

                    // These properties show what the object holds after SetSlackConfiguration,
                    // which may differ from the raw configuration values.
                    Console.WriteLine("Slack Name: " + slack.Name);
                    Console.WriteLine("Slack Icon: " + slack.Icon);
                    Console.WriteLine("Slack Emoji: " + slack.Emoji);
                    
                    Console.WriteLine("Slack Error Channel: " + slackChannel);
                    Console.WriteLine("Slack Error Message: " + slackMessage);

					// response is passed as out, so PostMessage fills it with the new message's ts.
					retVal = slack.PostMessage(slackChannel, slackMessage, out response); 
					Console.WriteLine("PostMessage: {0}", retVal);
                }
                else
                {
                    // Only this branch and the catch block pause, so a successful run exits
                    // without waiting.
                    Console.WriteLine("Configuration File not found: " + configPath);
                    Console.WriteLine("press any key to close window...");
                    Console.ReadLine();
                }                
            }
            catch (Exception e)
            {
                // File reading, parsing and the Slack calls are all caught here and reported under
                // the same label.
                Console.WriteLine("Configuration File Exception: " + e.Message);
                Console.WriteLine("press any key to close window...");
                Console.ReadLine();
            }                        
        }
    }
}
