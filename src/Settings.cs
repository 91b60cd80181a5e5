using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace PellaTix
{
    /// What the launcher remembers between starts, in its own folder.
    /// Only plain fields are saved; the game's folders follow from InstallDir.
    public sealed class Settings
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// Read on each use, so the folder follows the user profile the launcher runs under.
        public static string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PellaTix");

        public string Lang;              // null until the player picks one
        public string InstallDir;        // null: under Home, see Flows.Root
        public string Key, Name, Character;
        public int InstalledRecipe;
        public string InstalledExe;
        public string InstalledKeyHash;
        public bool DiscordActivity = true;

        [ScriptIgnore] public string GameDir => Path.Combine(Flows.Root(InstallDir), "game");
        [ScriptIgnore] public string PristineDir => Path.Combine(Flows.Root(InstallDir), "pristine");
        [ScriptIgnore] public string DownloadDir => Path.Combine(Flows.Root(InstallDir), "download");

        /// A finished install is recorded and its exe is still there.
        [ScriptIgnore] public bool Installed => InstalledRecipe > 0 && !string.IsNullOrEmpty(InstalledExe) && File.Exists(Path.Combine(GameDir, InstalledExe));

        static string SettingsFile => Path.Combine(Home, "settings.json");

        public static Settings Load()
        {
            // A missing or broken file starts over with the defaults rather than stopping the launcher.
            try { return Json.Deserialize<Settings>(File.ReadAllText(SettingsFile)) ?? new Settings(); }
            catch (Exception) { return new Settings(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Home);
            File.WriteAllText(SettingsFile, Json.Serialize(this), new UTF8Encoding(false));
        }

        /// Forgotten before files are replaced, so a run stopped partway is not taken as a full install.
        public void ForgetInstall()
        {
            InstalledRecipe = 0; InstalledExe = null; InstalledKeyHash = null;
            Save();
            try { File.Delete(Path.Combine(GameDir, MarkerName)); } catch (Exception) { }
        }

        const string MarkerName = "vellevel-install.json";

        /// The install, as the game folder itself tells it: a moved or adopted folder carries it along.
        public sealed class Marker
        {
            public int Format, Recipe;
            public string Clusters, Template;
        }

        public void WriteMarker(GameBuild b)
        {
            var m = b == null ? new Marker { Format = 2, Recipe = InstalledRecipe }
                : new Marker { Format = 3, Recipe = b.Version, Clusters = b.ClustersFile, Template = b.ClustersTemplate };
            Directory.CreateDirectory(GameDir);
            File.WriteAllText(Path.Combine(GameDir, MarkerName), Json.Serialize(m), new UTF8Encoding(false));
        }

        public static Marker ReadMarker(string gameDir)
        {
            try { return Json.Deserialize<Marker>(File.ReadAllText(Path.Combine(gameDir, MarkerName))); }
            catch (Exception) { return null; }
        }
    }

    /// The launcher's own version, as the build file stamps it.
    public sealed class BuildInfo
    {
        public static readonly BuildInfo Current = new BuildInfo
        {
            Version = typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0"
        };
        public string Version;
    }
}
