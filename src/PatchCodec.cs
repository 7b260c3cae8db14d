using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaTra
{
    /// <summary>
    /// The .py patch behind the patch builder and the patch client: four "# KEY: value" headers,
    /// then the changed runs of bytes as plain Python data, one "(offset, "hex bytes")," line each.
    /// </summary>
    public static class PatchCodec
    {
        static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>
        /// CRC-32 as zip and PNG compute it, as 8 upper-case hex digits.
        /// </summary>
        public static string Crc(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
            return (c ^ 0xFFFFFFFFu).ToString("X8");
        }

        public static string Sha(byte[] data) { return Wire.Hash(data); }

        public static byte[] ReadBin(string path) { return SharedInput.ReadStable(path, Wire.MaxBytes); }

        /// <summary>
        /// Count is the number of changed runs. The ECU id must pass the same rule the client's
        /// library applies when it loads the patch.
        /// </summary>
        public static string Create(byte[] original, byte[] tuned, string ecu, out int count)
        {
            if (original.Length != tuned.Length) throw new InvalidDataException("ไฟล์ออริและไฟล์จูนต้องมีขนาดเท่ากัน");
            if (!Regex.IsMatch(ecu ?? "", @"\A[A-Za-z0-9_-]{1,64}\z")) throw new InvalidDataException("เบอร์ ECU ใช้ A-Z, a-z, 0-9, _ หรือ - ไม่เกิน 64 ตัว");
            StringBuilder runs = new StringBuilder();
            count = 0;
            for (int i = 0; i < original.Length; i++)
            {
                if (original[i] == tuned[i]) continue;
                int start = i;
                while (i < original.Length && original[i] != tuned[i]) i++;
                runs.Append("    (0x").Append(start.ToString("X8")).Append(", \"")
                    .Append(BitConverter.ToString(tuned, start, i - start).Replace("-", "")).Append("\"),\n");
                count++;
            }
            if (count == 0) throw new InvalidDataException("ไฟล์จูนเหมือนไฟล์ออริทุกไบต์ ไม่มีจุดที่ต้องแพตช์");
            return "# TORTATRA PATCH\n# ECU_ID: " + ecu + "\n# ORIGINAL_CRC32: " + Crc(original) + "\n# ORIGINAL_SHA256: " + Sha(original)
                + "\n# TARGET_SHA256: " + Sha(tuned) + "\n\nPATCHES = [\n" + runs + "]\n";
        }

        /// <summary>
        /// Returns a new array; the original is left as it is. A run outside the original, or a
        /// result whose hash differs from a TARGET_SHA256 header, is refused.
        /// </summary>
        public static byte[] Apply(byte[] original, string patchText)
        {
            byte[] output = (byte[])original.Clone();
            foreach (Match m in Regex.Matches(patchText, "(?m)^\\s*\\(0x([0-9A-Fa-f]{1,8}),\\s*\"([0-9A-Fa-f]*)\"\\),?\\s*$"))
            {
                long offset = long.Parse(m.Groups[1].Value, NumberStyles.HexNumber);
                string hex = m.Groups[2].Value;
                if (hex.Length % 2 != 0 || offset + hex.Length / 2 > output.Length) throw new InvalidDataException("แพตช์ชี้ตำแหน่งนอกไฟล์ออริ");
                for (int i = 0; i < hex.Length / 2; i++) output[offset + i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            string target = ClientLibrary.Header(patchText, "TARGET_SHA256");
            if (target != "" && target != Sha(output)) throw new InvalidDataException("ผลประกอบไม่ตรง SHA-256 ปลายทางของแพตช์");
            return output;
        }

        /// <summary>
        /// Both files are read again and must still be the bytes the source was made from; the
        /// source applied to the original must rebuild the tuned file byte for byte. An existing
        /// file is never overwritten.
        /// </summary>
        public static void Save(string path, string source, string originalPath, string tunedPath)
        {
            byte[] original = ReadBin(originalPath), tuned = ReadBin(tunedPath);
            if (!source.Contains("# ORIGINAL_SHA256: " + Sha(original) + "\n") || !source.Contains("# TARGET_SHA256: " + Sha(tuned) + "\n"))
                throw new InvalidDataException("ไฟล์ออริหรือไฟล์จูนเปลี่ยนหลังสร้างแพตช์ กรุณาสร้างใหม่");
            if (!Apply(original, source).SequenceEqual(tuned)) throw new InvalidDataException("ประกอบกลับไม่ตรงกับไฟล์จูน");
            if (File.Exists(path)) throw new IOException("ชื่อไฟล์นี้มีอยู่แล้ว กรุณาเลือกชื่อใหม่เพื่อไม่เขียนทับ");
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(source);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }
    }
}
