using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PellaTix.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PellaTix.Tests
{
    /// A launcher home, game folders and a stand-in server of the test's own, all in one
    /// temporary folder. The launcher finds them through XDG_DATA_HOME and XDL_SERVER.
    public sealed class Lab : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pellatix-" + Guid.NewGuid().ToString("N"));
        public StubServer Stub;

        public Lab()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "home"));
            L.Set("en");
        }

        public static string Bin => AppDomain.CurrentDomain.BaseDirectory;

        /// A game folder: the stand-in exe, a level file, the server list slot and streaming files.
        public string Game(string name, string level = "level data, version 1")
        {
            string g = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.Combine(g, "Data"));
            Directory.CreateDirectory(Path.Combine(g, "Streaming"));
            File.Copy(Path.Combine(Bin, "VelleVel.exe"), Path.Combine(g, "VelleVel.exe"));
            File.WriteAllText(Path.Combine(g, "Data", "level.dat"), level);
            File.WriteAllText(Path.Combine(g, "Data", "clusters.json"), new string(' ', 300));
            File.WriteAllText(Path.Combine(g, "Streaming", "intro.txt"), "art, sound and movies");
            return g;
        }

        public StubServer Serve(string game, int version = 1, string previous = null, string recipe = null, bool container = false, string setup = null)
        {
            if (Stub != null) Stub.Dispose();
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Stub = new StubServer(port, game, version, previous, recipe, container, setup);
            Environment.SetEnvironmentVariable("XDL_SERVER", Stub.Url);
            return Stub;
        }

        /// Plays the browser: opens the sign-in address, then waits for the key as SignIn does.
        public string SignIn(string provider = "discord")
        {
            string state = Server.NewState();
            Get(Server.Url + "/auth/" + provider + "?state=" + state + "&lang=en");
            return Server.WaitForSignIn(state, CancellationToken.None, provider).Item1;
        }

        public static string Get(string url)
        {
            using (var wc = new WebClient()) return wc.DownloadString(url);
        }

        /// Flows as the window makes it, for a player signed in with key.
        public Flows Flows(string key)
        {
            var s = Settings.Load();
            s.Key = key;
            s.Save();
            return new Flows(s);
        }

        public void Dispose()
        {
            if (Stub != null) Stub.Dispose();
            Environment.SetEnvironmentVariable("XDL_SERVER", null);
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
