// Stand-in for the PusherClient package, which NuGet does not serve: a small client of the Pusher
// channels protocol over WebSocket4Net, with only the members that belveRix calls. It connects to
// the address in the environment variable PUSHER_URL (for example ws://localhost:5000), a setting
// that points it at the channels server on this machine.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using WebSocket4Net;

namespace PusherClient
{
    /// <summary>
    /// Speaks the channels protocol over one WebSocket. ConnectAsync's task completes when
    /// pusher:connection_established arrives, which also stores the socket_id that SubscribeAsync
    /// hands to HttpAuthorizer when it signs presence- channels. SubscribeAsync records the channel
    /// and a pending task before it sends pusher:subscribe. OnMessage completes that task on
    /// subscription_succeeded, fails it on an error for that channel, and passes any other channel
    /// event to Channel.Trigger. A socket error or close fails the connect task and every pending
    /// subscription.
    /// </summary>
    public enum ConnectionState { Disconnected, Connecting, Connected }

    public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionState state);
    public delegate void ErrorEventHandler(object sender, PusherException error);
    public delegate void SubscriptionEventHandler(object sender);

    public class PusherException : Exception
    {
        public PusherException(string message) : base(message) { }
    }

    public class PusherOptions
    {
        public HttpAuthorizer Authorizer { get; set; }
        public bool Encrypted { get; set; }
    }

    /// <summary>
    /// Posts socket_id and channel_name as a form, with the bearer token, and hands back the
    /// service's JSON answer ({"auth": ..., "channel_data": ...}).
    /// </summary>
    public class HttpAuthorizer
    {
        private readonly string endpoint;
        private readonly string token;

        public HttpAuthorizer(string authEndpoint, string token)
        {
            this.endpoint = authEndpoint;
            this.token = token;
        }

        public string Authorize(string channelName, string socketId)
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string> { { "socket_id", socketId }, { "channel_name", channelName } });
                HttpResponseMessage response = client.PostAsync(endpoint, form).Result;
                string body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new PusherException("Channel authorization failed: " + body);
                }
                return body;
            }
        }
    }

    public class Channel
    {
        public event SubscriptionEventHandler Subscribed;
        public string Name { get; private set; }
        public bool IsSubscribed { get; internal set; }

        private readonly Pusher pusher;
        private readonly Dictionary<string, List<Action<dynamic>>> listeners = new Dictionary<string, List<Action<dynamic>>>();

        internal Channel(string name, Pusher pusher)
        {
            Name = name;
            this.pusher = pusher;
        }

        public void Bind(string eventName, Action<dynamic> listener)
        {
            lock (listeners)
            {
                if (!listeners.ContainsKey(eventName))
                {
                    listeners[eventName] = new List<Action<dynamic>>();
                }
                listeners[eventName].Add(listener);
            }
        }

        public void Unsubscribe()
        {
            IsSubscribed = false;
            // A closed connection has no subscriptions left on the server.
            if (pusher.State != WebSocketState.Open) return;
            pusher.Send("pusher:unsubscribe", new JObject { ["channel"] = Name });
        }

        internal void UnbindAll()
        {
            lock (listeners) { listeners.Clear(); }
        }

        internal void OnSubscribed()
        {
            IsSubscribed = true;
            Subscribed?.Invoke(this);
        }

        /// <summary>
        /// The listener gets the whole event message, so data.data is the event's data as JSON text.
        /// </summary>
        internal void Trigger(string eventName, JObject message)
        {
            List<Action<dynamic>> bound;
            lock (listeners)
            {
                if (!listeners.TryGetValue(eventName, out bound)) return;
                bound = new List<Action<dynamic>>(bound);
            }
            foreach (Action<dynamic> listener in bound)
            {
                listener(message);
            }
        }
    }

    public class PresenceChannel : Channel
    {
        internal PresenceChannel(string name, Pusher pusher) : base(name, pusher) { }
    }

    public class Pusher
    {
        public event ConnectionStateChangedEventHandler ConnectionStateChanged;
        public event ErrorEventHandler Error;

        private readonly string app_key;
        private readonly PusherOptions options;
        private WebSocket socket;
        private string socket_id;
        private TaskCompletionSource<bool> connected;
        private readonly Dictionary<string, Channel> channels = new Dictionary<string, Channel>();
        private readonly Dictionary<string, TaskCompletionSource<Channel>> pending = new Dictionary<string, TaskCompletionSource<Channel>>();

        public Pusher(string appKey, PusherOptions options)
        {
            app_key = appKey;
            this.options = options;
        }

        public Task ConnectAsync()
        {
            // Continuations run on the pool, never on the socket's receive thread, which must stay
            // free to read the subscription answers that callers wait for.
            connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // PusherOptions.Encrypted is never read, so ws or wss comes only from this address;
            // the PusherClient library picks wss when Encrypted is true.
            string url = (Environment.GetEnvironmentVariable("PUSHER_URL") ?? "ws://localhost:5000").TrimEnd('/');
            socket = new WebSocket(url + "/app/" + app_key + "?protocol=7&client=stand-in");
            socket.MessageReceived += (s, e) => OnMessage(e.Message);
            socket.Error += (s, e) => Fail(e.Exception.Message);
            socket.Closed += (s, e) => Fail("Connection closed");
            ConnectionStateChanged?.Invoke(this, ConnectionState.Connecting);
            socket.Open();
            return connected.Task;
        }

        public Task<Channel> SubscribeAsync(string channelName)
        {
            TaskCompletionSource<Channel> subscribed = new TaskCompletionSource<Channel>(TaskCreationOptions.RunContinuationsAsynchronously);
            Channel channel = channelName.StartsWith("presence-") ? new PresenceChannel(channelName, this) : new Channel(channelName, this);
            lock (channels)
            {
                channels[channelName] = channel;
                pending[channelName] = subscribed;
            }
            JObject data = new JObject { ["channel"] = channelName };
            if (channelName.StartsWith("presence-"))
            {
                JObject auth = JObject.Parse(options.Authorizer.Authorize(channelName, socket_id));
                data["auth"] = auth["auth"];
                if (auth["channel_data"] != null) data["channel_data"] = auth["channel_data"];
            }
            Send("pusher:subscribe", data);
            return subscribed.Task;
        }

        internal WebSocketState State => socket.State;

        public Task DisconnectAsync()
        {
            socket.Close();
            return Task.CompletedTask;
        }

        public void UnbindAll()
        {
            lock (channels)
            {
                foreach (Channel channel in channels.Values) channel.UnbindAll();
            }
        }

        internal void Send(string eventName, JObject data)
        {
            socket.Send(new JObject { ["event"] = eventName, ["data"] = data }.ToString(Newtonsoft.Json.Formatting.None));
        }

        private void Fail(string reason)
        {
            ConnectionStateChanged?.Invoke(this, ConnectionState.Disconnected);
            Error?.Invoke(this, new PusherException(reason));
            connected.TrySetException(new PusherException(reason));
            lock (channels)
            {
                foreach (TaskCompletionSource<Channel> waiting in pending.Values) waiting.TrySetException(new PusherException(reason));
            }
        }

        private void OnMessage(string text)
        {
            JObject message = JObject.Parse(text);
            string eventName = (string)message["event"];
            string channelName = (string)message["channel"];
            Channel channel = null;
            TaskCompletionSource<Channel> waiting = null;
            if (channelName != null)
            {
                lock (channels)
                {
                    channels.TryGetValue(channelName, out channel);
                    pending.TryGetValue(channelName, out waiting);
                }
            }
            switch (eventName)
            {
                case "pusher:connection_established":
                    socket_id = (string)JObject.Parse((string)message["data"])["socket_id"];
                    ConnectionStateChanged?.Invoke(this, ConnectionState.Connected);
                    connected.TrySetResult(true);
                    break;
                case "pusher:error":
                case "pusher:subscription_error":
                    PusherException error = new PusherException(message["data"].ToString());
                    Error?.Invoke(this, error);
                    waiting?.TrySetException(error);
                    break;
                case "pusher_internal:subscription_succeeded":
                    if (channel == null) break;
                    channel.OnSubscribed();
                    waiting?.TrySetResult(channel);
                    break;
                default:
                    channel?.Trigger(eventName, message);
                    break;
            }
        }
    }
}
