/*
 * Runs the install pipeline end to end against a local stub server that Lab sets up. Each test
 * serves one or more generated game builds and signs in to get a key. It then drives Flows to
 * install, update, move or play, and checks the game files, the saved Settings and the paths the
 * stub served. Lab is disposed at the end of every test, so each case starts with its own folder
 * and server. The last tests call FileDelta and Installer directly, to show that bad patches and
 * escaping paths are refused before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using PellaTix.Stubs;
using Xunit;

namespace PellaTix.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Lets calls that take a token read as Install(null, None); this token never cancels.
        /// </summary>
        static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Path.Combine is given rel as it stands, forward slashes included, so callers can name
        /// nested files as "Data/level.dat".
        /// </summary>
        static string Read(string dir, string rel) { return File.ReadAllText(Path.Combine(dir, rel)); }

        [Fact]
        public void FileListInstallPlacesTheGameWithTheKeyAndTheMarkerTakesANewKey()
        {
            using (var lab = new Lab())
            {
                string g = lab.Game("g1");
                lab.Serve(g);
                string key = lab.SignIn();
                var flows = lab.Flows(key);
                // A null first argument means fetch from the server. The test expects 1 for a
                // build served with no number, just as later tests expect 2 and 5 where Serve is
                // given those numbers.
                Assert.Equal(1, flows.Install(null, None));
                string game = flows.S.GameDir;
                foreach (var f in new[] { "VelleVel.exe", "Data/level.dat", "Streaming/intro.txt" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(g, f)), File.ReadAllBytes(Path.Combine(game, f)));
                Assert.Contains(key, Read(game, "Data/clusters.json"));
                // A file-list install is expected to write marker format 3, while the recipe
                // install below expects format 2.
                Assert.Equal(3, Settings.ReadMarker(game).Format);
                Assert.True(Settings.Load().Installed);
                // The download folder must be gone once the install succeeds.
                Assert.False(Directory.Exists(flows.S.DownloadDir));

                // At a later start, a new key goes straight into the installed game.
                string fresh = lab.SignIn();
                // A new Flows over freshly loaded Settings acts as a later launcher start, so only
                // what Install saved is available to it.
                new Flows(Settings.Load()).UseKey(fresh);
                Assert.Contains(fresh, Read(game, "Data/clusters.json"));
            }
        }

        [Fact]
        public void PlayStartsTheInstalledGameInItsFolder()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                var flows = lab.Flows(lab.SignIn());
                flows.Install(null, None);
                flows.Play();
                // The stand-in game runs under Mono, so it is found by its command line.
                string exe = Path.Combine(flows.S.GameDir, "VelleVel.exe"), pid = null;
                // Polls /proc up to 100 times at 100 ms, about 10 seconds. A process whose cmdline
                // cannot be read counts as no match, so a process that exits during the scan does
                // not fail the search.
                for (int i = 0; i < 100 && pid == null; i++, Thread.Sleep(100))
                    pid = Directory.GetDirectories("/proc").Select(Path.GetFileName).FirstOrDefault(p =>
                    { try { return File.ReadAllText("/proc/" + p + "/cmdline").Contains(exe); } catch (Exception) { return false; } });
                Assert.NotNull(pid);
                // Kills the found game so it does not outlive the test.
                System.Diagnostics.Process.GetProcessById(int.Parse(pid)).Kill();
            }
        }

        [Fact]
        public void MoveTakesTheGameToTheNewFolderButNotIntoOneInUse()
        {
            using (var lab = new Lab())
            {
                // A recipe install has both folders, the game and its pristine files.
                lab.Serve(lab.Game("changed", "level data, version 2"), 5, recipe: lab.Game("orig"));
                var flows = lab.Flows(lab.SignIn());
                flows.Install(null, None);
                // from is whatever Flows.Root gives for the saved install folder. The final check
                // expects its game subfolder to be gone after the move. busy already holds a
                // pristine folder with a file of the player's in it.
                string from = Flows.Root(flows.S.InstallDir), busy = Path.Combine(lab.Dir, "busy"), to = Path.Combine(lab.Dir, "moved");
                Directory.CreateDirectory(Path.Combine(busy, "pristine"));
                File.WriteAllText(Path.Combine(busy, "pristine", "mine.txt"), "the player's");
                // Moving into a folder whose pristine subfolder holds other files must throw
                // IOException and leave the install recorded as still in place.
                Assert.Throws<IOException>(() => flows.MoveInstalled(from, busy, None));
                Assert.True(Settings.Load().Installed);

                // A cancel once the folders are moving lets the move finish.
                var cancel = new CancellationTokenSource();
                // Every progress report cancels the token, so it is already cancelled while the
                // move runs. The asserts after the move show that it still completes and that the
                // settings point at the new folder.
                flows.Progress += (what, frac) => cancel.Cancel();
                flows.MoveInstalled(from, to, cancel.Token);
                Assert.Equal(to, Settings.Load().InstallDir);
                Assert.True(Settings.Load().Installed);
                Assert.False(Directory.Exists(Path.Combine(from, "game")));
            }
        }

        [Fact]
        public void UpdateFetchesOnlyThePatchOfWhatChangedAndClearsLeftoversButKeptFolders()
        {
            using (var lab = new Lab())
            {
                // v2 differs from v1 only in the text of level.dat, so an update should need a
                // single patch.
                string v1 = lab.Game("v1"), v2 = lab.Game("v2", "level data, version 2, a little longer");
                lab.Serve(v1);
                var flows = lab.Flows(lab.SignIn());
                flows.Install(null, None);
                string game = flows.S.GameDir;
                // Saves, AppData and a stray Old.dll are added after the install. The update must
                // delete Old.dll but keep the files under these two folders.
                Directory.CreateDirectory(Path.Combine(game, "Saves"));
                Directory.CreateDirectory(Path.Combine(game, "AppData"));
                foreach (var f in new[] { "Old.dll", "Saves/slot1.sav", "AppData/prefs.ini" }) File.WriteAllText(Path.Combine(game, f), "left here");

                // Serving build 2 with previous: v1 offers patches from v1. The returned stub
                // records every path it serves.
                var stub = lab.Serve(v2, 2, previous: v1);
                // The key is replaced with one signed in against the newly served stub before the
                // update runs.
                flows.S.Key = lab.SignIn();
                Assert.Equal(2, flows.Install(null, None));
                Assert.Equal(Read(v2, "Data/level.dat"), Read(game, "Data/level.dat"));
                // Exactly one path under deltas/, and none under blobs/ or archive/, shows that
                // only the changed file was fetched, and that it came as a patch.
                Assert.Single(stub.Served, n => n.StartsWith("deltas/"));
                Assert.DoesNotContain(stub.Served, n => n.StartsWith("blobs/") || n.StartsWith("archive/"));
                Assert.False(File.Exists(Path.Combine(game, "Old.dll")));
                Assert.True(File.Exists(Path.Combine(game, "Saves/slot1.sav")) && File.Exists(Path.Combine(game, "AppData/prefs.ini")));
            }
        }

        [Fact]
        public void RecipeInstallEditsAddsRemovesAndWritesTheKeyInItsSlot()
        {
            using (var lab = new Lab())
            {
                // orig gains old.dat and changed gains new.dat. The recipe between them must
                // therefore edit level.dat, add new.dat whole and delete old.dat.
                string orig = lab.Game("orig"), changed = lab.Game("changed", "level data, version 2");
                File.WriteAllText(Path.Combine(orig, "Data", "old.dat"), "removed by the recipe");
                File.WriteAllText(Path.Combine(changed, "Data", "new.dat"), "added whole");
                lab.Serve(changed, 5, recipe: orig);
                string key = lab.SignIn();
                var flows = lab.Flows(key);
                Assert.Equal(5, flows.Install(null, None));
                string game = flows.S.GameDir;
                Assert.Equal(Read(changed, "Data/level.dat"), Read(game, "Data/level.dat"));
                Assert.Equal("added whole", Read(game, "Data/new.dat"));
                Assert.False(File.Exists(Path.Combine(game, "Data/old.dat")));
                string list = Read(game, "Data/clusters.json");
                // The cluster list must be exactly 300 characters long and still contain the key.
                Assert.Equal(300, list.Length);
                Assert.Contains(key, list);
                Assert.Equal(2, Settings.ReadMarker(game).Format);

                string fresh = lab.SignIn();
                // UseKey on the same Flows must also rewrite the key in a recipe-installed game.
                flows.UseKey(fresh);
                Assert.Contains(fresh, Read(game, "Data/clusters.json"));
            }
        }

        [Fact]
        public void TheArchiveIsFetchedFromItsContainerOrTakenFromAFileThePlayerHas()
        {
            using (var lab = new Lab())
            {
                // container: true serves the game archive inside an outer zip. The test later
                // downloads it as archive/container-game-1.zip.
                var stub = lab.Serve(lab.Game("g1"), container: true);
                var flows = lab.Flows(lab.SignIn());
                // Pieces all marked done that do not unpack are fetched again at the next Install.
                var source = (Dictionary<string, object>)Server.GetJson("/dl/files-1.json", flows.S.Key)["source"];
                string part = Path.Combine(flows.S.DownloadDir, "game-1.zip.deflate");
                Directory.CreateDirectory(flows.S.DownloadDir);
                // A zero-filled piece of that length, with a .done file holding "0", poses as a
                // finished download. The first Install must throw on it, and the second must fetch
                // the piece again from the container.
                File.WriteAllBytes(part, new byte[Convert.ToInt32(source["member_length"])]);
                File.WriteAllText(part + ".done", "0\n");
                Assert.ThrowsAny<Exception>(() => flows.Install(null, None));
                flows.Install(null, None);
                Assert.Contains(stub.Served, n => n.StartsWith("archive/container-"));

                string box = Path.Combine(lab.Dir, "box.zip"), zip = Path.Combine(lab.Dir, "game-1.zip");
                // Downloads the container and extracts its first entry as game-1.zip, giving both
                // forms a player might already have.
                using (var wc = new System.Net.WebClient()) wc.DownloadFile(Server.Url + "/dl/archive/container-game-1.zip", box);
                using (var z = ZipFile.OpenRead(box)) z.Entries[0].ExtractToFile(zip);
                string intro = Path.Combine(flows.S.GameDir, "Streaming/intro.txt");
                // Installing from either the inner zip or the container must restore the deleted
                // intro.txt and leave the given file where it was.
                foreach (var given in new[] { zip, box })
                {
                    File.Delete(intro);
                    Assert.Equal(1, flows.Install(given, None));
                    Assert.True(File.Exists(intro) && File.Exists(given));
                }
            }
        }

        [Fact]
        public void ADamagedDownloadOrAFileThatIsNotTheGameIsRefused()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"));
                var flows = lab.Flows(lab.SignIn());
                byte[] zip;
                using (var wc = new System.Net.WebClient()) zip = wc.DownloadData(Server.Url + "/dl/archive/game-1.zip");
                string other = Path.Combine(lab.Dir, "other.zip");
                File.WriteAllText(other, "not the game");
                // A plain text file is not an archive at all, and it is refused.
                Assert.Throws<InvalidDataException>(() => flows.Install(other, None));
                // Flipping the lowest bit of the middle byte damages the real archive. The refusal
                // must say it is not a known game archive.
                zip[zip.Length / 2] ^= 1;
                File.WriteAllBytes(other, zip);
                Assert.Contains("not a known game archive", Assert.Throws<InvalidDataException>(() => flows.Install(other, None)).Message);

                // A resumed download whose pieces on disk were damaged.
                string part = Path.Combine(flows.S.DownloadDir, "game-1.zip.part");
                Directory.CreateDirectory(flows.S.DownloadDir);
                // A zero-filled .part file of the archive's length, with a .done of "0", poses as
                // a resumed download whose data went bad. Install must call it damaged, delete the
                // piece and leave the game not installed.
                File.WriteAllBytes(part, new byte[zip.Length]);
                File.WriteAllText(part + ".done", "0\n");
                Assert.Contains("damaged", Assert.Throws<InvalidDataException>(() => flows.Install(null, None)).Message);
                Assert.False(File.Exists(part));
                Assert.False(Settings.Load().Installed);
            }
        }

        [Fact]
        public void APatchForAnotherOldFileOrCutShortIsRefusedWithNoOutputLeft()
        {
            using (var lab = new Lab())
            {
                string old = Path.Combine(lab.Dir, "old"), other = Path.Combine(lab.Dir, "other"), patch = Path.Combine(lab.Dir, "patch"), made = Path.Combine(lab.Dir, "made");
                File.WriteAllText(old, "the old file, version 1");
                File.WriteAllText(other, "the old file, version X");
                // Builds a patch from the real old file to the new text with the stub's own delta
                // maker.
                byte[] p = StubServer.Delta(File.ReadAllBytes(old), System.Text.Encoding.UTF8.GetBytes("the new file, version 2"));
                File.WriteAllBytes(patch, p);
                // other has the same length as old but different content. Applying the patch to it
                // must fail and create no output file.
                Assert.Throws<InvalidDataException>(() => FileDelta.Apply(other, patch, made));
                Assert.False(File.Exists(made));
                // Cutting the last three bytes off the patch must also fail with no output.
                File.WriteAllBytes(patch, p.Take(p.Length - 3).ToArray());
                Assert.Throws<InvalidDataException>(() => FileDelta.Apply(old, patch, made));
                Assert.False(File.Exists(made));
            }
        }

        [Fact]
        public void AFileListNamingAPlaceOutsideTheGameIsRefused()
        {
            using (var lab = new Lab())
            {
                var installer = new Installer(Settings.Load());
                // One entry escapes the game folder through its Path, the other through its Get
                // source. Prepare must refuse both with "bad path".
                foreach (var f in new[] { new GameBuild.BuildFile { Path = "../outside.dll", Get = "blobs/a.gz" }, new GameBuild.BuildFile { Path = "in.dll", Get = "../a.gz" } })
                {
                    var b = new GameBuild();
                    b.Files.Add(f);
                    Assert.Contains("bad path", Assert.Throws<InvalidDataException>(() => installer.Prepare(b, "key", None)).Message);
                }
                // The streaming target is checked too: a StreamingTo of "../" must throw
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => installer.UnpackStreaming(new GameBuild { StreamingTo = "../" }, "none.zip", None));
            }
        }
    }
}
