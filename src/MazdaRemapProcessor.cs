using System;
using System.IO;
using System.Linq;

namespace TortaTra
{
    public static partial class MazdaRemapProcessor
    {
        public const string Action = "REMAP", Label = "REMAP + DPF + EGR + CAT + O2";
        private sealed class Block
        {
            public int Start; public byte[] Anchor = new byte[0], Before = new byte[0], After = new byte[0]; public int AnchorOffset; public int[] Patch = new int[0];

            public Block() { }

            public Block(int start, string before, string after, int anchorOffset, string anchor, int[] patch)
            {
                Start = start;
                // Convert.FromBase64String throws FormatException on malformed text, so one bad
                // string fails the whole Block at construction.
                Before = Convert.FromBase64String(before);
                After = Convert.FromBase64String(after);
                AnchorOffset = anchorOffset;
                Anchor = Convert.FromBase64String(anchor);
                // Stores the caller's array itself, so later changes to that array show through
                // Patch.
                Patch = patch;
            }
        }
        private static readonly Block[] Blocks = new[]{
            new Block{Start=0x3BC05A,Anchor=new byte[]{0xFF,0xFE,0x7F,0x00,0xFF,0xFE,0x7F,0x00,0xFF,0xFE,0x7F,0x00,0xFF,0xFF,0xFF,0x00,0xFF,0xFE,0x79,0x0B},Before=new byte[]{0x00,0x00,0x00,0x00,0x00,0xFE,0xFF,0xFE,0xFF,0xFE,0xFF,0x0B},After=new byte[]{0xEF,0xFA,0xF7,0xFA,0x00,0xFE,0xFF,0xFE,0xFF,0xFE,0xFF,0x0B},AnchorOffset=6,Patch=new[]{0,1,2,3}},
            new Block{Start=0x3BC669,Anchor=new byte[]{0x7F,0xFF,0xFF,0xFF,0x08,0x54,0xAA,0x00,0xFF,0xFF,0xFF,0x08,0x54,0xAA,0x00,0xFF,0xFF,0xFF,0x08,0x54,0xC6},Before=new byte[]{0xAA,0x00,0x00,0x00,0x08,0x54,0xAA},After=new byte[]{0xAA,0x00,0xFF,0xFD,0x08,0x54,0xAA},AnchorOffset=13,Patch=new[]{1,2,3}},
            new Block{Start=0x3BC676,Anchor=new byte[]{0xEC,0x78,0x12,0x00,0x04,0x08,0x54,0xAA,0xFF,0xFF,0xFF,0x08,0x54,0xAA,0x00,0x00,0x00,0x08,0x54,0xD9},Before=new byte[]{0x08,0x54,0xAA,0x00,0x00,0x00,0x08,0x54},After=new byte[]{0x08,0x54,0xAA,0xFF,0xFE,0xFF,0x08,0x54},AnchorOffset=7,Patch=new[]{3,4,5}}
        };

        private static int LocateBlock(byte[] data, Block b)
        {
            int found = -1;
            // The anchor can reach past the block's own bytes, so the last start leaves room for both.
            for (int s = Math.Max(0, b.Start - 131072); s <= Math.Min(data.Length - Math.Max(b.Before.Length, b.AnchorOffset + b.Anchor.Length), b.Start + 131072); s++)
            {
                int k = 0; for (; k < b.Anchor.Length && data[s + b.AnchorOffset + k] == b.Anchor[k]; k++) ;
                if (k != b.Anchor.Length) continue;
                int j = 0; for (; j < b.Before.Length && (data[s + j] == b.Before[j] || data[s + j] == b.After[j]); j++) ;
                if (j == b.Before.Length)
                {
                    if (found >= 0) return -2;
                    found = s;
                }
            }
            return found;
        }

        public static int[] Locate(byte[] data)
        {
            if (data == null || data.Length != 3932160) return null;
            int prev = 0; var r = new int[Blocks.Length];
            for (int i = 0; i < Blocks.Length; i++) { int s = LocateBlock(data, Blocks[i]); if (s < prev) return null; r[i] = s; prev = s + Blocks[i].Before.Length; }
            return r;
        }

        public static string Diagnose(byte[] data)
        {
            if (data == null || data.Length != 3932160)
                return "REMAP ชุดนี้รองรับไฟล์ Mazda ดีเซลขนาด 3.75 MB (3,932,160 ไบต์)";
            var dtc = MazdaDieselS55W.Find(data);
            int bOk = Blocks.Count(b => LocateBlock(data, b) >= 0);
            return "REMAP: ชุด B " + bOk + "/" + Blocks.Length + ", ชุด H/C/D " + MazdaHRemapProfile.MatchedBlockCount(data) + "/14, ชุด E " + MazdaERemapProfile.MatchedBlockCount(data) + "/13\r\nชุดแมปในไฟล์นี้ยังไม่ตรงต้นแบบครบ\r\nDTC: " + (dtc == null ? "ยังไม่ตรงแม่แบบ" : dtc.Software + " / ตรวจพบ " + dtc.Rows + " แถว")
                + "\r\nDPF: " + (MazdaDpfProcessor.MapsMatch(data) ? "แมปตรงต้นแบบ" : "ยังจับแมปไม่ครบ") + "\r\nไม่มีการแก้ไฟล์หรือส่งออกบางส่วน";
        }

        public static bool MapsMatch(byte[] data)
        {
            return Locate(data) != null || MazdaHRemapProfile.MapsMatch(data) || MazdaERemapProfile.MapsMatch(data);
        }

        public static ProcessResult Process(byte[] data)
        {
            if (MazdaHRemapProfile.MapsMatch(data)) return MazdaHRemapProfile.Process(data);
            if (MazdaERemapProfile.MapsMatch(data)) return MazdaERemapProfile.Process(data);
            var offsets = Locate(data);
            if (offsets == null) return MazdaRemapTransfer.Process(data);
            var result = MazdaDpfProcessor.Process(data);
            var bytes = result.Bytes;
            var dtc = MazdaDieselS55W.Find(data);
            if (dtc == null) throw new InvalidDataException("ไม่พบแม่แบบตาราง Mazda ดีเซลที่รองรับ");
            int[] widths = { 1, 2, 2, 2, 2, 2 };
            for (int b = 0; b < Blocks.Length; b++)
            {
                for (int i = 0; i < 6; i++)
                    if (offsets[b] < dtc.Starts[i] + dtc.Rows * widths[i] && offsets[b] + Blocks[b].Before.Length > dtc.Starts[i]) throw new InvalidDataException("ขอบเขต REMAP ทับตาราง DTC");
                foreach (int k in Blocks[b].Patch) bytes[offsets[b] + k] = Blocks[b].After[k];
            }
            int[] verified = Locate(bytes); if (verified == null || !verified.SequenceEqual(offsets) || MazdaDieselS55W.Find(bytes) == null || !MazdaDpfProcessor.MapsMatch(bytes)) throw new InvalidDataException("ตรวจผล REMAP ไม่ผ่าน");
            result.TargetHash = Wire.Hash(bytes); return result;
        }
    }
}
