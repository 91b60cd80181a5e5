/*
 * Checks how the client deals with the stub server. This covers the check on open at start,
 * browser sign-in and account linking through a state token and polling, and the handling of
 * refusals and foreign hosts. Each test serves a build so the stub is running, and sign-in is
 * completed by requesting the auth URL with Lab.Get rather than through a browser.
 */
using System;
using System.Threading;
using Xunit;

namespace PellaTix.Tests
{
    public class ServerTests
    {
        [Fact]
        public void CheckOnOpenKeepsAnIssuedKeyAndRefreshesTheName()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                string key = lab.SignIn();
                var flows = lab.Flows(key);
                // A stale saved name lets the test see Start replace it with the server's name
                // while keeping the key.
                flows.S.Name = "an old name";
                flows.Start();
                Assert.Equal(key, flows.S.Key);
                Assert.StartsWith("Player ", Settings.Load().Name);
                // Start also fills the signed-in providers, the Google flag and Pc3 from the
                // server.
                Assert.Equal(new[] { "discord" }, flows.Providers);
                Assert.True(flows.Google);
                Assert.NotNull(flows.Pc3);
            }
        }

        [Fact]
        public void CheckOnOpenSignsOutAKeyTheServerDidNotIssueButKeepsOneItCannotAsk()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                // A key the server rejects is cleared both in memory and in the saved settings.
                var flows = lab.Flows("not-issued");
                flows.Start();
                Assert.Null(flows.S.Key);
                Assert.Null(Settings.Load().Key);

                string key = lab.SignIn();
                flows = lab.Flows(key);
                // With the stub stopped, the server cannot answer. Start still counts as having
                // looked and gets no manifest, and the saved key is kept.
                lab.Stub.Dispose();
                flows.Start();
                Assert.True(flows.Looked);
                Assert.Null(flows.Manifest);
                Assert.Equal(key, Settings.Load().Key);
            }
        }

        [Fact]
        public void SignInReturnsTheKeyOfTheAccountTheBrowserSignedIn()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                string state = Server.NewState();
                // Requesting the auth URL with a new state completes the sign-in the way a browser
                // would. WaitForSignIn then returns the key and name bound to that state.
                Lab.Get(Server.Url + "/auth/google?state=" + state + "&lang=en&device=" + Server.DeviceId);
                var (key, name) = Server.WaitForSignIn(state, CancellationToken.None, "google");
                var (me, gone, providers) = Server.Me(key);
                Assert.Equal(name, me);
                Assert.False(gone);
                Assert.Equal(new[] { "google" }, providers);
            }
        }

        [Fact]
        public void LinkAddsTheProviderToTheSignedInAccount()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                string key = lab.SignIn(), state = Server.NewState();
                // BeginLink returns a start URL and a poll URL, and both must belong to the
                // server's host. Visiting the first and polling the second must give back the same
                // key.
                var start = Server.BeginLink(key, "google", state);
                Assert.True((bool)start["ok"]);
                Assert.True(Server.Ours((string)start["url"]) && Server.Ours((string)start["poll"]));
                Lab.Get((string)start["url"]);
                var done = Server.WaitForPoll((string)start["poll"], CancellationToken.None);
                Assert.Equal(key, done["key"]);
                // The account then lists both providers, in this order.
                Assert.Equal(new[] { "discord", "google" }, Server.Me(key).Item3);
            }
        }

        [Fact]
        public void RefusalsCarryTheServersStatusAndTheKeyGoesToNoOtherHost()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                // A refusal carries the HTTP status, 401 here, and the server's message.
                var refused = Assert.Throws<ServerRefused>(() => Server.GetJson("/api/me", "not-issued"));
                Assert.Equal(401, refused.Status);
                Assert.Contains("not known", refused.Message);

                // Link with a key the server no longer knows: the key is dropped and 401 told.
                var flows = lab.Flows("not-issued");
                // Link with a rejected key throws with status 401 and also clears the saved key.
                Assert.Equal(401, Assert.Throws<ServerRefused>(() => flows.Link("google", CancellationToken.None)).Status);
                Assert.Null(Settings.Load().Key);

                // Ours accepts only URLs on the server's own host and scheme. Another host, a file
                // URL naming the same host, and null are all rejected, so the key is never sent
                // elsewhere.
                Assert.True(Server.Ours(Server.Url + "/api/link/poll"));
                Assert.False(Server.Ours("http://example.invalid/api/link/poll"));
                Assert.False(Server.Ours("file://" + new Uri(Server.Url).Host + "/x"));
                Assert.False(Server.Ours(null));
            }
        }
    }
}
