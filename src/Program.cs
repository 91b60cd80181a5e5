/*
 * Starts the launcher and provides the pieces it needs around the main window. Main first applies
 * the language setting and starts retiring a previous copy of the launcher, then runs either the
 * WebView2 form or the classic form, depending on command-line flags and whether the WebView2
 * files and runtime are present. TrayKeeper attaches to a form and hides it to a notification icon
 * while a game is shown, then closes it once the game is gone. SelfUpdate downloads a setup
 * program, checks its SHA-256 hash and runs it silently into the app folder. Migration uses a
 * background thread to delete the copy named by --from and its ".old" sibling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PellaTix
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // A saved language wins, and a null Lang falls back to L.System(). This runs before
            // any form is built.
            L.Set(Settings.Load().Lang ?? L.System());
            Migration.Finish(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A "--classic" argument anywhere forces MainForm without probing WebView2. A null
            // args array is treated as empty.
            Application.Run(
                Array.IndexOf(args ?? new string[0], "--classic") < 0 && WebReady() ? NewWebForm(args)
                    : new MainForm(args));
        }

        // The web form needs the WebView2 loader under runtimes/win-<arch>/native,
        // both SDK dlls next to the exe and an installed runtime; otherwise the
        // classic form is used.
        static bool WebReady()
        {
            try
            {
                // Arm64 is tested first, then bitness. For example, a 64-bit Intel process gives
                // "x64" and the loader folder runtimes\win-x64\native.
                string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : Environment.Is64BitProcess ? "x64" : "x86";
                string loader = Path.Combine(SelfUpdate.AppDir, "runtimes", "win-" + arch, "native");
                if (!File.Exists(Path.Combine(loader, "WebView2Loader.dll"))) return false;
                if (!File.Exists(Path.Combine(SelfUpdate.AppDir, "Microsoft.Web.WebView2.Core.dll"))
                    || !File.Exists(Path.Combine(SelfUpdate.AppDir, "Microsoft.Web.WebView2.WinForms.dll"))) return false;
                // The runtime is probed only after all three files exist. Any exception, including
                // a failed assembly load inside RuntimeThere, falls through to the catch and
                // selects the classic form.
                return RuntimeThere(loader);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// NoInlining keeps the WebView2 type references inside this method. A missing SDK assembly
        /// then fails at this call, inside WebReady's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool RuntimeThere(string loaderDir)
        {
            Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir);
            // A null or empty version string means no WebView2 runtime is installed.
            return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
        }

        // Own method so the SDK dlls only load once the runtime is proven.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Form NewWebForm(string[] args)
        {
            return new WebForm(args);
        }
    }

    public static class TrayRule
    {
        // The X hides to the tray only while a game window is up; with nothing
        // running it quits like any other app, and so does Exit either way.
        public static bool HideOnClose(CloseReason reason, bool gameShown, bool quitting)
        {
            // Example: the user clicks X while a game is shown and not quitting, so the form
            // hides. The same click with no game shown, or any other close reason, closes the form
            // normally.
            return reason == CloseReason.UserClosing && gameShown && !quitting;
        }
        public static bool ExitNow(bool hidden, bool gameShown)
        {
            // Checked by the watch timer, which only runs while the form is hidden.
            return hidden && !gameShown;
        }
    }

    // Keeps the launcher alive as an RPC anchor while the game runs: closing it
    // would exit the process and Discord, which reads our exe's window, avatar
    // and "has it ended" straight off the process, would lose the game.
    public sealed class TrayKeeper : IDisposable
    {
        readonly Form _form;
        readonly Func<bool> _gameShown;
        readonly bool _tell;
        readonly System.Windows.Forms.Timer _watch;
        NotifyIcon _icon;
        /// <summary>
        /// Set by Quit so that the Close call it makes passes through OnClosing instead of hiding
        /// again.
        /// </summary>
        bool _quitting;
        /// <summary>
        /// Makes the balloon tip appear at most once for each keeper.
        /// </summary>
        bool _told;
        public bool Hidden { get; private set; }

        // gameShown must be a cheap flag kept current by the caller; polling it
        // here would mean re-measuring the screen once a second for nothing.
        public TrayKeeper(Form form, Func<bool> gameShown, int watchMs = 2000, bool tell = true)
        {
            _form = form; _gameShown = gameShown; _tell = tell;
            _watch = new System.Windows.Forms.Timer { Interval = watchMs };
            // Quit(false) closes the form without asking, because the game is already gone.
            _watch.Tick += delegate { if (TrayRule.ExitNow(Hidden, Shown())) Quit(false); };
            form.FormClosing += OnClosing;
            // Disposing on FormClosed removes the tray icon and stops the timer together with the
            // form.
            form.FormClosed += delegate { Dispose(); };
        }

        bool Shown()
        {
            // A callback that throws counts as no game, so the close goes through and the watch
            // quits.
            try { return _gameShown(); }
            catch (Exception) { return false; }
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!TrayRule.HideOnClose(e.CloseReason, Shown(), _quitting)) return;
            // Cancelling keeps the form and process alive; ToTray then hides the form.
            e.Cancel = true;
            ToTray();
        }

        void ToTray()
        {
            // The icon and its menu are built on first hide and reused on every later hide.
            if (_icon == null)
            {
                var menu = new ContextMenuStrip();
                menu.Items.Add(L.T("Open launcher", "Buka launcher"), null, delegate { Open(); });
                menu.Items.Add(L.T("Quit", "Keluar"), null, delegate { Quit(true); });
                _icon = new NotifyIcon { Icon = _form.Icon ?? SystemIcons.Application, Text = "XD Lands Launcher", ContextMenuStrip = menu };
                _icon.DoubleClick += delegate { Open(); };
            }
            _icon.Visible = true;
            _form.Hide();
            Hidden = true;
            _watch.Start();
            if (_tell && !_told)
            {
                _told = true;
                // A failing balloon tip is ignored, and the form stays hidden.
                try
                {
                    _icon.ShowBalloonTip(6000, "XD Lands", L.T(
                        "The launcher stays here while you play, so Discord keeps showing your game. It closes by itself when the game ends.",
                        "Launcher tetap di sini selama kamu bermain, agar Discord tetap menampilkan gamemu. Launcher tertutup sendiri saat game selesai."), ToolTipIcon.Info);
                }
                catch (Exception) { }
            }
        }

        // Bring the launcher back and clear anything parked in the tray: once
        // the window is open, closing it is again a plain X.
        void Open()
        {
            Hidden = false;
            _watch.Stop();
            if (_icon != null) _icon.Visible = false;
            _form.Show();
            if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal;
            _form.Activate();
        }

        void Quit(bool ask)
        {
            // Confirmation is asked only when ask is true and a game is still shown. Any answer
            // but Yes returns and leaves the tray state as it is.
            if (ask && Shown() && MessageBox.Show(L.T(
                    "XD Lands is still running. Quit the launcher anyway? Discord stops showing your game.",
                    "XD Lands masih berjalan. Tetap keluar dari launcher? Discord berhenti menampilkan gamemu."),
                "XD Lands", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // This must be set before Close, so that HideOnClose returns false for this close.
            _quitting = true;
            _watch.Stop();
            if (_icon != null) _icon.Visible = false;
            _form.Close();
        }

        public void Dispose()
        {
            _watch.Stop();
            _watch.Dispose();
            if (_icon != null)
            {
                // The icon is hidden before it is disposed, so it leaves the notification area
                // straight away.
                _icon.Visible = false;
                _icon.Dispose();
                _icon = null;
            }
        }
    }

    public static class SelfUpdate
    {
        public static string AppDir { get { return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); } }

        public static void Run(Dictionary<string, object> launcher, Action<string> say)
        {
            if (launcher == null) throw new InvalidOperationException(L.T("There is no new launcher.", "Tidak ada launcher baru."));
            // Both keys must hold strings. A missing key throws KeyNotFoundException and a
            // non-string value throws InvalidCastException.
            string file = (string)launcher["file"], sha = (string)launcher["sha256"];
            // setup is true only when the key exists and holds a boxed true. Otherwise the user is
            // sent to download the launcher manually.
            bool setup = launcher.ContainsKey("setup") && (launcher["setup"] is bool) && (bool)launcher["setup"];
            if (!setup) throw new InvalidOperationException(L.T("Please download the new launcher from vellevel.online.", "Silakan unduh launcher baru dari vellevel.online."));
            string dir = Path.Combine(Settings.Home, "updates");
            Directory.CreateDirectory(dir);
            // Earlier downloads are cleared first. Files that are locked are skipped silently.
            foreach (string old in Directory.GetFiles(dir)) { try { File.Delete(old); } catch (Exception) { } }
            string setupExe = Path.Combine(dir, Path.GetFileName(file));
            say(L.T("Downloading the new launcher...", "Mengunduh launcher baru..."));
            using (var wc = new WebClient())
            {
                wc.Headers["User-Agent"] = "PellaTix/" + BuildInfo.Current.Version;
                // The download lands under ".part", so the setup name exists only after the hash
                // matches. Hex case is ignored in the comparison.
                wc.DownloadFile(Server.Url + "/dl/" + file, setupExe + ".part");
                if (!string.Equals(Installer.Sha256(setupExe + ".part", null), sha, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(setupExe + ".part");
                    throw new InvalidDataException(L.T("The downloaded launcher is damaged. Try again.", "Launcher yang diunduh rusak. Coba lagi."));
                }
                File.Move(setupExe + ".part", setupExe);
                say(L.T("Installing the new launcher...", "Memasang launcher baru..."));
                // The setup process is started but not awaited. The flags install silently into
                // AppDir without a restart.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupExe, "/SILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"" + AppDir + "\"") { UseShellExecute = true });
            }
        }
    }

    static class Migration
    {
        // --from <path> names the copy that started us.
        // A proper /DIR install matches our own dir and is left alone; only a
        // legacy portable copy of us gets retired after our process is gone.
        public static void Finish(string[] args)
        {
            // With null args, i is -1 and the method returns before args.Length is read. A
            // trailing "--from" with no path also returns.
            int i = Array.IndexOf(args ?? new string[0], "--from");
            if (i < 0 || i + 1 >= args.Length) return;
            try
            {
                string from = Path.GetFullPath(args[i + 1]);
                string fromDir = Path.GetDirectoryName(from);
                // Trailing backslashes are trimmed and case is ignored. For example, "C:\Games\"
                // and "C:\Games" count as the same folder, and nothing is retired.
                if (fromDir == null || string.Equals(fromDir.TrimEnd('\\'), SelfUpdate.AppDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
                Settings s = Settings.Load();
                // The old folder is adopted as InstallDir only when none is saved yet and the
                // game's install marker file is there.
                if (s.InstallDir == null && File.Exists(Path.Combine(fromDir, "game", "vellevel-install.json")))
                    { s.InstallDir = fromDir; s.Save(); }
                // Only a file named PellaTix.exe is retired, together with its ".old" sibling.
                if (!string.Equals(Path.GetFileName(from), "PellaTix.exe", StringComparison.OrdinalIgnoreCase)) return;
                string old = from + ".old";
                var t = new Thread(delegate ()
                {
                    // At most 60 rounds, one second apart, run while either file still exists and
                    // still matches. Each round sleeps first, giving the starting process time to
                    // exit.
                    for (int n = 0; n < 60 && (Ours(from, true) || Ours(old, false)); n++)
                    {
                        Thread.Sleep(1000);
                        TryDelete(from, true);
                        TryDelete(old, false);
                    }
                });
                // A background thread does not keep the process alive if the launcher exits first.
                t.IsBackground = true;
                t.Start();
            }
            catch (Exception) { }
        }
        static bool Ours(string path, bool setup)
        {
            if (!File.Exists(path)) return false;
            var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            bool s = (v.FileDescription ?? "").IndexOf("Setup", StringComparison.OrdinalIgnoreCase) >= 0;
            // Both the product name and the presence of "Setup" must match. The --from file is
            // removed only if it is a setup build, and the ".old" file only if it is not.
            return (v.ProductName ?? "").Trim() == "XD Lands Launcher" && s == setup;
        }
        static void TryDelete(string path, bool setup)
        {
            // The check is repeated just before deleting. A file that is still locked throws, the
            // error is swallowed, and the next round retries.
            try { if (Ours(path, setup)) File.Delete(path); } catch (Exception) { }
        }
    }
}
