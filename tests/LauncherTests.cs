/*
 * Checks the launcher's self-update and its takeover of an older launcher copy, using a stub
 * server and copies of the built executables from Lab.Bin. The first test waits for the started
 * setup to leave an .args file, then feeds SelfUpdate.Run launcher descriptions it must refuse.
 * The second runs Migration.Finish on a copy that is not ours and on one that is.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace PellaTix.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void UpdateLauncherStartsTheCheckedSetupOverThisCopyAndRefusesABadOne()
        {
            using (var lab = new Lab())
            {
                lab.Serve(lab.Game("g1"), setup: Path.Combine(Lab.Bin, "PellaTixSetup.exe"));
                var flows = new Flows(Settings.Load());
                flows.Start();
                flows.UpdateLauncher();
                string updates = Path.Combine(Settings.Home, "updates"), args = Path.Combine(updates, "PellaTixSetup.exe.args");
                // Waits up to 300 × 100 ms, about 30 seconds, for the setup run to record its
                // arguments. These must be silent-install switches aimed at the current app
                // folder.
                for (int i = 0; i < 300 && !File.Exists(args); i++) Thread.Sleep(100);
                Assert.Contains("/SILENT /SUPPRESSMSGBOXES /NORESTART /DIR=" + SelfUpdate.AppDir, File.ReadAllText(args));

                // A copy of the served launcher info with its sha256 replaced must be refused as
                // damaged, leaving no file in updates.
                var launcher = new Dictionary<string, object>(flows.LauncherInfo) { ["sha256"] = new string('0', 64) };
                Assert.Contains("damaged", Assert.Throws<InvalidDataException>(() => SelfUpdate.Run(launcher, _ => { })).Message);
                Assert.Empty(Directory.GetFiles(updates));
                // With no setup entry, the run must refuse and tell the player to download the new
                // launcher.
                launcher.Remove("setup");
                Assert.Contains("download the new launcher", Assert.Throws<System.InvalidOperationException>(() => SelfUpdate.Run(launcher, _ => { })).Message);
            }
        }

        [Fact]
        public void AStartFromAnOldCopyRetiresItAndAdoptsItsGameButLeavesFilesNotOurs()
        {
            using (var lab = new Lab())
            {
                string foreign = Path.Combine(lab.Dir, "foreign"), old = Path.Combine(lab.Dir, "old");
                Directory.CreateDirectory(foreign);
                Directory.CreateDirectory(Path.Combine(old, "game"));
                File.Copy(Path.Combine(Lab.Bin, "VelleVel.exe"), Path.Combine(foreign, "PellaTix.exe"));
                File.Copy(Path.Combine(Lab.Bin, "PellaTixSetup.exe"), Path.Combine(old, "PellaTix.exe"));
                File.Copy(Path.Combine(Lab.Bin, "PellaTix.exe"), Path.Combine(old, "PellaTix.exe.old"));
                File.WriteAllText(Path.Combine(old, "game", "vellevel-install.json"), "{}");

                // Only the copy whose folder holds a game marker is adopted. InstallDir becomes
                // old, and its files are removed, which can lag, hence the wait of up to 10
                // seconds. The executable in foreign is left alone.
                Migration.Finish(new[] { "--from", Path.Combine(foreign, "PellaTix.exe") });
                Migration.Finish(new[] { "--from", Path.Combine(old, "PellaTix.exe") });
                Assert.Equal(old, Settings.Load().InstallDir);
                for (int i = 0; i < 100 && Directory.GetFiles(old).Length > 0; i++) Thread.Sleep(100);
                Assert.Empty(Directory.GetFiles(old));
                Assert.True(File.Exists(Path.Combine(foreign, "PellaTix.exe")));
            }
        }
    }
}
