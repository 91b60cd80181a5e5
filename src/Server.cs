using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace PellaTix
{
    /// The server said no: the status it answered, and the seconds it asked us to wait (0 for none).
    public sealed class ServerRefused : Exception
    {
        public readonly int Status;
        public readonly int RetryAfter;

        public ServerRefused(int status, string message, int retryAfter = 0) : base(message)
        {
            Status = status;
            RetryAfter = retryAfter;
        }
    }

    /// The game's server, as the launcher talks to it. Everything comes back as the JSON it sent.
    public static class Server
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// XDL_SERVER points the launcher at another server, such as a test one on this PC.
        public static string Url => (Environment.GetEnvironmentVariable("XDL_SERVER") ?? "https://vellevel.online").TrimEnd('/');

        public static Dictionary<string, object> GetJson(string path, string key)
        {
            return Get(Url + path, key);
        }

        static Dictionary<string, object> Get(string url, string key)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "PellaTix/" + BuildInfo.Current.Version;
            req.Timeout = 30000;
            if (key != null) req.Headers["X-XDL-Key"] = key;
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream()))
                    return Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd()) ?? new Dictionary<string, object>();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse w)
            {
                int status = (int)w.StatusCode, wait;
                string body = "";
                try { using (var r = new StreamReader(w.GetResponseStream())) body = r.ReadToEnd(); }
                catch (Exception) { }
                int.TryParse(w.Headers["Retry-After"], out wait);
                w.Dispose();
                throw new ServerRefused(status, Message(body) ?? L.T("The server answered " + status + ". Try again later.", "Server menjawab " + status + ". Coba lagi nanti."), wait);
            }
        }

        public static bool GoogleAvailable()
        {
            try { object on; return GetJson("/api/auth/google", null).TryGetValue("available", out on) && on is bool && (bool)on; }
            catch (Exception) { return false; }
        }

        /// Who the key belongs to. Gone only when the server refuses the key; when it cannot be
        /// asked, nothing is known and the caller keeps what it had.
        public static (string, bool, List<string>) Me(string key)
        {
            try
            {
                var d = GetJson("/api/me", key);
                object providers;
                return (Str(d, "name"), false, d.TryGetValue("providers", out providers) && providers != null
                    ? Recipe.List(providers).OfType<string>().ToList() : new List<string>());
            }
            catch (ServerRefused e) when (e.Status == 401 || e.Status == 403) { return (null, true, null); }
            catch (Exception) { return (null, false, null); }
        }

        public static string NewState()
        {
            var b = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        /// One id for this PC, made the first time and kept beside the settings.
        public static string DeviceId
        {
            get
            {
                string path = Path.Combine(Settings.Home, "device");
                try { string id = File.ReadAllText(path).Trim(); if (id.Length > 0) return id; }
                catch (Exception) { }
                string made = NewState();
                Directory.CreateDirectory(Settings.Home);
                File.WriteAllText(path, made);
                return made;
            }
        }

        /// The browser signs in; the server then holds a key for the state until we ask for it.
        public static (string, string) WaitForSignIn(string state, CancellationToken ct, string provider)
        {
            var d = Poll(Url + "/auth/wait?state=" + state, x => Str(x, "key") != null, ct, provider == "google"
                ? L.T("Google sign-in took too long. Click Sign in to try again.", "Masuk dengan Google terlalu lama. Tekan Masuk untuk mencoba lagi.")
                : L.T("Discord sign-in took too long. Click Sign in to try again.", "Masuk dengan Discord terlalu lama. Tekan Masuk untuk mencoba lagi."));
            return (Str(d, "key"), Str(d, "name"));
        }

        public static Dictionary<string, object> BeginLink(string key, string provider, string state)
        {
            return GetJson("/api/link/" + provider + "?state=" + state, key);
        }

        /// Asks the address the server gave until it says done; a failed link throws its error.
        public static Dictionary<string, object> WaitForPoll(string poll, CancellationToken ct)
        {
            object done;
            var d = Poll(poll, x => x.TryGetValue("done", out done) && done is bool && (bool)done, ct,
                L.T("Linking took too long. Try again.", "Penautan terlalu lama. Coba lagi."));
            if (Str(d, "error") != null) throw new InvalidOperationException(Str(d, "error"));
            return d;
        }

        /// Asks every moment and a half until the answer is final, for a few minutes at most.
        static Dictionary<string, object> Poll(string url, Func<Dictionary<string, object>, bool> final, CancellationToken ct, string tooLong)
        {
            var until = DateTime.UtcNow.AddMinutes(5);
            while (DateTime.UtcNow < until)
            {
                try { var d = Get(url, null); if (final(d)) return d; }
                // A dropped connection is asked again; a refusal is the answer.
                catch (WebException) { }
                if (ct.WaitHandle.WaitOne(1500)) ct.ThrowIfCancellationRequested();
            }
            throw new TimeoutException(tooLong);
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && !string.IsNullOrEmpty(v as string) ? (string)v : null;
        }

        /// Only our own server gets the key: http or https, on the host Url names.
        public static bool Ours(string url)
        {
            Uri u;
            return url != null && Uri.TryCreate(url, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                && string.Equals(u.Host, new Uri(Url).Host, StringComparison.OrdinalIgnoreCase);
        }

        public static string Message(string body)
        {
            try
            {
                var d = Json.Deserialize<Dictionary<string, object>>(body);
                return d == null ? null : Str(d, "error");
            }
            catch (Exception) { return null; }
        }
    }
}
