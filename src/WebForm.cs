using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PellaTix
{
    /// The same window drawn by a WebView2 page. The steps stay the classic window's: the page
    /// only says which one was clicked, and is told what the window would show.
    public sealed class WebForm : MainForm
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };

        public WebForm(string[] args) : base(args)
        {
            // The launcher may sit in a folder the player cannot write to, so the browser's own
            // data goes beside the settings.
            _web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Settings.Home, "WebView2") };
            _web.WebMessageReceived += (s, e) => FromPage(e.TryGetWebMessageAsString());
            _web.NavigationCompleted += delegate { Drawn(); };
            Controls.Add(_web);
            _web.BringToFront();
            _web.Source = new Uri(Path.Combine(SelfUpdate.AppDir, "web", "launcher.html"));
        }

        /// The page names the step that was clicked; it runs as the classic button's would.
        internal void FromPage(string step) { Do(step); }

        /// Hands the page every part's text and state, the status line and the progress.
        protected override void Drawn()
        {
            if (_web.CoreWebView2 == null) return;
            var parts = Parts.ToDictionary(p => p.Key, p => (object)new Dictionary<string, object>
            {
                { "text", p.Value.Text },
                { "shown", p.Value.Visible },
                { "enabled", p.Value.Enabled },
                { "checked", p.Value is CheckBox box && box.Checked },
            });
            _web.CoreWebView2.PostWebMessageAsJson(Json.Serialize(new Dictionary<string, object>
            {
                { "parts", parts },
                { "progress", Bar.Style == ProgressBarStyle.Marquee ? -1 : (double)Bar.Value / Bar.Maximum },
            }));
        }
    }
}
