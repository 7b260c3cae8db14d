using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaTra {
public static partial class MazdaDieselS55W {
    public const string ModuleName = "MAZDA SKYACTIVE ดีเซล 3.75MB";
    public const string Note = "ตารางสุดท้ายผูกตามแถว DTC ตามผู้ใช้ระบุ • ยังไม่ยืนยันความสัมพันธ์";
    static readonly int[] Widths;
    static readonly Layout[] Layouts;
    static readonly Template[] Templates;
    static readonly byte[][] Erased3793Tables;
    /// <summary>
    /// The tables are derived from MazdaDieselOriginals' factory references: one layout per
    /// distinct Starts, with table 5 read as big-endian codes, and one template per reference
    /// holding its tables 0 to 4. Prefix and suffix bytes are not known, so they stay empty.
    /// </summary>
    static MazdaDieselS55W() {
        Widths = MazdaDieselOriginals.Widths;
        var layouts = new List<Layout>();
        var templates = new List<Template>();
        foreach (var reference in MazdaDieselOriginals.References) {
            var index = layouts.FindIndex(l => l.Starts.SequenceEqual(reference.Starts));
            if (index < 0) {
                var table = reference.Tables[5];
                layouts.Add(new Layout { Rows = reference.Rows, Starts = reference.Starts,
                    Codes = Enumerable.Range(0, reference.Rows).Select(row => table[row * 2] * 256 + table[row * 2 + 1]).ToArray() });
                index = layouts.Count - 1;
            }
            templates.Add(new Template { Layout = index, Tables = reference.Tables.Take(5).ToArray(), Prefix = new byte[0], Suffix = new byte[0] });
        }
        Layouts = layouts.ToArray();
        Templates = templates.ToArray();
        Erased3793Tables = MazdaDieselOriginals.References.First(r => r.Software == "S51K-188K2-H").Tables;
    }
    static bool Equal(byte[] data, int start, byte[] reference) {
        for (var i = 0; i < reference.Length; i++) if (data[start + i] != reference[i]) return false;
        return true;
    }
    static MazdaDieselMatch FindErased3793(byte[] data) {
        var layout = Layouts[0];
        for (var table = 0; table < Widths.Length; table++) for (var row = 0; row < layout.Rows; row++) {
            var residual = true;
            var zero = true;
            for (var byteIndex = 0; byteIndex < Widths[table]; byteIndex++) {
                var value = data[layout.Starts[table] + row * Widths[table] + byteIndex];
                residual &= value == Erased3793Tables[table][row * Widths[table] + byteIndex];
                zero &= value == 0;
            }
            if (!residual && !zero) return null;
        }
        var normalized = (byte[])data.Clone();
        for (var table = 0; table < Widths.Length; table++) Array.Clear(normalized, layout.Starts[table], layout.Rows * Widths[table]);
        if (!MazdaDpfProcessor.Normalize3793(normalized)) return null;
        if (Wire.Hash(normalized) != "4c83830d53391cd5800a2b5db0bc32fad2735d04c42773863e30460f4bfa6d6e") return null;
        return new MazdaDieselMatch {
            Rows = layout.Rows, Starts = (int[])layout.Starts.Clone(), Codes = (int[])layout.Codes.Clone(),
            Software = "S51K-188K2-H / erased DTC axis / reference H 3793"
        };
    }
    public static MazdaDieselMatch Find(byte[] data) {
        if (data == null || data.Length != 0x3C0000) return null;
        Layout chosen = null;
        foreach (var t in Templates) {
            var l = Layouts[t.Layout];
            if (!Equal(data, l.Starts[0] - 16, t.Prefix) || !Equal(data, l.Starts[2] + l.Rows * 2, t.Suffix)) continue;
            var ok = true; var ranks = 0;
            for (var r = 0; r < l.Rows; r++) {
                var code = data[l.Starts[5] + r * 2] * 256 + data[l.Starts[5] + r * 2 + 1];
                if (code != 0 && code != l.Codes[r]) { ok = false; break; }
                if (code != 0) ranks++;
            }
            if (!ok || ranks < l.Rows / 3) continue;
            for (var ti = 0; ti < 5 && ok; ti++) for (var r = 0; r < l.Rows; r++) {
                var fill = true; var zero = true;
                for (var i = 0; i < Widths[ti]; i++) {
                    var v = data[l.Starts[ti] + r * Widths[ti] + i];
                    fill &= v == t.Tables[ti][r * Widths[ti] + i];
                    zero &= v == 0;
                }
                if (!fill && !zero) { ok = false; break; }
            }
            if (!ok) continue;
            if (chosen != null && chosen != l) throw new InvalidDataException("พบตาราง Mazda ดีเซลมากกว่าหนึ่งรูปแบบ");
            chosen = l;
        }
        if (chosen == null) return FindErased3793(data);
        var match = Regex.Match(Encoding.ASCII.GetString(data), @"S[A-Z0-9]{3}-188K2-[A-Z]");
        return new MazdaDieselMatch { Rows = chosen.Rows, Starts = (int[])chosen.Starts.Clone(),
            Codes = (int[])chosen.Codes.Clone(), Software = match.Success ? match.Value : "Mazda SKYACTIV-D / matched table structure" };
    }
    public static bool Matches(byte[] data) { return Find(data) != null; }
    public static int[] CodesFor(byte[] data) {
        var found = Find(data);
        if (found == null) throw new InvalidDataException("ไม่พบแม่แบบตาราง Mazda ดีเซลที่รองรับ");
        return found.Codes;
    }
    public static ProcessResult Process(byte[] data, string group) {
        MazdaSystemGroups.Validate(group);
        var found = Find(data);
        if (found == null) throw new InvalidDataException("ไม่พบแม่แบบตาราง Mazda ดีเซลที่รองรับ");
        var output = (byte[])data.Clone();
        for (var row = 0; row < found.Rows; row++) if (MazdaSystemGroups.Includes(group, found.Codes[row]))
            for (var table = 0; table < Widths.Length; table++) Array.Clear(output, found.Starts[table] + row * Widths[table], Widths[table]);
        // The check reads the input's code column, which already passed Find's rank count, so
        // clearing many code rows does not fail it.
        var check = (byte[])output.Clone(); Array.Copy(data, found.Starts[5], check, found.Starts[5], found.Rows * Widths[5]);
        var verify = Find(check);
        if (verify == null || !verify.Starts.SequenceEqual(found.Starts) || !verify.Codes.SequenceEqual(found.Codes))
            throw new InvalidDataException("ตรวจขอบเขตตารางหลังแก้ไม่ผ่าน");
        return new ProcessResult { Bytes = output, Ecu = found.Software, OriginalHash = Wire.Hash(data), TargetHash = Wire.Hash(output) };
    }
}
}
