/*
 * Posts log entries to a Slack incoming webhook as a form field named "payload", holding JSON with
 * channel, username and text. Each Log method first checks DoPosting and then its own flag. Errors
 * are on by default, while events and messages are off. The entry is formatted as a quoted client
 * name followed by a code block. PostNow ignores the flags. Instances come only from the Start
 * factories, one of which reads Common.SyncSettings. Posting is synchronous, and the proxy
 * settings file is read on every post when UseProxy is set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using LWP.Business;
using CORE.Settings;
using CORE.Interfaces;

namespace CysaFen.SyncSide
{
    public class SlackLogger : ILogger
    {
        /// <summary>
        /// The JsonProperty names give the lowercase keys the webhook payload uses.
        /// </summary>
        public class Payload
        {
            [JsonProperty("channel")]
            public string Channel { get; set; }
            [JsonProperty("username")]
            public string Username { get; set; }
            [JsonProperty("text")]
            public string Text { get; set; }
        }

        /// <summary>
        /// DoPosting switches all flag-checked methods off at once. The other three flags gate
        /// errors, events and messages separately.
        /// </summary>
        public class SlackSettings
        {
            public string ClientName { get; set; }
            public Uri Hook { get; set; }
            public bool UseProxy { get; set; } = false;

            public bool DoPosting { get; set; } = true;
            public bool DoMessages { get; set; } = false;
            public bool DoEvents { get; set; } = false;
            public bool DoErrors { get; set; } = true;
        }

        public SlackSettings Settings { get; set; }

        readonly Encoding _encoding = new UTF8Encoding();

        /// <summary>
        /// The private constructor forces callers through Start, so Settings is always assigned
        /// before use.
        /// </summary>
        private SlackLogger()
        {
        }


        /// <summary>
        /// new Uri throws if SlackHook is null or not an absolute URI, so a bad setting fails here
        /// rather than at the first post.
        /// </summary>
        public static SlackLogger Start()
        {
            return Start(new SlackSettings
            {
                ClientName = Common.SyncSettings.SlackUserName,
                Hook = new Uri(Common.SyncSettings.SlackHook),
                UseProxy = Common.SyncSettings.UseProxy,
                DoPosting = true
            });
        }
        public static SlackLogger Start(SlackSettings Settings)
        {
            var me = new SlackLogger();
            me.Settings = Settings;
            return me;
        }
        public void LogError(Exception exp)
        {
            if (!Settings.DoPosting) return;
            if (!Settings.DoErrors) return;

            // Example: client "Lab" and message "boom" give a line "> `Lab`" followed by a code
            // block with "ERR:", the message and the stack trace.
            string newMessage = $"> `{Settings.ClientName}` \n " +
                            $"```" +
                            $"ERR: \n {exp.Message} " +
                            $" \n\n Stack: {exp.StackTrace}" +
                            $"```";

            PostMessage(newMessage);
        }

        public void LogError(string message)
        {
            if (!Settings.DoPosting) return;
            if (!Settings.DoErrors) return;

            string newMessage = $"> `{Settings.ClientName}` \n " +
                            $"```" +
                            $"ERR: \n {message}" +
                            $"```";

            PostMessage(newMessage);
        }

        public void LogEvent(string message)
        {
            if (!Settings.DoPosting) return;
            if (!Settings.DoEvents) return;

            string newMessage = $"> `{Settings.ClientName}` \n " +
                            $"```" +
                            $"EVT: {message}" +
                            $"```";

            PostMessage(newMessage);
        }

        public void LogMessage(string message)
        {
            if (!Settings.DoPosting) return;
            if (!Settings.DoMessages) return;

            string newMessage = $"> `{Settings.ClientName}` \n " +
                            $"```" +
                            $"MSG: {message}" +
                            $"```";

            PostMessage(newMessage);
        }

        /// <summary>
        /// Unlike LogMessage, this posts even when DoPosting or DoMessages is false.
        /// </summary>
        public void PostNow(string message)
        {
            string newMessage = $"> `{Settings.ClientName}` \n " +
                            $"```" +
                            $"MSG: {message}" +
                            $"```";

            PostMessage(newMessage);
        }

        public void PostMessage(string text)
        {
            var payload = new Payload
            {
                Channel = "Loggin",
                Username = Settings.ClientName,
                Text = text
            };

            PostMessage(payload);
        }

        private void PostMessage(Payload payload)
        {
            var json = JSON.Serialize(payload);
            using (var client = new WebClient())
            {
                var data = new NameValueCollection();
                data["payload"] = json;

                if (Settings.UseProxy)
                {
                    // The file name is relative, so it resolves against the process's current
                    // directory.
                    var proxySettings = JSON.LoadFromFile<ProxySettings>("ProxySettings.Json");
                    if (proxySettings != null)
                    {
                        // Without a user name the proxy bypasses local addresses and sends no
                        // credentials. With one, local traffic also goes through the proxy and the
                        // given user name and password are sent.
                        if (string.IsNullOrEmpty(proxySettings.UserName))
                        {
                            client.Proxy = new WebProxy(proxySettings.Url, true);
                        }
                        else
                            client.Proxy = new WebProxy(proxySettings.Url, false, null, new NetworkCredential(proxySettings.UserName, proxySettings.Password));
                    }
                }

                // UploadValues sends the form URL-encoded and blocks until the webhook answers.
                // Network or HTTP errors surface as exceptions to the caller.
                var response = client.UploadValues(Settings.Hook, "POST", data);
                var responseInString = _encoding.GetString(response);
            }
        }
    }
}
