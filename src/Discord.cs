using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace PellaTix
{
    /// <summary>
    /// What the server said about the player's character: who it is and
    /// where.
    /// </summary>
    public sealed class PresenceInfo
    {
        public string Name;       // null where we do not know whose this is
        public string Island;     // null where we do not know
        public int Level;
        public bool Online;
    }

    /// <summary>
    /// The "discord" part of the manifest, where the invite and the buttons
    /// live: what is true of the game, not of any one person, so the server
    /// keeps it.
    ///
    /// Every reading has somewhere to fall that is the default this always
    /// had, so a manifest that says nothing leaves everything as it was.
    /// </summary>
    public sealed class DiscordConfig
    {
        public const string DefaultAppId = "YOUR_DISCORD_APP_ID";

        public string AppId = DefaultAppId;
        public string Invite = "https://discord.gg/INVITE_CODE";
        public string Site = "https://vellevel.example";
        public string Image = "logo";       // an asset of the Discord application
        public bool Off;

        public static DiscordConfig From(Dictionary<string, object> manifest)
        {
            var c = new DiscordConfig();
            object o;
            if (manifest == null || !manifest.TryGetValue("discord", out o))
                return c;
            var d = o as Dictionary<string, object>;
            if (d == null) return c;

            c.AppId = Pick(d, "app_id", c.AppId);
            c.Invite = Pick(d, "invite", c.Invite);
            c.Site = Pick(d, "site", c.Site);
            c.Image = Pick(d, "image", c.Image);
            // Only a real JSON true turns presence off. The string "true" and the number 1 leave
            // it on.
            c.Off = d.TryGetValue("off", out o) && o is bool && (bool)o;
            return c;
        }

        private static string Pick(Dictionary<string, object> d, string k, string fallback)
        {
            object o;
            var s = d.TryGetValue(k, out o) ? o as string : null;
            // Blank or whitespace values fall back to the default, so an empty field in the
            // manifest cannot send a blank value to Discord.
            return s != null && !string.IsNullOrWhiteSpace(s) ? s.Trim() : fallback;
        }
    }

    /// <summary>
    /// What somebody looking at the player's Discord status sees: where the
    /// player is, who, how long they have been playing, and the two things we
    /// want done with it: get people on the Discord, get the game played
    /// where it is free.
    ///
    /// The image is named by key, as an asset of the Discord application.
    /// </summary>
    public static class DiscordActivity
    {
        /// <summary>
        /// State is left out rather than empty, because Discord refuses an
        /// activity where a field is blank and an anonymous player has no
        /// state worth saying.
        /// </summary>
        public static Dictionary<string, object> Build(PresenceInfo info, DateTime gameStartUtc, DiscordConfig c)
        {
            bool online = info != null && info.Online;

            // The island is shown only while the character is online. Otherwise the text is a
            // fixed phrase.
            string detail = online && !string.IsNullOrWhiteSpace(info.Island) ? info.Island
                          : online ? L.T("Exploring", "Menjelajah")
                          : L.T("In the menu", "Di menu");

            string state = null;
            if (info != null && !string.IsNullOrWhiteSpace(info.Name))
                state = online && info.Level > 0 ? ("Lv " + info.Level + " · " + info.Name) : info.Name;

            var a = new Dictionary<string, object>();
            a["details"] = Fit(detail);
            a["timestamps"] = new Dictionary<string, object>
            {
                { "start", (long)(gameStartUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds },
            };
            a["assets"] = new Dictionary<string, object>
            {
                { "large_image", c.Image },
                { "large_text", "XD Lands" },
            };

            // Two buttons: joining the public Discord and reaching the free site.
            a["buttons"] = new object[]
            {
                new Dictionary<string, object>
                {
                    { "label", L.T("Join Discord", "Gabung Discord") },
                    { "url", c.Invite },
                },
                new Dictionary<string, object>
                {
                    { "label", L.T("Play free", "Main gratis") },
                    { "url", c.Site },
                },
            };
            if (state != null) a["state"] = Fit(state);
            return a;
        }

        /// <summary>
        /// Kept to the size limits: at most 128 characters, and never under
        /// two, which Discord rejects along with everything else it would have
        /// shown.
        /// </summary>
        private static string Fit(string s)
        {
            s = s.Trim();
            // 127 characters plus the ellipsis come to exactly 128.
            if (s.Length > 128) s = s.Substring(0, 127) + "…";
            // A one-character text is padded to three, and an empty one becomes " ·" (length 2).
            return s.Length >= 2 ? s : s + " ·";
        }
    }

    /// <summary>
    /// Discord's local socket, spoken directly.
    ///
    /// The shape is the SDK's: a pipe named discord-ipc-0 through -9, a frame
    /// of an opcode and a length, and a client id in the handshake.
    ///
    /// Refusals come back as ERROR frames, so a command is only known to have
    /// worked once its reply has been read.
    /// </summary>
    public sealed class DiscordIpc : IDisposable
    {
        public const int OpHandshake = 0, OpFrame = 1, OpClose = 2,
                         OpPing = 3, OpPong = 4;

        public readonly string ClientId, PipePrefix;
        private NamedPipeClientStream _pipe;

        [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipe", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool WaitNamedPipe(string name, int timeoutMs);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PeekNamedPipe(SafePipeHandle pipe, IntPtr buffer, int size,
                                                 IntPtr read, out int available, IntPtr leftThisMessage);

        public DiscordIpc(string clientId, string pipePrefix = "discord-ipc-")
        {
            ClientId = clientId;
            PipePrefix = pipePrefix;
        }

        public string LastError { get; private set; }
        public bool Connected { get { return _pipe != null && _pipe.IsConnected; } }

        /// <summary>
        /// Per frame read. This runs on a background thread, so a slow answer
        /// costs nothing but a late status.
        /// </summary>
        public int ReplyTimeoutMs = 3000;

        /// <summary>
        /// Tries each pipe in turn and keeps the first whose handshake is
        /// answered with READY.
        /// </summary>
        public bool Connect()
        {
            Close();
            for (int i = 0; i < 10; i++)
            {
                string name = PipePrefix + i;
                // A pipe that does not exist costs at most 100 ms, so trying all ten takes about a
                // second at worst.
                if (!WaitNamedPipe(@"\\.\pipe\" + name, 100))
                {
                    LastError = "no pipe " + name + " (" + Marshal.GetLastWin32Error() + ")";
                    continue;
                }
                // Asynchronous so the read timeout can give up on it: a
                // synchronous handle cannot be interrupted out of a blocked
                // read.
                var p = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    p.Connect(500);
                    // _pipe is set before the handshake because Send and Reply read it. The Close
                    // below clears it again if the handshake fails.
                    _pipe = p;
                    Send(OpHandshake, new Dictionary<string, object>
                    {
                        { "v", 1 },
                        { "client_id", ClientId },
                    });
                    // A null nonce takes the first command frame. The READY event carries no
                    // nonce.
                    var reply = Reply(null);
                    if (reply != null && Str(reply, "evt") == "READY")
                    {
                        LastError = null;
                        return true;
                    }
                    if (reply != null)
                        LastError = "handshake answered " + Json.Serialize(reply);
                }
                catch (Exception e) { LastError = name + ": " + e.Message; }
                Close();   // leaving one half-open is what made the next pipe refuse
            }
            return false;
        }

        /// <summary>
        /// activity null clears it. Refusals come back as ERROR frames rather
        /// than exceptions, so the reply is read before deciding what happened.
        /// </summary>
        public bool SetActivity(int pid, Dictionary<string, object> activity)
        {
            if (!Connected) { LastError = "not connected"; return false; }

            string nonce = Guid.NewGuid().ToString();
            var args = new Dictionary<string, object> { { "pid", pid } };
            if (activity != null) args["activity"] = activity;

            try
            {
                Send(OpFrame, new Dictionary<string, object>
                {
                    { "cmd", "SET_ACTIVITY" },
                    { "args", args },
                    { "nonce", nonce },
                });
                var reply = Reply(nonce);
                // No reply here means a timeout or a close. The connection's state is unknown, so
                // it is dropped.
                if (reply == null) { Close(); return false; }
                if (Str(reply, "evt") == "ERROR")
                {
                    object d;
                    LastError = "SET_ACTIVITY refused: "
                        + Json.Serialize(reply.TryGetValue("data", out d) ? d : reply);
                    return false;
                }
                LastError = null;
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                Close();
                return false;
            }
        }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Discord only answers a command, so a connection it has shut still
        /// reads as open until the next write fails.
        ///
        /// So every whole frame waiting in the pipe is read and answered: a
        /// ping gets its pong, a close says the connection is gone, and a
        /// pipe that can no longer be peeked is gone too.
        /// </summary>
        public bool Alive()
        {
            if (!Connected) return false;
            int waiting;
            try
            {
                while (PeekNamedPipe(_pipe.SafePipeHandle, IntPtr.Zero, 0, IntPtr.Zero, out waiting, IntPtr.Zero))
                {
                    // Fewer than 8 bytes waiting is not yet a whole header, so reading here could
                    // block. The connection is treated as alive.
                    if (waiting < 8) return true;
                    int op; string json;
                    if (!ReadFrame(_pipe, ReplyTimeoutMs, out op, out json)) { Close(); return false; }
                    if (op == OpClose) { LastError = "Discord closed: " + json; Close(); return false; }
                    if (op == OpPing) WriteFrame(_pipe, OpPong, json);
                }
                // PeekNamedPipe failing means the pipe is broken on the other side.
                Close();
                return false;
            }
            catch (Exception) { Close(); return false; }
        }

        public void Close()
        {
            try { if (_pipe != null) _pipe.Dispose(); } catch (Exception) { }
            _pipe = null;
        }

        public void Dispose() { Close(); }

        // --- framing ------------------------------------------------------

        private void Send(int op, Dictionary<string, object> body)
        {
            WriteFrame(_pipe, op, Json.Serialize(body));
        }

        /// <summary>Frames are skipped until one with this nonce comes back.</summary>
        private Dictionary<string, object> Reply(string nonce)
        {
            // At most 16 frames are skipped, so a stream of unrelated events cannot keep this loop
            // running forever.
            for (int tries = 0; tries < 16; tries++)
            {
                int op; string json;
                if (!ReadFrame(_pipe, ReplyTimeoutMs, out op, out json)) { LastError = "no answer"; return null; }
                if (op == OpPing) { WriteFrame(_pipe, OpPong, json); continue; }
                if (op == OpClose) { LastError = "Discord closed: " + json; return null; }
                if (op != OpFrame) continue;
                var msg = Json.Deserialize<Dictionary<string, object>>(json);
                if (nonce == null || Str(msg, "nonce") == nonce) return msg;
            }
            LastError = "no answer for " + nonce;
            return null;
        }

        public static void WriteFrame(Stream s, int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json ?? "");
            var frame = new byte[8 + body.Length];
            // The opcode and the length are written in host byte order, which is little-endian on
            // Windows, as the frame format expects.
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            s.Write(frame, 0, frame.Length);
            s.Flush();
        }

        public static bool ReadFrame(Stream s, int timeoutMs, out int op, out string json)
        {
            op = -1; json = null;
            var head = new byte[8];
            if (!ReadExactly(s, head, timeoutMs)) return false;
            op = BitConverter.ToInt32(head, 0);
            int size = BitConverter.ToInt32(head, 4);
            // Bodies over 1 MiB or with a negative length are refused. The stream is then out of
            // step, and callers close it.
            if (size < 0 || size > 1 << 20) return false;
            var body = new byte[size];
            if (!ReadExactly(s, body, timeoutMs)) return false;
            json = Encoding.UTF8.GetString(body);
            return true;
        }

        private static bool ReadExactly(Stream s, byte[] buf, int timeoutMs)
        {
            int at = 0;
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (at < buf.Length)
            {
                int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return false;
                // The read is left pending on timeout. The callers close the pipe after a failure,
                // which ends it.
                var read = s.ReadAsync(buf, at, buf.Length - at);
                try { if (!read.Wait(left)) return false; }   // timed out mid-read: read as nothing, rather than frozen on it
                catch (AggregateException) { return false; }
                if (read.Result <= 0) return false;
                at += read.Result;
            }
            return true;
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as string : null;
        }
    }

    /// <summary>
    /// The activity's life as one object.
    ///
    /// Sending is kept to once per MinGap and only on a change, and a lost
    /// Discord is looked for again no more often than ReconnectGap.
    /// </summary>
    public sealed class PresenceLoop : IDisposable
    {
        private volatile DiscordIpc _ipc;
        private string _shown;
        private int _shownPid;

        public PresenceLoop(string clientId) { ClientId = clientId; }

        public string ClientId { get; private set; }
        public int Sent { get; private set; }
        public string LastError { get; private set; }
        public bool Connected { get { return _ipc != null; } }

        public TimeSpan MinGap = TimeSpan.FromSeconds(15);
        public TimeSpan ReconnectGap = TimeSpan.FromSeconds(15);

        public string PipePrefix = "discord-ipc-";
        private DateTime _lastSend = DateTime.MinValue;
        private DateTime _lastTry = DateTime.MinValue;

        /// <param name="activity">What Discord should show, or null to show
        /// nothing. Null is not what it sends - see Clear.</param>
        public void Tick(DateTime now, int pid, Dictionary<string, object> activity, string clientId = null)
        {
            if (clientId != null && clientId != ClientId)
            {
                // A new app id needs a new handshake, so the old activity is cleared and the pipe
                // dropped.
                Clear();
                ClientId = clientId;
            }
            if (_ipc != null && !_ipc.Alive())
            {
                Drop("Discord went away");
                // The reconnect gap is counted from the loss, so the next attempt is at least
                // ReconnectGap away.
                _lastTry = now;
            }
            if (pid == 0 || activity == null)
            {
                Clear();
                return;
            }

            string fingerprint = pid + Json.Serialize(activity);
            // An unchanged activity is never sent again, and this check skips even the connect
            // attempt.
            if (fingerprint == _shown) return;
            if (now - _lastSend < MinGap) return;

            // Nothing open: one attempt, and then no more often than the
            // reconnect gap.
            if (_ipc == null)
            {
                if (now - _lastTry < ReconnectGap) return;
                _lastTry = now;
                var c = new DiscordIpc(ClientId, PipePrefix);
                if (!c.Connect()) { LastError = c.LastError; c.Dispose(); return; }
                _ipc = c;
            }

            // The gap runs from the attempt, so failed sends are also limited to one per MinGap.
            _lastSend = now;
            if (_ipc.SetActivity(pid, activity))
            {
                _shown = fingerprint;
                _shownPid = pid;
                Sent++;
                LastError = null;
                return;
            }
            LastError = _ipc.LastError;
            // A refusal keeps the pipe. Only a lost connection drops it.
            if (!_ipc.Connected) Drop(LastError);
        }

        /// <summary>
        /// Clears what was shown, if anything was, and lets the pipe go.
        /// </summary>
        public void Clear()
        {
            // The activity is cleared only if something was shown. The pipe is dropped either way.
            if (_ipc != null && _shown != null && _ipc.SetActivity(_shownPid, null)) Sent++;
            Drop(null);
        }

        private void Drop(string why)
        {
            if (why != null) LastError = why;
            if (_ipc != null) _ipc.Dispose();
            _ipc = null;
            _shown = null;
        }

        public void Dispose() { Clear(); }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    }

    /// <summary>
    /// Turns the game's presence into Discord's activity, and keeps it so.
    ///
    /// Runs on its own thread and decides nothing about whether Discord
    /// exists: a thread that loses the pipe is silent until there is one to
    /// find.
    /// </summary>
    public sealed class DiscordPresence : IDisposable
    {
        private readonly Func<Settings> _settings;
        private readonly Func<Dictionary<string, object>> _manifest;
        private Thread _thread;
        private volatile bool _stop;
        private volatile int _gamePid;
        private DateTime _gameStart;
        private PresenceInfo _info;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly PresenceLoop _loop = new PresenceLoop(DiscordConfig.DefaultAppId);
        private DateTime _asked = DateTime.MinValue;
        private DateTime _noPresenceRouteUntil = DateTime.MinValue;

        // Separate constants, not one used for both: the look stays snappy,
        // the server is asked less often.
        private static readonly TimeSpan Look = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan Ask = TimeSpan.FromSeconds(15);

        public DiscordPresence(Func<Settings> settings, Func<Dictionary<string, object>> manifest)
        {
            _settings = settings;
            _manifest = manifest;
        }

        public void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(Run) { IsBackground = true, Name = "discord-presence", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        public bool GameShown { get { return _gamePid != 0 && _loop.Connected; } }

        /// <summary>Asked for when the game is leaving; the close shows at once.</summary>
        public void Poke() { _wake.Set(); }

        /// <summary>
        /// Never waits for Discord. A foreground thread gives the worker up to
        /// two seconds to clear the activity, so the process does not end
        /// before it has.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            _wake.Set();
            Thread t = _thread;
            if (t != null)
            {
                // The closer thread is a foreground thread, so the process waits up to 2 s for Run
                // to call Clear. Dispose itself returns at once.
                var closer = new Thread(new ThreadStart(delegate { t.Join(2000); }))
                {
                    IsBackground = false,
                    Name = "discord-presence-close",
                };
                closer.Start();
            }
        }

        private void Run()
        {
            while (!_stop)
            {
                try { Step(DateTime.UtcNow); }
                catch (Exception e) { Log("presence: " + e.Message); }
                // The wait ends early on Poke or Dispose, so changes and shutdown do not wait out
                // the full Look interval.
                _wake.WaitOne(Look);
            }
            try { _loop.Clear(); }
            catch (Exception) { }
        }

        private void Step(DateTime now)
        {
            Settings s = _settings();
            DiscordConfig c = DiscordConfig.From(_manifest());

            // A game is only looked for where the activity is wanted.
            int pid = 0;
            if (s != null && s.DiscordActivity && !c.Off)
            {
                using (Process p = SafeFind(s))
                    if (p != null)
                    {
                        pid = p.Id;
                        if (pid != _gamePid)
                        {
                            _gamePid = pid;
                            // The game's own start, so a game found already
                            // running shows how long it has been played.
                            try { _gameStart = p.StartTime.ToUniversalTime(); }
                            catch (Exception) { _gameStart = now; }
                            // A new game process forgets the earlier character, and the server is
                            // asked again on this same step.
                            _info = null;
                            _asked = DateTime.MinValue;
                        }
                    }
            }
            if (pid == 0)
            {
                _gamePid = 0;
                _info = null;
                // The app id is still passed so that a change in the manifest clears the old
                // status.
                _loop.Tick(now, 0, null, c.AppId);
                return;
            }

            if (now - _asked >= Ask)
            {
                _asked = now;
                // A failed fetch returns null, which keeps the last known info instead of blanking
                // the status.
                _info = Fetch(s.Key) ?? _info;
            }
            string lastError = _loop.LastError;
            _loop.Tick(now, pid, DiscordActivity.Build(_info, _gameStart, c), c.AppId);
            if (_loop.LastError != null && _loop.LastError != lastError)
                Log("discord: " + _loop.LastError);
        }

        private static Process SafeFind(Settings s)
        {
            try { return Installer.FindGame(s.GameDir); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Where the player is, as the server has it: the presence route, or
        /// else whichever of the account's characters is online.
        ///
        /// No key is not asked; null is returned where the server could not
        /// be asked, so what was known is kept.
        /// </summary>
        private PresenceInfo Fetch(string key)
        {
            // The result is empty, not null, so any earlier info is replaced by an anonymous
            // status.
            if (string.IsNullOrEmpty(key)) return new PresenceInfo();

            if (DateTime.UtcNow >= _noPresenceRouteUntil)
            {
                try
                {
                    var a = Server.GetJson("/api/presence", key);
                    var info = new PresenceInfo
                    {
                        Name = Str(a, "name"),
                        Island = Str(a, "island"),
                    };
                    object level, online;
                    info.Level = a.TryGetValue("level", out level) && level is int ? (int)level : 0;
                    info.Online = a.TryGetValue("online", out online) && online is bool && (bool)online;
                    return info;
                }
                catch (ServerRefused e) when (e.Status != 401 && e.Status != 429 && e.Status < 500)
                {
                    // A server without the route: the character list is asked
                    // instead for the next ten minutes.
                    _noPresenceRouteUntil = DateTime.UtcNow.AddMinutes(10);
                }
                catch (ServerRefused e) when (e.Status == 401)
                {
                    // No account on this key: not guessed at.
                    return new PresenceInfo();
                }
                catch (Exception) { return null; }
            }

            try
            {
                // Whoever of this account's characters is online.
                foreach (Dictionary<string, object> c in MainForm.Items(Server.GetJson("/api/characters", key), "characters"))
                {
                    object online;
                    if (c.TryGetValue("online", out online) && online is bool && (bool)online)
                        return new PresenceInfo
                        {
                            Name = Str(c, "name"),
                            Island = Str(c, "island"),
                            Online = true,
                        };
                }
                return new PresenceInfo();
            }
            catch (ServerRefused) { return new PresenceInfo(); }
            catch (Exception) { return null; }
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as string : null;
        }

        private static void Log(string line)
        {
            try
            {
                string path = Path.Combine(Settings.Home, "presence.log");
                // Started again once it passes 256 KB.
                if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                    File.Delete(path);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
