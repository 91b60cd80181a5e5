/*
 * Gets a game onto disk and keeps it current by two routes, checking each file against a listed
 * size and lowercase SHA-256 hash. In the recipe route, EnsureSource produces a verified archive,
 * either from a given file or from parallel byte-range downloads, and inflates it from a container
 * when needed. Unpack then extracts that archive and keeps pristine copies of the files to patch,
 * and Apply or WriteKey rebuild those files from the pristine copies. In the build route, Prepare
 * hashes the game folder and Fetch stages missing files as deltas or whole blobs under StageDir;
 * Finish must then get the list Prepare returned. Download workers share byte counters through
 * Interlocked and a lock for their queue and first failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.IO.Compression;
using System.Security.Cryptography;

namespace PellaTix {

    public sealed class Installer
    {
        /// <summary>
        /// Size of one download range in DownloadRanges. A 20 MiB range splits into pieces of 8, 8
        /// and 4 MiB.
        /// </summary>
        private const int Piece = 8 * 1024 * 1024;
        /// <summary>
        /// Upper bound on worker threads in DownloadRanges. It also sizes the per-host connection
        /// limit set in the static constructor.
        /// </summary>
        private const int Connections = 16;
        private readonly Settings _s;
        /// <summary>
        /// Raised only through Report, and only on the thread that called a public method; download
        /// workers add to counters instead. A fraction of -1 means no fraction is known.
        /// </summary>
        public event Action<string, double> Progress;

        public Installer(Settings s) { _s = s; }

        /// <summary>
        /// Raises the per-host connection limit so the parallel range requests plus Resolve are not
        /// queued behind a lower limit. Max keeps any higher limit already set.
        /// </summary>
        static Installer() { ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, Connections + 2); }

        private void Report(string what, double frac) { if (Progress != null) Progress(what, frac); }

        // ------------------------------------------------------------------ hashing

        public static string Sha256(string path, Action<double> progress = null)
        {
            // Hashes in 1 MiB blocks and reports done/total after each block. TransformFinalBlock
            // with zero bytes closes the hash once the stream is exhausted.
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(path))
            {
                byte[] buf = new byte[1024 * 1024];
                long done = 0, total = f.Length;
                int n;
                while ((n = f.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if (progress != null) progress(total == 0 ? 1 : (double)done / total);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        static string Hex(byte[] h)
        {
            // Two lowercase hex digits per byte, so a 32-byte hash becomes 64 characters. Callers
            // compare with != and ==, which are case-sensitive, so listed hashes must be lowercase
            // too.
            return string.Concat(h.Select(b => b.ToString("x2")));
        }

        // The file offered is not what the game is packed in
        static InvalidDataException NotTheGame()
        {
            return new InvalidDataException(L.T("That file is not a known game archive (its size or contents differ).", "File itu bukan arsip game yang dikenal (ukuran atau isinya berbeda)."));
        }

        public string EnsureSource(Recipe r, string given, CancellationToken cancel)
        {
            return EnsureSource(r.Source, given, cancel);
        }

        /// <summary>
        /// Returns the path of an archive whose size and hash match the source. A given file is
        /// accepted as it is when it has the archive's size, or is inflated when it has the
        /// container's size. With no given file, an earlier verified download is reused, and
        /// otherwise the archive or just its deflated member is downloaded.
        /// </summary>
        public string EnsureSource(GameSource r, string given, CancellationToken cancel)
        {
            Directory.CreateDirectory(_s.DownloadDir);
            string path = Path.Combine(_s.DownloadDir, r.Name);

            if (!string.IsNullOrEmpty(given))
            {
                // FileInfo.Length throws FileNotFoundException when the given path does not exist.
                long glen = new FileInfo(given).Length;
                if (glen == r.Size)
                {
                    Report(L.T("Checking ", "Memeriksa ") + Path.GetFileName(given) + "...", 0);
                    if (Sha256(given, f => Report(L.T("Checking the file...", "Memeriksa file..."), f)) != r.Sha) throw NotTheGame();
                    return given;
                }
                // A ContainerSize of 0 means the source has no container, so this branch only runs
                // when one is listed. The archive then sits deflated inside the given file at
                // MemberOffset, and is written to the download path rather than the given one.
                if (r.ContainerSize > 0 && glen == r.ContainerSize)
                {
                    Inflate(r, given, r.MemberOffset, path, cancel);
                    return path;
                }
                throw NotTheGame();
            }

            // The cheap length test comes first, so only a file of the right size is hashed before
            // being reused.
            if (File.Exists(path) && new FileInfo(path).Length == r.Size && Sha256(path, f => Report(L.T("Checking the earlier download...", "Memeriksa unduhan sebelumnya..."), f)) == r.Sha) return path;

            // The download goes to .part and is renamed only after its hash matches, so the plain
            // path never holds an unchecked download.
            if (r.ContainerSize == 0)
            {
                DownloadRanges(r.Url, 0, r.Size, path + ".part", cancel);
                if (Sha256(path + ".part", f => Report(L.T("Checking the download...", "Memeriksa unduhan..."), f)) != r.Sha)
                {
                    File.Delete(path + ".part");
                    throw new InvalidDataException(L.T("The download is damaged (contents differ). Click Install to start over.", "Unduhan rusak (isi berbeda). Tekan Pasang untuk mengulang."));
                }
                // File.Move does not overwrite, so an old file at the target is removed first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".part", path);
                return path;
            }

            // Only the member's own bytes are requested, starting at MemberOffset in the
            // container's address, not the whole container.
            string part = path + ".deflate";
            DownloadRanges(r.Url, r.MemberOffset, r.MemberLength, part, cancel);
            // Bytes that do not unpack to the archive go with their .done list, so the next
            // Install fetches them again instead of trusting the same pieces; a cancelled run
            // keeps them to resume.
            try { Inflate(r, part, 0, path, cancel); }
            catch (Exception e) when (!(e is OperationCanceledException)) { File.Delete(part); File.Delete(part + ".done"); throw; }
            // Reached only after Inflate succeeded, so the compressed bytes and their piece list
            // are no longer needed.
            File.Delete(part);
            File.Delete(part + ".done");
            return path;
        }

        // ------------------------------------------------------------------ download

        private void DownloadRanges(string url, long offset, long length, string file, CancellationToken cancel)
        {
            Report(L.T("Connecting to the game archive...", "Menghubungi arsip game..."), -1);
            // Redirects are resolved once, so every piece request goes straight to the final
            // address.
            string direct = Resolve(url);

            string doneList = file + ".done";
            // Ceiling division: a length of 20 MiB gives (20 + 8 − 1) / 8 = 3 pieces, and a length
            // of 0 gives none.
            int pieces = (int)((length + Piece - 1) / Piece);
            HashSet<int> done = new HashSet<int>();
            // Resuming needs both a file of the full length and its .done list. Otherwise the file
            // is preallocated at full length so pieces can be written at their own offsets in any
            // order, and the list starts empty.
            if (File.Exists(file) && new FileInfo(file).Length == length && File.Exists(doneList))
            {
                // Lines that fail to parse are skipped, and repeated numbers collapse in the set.
                foreach (string l in File.ReadAllLines(doneList)) { int k; if (int.TryParse(l, out k)) done.Add(k); }
            }
            else
            {
                using (FileStream f = new FileStream(file, FileMode.Create, FileAccess.Write)) f.SetLength(length);
                File.WriteAllText(doneList, "");
            }
            // have starts at the bytes already on disk so progress resumes where it was. counted
            // keeps that starting point so the speed figure counts only this run's bytes.
            long have = done.Sum(k => PieceLength(k, length));
            long counted = have;
            Queue<int> todo = new Queue<int>(Enumerable.Range(0, pieces).Where(k => !done.Contains(k)));
            object gate = new object();
            var clock = Stopwatch.StartNew();
            Exception failed = null;

            // One thread per remaining piece, capped at Connections. At least one thread starts
            // even when no pieces remain, and it returns at once on the empty queue.
            var threads = Enumerable.Range(0, Math.Min(Connections, Math.Max(1, todo.Count))).Select(_ => new Thread(delegate()
            {
                byte[] buf = new byte[65536];
                // Each thread opens its own handle, and FileShare.ReadWrite lets all of them write
                // into the same file at different positions.
                using (FileStream f = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                while (true)
                {
                    int k;
                    // Taking the piece under the lock keeps two threads from getting the same
                    // piece. Once any thread has recorded a failure, the others stop taking new
                    // pieces.
                    lock (gate) { if (failed != null || todo.Count == 0) return; k = todo.Dequeue(); }
                    long from = (long)k * Piece, w = PieceLength(k, length);

                    for (int attempt = 1; ; attempt++)
                    {
                        long mine = 0;
                        try
                        {
                            cancel.ThrowIfCancellationRequested();
                            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(direct);
                            req.UserAgent = "PellaTix/" + BuildInfo.Current.Version;
                            req.Timeout = 30000;
                            req.ReadWriteTimeout = 60000;
                            // Range ends are inclusive. Piece 2 of a 20 MiB range at offset 0 asks
                            // for bytes 16777216 to 20971519.
                            req.AddRange(offset + from, offset + from + w - 1);
                            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                            {
                                // A full 200 response would start at byte 0 and put the wrong
                                // bytes at this piece's position, so it counts as a failed
                                // attempt.
                                if (resp.StatusCode != HttpStatusCode.PartialContent)
                                    throw new WebException("no ranges");
                                using (Stream instream = resp.GetResponseStream())
                                {
                                    f.Position = from;
                                    int n;
                                    // Each read is capped at what the piece still needs, so a
                                    // longer body never spills into the next piece's bytes.
                                    while (mine < w && (n = instream.Read(buf, 0, (int)Math.Min(buf.Length, w - mine))) > 0)
                                    {
                                        cancel.ThrowIfCancellationRequested();
                                        f.Write(buf, 0, n);
                                        mine += n;
                                        Interlocked.Add(ref have, n);
                                    }
                                }
                            }
                            // A body that ended early is treated as a failure, so the piece is
                            // never listed as done.
                            if (mine != w) throw new WebException("short piece");
                            f.Flush();
                            // The piece is listed only after its bytes are flushed, so an
                            // interrupted run can at worst fetch a piece again. The lock keeps
                            // lines from different threads from interleaving.
                            lock (gate) File.AppendAllText(doneList, k + "\n");
                            break;
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException) && attempt < 6)
                        {
                            Interlocked.Add(ref have, -mine);
                            Thread.Sleep(2000 * attempt);
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Add(ref have, -mine);
                            lock (gate) { if (failed == null) failed = ex; }
                            return;
                        }
                    }
                }
            }) { IsBackground = true }).ToList();
            threads.ForEach(t => t.Start());

            // Runs on the calling thread every 250 ms until every worker has ended. The elapsed
            // time has a 0.5 s floor so the first speed figures are not inflated.
            while (threads.Any(t => t.IsAlive))
            {
                Thread.Sleep(250);
                long h = Interlocked.Read(ref have);
                double mb = (h - counted) / 1048576.0 / Math.Max(0.5, clock.Elapsed.TotalSeconds);
                Report(string.Format(L.Culture, L.T("Downloading the game: {0:0} / {1:0} MB ({2:0.0} MB/s)", "Mengunduh game: {0:0} / {1:0} MB ({2:0.0} MB/s)"), h / 1048576.0, length / 1048576.0, mb), (double)h / length);
            }
            // A cancelled token wins over any recorded failure. Other failures become a
            // WebException, and the file and its .done list stay on disk so the next call resumes.
            cancel.ThrowIfCancellationRequested();
            if (failed is OperationCanceledException) throw failed;
            if (failed != null) throw new WebException(L.T("The download stopped (" + failed.Message + "). Click Install again to resume.", "Unduhan terputus (" + failed.Message + "). Tekan Pasang lagi untuk melanjutkan."));
        }

        static long PieceLength(int k, long length)
        {
            // Only the last piece is shorter than Piece. For k = 2 and a length of 20 MiB this
            // gives min(8, 20 − 16) = 4 MiB.
            return Math.Min(Piece, length - (long)k * Piece);
        }

        // The address the archive is actually served from, after any redirects
        private static string Resolve(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "PellaTix/" + BuildInfo.Current.Version;
            req.Timeout = 30000;
            // Asking for a single byte makes the server follow its redirects and answer without
            // sending the body. ResponseUri then gives the address that finally answered.
            req.AddRange(0, 0);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                return resp.ResponseUri.ToString();
        }

        // The deflated member at the given offset, unpacked and checked against the listed size and hash
        private void Inflate(GameSource r, string file, long at, string path, CancellationToken cancel)
        {
            // Output goes to .part and is moved to the real path only after its size and hash
            // match.
            string part = path + ".part";
            using (SHA256 sha = SHA256.Create())
            using (FileStream raw = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                // The stream starts at the member's offset: MemberOffset inside a container, or 0
                // for a downloaded .deflate file. leaveOpen is true because raw has its own using
                // block.
                raw.Position = at;
                using (DeflateStream src = new DeflateStream(raw, CompressionMode.Decompress, true))
                using (FileStream outp = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    byte[] buf = new byte[1 << 20];
                    long done = 0, shown = 0;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // A block that would push past the listed size is dropped and reading
                        // stops, so the output never grows beyond r.Size. The check after the loop
                        // decides whether the result is kept.
                        if (done + n > r.Size) break;
                        outp.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                        done += n;
                        // Reports about once per 16 MiB rather than once per block.
                        if (done - shown > 16L * 1024 * 1024)
                        {
                            shown = done;
                            Report(L.T("Unpacking the game archive... ", "Membuka arsip game... ") + (done * 100 / r.Size) + "%", (double)done / r.Size);
                        }
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    if (done != r.Size || Hex(sha.Hash) != r.Sha)
                    {
                        // The output must be closed before it can be deleted, since it was opened
                        // with FileShare.None.
                        outp.Dispose();
                        File.Delete(part);
                        throw new InvalidDataException(L.T("The game archive is damaged (contents differ). Click Install to start over.", "Arsip game rusak (isi berbeda). Tekan Pasang untuk mengulang."));
                    }
                }
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
        }

        // ------------------------------------------------------------------ recipe install

        private IEnumerable<string> Touched(Recipe r)
        {
            // Paths of the files the recipe patches. These are exactly the files copied to
            // PristineDir and read back by Build.
            return r.Patches.Select(p => p.Path);
        }

        /// <summary>
        /// Extracts into GameDir.new and replaces GameDir only at the end, so a failed or cancelled
        /// unpack leaves the old folder in place. Entries with an empty Name are folder entries and
        /// are skipped.
        /// </summary>
        public void Unpack(Recipe r, string zip, CancellationToken cancel)
        {
            string tmp = _s.GameDir + ".new";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);

            using (ZipArchive arc = ZipFile.OpenRead(zip))
            {
                List<ZipArchiveEntry> entries = arc.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                string fence = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;
                for (int i = 0; i < entries.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    // An entry whose renamed path resolves outside the temporary folder, such as
                    // one starting "../", fails the fence test and is silently skipped.
                    string dest = Path.GetFullPath(Path.Combine(tmp, r.Renamed(entries[i].FullName)));
                    if (!dest.StartsWith(fence, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entries[i].ExtractToFile(dest, true);
                    // Progress is reported every 20 entries.
                    if (i % 20 == 0) Report(L.T("Installing game files... ", "Memasang file game... ") + (i * 100 / entries.Count) + "%", (double)i / entries.Count);
                }
            }

            // Pristine copies come from the freshly extracted files before any patch touches them,
            // so Build can always start from known bytes.
            if (Directory.Exists(_s.PristineDir)) Directory.Delete(_s.PristineDir, true);
            Directory.CreateDirectory(_s.PristineDir);
            foreach (string rel in Touched(r))
            {
                string keep = Path.Combine(_s.PristineDir, rel.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(keep));
                File.Copy(Path.Combine(tmp, rel.Replace('/', '\\')), keep, true);
            }

            // Directory.Move needs the target to be absent, so the old game folder is removed
            // first.
            if (Directory.Exists(_s.GameDir)) Directory.Delete(_s.GameDir, true);
            Directory.Move(tmp, _s.GameDir);
        }

        public bool HasPristine(Recipe r)
        {
            // True only when every patched file has a pristine copy and the executable exists. A
            // recipe with no patches needs only the executable.
            return Touched(r).All(f => File.Exists(Path.Combine(_s.PristineDir, f.Replace('/', '\\')))) && File.Exists(Path.Combine(_s.GameDir, r.Exe));
        }

        /// <summary>
        /// Patches go first, then added files, which overwrite existing ones, then deletions.
        /// Settings are saved only after all of these succeed, so a failure leaves the recorded
        /// install unchanged.
        /// </summary>
        public void Apply(Recipe r, string key)
        {
            Report(L.T("Applying the XD Lands changes...", "Memasang perubahan XD Lands..."), -1);
            foreach (var p in r.Patches) Build(r, p, key);
            foreach (KeyValuePair<string, byte[]> add in r.Files)
            {
                string dest = Path.Combine(_s.GameDir, add.Key.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.WriteAllBytes(dest, add.Value);
            }
            foreach (string gone in r.Delete)
            {
                string dest = Path.Combine(_s.GameDir, gone.Replace('/', '\\'));
                if (File.Exists(dest)) File.Delete(dest);
            }
            _s.InstalledRecipe = r.Version;
            _s.InstalledExe = r.Exe;
            // Only a hash of the key is kept in the settings.
            _s.InstalledKeyHash = Sha256(Encoding.UTF8.GetBytes(key));
            _s.Save();
            _s.WriteMarker(null);
        }

        public void WriteKey(Recipe r, string key)
        {
            // Rebuilds only the clusters file from its pristine copy with a new key. First throws
            // if no patch has that path.
            Build(r, r.Patches.First(p => p.Path == r.ClustersFile), key);
        }

        // A pristine file patched byte for byte, checked before and after, with the server list written in
        private void Build(Recipe r, (string Path, string Before, string After, List<(long Offset, byte[] Bytes)> Edits) p, string key)
        {
            // Always starts from the pristine copy, so running Build again gives the same result
            // rather than patching twice.
            byte[] data = File.ReadAllBytes(Path.Combine(_s.PristineDir, p.Path.Replace('/', '\\')));
            if (Sha256(data) != p.Before)
                throw new InvalidDataException(p.Path + L.T(" is not a known version. Click Reinstall.", " bukan versi yang dikenal. Tekan Pasang ulang."));
            foreach ((long Offset, byte[] Bytes) edit in p.Edits)
                Buffer.BlockCopy(edit.Bytes, 0, data, (int)edit.Offset, edit.Bytes.Length);
            // The After hash covers the edits but not the server list, which is written only after
            // this check.
            if (Sha256(data) != p.After)
                throw new InvalidDataException(L.T("The patched " + Path.GetFileName(p.Path) + " does not match.", "Hasil patch " + Path.GetFileName(p.Path) + " tidak sesuai."));
            if (p.Path == r.ClustersFile)
            {
                // The placeholders are filled and the text is padded with spaces to exactly
                // ClustersLength, so the old region is fully overwritten. With a length of 10,
                // "abc" becomes "abc" followed by 7 spaces.
                byte[] list = Encoding.UTF8.GetBytes(r.ClustersTemplate.Replace("{KEY}", key).Replace("{VERSION}", r.Version.ToString()));
                if (list.Length > r.ClustersLength)
                    throw new InvalidDataException(L.T("The server list is too long.", "Daftar server terlalu panjang."));
                byte[] padded = Enumerable.Repeat((byte)' ', r.ClustersLength).ToArray();
                Buffer.BlockCopy(list, 0, padded, 0, list.Length);
                Buffer.BlockCopy(padded, 0, data, (int)r.ClustersOffset, padded.Length);
            }
            File.WriteAllBytes(Path.Combine(_s.GameDir, p.Path.Replace('/', '\\')), data);
        }

        private const int FileConnections = 6;

        /// <summary>
        /// Tries to rebuild the file from the patch in f.Use applied to the existing file f.Base,
        /// staging the result under its hash. It returns false, with its progress taken back, so
        /// the caller falls back to a full download. Cancellation and ServerRefused propagate
        /// instead, and the downloaded patch and the rebuilt output are deleted in every case.
        /// </summary>
        private bool FetchDelta(GameBuild.BuildFile f, string key, CancellationToken cancel, Action<long> got)
        {
            string staged = Path.Combine(StageDir, f.Sha);
            string raw = Path.Combine(StageDir, f.Use.GetSha + ".xdf");
            string made = staged + ".delta";
            long counted = 0;
            try
            {
                for (int tries = 1; ; tries++)
                {
                    cancel.ThrowIfCancellationRequested();
                    try
                    {
                        // The patch is always fetched from byte 0; a partial patch is never
                        // resumed.
                        using (HttpWebResponse resp = OpenBlob(f.Use.Get, key, 0))
                        using (Stream inp = resp.GetResponseStream())
                        using (FileStream outp = new FileStream(raw, FileMode.Create, FileAccess.Write))
                        {
                            byte[] buf = new byte[65536];
                            long fetched = 0;
                            int n;
                            while ((n = inp.Read(buf, 0, buf.Length)) > 0)
                            {
                                cancel.ThrowIfCancellationRequested();
                                if (fetched + n > f.Use.GetSize) throw new WebException("more bytes than listed");
                                outp.Write(buf, 0, n);
                                fetched += n;
                                counted += n;
                                got(n);
                            }
                        }
                        // Both the byte count and the hash must match the listed patch before it
                        // is applied.
                        if (new FileInfo(raw).Length == f.Use.GetSize && Sha256(raw) == f.Use.GetSha) break;
                        throw new WebException("the patch is not the listed one");
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is ServerRefused) && tries < 3)
                    {
                        got(-counted);
                        counted = 0;
                        if (cancel.WaitHandle.WaitOne(1500 * tries)) cancel.ThrowIfCancellationRequested();
                    }
                }
                // The value FileDelta.Apply returns must equal f.Sha and the output must have the
                // listed size; only then does the rebuilt file replace any staged copy.
                if (FileDelta.Apply(f.Base, raw, made, null) == f.Sha && new FileInfo(made).Length == f.Size)
                {
                    if (File.Exists(staged)) File.Delete(staged);
                    File.Move(made, staged);
                    return true;
                }
                return Back(got, counted);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is ServerRefused))
            {
                return Back(got, counted);
            }
            finally { try { File.Delete(raw); } catch (Exception) { } try { File.Delete(made); } catch (Exception) { } }
        }

        /// <summary>
        /// Undoes everything this delta added to progress, so Fetch's counter is right before the
        /// full download begins.
        /// </summary>
        private static bool Back(Action<long> got, long counted)
        {
            got(-counted);
            return false;
        }

        /// <summary>
        /// Staged files are named by their hash. One already present with the right size and hash
        /// is not fetched again.
        /// </summary>
        private bool Staged(GameBuild.BuildFile f)
        {
            string path = Path.Combine(StageDir, f.Sha);
            return File.Exists(path) && new FileInfo(path).Length == f.Size && Sha256(path) == f.Sha;
        }

        // One file, with getting it again from the byte it ran out at
        private void FetchOne(GameBuild.BuildFile f, string key, CancellationToken cancel, Action<long> got)
        {
            string staged = Path.Combine(StageDir, f.Sha);
            string part = staged + ".part";
            byte[] buf = new byte[1024 * 64];

            for (int tries = 1; ; tries++)
            {
                try
                {
                    cancel.ThrowIfCancellationRequested();
                    long at = File.Exists(part) ? new FileInfo(part).Length : 0;
                    // A part longer than the listed size cannot be a prefix of the file. From the
                    // fourth try on, the part is also dropped and fetching starts from zero.
                    // Progress is reduced by what the part held, capped at GetSize.
                    if (at > f.GetSize || tries > 3)
                    {
                        got(-Math.Min(at, f.GetSize));
                        if (File.Exists(part)) File.Delete(part);
                        at = 0;
                    }

                    // A part that is already complete from an earlier run goes straight to Settle
                    // without a request.
                    if (at < f.GetSize)
                    {
                        using (HttpWebResponse resp = OpenBlob(f.Get, key, at))
                        {
                            // A 206 means the server resumed at the requested byte. Any other
                            // success sends the body from byte 0, so the part is recreated and its
                            // earlier bytes are taken back from progress.
                            bool kept = resp.StatusCode == HttpStatusCode.PartialContent;
                            if (!kept && at > 0) { got(-at); at = 0; }
                            using (Stream inp = resp.GetResponseStream())
                            using (FileStream outp = new FileStream(part, kept ? FileMode.Append : FileMode.Create, FileAccess.Write))
                            {
                                int n;
                                while ((n = inp.Read(buf, 0, buf.Length)) > 0)
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    if (at + n > f.GetSize) throw new WebException("more bytes than listed");
                                    outp.Write(buf, 0, n);
                                    at += n;
                                    got(n);
                                }
                            }
                        }
                        // A short body is retried by the catch below, and the part is kept so the
                        // next try resumes from where it stopped.
                        if (at != f.GetSize) throw new WebException("the connection closed early");
                    }

                    if (Settle(f, part, staged)) break;

                    // Damaged download; starting over
                    got(-f.GetSize);
                    File.Delete(part);
                    // The first damaged result is fetched again from zero; a second one ends with
                    // an error that is not retried.
                    if (tries >= 2)
                        throw new InvalidDataException(L.T("A downloaded game file is damaged (" + f.Path + "). Try again later.", "File game yang diunduh rusak (" + f.Path + "). Coba lagi nanti."));
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is ServerRefused) && !(ex is InvalidDataException) && tries < 6)
                {
                    if (cancel.WaitHandle.WaitOne(1500 * tries)) cancel.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Redirects are followed here, up to 5 hops, rather than by HttpWebRequest, so every hop
        /// is checked. The key header is added only when Server.Ours accepts that hop's address.
        /// </summary>
        private static HttpWebResponse OpenBlob(string rel, string key, long from)
        {
            string url = Server.Url + "/dl/" + rel;
            for (int hop = 0; hop < 5; hop++)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "PellaTix/" + BuildInfo.Current.Version;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                req.AllowAutoRedirect = false;
                if (key != null && Server.Ours(url)) req.Headers["X-XDL-Key"] = key;
                // An open-ended range from the resume point; no range header is sent when starting
                // at byte 0.
                if (from > 0) req.AddRange(from);

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse w)
                {
                    int status = (int)w.StatusCode;
                    string body = "";
                    try { using (var r = new StreamReader(w.GetResponseStream())) body = r.ReadToEnd(); }
                    catch (Exception) { }
                    w.Dispose();
                    if (status == 401 || status == 403)
                        throw new ServerRefused(status, Server.Message(body) ?? L.T("Sign in again.", "Masuk lagi."), 0);
                    if (status == 404)
                        throw new InvalidDataException(L.T("A game file is not on the server yet (" + rel + "). Try again later.", "File game belum ada di server (" + rel + "). Coba lagi nanti."));
                    throw new WebException("HTTP " + status);
                }

                int code = (int)resp.StatusCode;
                // Any status outside 300–399 is returned to the caller; only redirects loop.
                if (code < 300 || code >= 400) return resp;
                string loc = resp.Headers["Location"];
                resp.Dispose();
                if (string.IsNullOrEmpty(loc)) throw new WebException("a redirect without an address");
                // A relative Location is resolved against the current address. Only http and https
                // targets are followed.
                url = new Uri(new Uri(url), loc).ToString();
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                    !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    throw new WebException("a redirect to " + url);
            }
            throw new WebException("too many redirects");
        }

        /// <summary>
        /// Gunzips the part when f.Gzip is set, otherwise copies it, into .tmp while hashing. The
        /// result replaces the staged file only when its length and hash match. On success the part
        /// is deleted; on failure it is left for the caller.
        /// </summary>
        private static bool Settle(GameBuild.BuildFile f, string part, string staged)
        {
            string tmp = staged + ".tmp";
            long unpacked = 0;
            string sha;
            using (SHA256 h = SHA256.Create())
            {
                using (FileStream raw = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (Stream src = f.Gzip ? (Stream)new GZipStream(raw, CompressionMode.Decompress) : raw)
                using (FileStream outp = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    byte[] buf = new byte[1 << 20];
                    try
                    {
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            unpacked += n;
                            // Output longer than the listed size stops early; unpacked then differs
                            // from f.Size and the file is rejected.
                            if (unpacked > f.Size) break;
                            outp.Write(buf, 0, n);
                            h.TransformBlock(buf, 0, n, null, 0);
                        }
                    }
                    catch (InvalidDataException) { unpacked = -1; }
                }
                h.TransformFinalBlock(new byte[0], 0, 0);
                sha = Hex(h.Hash);
            }
            if (unpacked != f.Size || sha != f.Sha)
            {
                File.Delete(tmp);
                return false;
            }
            if (File.Exists(staged)) File.Delete(staged);
            File.Move(tmp, staged);
            File.Delete(part);
            return true;
        }

        /// <summary>
        /// Files that share a hash are fetched once. Within each group, OrderBy(f.Use == null) puts
        /// an entry with a delta first, so a delta is preferred when any path has one. Files
        /// already staged are skipped.
        /// </summary>
        private void Fetch(List<GameBuild.BuildFile> need, string key, CancellationToken cancel)
        {
            Directory.CreateDirectory(StageDir);
            Queue<GameBuild.BuildFile> todo = new Queue<GameBuild.BuildFile>(
                need.GroupBy(f => f.Sha).Select(g => g.OrderBy(f => f.Use == null).First()).Where(f => !Staged(f)));
            if (todo.Count == 0) return;

            // Max(1, ...) keeps the progress fraction from dividing by zero.
            long length = Math.Max(1, todo.Sum(f => f.FetchSize));
            // The starting count includes bytes already in .part files, capped at GetSize, which
            // matches where FetchOne resumes.
            long have = todo.Sum(f => { string p = Path.Combine(StageDir, f.Sha + ".part"); return File.Exists(p) ? Math.Min(new FileInfo(p).Length, f.GetSize) : 0; });
            long counted = have;
            object gate = new object();
            var clock = Stopwatch.StartNew();
            Exception failed = null;

            // The queue is not empty here, so at least one thread starts, and at most
            // FileConnections.
            var threads = Enumerable.Range(0, Math.Min(FileConnections, todo.Count)).Select(_ => new Thread(delegate()
            {
                while (true)
                {
                    GameBuild.BuildFile f;
                    lock (gate) { if (failed != null || todo.Count == 0) return; f = todo.Dequeue(); }
                    try
                    {
                        if (f.Use != null && FetchDelta(f, key, cancel, n => Interlocked.Add(ref have, n))) continue;
                        // When a delta fails, the expected total grows by the difference between
                        // the full file and the patch, since the whole file is now downloaded.
                        if (f.Use != null) Interlocked.Add(ref length, f.GetSize - f.Use.GetSize);
                        FetchOne(f, key, cancel, n => Interlocked.Add(ref have, n));
                    }
                    catch (Exception ex) { lock (gate) { if (failed == null) failed = ex; } return; }
                }
            }) { IsBackground = true }).ToList();
            threads.ForEach(t => t.Start());

            while (threads.Any(t => t.IsAlive))
            {
                Thread.Sleep(250);
                long h = Interlocked.Read(ref have), total = Interlocked.Read(ref length);
                double mb = (h - counted) / 1048576.0 / Math.Max(0.5, clock.Elapsed.TotalSeconds);
                // The fraction is capped at 1 because the byte count can briefly run ahead of the
                // adjusted total.
                Report(string.Format(L.Culture, L.T("Downloading XD Lands: {0:0.0} / {1:0.0} MB ({2:0.0} MB/s)", "Mengunduh XD Lands: {0:0.0} / {1:0.0} MB ({2:0.0} MB/s)"), h / 1048576.0, total / 1048576.0, mb), Math.Min(1, (double)h / total));
            }

            cancel.ThrowIfCancellationRequested();
            // These three kinds are rethrown as they are so callers can tell them apart. Any other
            // failure becomes a WebException, and staged and .part files stay on disk for the next
            // run.
            if (failed is OperationCanceledException || failed is ServerRefused || failed is InvalidDataException) throw failed;
            if (failed != null) throw new WebException(L.T("The download stopped (" + failed.Message + "). Click Install again to resume.", "Unduhan terputus (" + failed.Message + "). Tekan Pasang lagi untuk melanjutkan."));
        }

        // ------------------------------------------------------------------ prepared install (live)

        public List<GameBuild.BuildFile> Prepare(GameBuild b, string key, CancellationToken cancel)
        {
            List<GameBuild.BuildFile> need = new List<GameBuild.BuildFile>();
            double total = Math.Max(1, b.Files.Sum(f => f.Size));
            long seen = 0;
            foreach (GameBuild.BuildFile f in b.Files)
            {
                cancel.ThrowIfCancellationRequested();
                string path = Inside(f.Path) ?? throw BadPath(f.Path);
                if (!PlainDl(f.Get)) throw BadPath(f.Get);
                bool ok = false;
                string had = null;
                if (File.Exists(path) && (new FileInfo(path).Length == f.Size || f.Deltas.Count > 0))
                {
                    long before = seen;
                    // Progress spans all files. With files of 100 and 300 bytes, halfway through
                    // the second gives (100 + 150) / 400 = 62%.
                    had = Sha256(path, x => Report(L.T("Checking game files... ", "Memeriksa file game... ") + (int)((before + x * f.Size) * 100 / total) + "%", (before + x * f.Size) / total));
                    ok = had == f.Sha;
                }
                // seen also advances for files that were not hashed, so the percentage stays in
                // step with the list.
                seen += f.Size;
                if (!ok)
                {
                    f.Use = had == null ? null : f.Deltas.FirstOrDefault(d => d.FromSha == had && PlainDl(d.Get));
                    f.Base = f.Use == null ? null : path;
                    need.Add(f);
                }
            }
            Fetch(need, key, cancel);
            return need;
        }

        private string StageDir { get { return Path.Combine(_s.DownloadDir, "files"); } }

        // Every place a server's list asks for stays inside the game folder
        private string Inside(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            string root = Path.GetFullPath(_s.GameDir.TrimEnd('\\') + "\\");
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', '\\')));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length ? full : null;
        }

        /// <summary>
        /// Allows only letters, digits, '.', '_', '-' and '/', up to 200 characters, with no ".."
        /// and no leading '/'. Names that pass are appended to the download address by OpenBlob.
        /// </summary>
        private static bool PlainDl(string rel)
        {
            return !string.IsNullOrEmpty(rel) && rel.Length <= 200 && !rel.Contains("..") && !rel.StartsWith("/") &&
                rel.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-' || c == '/');
        }

        private static InvalidDataException BadPath(string rel)
        {
            return new InvalidDataException(L.T("The XD Lands file list names a bad path: ", "Daftar file XD Lands berisi path yang salah: ") + rel);
        }

        public bool HasStreaming(GameBuild b)
        {
            string check = Inside(b.StreamingCheck);
            return check != null && File.Exists(check);
        }

        /// <summary>
        /// Takes only entries under the StreamingFrom prefix (an ordinal, case-sensitive match) and
        /// strips that prefix. It extracts to target.new and then replaces the target, and no
        /// matching entries throws.
        /// </summary>
        public void UnpackStreaming(GameBuild b, string zip, CancellationToken cancel)
        {
            string target = Inside(b.StreamingTo.TrimEnd('/')) ?? throw BadPath(b.StreamingTo);
            string tmp = target + ".new";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            string fence = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;

            using (ZipArchive arc = ZipFile.OpenRead(zip))
            {
                List<ZipArchiveEntry> entries = arc.Entries.Where(e => !string.IsNullOrEmpty(e.Name) && e.FullName.StartsWith(b.StreamingFrom, StringComparison.Ordinal)).ToList();
                if (entries.Count == 0) throw NotTheGame();
                for (int i = 0; i < entries.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    string dest = Path.GetFullPath(Path.Combine(tmp, entries[i].FullName.Substring(b.StreamingFrom.Length).Replace('/', '\\')));
                    if (!dest.StartsWith(fence, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entries[i].ExtractToFile(dest, true);
                    if (i % 20 == 0) Report(L.T("Installing the game's art, sound and movies... ", "Memasang gambar, suara dan film game... ") + (i * 100 / entries.Count) + "%", (double)i / entries.Count);
                }
            }

            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(tmp, target);
        }

        public void Finish(GameBuild b, List<GameBuild.BuildFile> need, string key)
        {
            Report(L.T("Installing game files...", "Memasang file game..."), -1);
            // ForgetInstall runs before any game file is replaced, and settings are saved again
            // only after every file is in place.
            if (need.Count > 0) _s.ForgetInstall();

            // One staged file placed at every path that names it; the last move it, the rest copied
            foreach (IGrouping<string, GameBuild.BuildFile> g in need.GroupBy(f => f.Sha))
            {
                string staged = Path.Combine(StageDir, g.Key);
                List<GameBuild.BuildFile> to = g.ToList();
                for (int i = 0; i < to.Count; i++)
                {
                    string dest = Inside(to[i].Path) ?? throw BadPath(to[i].Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Whatever occupies the destination is removed first; read-only is cleared so
                    // the delete succeeds.
                    if (Directory.Exists(dest)) Directory.Delete(dest, true);
                    if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                    // For three paths sharing one hash, the first two are copies and the third
                    // moves the staged file, so the staged copy is used up last.
                    if (i == to.Count - 1) File.Move(staged, dest); else File.Copy(staged, dest);
                }
            }

            RemoveLeftovers(b);
            WriteClusters(b.ClustersFile, b.ClustersTemplate, b.Version, key);
            _s.InstalledRecipe = b.Version;
            _s.InstalledExe = b.Exe;
            _s.InstalledKeyHash = Sha256(Encoding.UTF8.GetBytes(key));
            _s.Save();
            _s.WriteMarker(b);
            try
            {
                // Cleanup failures are ignored. DownloadDir itself is removed only when nothing is
                // left in it.
                if (Directory.Exists(StageDir)) Directory.Delete(StageDir, true);
                if (Directory.Exists(_s.DownloadDir) && !Directory.EnumerateFileSystemEntries(_s.DownloadDir).Any()) Directory.Delete(_s.DownloadDir);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes every file under GameDir that is not in the build's list, not the clusters file
        /// and not the install marker. Kept folders and reparse points are skipped, and folders
        /// left empty are removed unless a kept folder lies below them. Returns the number of files
        /// deleted, not folders.
        /// </summary>
        public int RemoveLeftovers(GameBuild b)
        {
            int removed = 0;
            // Paths are normalised to '/' and compared case-insensitively, matching the rel
            // strings Walk builds.
            HashSet<string> listed = new HashSet<string>(b.Files.Select(f => f.Path.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
            listed.Add("vellevel-install.json");
            listed.Add(b.ClustersFile);
            List<string> kept = b.KeptFolders.Select(p => p.Replace('\\', '/').TrimEnd('/') + "/").ToList();

            void Walk(string dir, string rel)
            {
                foreach (string d in Directory.GetDirectories(dir))
                {
                    string dr = rel + Path.GetFileName(d) + "/";
                    if (kept.Any(p => dr.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;
                    // Links and junctions are not followed, so files they point to are never
                    // deleted.
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                    Walk(d, dr);
                    // A folder that is an ancestor of a kept folder, such as "a/" for kept "a/b/",
                    // stays even when it is empty.
                    if (!kept.Any(p => p.StartsWith(dr, StringComparison.OrdinalIgnoreCase)) && !Directory.EnumerateFileSystemEntries(d).Any())
                        Directory.Delete(d);
                }
                foreach (string f in Directory.GetFiles(dir))
                {
                    if (listed.Contains(rel + Path.GetFileName(f))) continue;
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                    removed++;
                }
            }
            if (Directory.Exists(_s.GameDir)) Walk(Path.GetFullPath(_s.GameDir), "");

            foreach (string soft in new[] { _s.PristineDir, Path.GetFullPath(_s.GameDir).TrimEnd('\\') + ".new" })
                try { if (Directory.Exists(soft)) Directory.Delete(soft, true); } catch (Exception) { }
            return removed;
        }

        public void WriteClusters(string file, string template, int version, string key)
        {
            // Written as UTF-8 without a byte order mark, with the version in invariant digits.
            File.WriteAllText(Inside(file) ?? throw BadPath(file), template.Replace("{KEY}", key).Replace("{VERSION}", version.ToString(CultureInfo.InvariantCulture)), new UTF8Encoding(false));
        }

        public bool WriteBuildKey(string key)
        {
            // Uses the marker Finish wrote. Only a format-3 marker with a recipe, clusters path
            // and template is accepted; anything else returns false and writes nothing.
            Settings.Marker m = Settings.ReadMarker(_s.GameDir);
            if (m == null || m.Format != 3 || m.Recipe <= 0 || string.IsNullOrEmpty(m.Clusters) || string.IsNullOrEmpty(m.Template)) return false;
            WriteClusters(m.Clusters, m.Template, m.Recipe, key);
            return true;
        }

        public void Play()
        {
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(_s.GameDir, _s.InstalledExe))
            {
                WorkingDirectory = _s.GameDir,
                UseShellExecute = true,
            };
            Process.Start(si);
        }

        public void CleanDownload()
        {
            try { if (Directory.Exists(_s.DownloadDir)) Directory.Delete(_s.DownloadDir, true); }
            catch (Exception) { }
        }

        /// <summary>
        /// Collects processes with the listed names whose image lies under the game folder. Each
        /// gets a close request, is killed after 5 s and waited on for up to 10 s more, with errors
        /// ignored. Returns how many were found.
        /// </summary>
        public int CloseGame()
        {
            // The trailing backslash keeps a sibling folder whose name starts the same way from
            // matching.
            string root = Path.GetFullPath(_s.GameDir).TrimEnd('\\') + "\\";
            List<Process> mine = new List<Process>();
            foreach (string name in new[] { "VelleVel", "Durango", "DurangoV2" })
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    string img = ImagePath(p);
                    if (img != null && img.StartsWith(root, StringComparison.OrdinalIgnoreCase)) mine.Add(p);
                    else p.Dispose();
                }
            }
            foreach (Process p in mine)
            {
                try
                {
                    p.CloseMainWindow();
                    if (!p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(10000); }
                }
                catch (Exception) { }
                finally { p.Dispose(); }
            }
            if (mine.Count > 0) Thread.Sleep(500);
            return mine.Count;
        }

        public static Process FindGame(string gameDir)
        {
            string root = Path.GetFullPath(gameDir).TrimEnd('\\') + "\\";
            Process found = null;
            foreach (string name in new[] { "VelleVel", "Durango", "DurangoV2" })
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // After the first match, later processes skip the lookup and are disposed. The
                    // returned process belongs to the caller, who must dispose it.
                    string img = found == null ? ImagePath(p) : null;
                    if (img != null && img.StartsWith(root, StringComparison.OrdinalIgnoreCase)) found = p;
                    else p.Dispose();
                }
            }
            return found;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        private static string ImagePath(Process p)
        {
            IntPtr h = OpenProcess(0x1000 /* query limited */, false, p.Id);
            // Opening the process can fail, for instance without access, and such a process is
            // then treated as not belonging to the game.
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                int n = sb.Capacity;
                // n passes the buffer capacity in and gets back the number of characters written.
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
            }
            finally { CloseHandle(h); }
        }
    }
}
