using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PellaTix
{
    /// The launcher's window, built in code: the three steps in order, and under them what is
    /// happening now. Every step runs off the window's thread and only reports back to it.
    public class MainForm : Form
    {
        readonly Flows _flows;
        readonly DiscordPresence _presence;
        readonly TrayKeeper _tray;
        CancellationTokenSource _busy;   // the step running now, if any

        /// Every part the player sees, by the name of the step it runs, so a page can draw and
        /// click the same parts.
        protected readonly Dictionary<string, Control> Parts = new Dictionary<string, Control>();
        readonly GroupBox _signBox = new GroupBox(), _installBox = new GroupBox(), _playBox = new GroupBox();
        readonly Label _account = new Label(), _installed = new Label(), _status = new Label();
        protected readonly ProgressBar Bar = new ProgressBar { Maximum = 1000 };
        readonly CheckBox _discord = new CheckBox();

        public MainForm(string[] args)
        {
            _flows = new Flows(Settings.Load());
            _presence = new DiscordPresence(() => _flows.S, () => _flows.Manifest);
            _tray = new TrayKeeper(this, () => _presence.GameShown);

            Text = "XD Lands Launcher";
            ClientSize = new Size(560, 430);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font(FontFamily.GenericSansSerif, 9f);

            Box(_signBox, "step1", 10, 110, _account, "account", "signin-discord", "signin-google", "link-discord", "link-google", "signout");
            Box(_installBox, "step2", 125, 100, _installed, "installed", "install", "install-file", "move");
            Box(_playBox, "step3", 230, 60, null, null, "play");
            _status.SetBounds(12, 300, 536, 36);
            _status.Name = "status";
            Parts["status"] = _status;
            Bar.SetBounds(12, 340, 440, 22);
            var bottom = new FlowLayoutPanel { Bounds = new Rectangle(8, 372, 544, 50) };
            _discord.AutoSize = true;
            _discord.Checked = _flows.S.DiscordActivity;
            _discord.CheckedChanged += delegate { _flows.S.DiscordActivity = _discord.Checked; _flows.S.Save(); };
            Part(_discord, "discord");
            bottom.Controls.Add(_discord);
            foreach (var name in new[] { "language", "update-launcher" }) bottom.Controls.Add(Button(name));
            var cancel = Button("cancel");
            cancel.SetBounds(460, 338, 88, 26);
            Controls.AddRange(new Control[] { _signBox, _installBox, _playBox, _status, Bar, cancel, bottom });

            _flows.Progress += (what, frac) => OnUi(delegate { Say(what, frac); });
            Load += delegate
            {
                Protocol.Register();
                _presence.Start();
                Run(ct => _flows.Start(), L.T("Checking with the server...", "Memeriksa ke server..."));
            };
            FormClosed += delegate
            {
                if (_busy != null) _busy.Cancel();
                _presence.Dispose();
            };
            Texts();
        }

        void Box(GroupBox box, string name, int top, int height, Label info, string infoName, params string[] steps)
        {
            box.SetBounds(10, top, 540, height);
            Part(box, name);
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            if (info != null)
            {
                info.AutoSize = false;
                info.Size = new Size(520, 22);
                info.TextAlign = ContentAlignment.MiddleLeft;
                Part(info, infoName);
                flow.Controls.Add(info);
                flow.SetFlowBreak(info, true);
            }
            foreach (var step in steps) flow.Controls.Add(Button(step));
            box.Controls.Add(flow);
        }

        Button Button(string step)
        {
            var b = new Button { AutoSize = true, MinimumSize = new Size(80, 26) };
            b.Click += delegate { Do(step); };
            Part(b, step);
            return b;
        }

        void Part(Control c, string name) { c.Name = name; Parts[name] = c; }

        /// Every fixed text, in the language chosen now.
        void Texts()
        {
            _signBox.Text = L.T("1  Sign in", "1  Masuk");
            _installBox.Text = L.T("2  Install", "2  Pasang");
            _playBox.Text = L.T("3  Play", "3  Main");
            Parts["signin-discord"].Text = L.T("Sign in with Discord", "Masuk dengan Discord");
            Parts["signin-google"].Text = L.T("Sign in with Google", "Masuk dengan Google");
            Parts["link-discord"].Text = L.T("Link Discord", "Tautkan Discord");
            Parts["link-google"].Text = L.T("Link Google", "Tautkan Google");
            Parts["signout"].Text = L.T("Sign out", "Keluar akun");
            Parts["install-file"].Text = L.T("Install from a file...", "Pasang dari file...");
            Parts["move"].Text = L.T("Move to another folder...", "Pindahkan ke folder lain...");
            Parts["play"].Text = L.T("Play", "Main");
            Parts["cancel"].Text = L.T("Cancel", "Batal");
            Parts["discord"].Text = L.T("Show my game on Discord", "Tampilkan gameku di Discord");
            Parts["update-launcher"].Text = L.T("Update launcher", "Perbarui launcher");
            // The button names the language it switches to, in that language.
            Parts["language"].Text = L.English ? "Bahasa Indonesia" : "English";
            Draw();
        }

        /// What can be done now, from what the launcher knows.
        void Draw()
        {
            var s = _flows.S;
            bool idle = _busy == null, signedIn = s.Key != null, installed = s.Installed;
            var providers = _flows.Providers;
            _account.Text = signedIn
                ? L.T("Signed in as ", "Masuk sebagai ") + (s.Name ?? "?") + (providers.Count > 0 ? " (" + string.Join(", ", providers.Select(Flows.Named)) + ")" : "")
                : L.T("Not signed in.", "Belum masuk.");
            int announced = Flows.Int(_flows.Pc, "version");
            Parts["install"].Text = !installed ? L.T("Install", "Pasang")
                : announced > 0 && announced != s.InstalledRecipe ? L.T("Update", "Perbarui") : L.T("Reinstall", "Pasang ulang");
            _installed.Text = installed
                ? string.Format(L.T("Version {0}, in {1}", "Versi {0}, di {1}"), s.InstalledRecipe, Flows.Root(s.InstallDir))
                : L.T("Not installed yet.", "Belum terpasang.");
            Offer("signin-discord", !signedIn, idle);
            Offer("signin-google", !signedIn && _flows.Google, idle);
            Offer("link-discord", signedIn && !providers.Contains("discord"), idle);
            Offer("link-google", signedIn && _flows.Google && !providers.Contains("google"), idle);
            Offer("signout", signedIn, idle);
            Offer("install", true, idle);
            Offer("install-file", true, idle);
            Offer("move", true, idle && installed);
            Offer("play", true, idle && installed);
            Offer("update-launcher", true, idle);
            Offer("language", true, idle);
            Offer("discord", true, true);
            Offer("cancel", true, !idle);
            Drawn();
        }

        void Offer(string step, bool shown, bool enabled)
        {
            Parts[step].Visible = shown;
            Parts[step].Enabled = shown && enabled;
        }

        /// Called whenever the window has changed what it shows.
        protected virtual void Drawn() { }

        void Say(string what, double frac)
        {
            _status.Text = what;
            // Below 0 the length is not known: the bar just moves.
            Bar.Style = frac < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            if (frac >= 0) Bar.Value = (int)(Math.Min(1, frac) * Bar.Maximum);
            Drawn();
        }

        void OnUi(Action a)
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(a);
        }

        /// One step at a time, off the window's thread; its error ends up in the status line.
        void Run(Action<CancellationToken> step, string saying, Action after = null)
        {
            if (_busy != null) return;
            var cts = _busy = new CancellationTokenSource();
            Say(saying, -1);
            Draw();
            new Thread(delegate ()
            {
                string failed = null;
                try { step(cts.Token); }
                catch (OperationCanceledException) { failed = L.T("Stopped.", "Dihentikan."); }
                catch (Exception e) { failed = e.Message; }
                OnUi(delegate
                {
                    _busy = null;
                    Say(failed ?? L.T("Ready.", "Siap."), failed == null ? 1 : 0);
                    Draw();
                    if (failed == null && after != null) after();
                });
            }) { IsBackground = true, Name = "step" }.Start();
        }

        /// A step by its name, from a button here or from a page.
        protected void Do(string step)
        {
            Control part;
            if (!Parts.TryGetValue(step, out part) || !part.Enabled) return;
            string browser = L.T("Opening your browser...", "Membuka browser...");
            switch (step)
            {
                case "signin-discord": Run(ct => _flows.SignIn(ct, "discord"), browser); break;
                case "signin-google": Run(ct => _flows.SignIn(ct, "google"), browser); break;
                case "link-discord": Run(ct => _flows.Link("discord", ct), browser); break;
                case "link-google": Run(ct => _flows.Link("google", ct), browser); break;
                case "signout": _flows.SignOut(); Draw(); break;
                case "install": Run(ct => _flows.Install(null, ct), L.T("Starting...", "Memulai...")); break;
                case "install-file":
                    using (var pick = new OpenFileDialog { Filter = L.T("Game archive", "Arsip game") + " (*.zip)|*.zip|" + L.T("All files", "Semua file") + "|*.*" })
                        if (pick.ShowDialog(this) == DialogResult.OK)
                        {
                            string zip = pick.FileName;
                            Run(ct => _flows.Install(zip, ct), L.T("Starting...", "Memulai..."));
                        }
                    break;
                case "move":
                    using (var pick = new FolderBrowserDialog { Description = L.T("Where should XD Lands go?", "Di mana XD Lands dipasang?") })
                        // The folder it is in already is no move at all.
                        if (pick.ShowDialog(this) == DialogResult.OK && !Flows.Same(Flows.Root(_flows.S.InstallDir), pick.SelectedPath))
                        {
                            string to = pick.SelectedPath;
                            Run(ct => _flows.MoveInstalled(Flows.Root(_flows.S.InstallDir), to, ct), L.T("Moving...", "Memindahkan..."));
                        }
                    break;
                case "play": Run(ct => { _flows.Play(); _presence.Poke(); }, L.T("Starting XD Lands...", "Menjalankan XD Lands...")); break;
                case "cancel": _busy.Cancel(); break;
                case "discord": _discord.Checked = !_discord.Checked; break;
                case "language":
                    L.Set(L.English ? "id" : "en");
                    _flows.S.Lang = L.Code;
                    _flows.S.Save();
                    Texts();
                    break;
                // The installer writes over this copy, so the window goes once it has started.
                case "update-launcher": Run(ct => _flows.UpdateLauncher(), L.T("Checking for a new launcher...", "Memeriksa launcher baru..."), Close); break;
            }
        }

        /// The objects listed under key, none when it is missing.
        public static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? Recipe.List(v).OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }
    }
}
