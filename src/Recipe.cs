using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PellaTix
{
    /// Where the game archive comes from: fetched itself, or as one deflated member of a
    /// larger container, fetched in ranges either way.
    public sealed class GameSource
    {
        public string Name, Url, Sha;
        public long Size;
        public long ContainerSize, MemberOffset, MemberLength;

        public static GameSource From(Dictionary<string, object> d)
        {
            object v;
            return new GameSource
            {
                Name = (string)d["name"], Url = (string)d["url"], Size = Convert.ToInt64(d["size"]),
                Sha = ((string)d["sha256"]).ToLowerInvariant(),
                // No container named means the archive itself is what is fetched.
                ContainerSize = d.TryGetValue("container_size", out v) && v != null ? Convert.ToInt64(v) : 0,
                MemberOffset = d.TryGetValue("member_offset", out v) && v != null ? Convert.ToInt64(v) : 0,
                MemberLength = d.TryGetValue("member_length", out v) && v != null ? Convert.ToInt64(v) : 0,
            };
        }
    }

    /// The older way a game version is described: the original archive, then byte edits at
    /// fixed places, files added whole and files removed.
    public sealed class Recipe
    {
        public int Version;
        public string Exe;
        public GameSource Source;
        public string ClustersFile, ClustersTemplate;
        public long ClustersOffset;
        public int ClustersLength;
        public List<(string Path, string Before, string After, List<(long Offset, byte[] Bytes)> Edits)> Patches = new List<(string, string, string, List<(long, byte[])>)>();
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public List<string> Delete = new List<string>();
        // Archive folders that land elsewhere in the game folder, longest first.
        List<KeyValuePair<string, string>> _renames = new List<KeyValuePair<string, string>>();

        public static Recipe From(Dictionary<string, object> j)
        {
            var cl = (Dictionary<string, object>)j["clusters"];
            var r = new Recipe
            {
                Version = Convert.ToInt32(j["version"]), Exe = (string)j["exe"],
                Source = GameSource.From((Dictionary<string, object>)j["source"]),
                ClustersFile = (string)cl["file"], ClustersTemplate = (string)cl["template"],
                ClustersOffset = Convert.ToInt64(cl["offset"]), ClustersLength = Convert.ToInt32(cl["length"]),
            };
            foreach (Dictionary<string, object> p in List(j["patches"]))
                r.Patches.Add(((string)p["path"], ((string)p["before"]).ToLowerInvariant(), ((string)p["after"]).ToLowerInvariant(),
                    List(p["edits"]).Cast<Dictionary<string, object>>()
                        .Select(e => (Convert.ToInt64(e["offset"]), Convert.FromBase64String((string)e["bytes"]))).ToList()));
            object v;
            if (j.TryGetValue("files", out v) && v is Dictionary<string, object>)
                foreach (var f in (Dictionary<string, object>)v) r.Files[f.Key] = Convert.FromBase64String((string)f.Value);
            if (j.TryGetValue("delete", out v) && v != null) r.Delete = List(v).Cast<string>().ToList();
            if (j.TryGetValue("rename", out v) && v is Dictionary<string, object>)
                r._renames = ((Dictionary<string, object>)v).Select(x => new KeyValuePair<string, string>(x.Key, (string)x.Value))
                    .OrderByDescending(x => x.Key.Length).ToList();
            return r;
        }

        /// Where an archive entry goes in the game folder, as a Windows path.
        public string Renamed(string entryName)
        {
            foreach (var x in _renames)
                if (entryName.StartsWith(x.Key, StringComparison.Ordinal)) { entryName = x.Value + entryName.Substring(x.Key.Length); break; }
            return entryName.Replace('/', '\\');
        }

        /// A JSON array as the serializer hands it over: ArrayList or object[].
        public static IEnumerable<object> List(object o)
        {
            return o == null ? Enumerable.Empty<object>() : ((IEnumerable)o).Cast<object>();
        }
    }
}
