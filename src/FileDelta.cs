/*
 * Rebuilds a new file from an old one and a patch, writes it to outPath and returns its lowercase
 * hex SHA-256. Apply reads the header straight from the patch. It then opens the control, diff and
 * extra streams as separate read-only views of the same patch file, and any of them may be
 * deflated. Each control triple first takes bytes from the old file through ReadOld and the diff
 * stream, then takes new bytes from the extra stream, and every output byte is also fed to the
 * hash. A bad header, length, control value or final hash throws InvalidDataException, and the
 * partly written output is deleted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace PellaTix
{
    /// <summary>
    /// One file, changed, brought to its new form.
    ///
    /// The patch begins with its own magic, the new file's length and SHA-256,
    /// and the old file's length, then holds three streams, each stored or
    /// deflated. Control says how much is carried from the old file, how much
    /// is carried from the patch, how far to move the old one. Diff is added
    /// byte by byte to what is carried from the old file. Extra is written as
    /// it is.
    ///
    /// What is returned is the new file's SHA-256 in hex, checked against the
    /// patch; on any failure the output file is deleted.
    /// </summary>
    public static class FileDelta
    {
        static readonly byte[] Magic = { 0x58, 0x44, 0x4C, 0x46, 0x44, 0x49, 0x46, 0x46 };

        public static string Apply(string oldPath, string patchPath, string outPath,
                                   Action<double> progress = null)
        {
            // This is set only after the hash matches. Until then the finally block deletes the
            // output, including after an exception.
            bool finished = false;
            try
            {
                using (var patch = new FileStream(patchPath, FileMode.Open, FileAccess.Read,
                                                  FileShare.Read, 1 << 16))
                using (var old = new FileStream(oldPath, FileMode.Open, FileAccess.Read,
                                                FileShare.Read, 1 << 20))
                {
                    var head = new byte[8];
                    ReadFully(patch, head, 8);
                    for (int i = 0; i < 8; i++) if (head[i] != Magic[i]) throw Bad("not a file patch");
                    // The number after the magic must be 1 and the stream count below must be 3.
                    // Anything else is refused before the output file is created.
                    if (Varint(patch) != 1) throw Bad("patch format");
                    long outLength = Varint(patch);
                    var wanted = new byte[32];
                    ReadFully(patch, wanted, 32);
                    long oldLength = Varint(patch);
                    if (old.Length != oldLength) throw Bad("the old file is another one");
                    if (Varint(patch) != 3) throw Bad("patch streams");
                    var codec = new int[3];
                    var raw = new long[3];
                    var stored = new long[3];
                    for (int i = 0; i < 3; i++)
                    {
                        codec[i] = (int)Varint(patch);
                        raw[i] = Varint(patch);
                        stored[i] = Varint(patch);
                        if (codec[i] < 0 || codec[i] > 1) throw Bad("patch codec");
                    }
                    long streamsAt = patch.Position;
                    // The three stored lengths must reach exactly to the end of the patch, so a
                    // patch that is cut short or has extra bytes is refused here.
                    if (streamsAt + stored[0] + stored[1] + stored[2] != patch.Length) throw Bad("patch length");
                    // Each stream gets its own FileStream and Slice, so the three can be read in
                    // step without moving each other's positions.
                    using (var control = Open(patchPath, streamsAt, stored[0], codec[0], raw[0]))
                    using (var diff = Open(patchPath, streamsAt + stored[0], stored[1], codec[1], raw[1]))
                    using (var extra = Open(patchPath, streamsAt + stored[0] + stored[1], stored[2], codec[2], raw[2]))
                    using (var sha = SHA256.Create())
                    using (var outFile = new FileStream(outPath, FileMode.Create, FileAccess.Write,
                                                        FileShare.None, 1 << 20))
                    {
                        var chunk = new byte[1 << 16];
                        var diffChunk = new byte[1 << 16];
                        // written counts output bytes. place is the position in the old file,
                        // which moved can push below zero or past its end.
                        long written = 0, place = 0;
                        long reported = 0;
                        while (written < outLength)
                        {
                            long fromOld = Varint(control);
                            long fromPatch = Varint(control);
                            long moved = Zigzag(control);
                            // Refuses a triple that would write past the declared length. moved is
                            // not checked, because ReadOld reads out-of-range old bytes as zero.
                            if (fromOld < 0 || fromPatch < 0 || written + fromOld + fromPatch > outLength)
                                throw Bad("patch control");
                            while (fromOld > 0)
                            {
                                int n = (int)Math.Min(fromOld, chunk.Length);
                                ReadFully(diff, diffChunk, n);
                                // The old bytes are read into chunk and the diff into diffChunk, and
                                // they are summed in place. So chunk holds the output bytes once
                                // the sum is done.
                                ReadOld(old, place, chunk, n);
                                // In an unchecked context the byte sum wraps, so old 0xF0 plus
                                // diff 0x20 gives 0x10.
                                for (int i = 0; i < n; i++) chunk[i] += diffChunk[i];
                                outFile.Write(chunk, 0, n);
                                sha.TransformBlock(chunk, 0, n, null, 0);
                                place += n;
                                fromOld -= n;
                                written += n;
                            }
                            while (fromPatch > 0)
                            {
                                int n = (int)Math.Min(fromPatch, chunk.Length);
                                ReadFully(extra, chunk, n);
                                outFile.Write(chunk, 0, n);
                                sha.TransformBlock(chunk, 0, n, null, 0);
                                fromPatch -= n;
                                written += n;
                            }
                            // The signed move is applied after both copies, so the next triple's
                            // old bytes start at place plus moved.
                            place += moved;
                            if (progress != null && written >= reported)
                            {
                                // Math.Max keeps an empty output from dividing by zero. reported
                                // then moves one percent of outLength ahead, so for a 1000-byte
                                // file progress is called again only after 10 more bytes.
                                progress((double)written / Math.Max(1, outLength));
                                reported = written + outLength / 100;
                            }
                        }
                        // The hash is finished and the file is flushed to disk before the
                        // comparison. A mismatch still leaves a complete file, which the finally
                        // block deletes.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        outFile.Flush(true);
                        for (int i = 0; i < 32; i++)
                            if (sha.Hash[i] != wanted[i]) throw Bad("the result differs");
                        finished = true;
                        return Hex(sha.Hash);
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // A stream that ends early, in the patch or in the old file, becomes the same
                // InvalidDataException as any other malformed input.
                throw Bad("patch cut short");
            }
            finally
            {
                if (!finished)
                    try { File.Delete(outPath); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Past the end of the old file and before its beginning the bytes are
        /// 0, which is what makes the signed move useful without being checked.
        /// </summary>
        private static void ReadOld(FileStream old, long at, byte[] b, int n)
        {
            // The buffer is cleared first so that bytes outside the old file stay zero. For
            // example, with at -4, n 10 and a 100-byte file: from is 0 and to is 6, and the bytes
            // land in b[4..9].
            Array.Clear(b, 0, n);
            long from = Math.Max(at, 0);
            long to = Math.Min(at + n, old.Length);
            if (from >= to) return;
            // Seeking only when the position differs lets consecutive runs read straight on.
            if (old.Position != from) old.Position = from;
            int inFile = (int)(from - at);
            int left = (int)(to - from);
            while (left > 0)
            {
                int got = old.Read(b, inFile, left);
                if (got <= 0) throw new EndOfStreamException();
                inFile += got;
                left -= got;
            }
        }

        private static Stream Open(string path, long offset, long length, int codec, long rawLength)
        {
            Stream part = new Slice(new FileStream(path, FileMode.Open, FileAccess.Read,
                                                   FileShare.Read, 1 << 16) { Position = offset }, length);
            if (codec == 1)
            {
                // For codec 1 the first two bytes are skipped, because DeflateStream takes bare
                // deflate data. A stream too short to hold them is refused.
                if (part.ReadByte() < 0 || part.ReadByte() < 0) { part.Dispose(); throw Bad("patch stream"); }
                part = new DeflateStream(part, CompressionMode.Decompress);
            }
            return new BufferedStream(part, 1 << 16);
        }

        private static long Varint(Stream s)
        {
            long v = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                // Each byte carries seven bits, lowest group first, and a high bit set means more
                // bytes follow. So 0xAC 0x02 gives 44 + 2·128 = 300, and an eleventh byte throws.
                v |= (long)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return v;
            }
            throw Bad("patch number");
        }

        private static long Zigzag(Stream s)
        {
            long u = Varint(s);
            // Maps 0, 1, 2, 3, 4 to 0, -1, 1, -2, 2: the low bit holds the sign and the rest holds
            // the magnitude.
            return (long)((ulong)u >> 1) ^ -(u & 1);
        }

        private static void ReadFully(Stream s, byte[] b, int n)
        {
            int at = 0;
            while (at < n)
            {
                // Stream.Read may return fewer bytes than asked, so this loops until n bytes are
                // in and throws EndOfStreamException if the stream ends first.
                int got = s.Read(b, at, n - at);
                if (got <= 0) throw new EndOfStreamException();
                at += got;
            }
        }

        private static InvalidDataException Bad(string what) { return new InvalidDataException("file patch: " + what); }

        private static string Hex(byte[] h)
        {
            var c = new char[h.Length * 2];
            for (int i = 0; i < h.Length; i++)
            {
                // High nibble first, lowercase, so 0xA7 becomes "a7".
                c[2 * i] = "0123456789abcdef"[h[i] >> 4];
                c[2 * i + 1] = "0123456789abcdef"[h[i] & 15];
            }
            return new string(c);
        }

        /// <summary>
        /// A forward-only, read-only window over at most length bytes of the stream beneath it. It
        /// keeps a reader, DeflateStream included, from running on into the next stream.
        /// </summary>
        private sealed class Slice : Stream
        {
            private readonly Stream _in;
            private long _left;

            public Slice(Stream input, long length)
            {
                _in = input;
                _left = length;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_left <= 0) return 0;
                // The count is capped at what is left, and once nothing is left Read returns 0 as
                // end of stream.
                int got = _in.Read(buffer, offset, (int)Math.Min(count, _left));
                if (got > 0) _left -= got;
                return got;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                // The slice owns its FileStream, so disposing the stream that Open returns closes
                // the file handle.
                if (disposing) _in.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
