/*
 * Checks the launcher window, the tray rule, the Discord settings and presence activity, and the
 * Discord pipe framing. Window tests run a MainForm, or a bare Form, on its own STA thread with a
 * message loop. They touch controls only through Invoke and find them by name. The later tests
 * call static builders, parsers and the presence loop directly, with no window or server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace PellaTix.Tests
{
    public class WindowTests
    {
        /// Opens the window on a thread of its own, waits for the check on open, then checks it
        /// on the window's thread.
        static void InWindow(Action<MainForm> check)
        {
            MainForm form = null;
            var opened = new ManualResetEventSlim();
            // The form is created on the UI thread itself. Load tells the test thread that the
            // message loop is running.
            var ui = new Thread(() => { form = new MainForm(new string[0]); form.Load += delegate { opened.Set(); }; Application.Run(form); });
            // Windows Forms needs a single-threaded apartment on its UI thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(opened.Wait(20000));
            try
            {
                // Waits up to about 30 seconds for the status control to read "Ready.". If it
                // never does, the check runs anyway against what is shown.
                for (int i = 0; i < 300 && (string)form.Invoke(new Func<string>(() => Text(form, "status"))) != "Ready."; i++) Thread.Sleep(100);
                form.Invoke(new Action(() => check(form)));
            }
            finally
            {
                // Closing through Invoke ends Application.Run so the thread can be joined. This
                // runs even when the check throws.
                form.Invoke(new Action(form.Close));
                ui.Join(10000);
            }
        }

        /// <summary>
        /// Searches the whole control tree by name. An empty match makes the [0] index throw
        /// IndexOutOfRangeException.
        /// </summary>
        static Control Part(Form f, string name) { return f.Controls.Find(name, true)[0]; }
        static string Text(Form f, string name) { return Part(f, name).Text; }

        [Fact]
        public void TheWindowShowsWhatTheCheckOnOpenFound()
        {
            using (var lab = new Lab())
            {
                string v1 = lab.Game("v1");
                lab.Serve(v1);
                lab.Flows(lab.SignIn()).Install(null, CancellationToken.None);
                // Build 2 is served over an installed v1 and a new sign-in is saved. The window
                // must then offer Update, enable Play and hide the Discord sign-in.
                lab.Serve(lab.Game("v2", "level data, version 2"), 2, previous: v1);
                lab.Flows(lab.SignIn());
                InWindow(form =>
                {
                    Assert.Equal("Signed in as Player 1 (Discord)", Text(form, "account"));
                    Assert.Equal("Update", Text(form, "install"));
                    Assert.True(Part(form, "play").Enabled);
                    Assert.False(Part(form, "signin-discord").Visible);
                });
                // Opening the window also registers the link scheme under the current user's
                // classes, pointing at the launcher assembly with the link passed as "%1".
                using (var link = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\vellevel\shell\open\command"))
                    Assert.Equal("\"" + typeof(Protocol).Assembly.Location + "\" \"%1\"", link.GetValue(""));
            }
        }

        [Fact]
        public void TheLanguageButtonRedrawsEveryTextAndIsRemembered()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                InWindow(form =>
                {
                    ((Button)Part(form, "language")).PerformClick();
                    Assert.Equal("Masuk dengan Discord", Text(form, "signin-discord"));
                    Assert.Equal("Pasang", Text(form, "install"));
                    Assert.Equal("English", Text(form, "language"));
                });
                Assert.Equal("id", Settings.Load().Lang);
            }
        }

        [Fact]
        public void AClickOnThePageRunsTheStepItNames()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                using (var form = new WebForm(new string[0]))
                {
                    // FromPage takes the step name a page click sends. "language" must act like
                    // the language button without the form being shown.
                    form.FromPage("language");
                    Assert.Equal("Masuk dengan Discord", Text(form, "signin-discord"));
                }
                Assert.Equal("id", Settings.Load().Lang);
            }
        }

        [Fact]
        public void TheXHidesToTheTrayWhileTheGameIsShownAndTheLauncherQuitsWhenItEnds()
        {
            bool game = true;
            Form form = null;
            TrayKeeper keeper = null;
            var opened = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                form = new Form();
                // TrayKeeper reads game through the lambda, so setting the flag to false later is
                // seen with no other signal.
                keeper = new TrayKeeper(form, () => game, 100, false);
                form.Shown += delegate { opened.Set(); };
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(opened.Wait(20000));
            // While the game is shown, a close must hide the form to the tray, leaving it
            // undisposed.
            form.Invoke(new Action(form.Close));
            Assert.True((bool)form.Invoke(new Func<bool>(() => keeper.Hidden && !form.Visible && !form.IsDisposed)));
            // Once the game ends, the keeper must end the message loop within 10 seconds.
            game = false;
            Assert.True(ui.Join(10000));

            // Each of these combinations must close for real rather than hide: a user close with
            // the first flag false, a shutdown, and a user close with both flags true.
            Assert.False(TrayRule.HideOnClose(CloseReason.UserClosing, false, false));
            Assert.False(TrayRule.HideOnClose(CloseReason.WindowsShutDown, true, false));
            Assert.False(TrayRule.HideOnClose(CloseReason.UserClosing, true, true));
        }

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        [Fact]
        public void DiscordConfigTakesTheManifestsValuesAndFallsBackOnBlankOnes()
        {
            // invite is trimmed, and a blank site falls back to the default. An off given as the
            // string "true" does not turn the feature off; only a JSON true does. A null manifest
            // gives the default app id.
            var c = DiscordConfig.From(Json.Deserialize<Dictionary<string, object>>(
                "{\"discord\":{\"app_id\":\"42\",\"invite\":\" https://x.test/inv \",\"site\":\"  \",\"off\":\"true\"}}"));
            Assert.Equal("42", c.AppId);
            Assert.Equal("https://x.test/inv", c.Invite);
            Assert.Equal(new DiscordConfig().Site, c.Site);
            Assert.False(c.Off);
            Assert.True(DiscordConfig.From(Json.Deserialize<Dictionary<string, object>>("{\"discord\":{\"off\":true}}")).Off);
            Assert.Equal(DiscordConfig.DefaultAppId, DiscordConfig.From(null).AppId);
        }

        [Fact]
        public void TheActivityShowsWhereAnOnlineCharacterIsAndKeepsToDiscordsLimits()
        {
            L.Set("en");
            var c = new DiscordConfig();
            var start = new DateTime(2026, 1, 1, 0, 0, 10, DateTimeKind.Utc);
            var a = DiscordActivity.Build(new PresenceInfo { Name = "Ayu", Island = "Palm Isle", Level = 7, Online = true }, start, c);
            Assert.Equal("Palm Isle", a["details"]);
            Assert.Equal("Lv 7 · Ayu", a["state"]);
            // timestamps.start must hold the Unix seconds of start.
            Assert.Equal(1767225610L, ((Dictionary<string, object>)a["timestamps"])["start"]);
            // A character that is not online shows "In the menu". A 200-character name is cut so
            // that state is exactly 128 characters.
            var away = DiscordActivity.Build(new PresenceInfo { Name = new string('n', 200) }, start, c);
            Assert.Equal("In the menu", away["details"]);
            Assert.Equal(128, ((string)away["state"]).Length);
            // With only a name set, state keeps the separator after it, giving "A ·".
            Assert.Equal("A ·", DiscordActivity.Build(new PresenceInfo { Name = "A" }, start, c)["state"]);
            // A null presence leaves the state key out entirely.
            Assert.False(DiscordActivity.Build(null, start, c).ContainsKey("state"));
        }

        [Fact]
        public void IpcFramesComeBackAsWrittenAndABadLengthIsRefused()
        {
            var s = new MemoryStream();
            // A frame written and read back gives the same op code and JSON.
            DiscordIpc.WriteFrame(s, DiscordIpc.OpFrame, "{\"cmd\":\"SET_ACTIVITY\"}");
            s.Position = 0;
            int op; string json;
            Assert.True(DiscordIpc.ReadFrame(s, 1000, out op, out json));
            Assert.Equal(DiscordIpc.OpFrame, op);
            Assert.Equal("{\"cmd\":\"SET_ACTIVITY\"}", json);
            // Each bad frame has op 1, then a length of 2 << 20 (2,097,152), −1, or 10 followed by
            // only 3 bytes. ReadFrame must return false for a length that is too large, negative
            // or cut short.
            foreach (var size in new[] { 2 << 20, -1, 10 })
            {
                var bad = new MemoryStream();
                bad.Write(BitConverter.GetBytes(1), 0, 4);
                bad.Write(BitConverter.GetBytes(size), 0, 4);
                bad.Write(new byte[3], 0, 3);
                bad.Position = 0;
                Assert.False(DiscordIpc.ReadFrame(bad, 500, out op, out json));
            }
        }

        [Fact]
        public void WithNoGameThePresenceLoopSendsNothingAndHoldsNoPipe()
        {
            // With no game, a tick must send nothing and open no pipe. The client id given to Tick
            // still replaces the one passed to the constructor.
            var loop = new PresenceLoop("1");
            loop.Tick(DateTime.UtcNow, 0, null, "2");
            Assert.Equal(0, loop.Sent);
            Assert.False(loop.Connected);
            Assert.Equal("2", loop.ClientId);
        }
    }
}
