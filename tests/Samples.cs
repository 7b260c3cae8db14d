using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TortaTra.Tests
{
    /// <summary>Test data made in code: Mazda diesel files, .abt texts and temporary folders.</summary>
    static class Samples
    {
        public static MazdaDieselOriginals.Reference[] References =>
            (MazdaDieselOriginals.Reference[])typeof(MazdaDieselOriginals).GetField("References", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>A 3,932,160-byte file holding one factory reference's six tables at its Starts.</summary>
        public static byte[] Mazda(int reference = 0)
        {
            var r = References[reference];
            var data = new byte[0x3C0000];
            for (int t = 0; t < 6; t++) Array.Copy(r.Tables[t], 0, data, r.Starts[t], r.Rows * (t == 0 ? 1 : 2));
            return data;
        }

        public static string Folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "tortatra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Write(string folder, string name, byte[] data) { string p = Path.Combine(folder, name); File.WriteAllBytes(p, data); return p; }

        public static byte[] Random(int length, int seed) { var b = new byte[length]; new Random(seed).NextBytes(b); return b; }

        /// <summary>One .abt line with the checksum MazdaAbt expects.</summary>
        public static string AbtLine(string module, int block, int row, params byte[] data)
        {
            Func<int, int> hexOfDecimal = n => Convert.ToInt32(n.ToString(), 16);
            int sum = (module == "IC" ? 39 : 56) + hexOfDecimal(block) + hexOfDecimal(row) + data.Sum(b => b);
            string key = ((char)('G' + block / 16)).ToString() + (block % 16).ToString("X") + (char)('G' + row / 16) + (row % 16).ToString("X");
            return (module == "IC" ? "720" : "731") + key + BitConverter.ToString(data).Replace("-", "") + ((byte)sum).ToString("X2");
        }

        /// <summary>An IC text with block 1 row 1 and a whole 53-row block 4 whose row 1 holds the block sum.</summary>
        public static string Ic()
        {
            var rows = Enumerable.Range(1, 53).Select(r => Enumerable.Range(0, r == 53 ? 4 : 5).Select(i => (byte)(r * 7 + i * 13 | (r == 25 && i == 2 ? 0x30 : 0) | (r == 36 && i == 3 ? 0x04 : 0))).ToArray()).ToArray();
            int sum = rows.SelectMany((b, r) => r == 0 ? b.Skip(2) : b).Sum(b => b);
            rows[0][0] = (byte)(sum >> 8); rows[0][1] = (byte)sum;
            var text = new StringBuilder(";IC\r\n" + AbtLine("IC", 1, 1, 0x12, 0x34, 0x5F, 0x00, 0x01) + "\r\n");
            for (int r = 1; r <= 53; r++) text.Append(AbtLine("IC", 4, r, rows[r - 1])).Append("\r\n");
            return text.ToString();
        }

        public static string Ssu() { return AbtLine("SSU", 1, 1, 0x01, 0x1F, 0x22) + "\r\n" + AbtLine("SSU", 1, 2, 0x44, 0x55) + "\r\n"; }
    }
}
