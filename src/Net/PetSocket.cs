using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DordaRia.Net
{
    // The site's live line to the pet: JSON text frames {"event": NAME, "data": PAYLOAD}. The socket
    // runs on a background task; what it hears is queued and handed out on the main thread in Update.
    public sealed class PetSocket : MonoBehaviour
    {
        // Told to the account on each connect: whether the pet stays visible while somebody flies.
        public bool Stay;

        public event Action<bool> ConnectedChanged;
        public event Action<string, JToken> Event;

        // name null: the line went up or down
        readonly ConcurrentQueue<(int gen, string name, JToken data, bool up)> _inbox = new();
        CancellationTokenSource _run;
        int _gen;
        bool _up;

        // Opens the socket with this token; starts over when one is open already.
        public void Connect(string token)
        {
            Stop();
            if (string.IsNullOrEmpty(token)) return;
            _run = new CancellationTokenSource();
            var (gen, ct, url) = (_gen, _run.Token, Url());
            Task.Run(() => Loop(url, token, gen, ct));
        }

        // Closes for good: no token, no more tries.
        public void Stop()
        {
            _gen++;     // whatever the old line still queued is dropped
            _run?.Cancel();
            _run = null;
            SetUp(false);
        }

        void Update()
        {
            while (_inbox.TryDequeue(out var m))
            {
                if (m.gen != _gen) continue;
                if (m.name == null) { SetUp(m.up); continue; }
                try { Event?.Invoke(m.name, m.data); }
                catch (Exception e) { Debug.LogWarning($"[Pet] socket event {m.name}: {e.Message}"); }
            }
        }

        void OnDestroy() => Stop();

        void SetUp(bool up)
        {
            if (up == _up) return;
            _up = up;
            ConnectedChanged?.Invoke(up);
        }

        static Uri Url()
        {
            var o = SellalorApi.Origin.TrimEnd('/');
            if (o.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) o = "wss:" + o.Substring(6);
            else if (o.StartsWith("http:", StringComparison.OrdinalIgnoreCase)) o = "ws:" + o.Substring(5);
            return new Uri(o + "/api/pet/socket");
        }

        // Tries again after 5 s, doubling to 60 s; a connection that came up starts the wait over.
        async Task Loop(Uri url, string token, int gen, CancellationToken ct)
        {
            for (int wait = 5; ; wait = Math.Min(wait * 2, 60))
            {
                bool up = false;
                using (var ws = new ClientWebSocket())
                {
                    ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
                    using var stop = ct.Register(() => Close(ws));
                    try
                    {
                        await ws.ConnectAsync(url, ct);
                        up = true;
                        _inbox.Enqueue((gen, null, null, true));
                        var stay = new JObject { ["event"] = "pet.stay", ["data"] = new JObject { ["stay"] = Stay } };
                        await ws.SendAsync(Encoding.UTF8.GetBytes(stay.ToString(Newtonsoft.Json.Formatting.None)),
                            WebSocketMessageType.Text, true, CancellationToken.None);
                        await Receive(ws, gen);
                    }
                    catch (Exception e) when (!ct.IsCancellationRequested)
                    {
                        Debug.LogWarning("[Pet] socket: " + e.Message);
                    }
                    catch (Exception) { }
                }
                if (ct.IsCancellationRequested) return;
                if (up) { _inbox.Enqueue((gen, null, null, false)); wait = 5; }
                Debug.Log($"[Pet] socket down, next try in {wait}s");
                try { await Task.Delay(wait * 1000, ct); } catch (OperationCanceledException) { return; }
            }
        }

        // Reads messages until the server closes the line.
        async Task Receive(ClientWebSocket ws, int gen)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, r.Count);
                if (message.Length > 1 << 20) throw new InvalidDataException("message over 1 MB");
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text) Read(Encoding.UTF8.GetString(message.ToArray()), gen);
                message.SetLength(0);
            }
        }

        // An absent or JSON-null "data" is no payload.
        void Read(string text, int gen)
        {
            try
            {
                var o = JObject.Parse(text);
                var name = o["event"]?.Type == JTokenType.String ? (string)o["event"] : null;
                var data = o["data"]?.Type == JTokenType.Null ? null : o["data"];
                if (!string.IsNullOrEmpty(name)) _inbox.Enqueue((gen, name, data, false));
            }
            catch (Exception) { Debug.LogWarning("[Pet] socket: a message that is not JSON, ignored"); }
        }

        // Stop sends a close frame, then drops the line.
        static async void Close(ClientWebSocket ws)
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (Exception) { }
            try { ws.Abort(); } catch (Exception) { }
        }
    }
}
