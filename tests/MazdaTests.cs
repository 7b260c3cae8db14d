using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TortaTra.Tests
{
    public class MazdaTests
    {
        static MazdaFeature Feature(string module, int block, int row) { return MazdaFeatures.All.Single(f => f.Module == module && f.Block == block && f.Row == row); }

        [Fact]
        public void QuickOffWritesNewFilesWithValidChecksums()
        {
            var ic = new MazdaAbt(Samples.Ic(), "IC", true);
            var ssu = new MazdaAbt(Samples.Ssu(), "SSU", true);
            Assert.Equal(1, ic.ReadBits(Feature("IC", 1, 1)));
            ic.QuickOff(true, true); ssu.QuickOff(true, false);
            var newIc = new MazdaAbt(ic.Output(), "IC", true);
            var newSsu = new MazdaAbt(ssu.Output(), "SSU", true);
            Assert.Equal(0, newIc.ReadBits(Feature("IC", 1, 1)));
            Assert.Equal(0, newIc.ReadBits(Feature("IC", 4, 36)));
            Assert.Equal(1, newIc.ReadBits(Feature("IC", 4, 25)));
            Assert.Equal(0, newSsu.ReadBits(Feature("SSU", 1, 1)));
        }

        [Fact]
        public void TextEditorsDockBesideTheirButtonBars()
        {
            using (var dialog = new MazdaTextDialog("IC", Samples.Ic(), false))
            {
                dialog.PerformLayout();
                var panel = dialog.Controls.OfType<MazdaTextPanel>().Single();
                Assert.All(dialog.Controls.Cast<Control>().Where(c => c != panel), c => Assert.False(c.Bounds.IntersectsWith(panel.Bounds)));
                Assert.All(panel.Controls.Cast<Control>().Where(c => c != panel.Editor), c => Assert.False(c.Bounds.IntersectsWith(panel.Editor.Bounds)));
            }
        }

        [Fact]
        public void BlockFourSumAndRowChecksumsAreKept()
        {
            string original = Samples.Ic();
            var ic = new MazdaAbt(original, "IC", true);
            Assert.Equal(original, ic.Output());
            ic.Bits(4, 10, 0, 0xFF, 0x00);
            string output = ic.Output();
            var lines = output.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.StartsWith("720G4")).ToArray();
            Func<string, byte[]> bytes = l => Enumerable.Range(0, (l.Length - 7) / 2).Select(i => Convert.ToByte(l.Substring(7 + i * 2, 2), 16)).ToArray();
            int sum = lines.Select(bytes).SelectMany((b, r) => b.Take(b.Length - 1).Skip(r == 0 ? 2 : 0)).Sum(b => b);
            Assert.Equal(sum, bytes(lines[0])[0] * 256 + bytes(lines[0])[1]);
            new MazdaAbt(output, "IC", true);
            string broken = original.Replace(Samples.AbtLine("IC", 1, 1, 0x12, 0x34, 0x5F, 0x00, 0x01), Samples.AbtLine("IC", 1, 1, 0x12, 0x34, 0x5F, 0x00, 0x01).Substring(0, 17) + "00");
            Assert.Throws<InvalidDataException>(() => new MazdaAbt(broken, "IC", true));
        }

        [Fact]
        public void EditsOverlappingTheISwitchesAreRefused()
        {
            var apply = typeof(MazdaFunctionDialog).GetMethod("ApplyEdits", BindingFlags.NonPublic | BindingFlags.Static);
            var edits = new Dictionary<MazdaFeature, string> { { Feature("IC", 1, 1), "1 — เปิด" } };
            var error = Assert.Throws<TargetInvocationException>(() => apply.Invoke(null, new object[] { new MazdaAbt(Samples.Ic(), "IC", true), edits, true, false }));
            Assert.IsType<InvalidOperationException>(error.InnerException);
            var ic = new MazdaAbt(Samples.Ic(), "IC", true);
            apply.Invoke(null, new object[] { ic, new Dictionary<MazdaFeature, string> { { Feature("IC", 1, 1), "0 — ปิด" } }, false, true });
            Assert.Equal(0, new MazdaAbt(ic.Output(), "IC", true).ReadBits(Feature("IC", 1, 1)));
        }

        [Fact]
        public void DieselProcessClearsExactlyTheGroupRows()
        {
            byte[] data = Samples.Mazda();
            var found = MazdaDieselS55W.Find(data);
            var result = MazdaDieselS55W.Process(data, "EGR");
            int[] widths = { 1, 2, 2, 2, 2, 2 };
            var expected = (byte[])data.Clone();
            int rows = 0;
            for (int row = 0; row < found.Rows; row++)
                if (MazdaSystemGroups.Includes("EGR", found.Codes[row])) { rows++; for (int t = 0; t < 6; t++) Array.Clear(expected, found.Starts[t] + row * widths[t], widths[t]); }
            Assert.True(rows > 0);
            Assert.Equal(expected, result.Bytes);
            Assert.Equal(found.Codes, MazdaDieselS55W.Find(result.Bytes).Codes);
            // A file that already has most rows off still takes a group, though the cleared rows leave under a third.
            var sparse = (byte[])data.Clone(); int kept = 0;
            for (int row = 0; row < found.Rows; row++)
                if (!MazdaSystemGroups.Includes("ALL", found.Codes[row]) && ++kept >= found.Rows / 3) for (int t = 0; t < 6; t++) Array.Clear(sparse, found.Starts[t] + row * widths[t], widths[t]);
            Assert.NotNull(MazdaDieselS55W.Find(sparse));
            byte[] off = MazdaDieselS55W.Process(sparse, "ALL").Bytes;
            Assert.All(Enumerable.Range(0, found.Rows).Where(row => MazdaSystemGroups.Includes("ALL", found.Codes[row])), row => Assert.Equal(0, off[found.Starts[5] + row * 2] | off[found.Starts[5] + row * 2 + 1]));
        }

        [Fact]
        public void OriginalsRestoreClearedRows()
        {
            byte[] data = Samples.Mazda();
            var found = MazdaDieselS55W.Find(data);
            byte[] cleared = MazdaDieselS55W.Process(data, "ALL").Bytes;
            var references = new[] { Samples.References[0] };
            for (int row = 0; row < found.Rows; row++) if (MazdaSystemGroups.Includes("ALL", found.Codes[row])) MazdaDieselOriginals.Restore(cleared, references, found, row);
            Assert.Equal(data, cleared);
        }

        [Fact]
        public void GroupsFollowTheirRanges()
        {
            Assert.True(MazdaSystemGroups.Includes("CAT", 0x0420));
            Assert.False(MazdaSystemGroups.Includes("CAT", 0x041F));
            Assert.False(MazdaSystemGroups.Includes("CAT", 0x042E));
            Assert.True(MazdaSystemGroups.Includes("EGR", 0x042E));
            Assert.True(MazdaSystemGroups.Includes("O2", 0x2A00));
            Assert.True(MazdaSystemGroups.Includes("ALL", 0x0131) && MazdaSystemGroups.Includes("ALL", 0x0401) && !MazdaSystemGroups.Includes("ALL", 0x2002));
            Assert.True(MazdaSystemGroups.Includes("DPF", 0x2002) && !MazdaSystemGroups.Includes("DPF", 0x2457));
            Assert.Equal("REMAP", MazdaSystemGroups.ValidateAction("REMAP"));
            Assert.Throws<InvalidDataException>(() => MazdaSystemGroups.Includes("EGR OFF", 0x0401));
            Assert.Throws<InvalidDataException>(() => MazdaDieselS55W.Process(Samples.Mazda(), "REMAP"));
        }

        [Fact]
        public void RemapRefusesWithItsOwnMessageAndDiagnosesAnyFile()
        {
            byte[] data = Samples.Mazda();
            Assert.Throws<InvalidDataException>(() => MazdaRemapProcessor.Process(data));
            Assert.Throws<InvalidDataException>(() => MazdaRemapProcessor.Process(new byte[1000]));
            Assert.Contains("295", MazdaRemapProcessor.Diagnose(data));
        }

        static object[] Layouts()
        {
            var type = typeof(Wire).Assembly.GetType("TortaTra.MitsubishiStructuralLayouts");
            return ((Array)type.GetField("Layouts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Cast<object>().ToArray();
        }

        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        /// <summary>Places a layout's prefix, codes, three zero tables and suffix at start.</summary>
        static void Place(byte[] data, object layout, int start)
        {
            var codes = Field<ushort[]>(layout, "Codes"); var prefix = Field<byte[]>(layout, "Prefix"); var suffix = Field<byte[]>(layout, "Suffix");
            Array.Copy(prefix, 0, data, start - prefix.Length, prefix.Length);
            for (int i = 0; i < codes.Length; i++) { data[start + i * 2] = (byte)(codes[i] >> 8); data[start + i * 2 + 1] = (byte)codes[i]; }
            Array.Copy(suffix, 0, data, start + 8 * codes.Length, suffix.Length);
        }

        [Fact]
        public void MitsubishiLayoutIsFoundOrReportedMissing()
        {
            var data = new byte[0x10000];
            Place(data, Layouts()[0], 0x1000);
            string found = MitsubishiAxisDetector.Inspect(data);
            Assert.Contains("0x1000", found);
            Assert.Contains(Field<ushort[]>(Layouts()[0], "Codes").Length + " แถว", found);
            Assert.Contains("ไม่พบ", MitsubishiAxisDetector.Inspect(new byte[0x10000]));
        }

        [Fact]
        public void ASecondMitsubishiLayoutIsReportedNotChosen()
        {
            var data = new byte[0x10000];
            Place(data, Layouts()[0], 0x1000);
            Place(data, Layouts()[1], 0x8000);
            Assert.Contains("มากกว่าหนึ่งชุด", MitsubishiAxisDetector.Inspect(data));
        }
    }
}
