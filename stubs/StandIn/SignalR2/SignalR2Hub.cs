// Stands in for the server side of an ASP.NET SignalR 2 hub (Microsoft.AspNet.SignalR on IIS/OWIN): the wire
// protocol that Microsoft.AspNet.SignalR.Client 2.4.2 speaks (negotiate, connect/reconnect over Server-Sent Events
// or long polling, start, send, poll, ping, abort). One hub per instance; the APIs answer the hub method calls.
namespace StandIn
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.WebUtilities;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>One connected client.</summary>
    public class HubClient
    {
        public string ConnectionId { get; internal set; }
        public string Tag { get; internal set; }
        public IQueryCollection Query { get; internal set; }
        public IHeaderDictionary Headers { get; internal set; }
        public ConcurrentDictionary<string, object> Items { get; } = new ConcurrentDictionary<string, object>();

        internal readonly ConcurrentQueue<JToken> Pending = new ConcurrentQueue<JToken>();
        internal readonly SemaphoreSlim Signal = new SemaphoreSlim(0);
        internal CancellationTokenSource Kick = new CancellationTokenSource();   // cancelled to end the open requests
        internal long Cursor;
        internal int Open;              // open connect/reconnect/poll requests
        internal int Connected;         // 1 once OnConnected ran
        internal bool Gone;             // aborted or timed out
        internal DateTime LastSeen = DateTime.UtcNow;
    }

    public class SignalR2Hub
    {
        private readonly string _hubName;
        private readonly StandInLog _log;
        private readonly ConcurrentDictionary<string, HubClient> _clients = new ConcurrentDictionary<string, HubClient>();
        private CancellationToken _stopping;
        private Timer _sweep;

        public SignalR2Hub(string hubName, StandInLog log)
        {
            _hubName = hubName;
            _log = log;
        }

        /// <summary>Hub method call: (client, method, args) → result (null = void); throw → hub error to the caller.</summary>
        public Func<HubClient, string, JToken[], object> OnInvoke { get; set; }
        public Action<HubClient> OnConnected { get; set; }
        public Action<HubClient> OnDisconnected { get; set; }
        public IEnumerable<HubClient> Clients => _clients.Values.Where(c => c.Connected == 1);

        /// <summary>Seconds, as sent in the negotiate reply; SSE keep-alives go out every KeepAliveTimeout / 2.</summary>
        public double KeepAliveTimeout { get; set; } = 20;
        public double DisconnectTimeout { get; set; } = 30;
        public double LongPollTimeout { get; set; } = 110;

        /// <summary>Hub method name → how long its calls wait before they are answered, as a slow server would.</summary>
        public ConcurrentDictionary<string, TimeSpan> Delays { get; } = new ConcurrentDictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);

        public void Map(WebApplication app, string prefix)
        {
            prefix = prefix.TrimEnd('/');
            _stopping = app.Lifetime.ApplicationStopping;
            _sweep = new Timer(_ => Sweep(), null, 5000, 5000);
            _stopping.Register(() => _sweep.Dispose());
            app.Map(prefix + "/signalr/{action}", Handle);
            app.Map(prefix + "/{tag}/signalr/{action}", Handle);
        }

        /// <summary>Server → client call, serialized with Newtonsoft.</summary>
        public void Send(HubClient client, string method, params object[] args)
        {
            var msg = new JObject { ["H"] = _hubName, ["M"] = method, ["A"] = JArray.FromObject(args ?? new object[0]) };
            _log.Write($"SignalR2 {_hubName} push {method}{msg["A"].ToString(Formatting.None)} to {client.ConnectionId}");
            client.Pending.Enqueue(msg);
            client.Signal.Release();
        }

        /// <summary>Drops the open transport request(s) of a client as a broken network would; the client reconnects.</summary>
        public void Drop(HubClient client)
        {
            _log.Write($"SignalR2 {_hubName} drop {client.ConnectionId}");
            Interlocked.Exchange(ref client.Kick, new CancellationTokenSource()).Cancel();
        }

        private async Task Handle(HttpContext ctx)
        {
            try
            {
                await Serve(ctx);
            }
            catch (Exception e)
            {
                _log.Write($"SignalR2 {_hubName} {ctx.Request.Path} failed: {e}");
                throw;
            }
        }

        private async Task Serve(HttpContext ctx)
        {
            var action = ((string)ctx.GetRouteValue("action")).ToLowerInvariant();
            var transport = (string)ctx.Request.Query["transport"];
            if (action == "negotiate")
            {
                var hubs = ParseHubs(ctx.Request.Query["connectionData"]);
                var bad = hubs.FirstOrDefault(h => !string.Equals(h, _hubName, StringComparison.OrdinalIgnoreCase));
                if (bad != null)
                {
                    ctx.Response.StatusCode = 500;
                    await ctx.Response.WriteAsync($"'{bad}' Hub could not be resolved.");
                    return;
                }
                var id = Guid.NewGuid().ToString();
                var path = ctx.Request.Path.Value;
                // The connection token handed out here is the bare connection id; the real server
                // sends a protected token that carries the connection id and the user name.
                await Json(ctx, new JObject
                {
                    ["Url"] = path.Substring(0, path.Length - "/negotiate".Length),
                    ["ConnectionToken"] = id,
                    ["ConnectionId"] = id,
                    ["KeepAliveTimeout"] = KeepAliveTimeout,
                    ["DisconnectTimeout"] = DisconnectTimeout,
                    ["ConnectionTimeout"] = LongPollTimeout,
                    ["TryWebSockets"] = false,
                    ["ProtocolVersion"] = (string)ctx.Request.Query["clientProtocol"] ?? "2.1",
                    ["TransportConnectTimeout"] = 5.0,
                    ["LongPollDelay"] = 0.0,
                });
                return;
            }
            if (action == "ping")
            {
                await Json(ctx, new JObject { ["Response"] = "pong" });
                return;
            }

            var token = (string)ctx.Request.Query["connectionToken"];
            if (string.IsNullOrEmpty(token) || !new[] { "connect", "reconnect", "poll", "start", "send", "abort" }.Contains(action))
            {
                ctx.Response.StatusCode = string.IsNullOrEmpty(token) ? 400 : 404;
                return;
            }
            // Any non-empty token is accepted as a connection id, and a client is created for it
            // on first use, even if it never went through negotiate; the real server unprotects
            // the token and answers 400 when it cannot read it.
            var client = _clients.GetOrAdd(token, t => new HubClient
            {
                ConnectionId = t,
                Tag = (string)ctx.GetRouteValue("tag"),
                Query = Copy(ctx.Request.Query),
                Headers = Copy(ctx.Request.Headers),
            });
            client.LastSeen = DateTime.UtcNow;
            if (action != "start" && action != "abort")
                client.Headers = Copy(ctx.Request.Headers);   // latest headers (e.g. refreshed gateway tokens)

            switch (action)
            {
                case "connect":
                case "reconnect":
                    client.Query = Copy(ctx.Request.Query);
                    _log.Write($"SignalR2 {_hubName} {action} {client.ConnectionId} tag={client.Tag} transport={transport}");
                    if (action == "reconnect")
                        Connected(client);   // a reconnect can reach a fresh server that never saw the start
                    if (transport == "serverSentEvents")
                        await Stream(ctx, client, init: action == "connect");
                    else
                        await Poll(ctx, client, init: action == "connect");
                    break;
                case "poll":
                    await Poll(ctx, client, init: false);
                    break;
                case "start":
                    Connected(client);
                    await Json(ctx, new JObject { ["Response"] = "started" });
                    break;
                case "send":
                    // the client posts "data=<json>" form-encoded but without a Content-Type
                    var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                    var call = JObject.Parse((string)QueryHelpers.ParseQuery(body)["data"]);
                    if (Delays.TryGetValue((string)call["M"] ?? "", out var delay))
                        await Task.Delay(delay, _stopping);
                    await Json(ctx, Invoke(client, call));
                    break;
                case "abort":
                    Disconnect(client, "abort");
                    break;
            }
        }

        private JObject Invoke(HubClient client, JObject call)
        {
            var hub = (string)call["H"];
            var method = (string)call["M"];
            var args = (call["A"] as JArray)?.ToArray() ?? new JToken[0];
            var reply = new JObject { ["I"] = call["I"] };
            var line = $"SignalR2 {_hubName} invoke {method}{new JArray(args).ToString(Formatting.None)} from {client.ConnectionId}";
            try
            {
                if (!string.Equals(hub, _hubName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"'{hub}' Hub could not be resolved.");
                var result = OnInvoke?.Invoke(client, method, args);
                if (result != null)
                    reply["R"] = JToken.FromObject(result);
                _log.Write(line + (result != null ? " -> " + reply["R"].ToString(Formatting.None) : ""));
            }
            catch (Exception e)
            {
                var error = (e as System.Reflection.TargetInvocationException)?.InnerException ?? e;
                // The exception message always goes back to the caller; the real server sends only
                // a generic error naming the hub method, unless detailed errors are enabled or the
                // hub throws a HubException.
                reply["E"] = error.Message;
                _log.Write(line + " -> error " + error.Message);
            }
            return reply;
        }

        // Server-Sent Events: one long response; "data: <json>" frames, "{}" keep-alives.
        private async Task Stream(HttpContext ctx, HubClient client, bool init)
        {
            ctx.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            var kick = client.Kick.Token;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, kick, _stopping);
            Interlocked.Increment(ref client.Open);
            try
            {
                await Frame(ctx, "initialized", cts.Token);
                if (init)
                    await Frame(ctx, Batch(client, init: true, take: false), cts.Token);
                while (!client.Gone)
                {
                    if (!client.Pending.IsEmpty)
                        await Frame(ctx, Batch(client, init: false, take: true), cts.Token);
                    else if (!await client.Signal.WaitAsync(TimeSpan.FromSeconds(KeepAliveTimeout / 2), cts.Token))
                        await Frame(ctx, "{}", cts.Token);
                }
            }
            catch (Exception) when (cts.IsCancellationRequested) { }
            finally
            {
                Ended(ctx, client, kick);
            }
        }

        // Long polling: connect answers at once with the init message; poll/reconnect wait for messages.
        private async Task Poll(HttpContext ctx, HubClient client, bool init)
        {
            var kick = client.Kick.Token;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, kick, _stopping);
            Interlocked.Increment(ref client.Open);
            try
            {
                var until = DateTime.UtcNow.AddSeconds(LongPollTimeout);
                TimeSpan left;
                while (!init && !client.Gone && client.Pending.IsEmpty && (left = until - DateTime.UtcNow) > TimeSpan.Zero)
                    await client.Signal.WaitAsync(left, cts.Token);
                await Json(ctx, Batch(client, init, take: true));
            }
            catch (Exception) when (cts.IsCancellationRequested) { }
            finally
            {
                Ended(ctx, client, kick);
            }
        }

        private void Ended(HttpContext ctx, HubClient client, CancellationToken kick)
        {
            client.LastSeen = DateTime.UtcNow;
            Interlocked.Decrement(ref client.Open);
            if (kick.IsCancellationRequested && !client.Gone)
                ctx.Abort();   // dropped: cut it like a broken network
        }

        private JObject Batch(HubClient client, bool init, bool take)
        {
            var messages = new JArray();
            while (take && client.Pending.TryDequeue(out var m))
                messages.Add(m);
            // The cursor only counts batches, and the messageId a client sends on poll or
            // reconnect is never read, so messages already taken from Pending for a response that
            // never arrived are not sent again; the real server resumes from the cursor the client
            // sends.
            var batch = new JObject { ["C"] = Interlocked.Increment(ref client.Cursor).ToString() };
            if (init)
                batch["S"] = 1;
            batch["M"] = messages;
            return batch;
        }

        private void Connected(HubClient client)
        {
            if (Interlocked.Exchange(ref client.Connected, 1) == 1)
                return;
            _log.Write($"SignalR2 {_hubName} connected {client.ConnectionId} tag={client.Tag}");
            OnConnected?.Invoke(client);
        }

        private void Disconnect(HubClient client, string reason)
        {
            if (!_clients.TryRemove(client.ConnectionId, out _))
                return;
            client.Gone = true;
            client.Kick.Cancel();
            client.Signal.Release();
            _log.Write($"SignalR2 {_hubName} disconnected {client.ConnectionId} tag={client.Tag} ({reason})");
            if (client.Connected == 1)
                OnDisconnected?.Invoke(client);
        }

        // Clients with no open request for DisconnectTimeout are gone (as the real server does).
        private void Sweep()
        {
            try
            {
                foreach (var c in _clients.Values.Where(c => c.Open == 0 && (DateTime.UtcNow - c.LastSeen).TotalSeconds > DisconnectTimeout).ToList())
                    Disconnect(c, "timeout");
            }
            catch (Exception e)
            {
                _log.Write($"SignalR2 {_hubName} disconnect failed: {e}");
            }
        }

        private static Task Frame(HttpContext ctx, object data, CancellationToken token)
        {
            var text = data is JToken j ? j.ToString(Formatting.None) : (string)data;
            return ctx.Response.WriteAsync("data: " + text + "\n\n", token);
        }

        private static Task Json(HttpContext ctx, JObject body)
        {
            ctx.Response.ContentType = "application/json; charset=UTF-8";
            return ctx.Response.WriteAsync(body.ToString(Formatting.None));
        }

        private static IEnumerable<string> ParseHubs(string connectionData)
        {
            if (string.IsNullOrEmpty(connectionData))
                return new string[0];
            return JArray.Parse(connectionData).Select(h => (string)(h["name"] ?? h["Name"])).ToList();
        }

        // Request objects are reused after the request ends: keep copies.
        private static IQueryCollection Copy(IQueryCollection q) =>
            new QueryCollection(q.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));

        private static IHeaderDictionary Copy(IHeaderDictionary h) =>
            new HeaderDictionary(h.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
    }
}
