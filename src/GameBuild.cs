using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PellaTix
{
    // One game version: every file's checksum and size, where it goes, and which of the
    // game prefixes this build keeps.
    public sealed class GameBuild
    {
        // A game file, with the stored (gzip) copy a device can fetch instead.
        public sealed class BuildFile
        {
            public string Path, Sha;
            public string Get;
            public string GetSha;
            public long Size, GetSize;
            public bool Gzip;
            // Binary patches that turn an older copy of the file into this one; the stored
            // whole file behind "get" is the fallback.
            public Delta Use;           // the patch to fetch
            public string Base;
            /// <summary>
            /// With a patch chosen, the download is the patch, not the whole stored file.
            /// </summary>
            public long FetchSize { get { return Use == null ? GetSize : Use.GetSize; } }
            public List<Delta> Deltas = new List<Delta>();
        }
        public sealed class Delta
        {
            public string FromSha;      // checksum of the copy this patch starts from
            public string Get, GetSha;
            public long GetSize;
        }

        public int Version;
        public string Exe;
        public string ClustersFile;     // relative to the game root; the template is the
        public string ClustersTemplate; // same document with localized descriptions
        public List<string> Keep = new List<string>();
        public GameSource Source;
        public string StreamingFrom, StreamingTo, StreamingCheck;
        public List<BuildFile> Files = new List<BuildFile>();

        public static GameBuild From(Dictionary<string, object> entry, Dictionary<string, object> j)
        {
            object format;
            // Only format 3 is understood; a missing or different format means the launcher must
            // be updated, not that the document is broken.
            if (!j.TryGetValue("format", out format) || Convert.ToInt32(format) != 3)
                throw new InvalidDataException(L.T(
                    "This launcher is too old for the new XD Lands game files. Click Update launcher.",
                    "Launcher ini terlalu lama untuk file game XD Lands yang baru. Tekan Perbarui launcher."));
            var b = new GameBuild { Version = Convert.ToInt32(j["version"]), Exe = (string)j["exe"] };
            // The version in the entry and in the document must agree, so a stale or mismatched
            // file list is refused rather than installed under the wrong version.
            if (Flows.Int(entry, "version") != b.Version) throw Incomplete();
            b.Source = GameSource.From((Dictionary<string, object>)j["source"]);
            var st = (Dictionary<string, object>)j["streaming"];
            b.StreamingFrom = (string)st["from"]; b.StreamingTo = (string)st["to"]; b.StreamingCheck = (string)st["check"];
            object keep;
            // A missing or null keep list leaves Keep empty rather than failing.
            if (entry.TryGetValue("keep", out keep) && keep != null)
                b.Keep = Recipe.List(keep).Cast<string>().ToList();
            var cl = (Dictionary<string, object>)entry["clusters"];
            b.ClustersFile = (string)cl["file"]; b.ClustersTemplate = (string)cl["template"];
            foreach (Dictionary<string, object> f in Recipe.List(j["files"]))
            {
                // Checksums are lowercased so later comparisons with computed hashes do not depend
                // on the case the document used.
                var x = new BuildFile { Path = (string)f["path"], Size = Convert.ToInt64(f["size"]),
                    Sha = ((string)f["sha256"]).ToLowerInvariant(), Get = (string)f["get"],
                    GetSize = Convert.ToInt64(f["get_size"]), GetSha = ((string)f["get_sha256"]).ToLowerInvariant() };
                object gzip;
                // Gzip is set only for a literal boolean true; a string or number leaves it false.
                x.Gzip = f.TryGetValue("gzip", out gzip) && gzip is bool && (bool)gzip;
                object ds;
                if (f.TryGetValue("deltas", out ds) && ds is System.Collections.IEnumerable)
                    foreach (var dd in Recipe.List(ds).OfType<Dictionary<string, object>>())
                        try
                        {
                            x.Deltas.Add(new Delta { FromSha = ((string)dd["from_sha256"]).ToLowerInvariant(),
                                Get = (string)dd["get"], GetSize = Convert.ToInt64(dd["get_size"]),
                                GetSha = ((string)dd["get_sha256"]).ToLowerInvariant() });
                        }
                        catch (Exception) { }
                b.Files.Add(x);
            }
            // The executable named by "exe" must itself appear in the file list, matched ignoring
            // case; otherwise the build cannot be launched and is rejected as incomplete.
            if (!b.Files.Any(x => string.Equals(x.Path, b.Exe, StringComparison.OrdinalIgnoreCase)))
                throw Incomplete();
            return b;
        }
        static InvalidDataException Incomplete()
        {
            return new InvalidDataException(L.T(
                "The XD Lands file list is incomplete.", "Daftar file XD Lands tidak lengkap."));
        }

        // Every folder this build keeps on the device: the keep list, the streaming target
        // and AppData.
        public IEnumerable<string> KeptFolders { get {
            // Empty entries are dropped and duplicates removed, so a keep list that already names
            // the streaming target or "AppData/" yields each folder once.
            return Keep.Concat(new[] { StreamingTo, "AppData/" }).Where(p => !string.IsNullOrEmpty(p)).Distinct();
        } }
    }
}
