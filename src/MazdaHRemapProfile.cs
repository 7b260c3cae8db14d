using System;
using System.IO;
using System.Linq;

namespace TortaTra {
    public static partial class MazdaHRemapProfile {
        public const string Action = "REMAP";
        public const string Label = "REMAP + DPF + EGR + CAT + O2";

        private static readonly Block[] Blocks;

        private static int LocateBlock(byte[] data, Block b) {
            int found = -1;
            int radius = 128 * 1024;
            // Scans up to 128 KiB either side of the expected start, clamped so the block never
            // runs past the end of the buffer.
            for (int start = Math.Max(0, b.Start - radius); start <= Math.Min(data.Length - b.Before.Length, b.Start + radius); start++) {
                var anchorHit = true;
                for (int j = 0; j < b.Anchor.Length; j++) if (data[start + b.AnchorOffset + j] != b.Anchor[j]) { anchorHit = false; break; }
                if (!anchorHit) continue;
                var matches = true;
                for (int i = 0; i < b.Before.Length; i++) {
                    byte v = data[start + i];
                    // A byte may hold either its original or its patched value, so an image that
                    // is already remapped still locates.
                    if (v != b.Before[i] && v != b.After[i]) { matches = false; break; }
                }
                if (!matches) continue;
                // A second candidate makes the position ambiguous; -2 tells the caller the block
                // is unusable.
                if (found >= 0) return -2;
                found = start;
            }
            return found;
        }

        public static int[] Locate(byte[] data) {
            if (data == null || data.Length != 3932160) return null;
            int min = 0;
            var offsets = new int[Blocks.Length];
            for (int k = 0; k < Blocks.Length; k++) {
                int at = LocateBlock(data, Blocks[k]);
                // Rejects a missing block (-1), an ambiguous one (-2), or one that starts before
                // the previous block ends, so blocks stay in order and never overlap.
                if (at < min) return null;
                offsets[k] = at;
                min = at + Blocks[k].Before.Length;
            }
            return offsets;
        }

        public static int MatchedBlockCount(byte[] data) {
            if (data == null || data.Length != 3932160) return 0;
            return Blocks.Count(b => LocateBlock(data, b) >= 0);
        }

        public static bool MapsMatch(byte[] data) {
            return Locate(data) != null;
        }

        public static ProcessResult Process(byte[] data) {
            var offsets = Locate(data);
            if (offsets == null) throw new InvalidDataException("ยังจับคู่แมป REMAP ตาม KP ไม่ครบ จึงยังไม่ได้แก้ไฟล์");
            var result = MazdaDpfProcessor.Process(data);
            var output = result.Bytes;
            var dtcMatch = MazdaDieselS55W.Find(data);
            var elementSizes = new[] { 1, 2, 2, 2, 2, 2 };
            for (int k = 0; k < Blocks.Length; k++) {
                var b = Blocks[k];
                for (int mi = 0; mi < 6; mi++) {
                    // Refuses any block whose byte range intersects one of the six DTC tables,
                    // each sized Rows times its element width.
                    if (offsets[k] < dtcMatch.Starts[mi] + dtcMatch.Rows * elementSizes[mi] && offsets[k] + b.Before.Length > dtcMatch.Starts[mi]) throw new InvalidDataException("ขอบเขต REMAP ทับตาราง DTC");
                }
                foreach (var p in b.Patch) output[offsets[k] + p] = b.After[p];
            }
            var verified = Locate(output);
            // Re-locating the output must give the same offsets, and the DTC and DPF maps must
            // still be found.
            if (verified == null || !verified.SequenceEqual(offsets) || MazdaDieselS55W.Find(output) == null || !MazdaDpfProcessor.MapsMatch(output)) throw new InvalidDataException("ตรวจผล REMAP ไม่ผ่าน");
            result.TargetHash = Wire.Hash(output);
            return result;
        }
    }
}
