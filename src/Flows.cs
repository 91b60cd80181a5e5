using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PellaTix
{
    /// All the player-facing steps in plain words.
    /// The form only shows results and shows progress — it does not know about websites or zip files.
    public sealed class Flows
    {
        public readonly Settings S;
        public readonly Installer Installer;
        public List<string> Providers = new List<string>();
        public Dictionary<string, object> Manifest;
        Recipe _recipe;

        public Flows(Settings s)
        {
            S = s;
            Installer = new Installer(s);
            Installer.Progress += (what, frac) => Say(what, frac);
        }

        void Say(string what, double frac = -1) { var p = Progress; if (p != null) p(what, frac); }
        public event Action<string, double> Progress;

        /// The game's entry, whichever version the server announces
        public Dictionary<string, object> Pc => PcOf(Manifest);
        /// Version 2, built from a recipe
        public Dictionary<string, object> Pc2 => Entry(Manifest, "pc_v2");
        /// Version 3, which lists the game files directly
        public Dictionary<string, object> Pc3 => Entry(Manifest, "pc_v3");

        // The game is announced under one of these based on how it is packed. Look under each.
        public static Dictionary<string, object> PcOf(Dictionary<string, object> m)
        {
            return Entry(m, "pc_v3") ?? Entry(m, "pc_v2");
        }

        static Dictionary<string, object> Entry(Dictionary<string, object> m, string name)
        {
            object v;
            if (m == null || !m.TryGetValue(name, out v)) return null;
            return v as Dictionary<string, object>;
        }

        /// Where the launcher's own update comes from.
        /// The entry can sit inside any game version, so look in each.
        public Dictionary<string, object> LauncherInfo { get { return LauncherOf(Manifest); } }

        public static Dictionary<string, object> LauncherOf(Dictionary<string, object> m)
        {
            // Checked in this order; the first entry with a "launcher" dictionary wins, so a newer
            // entry hides an older one.
            foreach (var p in new[] { Entry(m, "pc_v3"), Entry(m, "pc_v2"), Entry(m, "pc") })
            {
                if (p == null) continue;
                object l;
                Dictionary<string, object> d;
                if (p.TryGetValue("launcher", out l)) { d = l as Dictionary<string, object>; if (d != null) return d; }
            }
            return null;
        }

        public static int Int(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // A missing key or a null value reads as 0; a value that is not a number throws from
            // Convert.
            return Convert.ToInt32(v);
        }

        /// The check when the launcher opens: who are you, and what is new.
        public volatile bool Looked;   // have we asked the site yet
        public bool Google;            // does the site offer Google sign-in

        public void Start()
        {
            // Any failure leaves Manifest null, so Pc, Pc2, Pc3 and LauncherInfo all read as null
            // until Install fetches it again.
            try { Manifest = Server.GetJson("/dl/manifest.json", null); }
            catch (Exception) { Manifest = null; /* no internet: still let them back in */ }
            // Set even when the fetch failed: it records that the site was asked, not that it
            // answered.
            Looked = true;

            // Ask whether Google sign-in is on.
            Google = Server.GoogleAvailable();

            if (S.Key == null) return;

            // Answer from the server, never from memory — this is how a key that has gone is noticed
            var (name, gone, providers) = Server.Me(S.Key);
            // A key the server reports gone is dropped and saved at once, so the next start asks
            // the player to sign in again.
            if (gone)
            {
                S.Key = null; S.Save(); Providers = new List<string>();
                return;
            }
            // A null list means the server gave no answer, so the providers already known are
            // kept.
            if (providers != null) { Providers = providers; }
            if (name != null && name != S.Name) { S.Name = name; S.Save(); }
        }

        /// The sign-in providers on this account. If the server can't say, keep what we knew, plus
        /// the one just used.
        void RefreshProviders(string fallback)
        {
            if (S.Key == null) { Providers = new List<string>(); return; }
            var (_, gone, providers) = Server.Me(S.Key);
            if (providers != null) { Providers = providers; return; }
            // The fallback is added only while the key still stands, and a new list is built
            // rather than adding to the shared one.
            if (!gone && fallback != null && !Providers.Contains(fallback)) Providers = new List<string>(Providers) { fallback };
        }

        internal static string Named(string provider) => provider == "google" ? "Google" : "Discord";

        // ---------- 1) Sign in ----------

        /// Fetch the recipe the version 2 game is built from.
        public Recipe LoadRecipe(string key)
        {
            // Only the version 2 entry can supply a recipe, so a manifest that announces only
            // version 3 lands here as "not published".
            var pc = Pc2 ?? throw new InvalidOperationException(L.T("The server has not published XD Lands PC yet.", "Server belum menerbitkan XD Lands PC."));
            // The recipe is kept so a later UseKey can reuse it instead of fetching it again.
            _recipe = Recipe.From(Server.GetJson("/dl/" + (string)pc["recipe"], key));
            return _recipe;
        }

        public GameBuild LoadBuild(string key)
        {
            // The file list sits under the version 3 entry's "files" name and is fetched with the
            // key.
            var pc = Pc3 ?? throw new InvalidOperationException(L.T("The server has not published XD Lands PC yet.", "Server belum menerbitkan XD Lands PC."));
            return GameBuild.From(pc, Server.GetJson("/dl/" + (string)pc["files"], key));
        }

        public void SignIn(CancellationToken ct, string provider = "discord")
        {
            // Any value other than "google" is treated as Discord, so the URL only ever names one
            // of the two.
            provider = provider == "google" ? "google" : "discord";
            var state = Server.NewState();
            Say(provider == "google"
                ? L.T("Your browser is open: choose your Google account, then come back here.", "Browser dibuka: pilih akun Google-mu, lalu kembali ke sini.")
                : L.T("Your browser is open: allow XD Lands in Discord, then come back here.", "Browser dibuka: izinkan XD Lands di Discord, lalu kembali ke sini."));
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Server.Url + "/auth/" + provider + "?state=" + state + "&lang=" + L.Code
                + (provider == "google" ? "&device=" + Server.DeviceId : "")) { UseShellExecute = true });

            var (key, name) = Server.WaitForSignIn(state, ct, provider);

            // The character is cleared because it may belong to the previous account.
            S.Key = key; S.Name = name; S.Character = null; S.Save();
            // Set first so the provider just used shows even if the server cannot be asked.
            Providers = new List<string> { provider };
            // Signing in with Google may be onto an account that plays with Discord as well
            RefreshProviders(provider);
            UseKey(key);
        }

        public void SignOut()
        {
            S.Key = null; S.Name = null; S.Character = null; S.Save();
            Providers = new List<string>();
        }

        /// Add the other provider to the account that is already signed in.
        public void Link(string provider, CancellationToken ct)
        {
            provider = provider == "google" ? "google" : "discord";
            var key = S.Key ?? throw new InvalidOperationException(L.T("Sign in first.", "Masuk dulu."));

            Dictionary<string, object> start;
            try { start = Server.BeginLink(key, provider, Server.NewState()); }
            catch (ServerRefused ex) when (ex.Status == 401)
            {
                S.Key = null; S.Save(); Providers = new List<string>();
                throw new ServerRefused(401, L.T("Your sign-in key has expired. Sign in again.", "Kunci masukmu sudah tidak berlaku. Masuk lagi."));
            }
            object v;
            var url = start.TryGetValue("url", out v) ? v as string : null;
            var poll = start.TryGetValue("poll", out v) ? v as string : null;
            var accepted = start.TryGetValue("ok", out v) && v is bool && (bool)v;
            // The browser is opened only when the server accepted the link and both addresses pass
            // Server.Ours.
            if (!accepted || !Server.Ours(url) || !Server.Ours(poll))
                throw new InvalidOperationException(start.TryGetValue("error", out var e) && !string.IsNullOrEmpty(e as string)
                    ? (string)e : L.T("Linking failed. Try again later.", "Gagal menautkan. Coba lagi nanti."));

            Say(provider == "google"
                ? L.T("Your browser is open: choose your Google account to link, then come back here.", "Browser dibuka: pilih akun Google yang mau ditautkan, lalu kembali ke sini.")
                : L.T("Your browser is open: allow XD Lands in Discord to link it, then come back here.", "Browser dibuka: izinkan XD Lands di Discord untuk menautkannya, lalu kembali ke sini."));
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

            var done = Server.WaitForPoll(poll, ct);
            string fresh = done.TryGetValue("key", out v) ? v as string : null;
            if (done.TryGetValue("name", out v) && !string.IsNullOrEmpty(v as string)) S.Name = (string)v;
            // Only replace the stored key when it changed.
            if (!string.IsNullOrEmpty(fresh) && fresh != key) { S.Key = fresh; UseKey(fresh); }
            // Saved even when the key did not change, because the name above may have.
            S.Save();
            RefreshProviders(provider);
        }

        /// Put the key into the installed game. A game built from files takes it directly; a
        /// recipe-built game only when its original files match the installed recipe.
        public void UseKey(string key)
        {
            // Nothing is installed, so there is no game to write into; the key is only stored.
            if (!S.Installed) return;
            // A file-built game takes the key directly; when it did, the recipe path is skipped.
            if (Installer.WriteBuildKey(key))
            {
                S.InstalledKeyHash = null;
                S.Save();
                return;
            }
            if (Pc2 == null) return;
            var recipe = _recipe ?? LoadRecipe(key);
            // The recipe route writes only when the original files are present and match the
            // installed recipe version.
            if (Installer.HasPristine(recipe) && S.InstalledRecipe == recipe.Version)
            {
                Installer.WriteKey(recipe, key);
                S.InstalledKeyHash = null;
                S.Save();
            }
        }

        // ---------- 2) Install / update ----------

        /// Installs or updates XD Lands and returns the version now installed.
        public int Install(string givenZip, CancellationToken ct)
        {
            // Signing in is the first step: without the key the game could never open, so refuse
            // before anything is downloaded.
            var key = S.Key ?? throw new InvalidOperationException(L.T("Sign in first (step 1).", "Masuk dulu (langkah 1)."));

            Say(L.T("Asking the server for the latest XD Lands...", "Menanyakan XD Lands terbaru ke server..."));
            // Fetched fresh each time so an install never works from a manifest read at start-up.
            Manifest = Server.GetJson("/dl/manifest.json", null);

            // The newest entry lists the game files directly.
            if (Pc3 != null) return InstallBuild(key, givenZip, ct);

            Say(L.T("Getting the XD Lands recipe...", "Mengambil resep XD Lands..."));
            var recipe = LoadRecipe(key);

            // A supplied zip always forces an unpack, even when the original files are already
            // here.
            bool needDownload = givenZip != null || !Installer.HasPristine(recipe);
            if (needDownload)
            {
                var zip = Installer.EnsureSource(recipe, givenZip, ct);
                // The game is closed before unpacking and again before applying, since it may have
                // been reopened during the download.
                Say(L.T("Closing XD Lands if it is still open...", "Menutup game XD Lands yang masih terbuka..."));
                Installer.CloseGame();
                Installer.Unpack(recipe, zip, ct);
            }
            Say(L.T("Closing XD Lands if it is still open...", "Menutup game XD Lands yang masih terbuka..."));
            Installer.CloseGame();
            try { Installer.Apply(recipe, key); }
            catch (System.IO.IOException e) when ((e.HResult & 0xffff) == 32 || (e.HResult & 0xffff) == 33)
            {
                throw new System.IO.IOException(L.T("A game file is in use by another program. Close XD Lands (check Task Manager too), then try again.", "File game sedang dipakai program lain. Tutup XD Lands (cek juga di Task Manager), lalu coba lagi."), e);
            }
            // The download is no longer needed once it has been unpacked.
            if (needDownload && givenZip == null) Installer.CleanDownload();
            return recipe.Version;
        }

        int InstallBuild(string key, string givenZip, CancellationToken ct)
        {
            Say(L.T("Getting the XD Lands file list...", "Mengambil daftar file XD Lands..."));
            var build = LoadBuild(key);

            // Unpack a brand-new copy only when there is none yet (or a game was supplied).
            // A copy already here is checked and fixed rather than thrown away.
            bool downloaded = false;
            if (givenZip != null || !Installer.HasStreaming(build))
            {
                var zip = Installer.EnsureSource(build.Source, givenZip, ct);
                // Only a download the launcher made itself is cleaned up afterwards.
                downloaded = givenZip == null;
                Say(L.T("Closing XD Lands if it is still open...", "Menutup game XD Lands yang masih terbuka..."));
                Installer.CloseGame();
                Installer.UnpackStreaming(build, zip, ct);
            }

            // Fetch new and replacement files before the live game is touched.
            var stage = Installer.Prepare(build, key, ct);
            Say(L.T("Closing XD Lands if it is still open...", "Menutup game XD Lands yang masih terbuka..."));
            Installer.CloseGame();
            try { Installer.Finish(build, stage, key); }
            catch (System.IO.IOException e) when ((e.HResult & 0xffff) == 32 || (e.HResult & 0xffff) == 33)
            {
                throw new System.IO.IOException(L.T("A game file is in use by another program. Close XD Lands (check Task Manager too), then try again.", "File game sedang dipakai program lain. Tutup XD Lands (cek juga di Task Manager), lalu coba lagi."), e);
            }
            if (downloaded) Installer.CleanDownload();
            return build.Version;
        }

        public void Play()
        {
            Installer.Play();
        }

        // ---------- Where it is installed ----------

        public static string Root(string installDir)
        {
            // With no folder chosen, the game lives under Settings.Home in "PC".
            return installDir ?? System.IO.Path.Combine(Settings.Home, "PC");
        }

        public static bool Same(string a, string b)
        {
            // Trailing backslashes are trimmed so "C:\x" and "C:\x\" compare equal; case is
            // ignored as on Windows paths.
            return string.Equals(System.IO.Path.GetFullPath(a).TrimEnd('\\'),
                                 System.IO.Path.GetFullPath(b).TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// Move the installed game to where the player next asks. No download.
        public void MoveInstalled(string oldRoot, string newRoot, CancellationToken ct)
        {
            // Every folder is checked, and a cancel taken, before any moves, so a refusal or a
            // cancel never leaves the install half in a place the settings do not name.
            foreach (var dir in new[] { "game", "pristine" })
            {
                ct.ThrowIfCancellationRequested();
                var to = System.IO.Path.Combine(newRoot, dir);
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(oldRoot, dir))) continue;
                // A folder that already holds anything is refused so no player files are
                // overwritten.
                if (System.IO.Directory.Exists(to) && System.IO.Directory.EnumerateFileSystemEntries(to).Any())
                    throw new System.IO.IOException(L.T("The folder " + to + " is not empty. Pick another place, or empty it first.",
                                                "Folder " + to + " sudah berisi. Pilih lokasi lain, atau kosongkan dulu."));
            }
            foreach (var dir in new[] { "game", "pristine" })
            {
                var from = System.IO.Path.Combine(oldRoot, dir);
                var to = System.IO.Path.Combine(newRoot, dir);
                if (!System.IO.Directory.Exists(from)) continue;

                Say(L.T("Moving ", "Memindahkan ") + dir + "...");
                System.IO.Directory.CreateDirectory(newRoot);
                // An empty target is removed because Directory.Move fails when the destination
                // exists.
                if (System.IO.Directory.Exists(to)) System.IO.Directory.Delete(to, true);

                try { System.IO.Directory.Move(from, to); }
                catch (System.IO.IOException)
                {
                    // across drives, which cannot be renamed: copy instead
                    CopyTree(from, to);
                    // The source is deleted only after the whole copy finished; if the copy
                    // throws, the old files stay.
                    System.IO.Directory.Delete(from, true);
                }
            }
            // The old root is removed only when empty; failing to remove it does not stop the
            // move.
            try { if (System.IO.Directory.Exists(oldRoot) && !System.IO.Directory.EnumerateFileSystemEntries(oldRoot).Any()) System.IO.Directory.Delete(oldRoot); }
            catch (Exception) { }

            // The new place is saved only after every folder moved, so a failure keeps pointing at
            // the old one.
            S.InstallDir = newRoot;
            S.Save();
        }

        static void CopyTree(string from, string to)
        {
            System.IO.Directory.CreateDirectory(to);
            foreach (var f in System.IO.Directory.GetFiles(from))
                System.IO.File.Copy(f, System.IO.Path.Combine(to, System.IO.Path.GetFileName(f)), true);
            foreach (var d in System.IO.Directory.GetDirectories(from))
                CopyTree(d, System.IO.Path.Combine(to, System.IO.Path.GetFileName(d)));
        }

        public void UpdateLauncher()
        {
            SelfUpdate.Run(LauncherInfo, text => Say(text, -1));
        }
    }
}
