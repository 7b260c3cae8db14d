/*
 * Keeps a file library on disk: an XML catalog of entries plus payload copies in a files folder,
 * with a dialog that collects metadata for each import. Store loads the catalog when it is
 * constructed. Import copies a source file to a GUID-named payload, checks it by SHA-256 and saves
 * the catalog. Export checks a payload's hash, copies it out and checks the copy again. The
 * in-memory Catalog is the shared state; an entry joins it only after its payload copy matches the
 * source, and is removed again if saving fails.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace TortaTra
{
    /// <summary>
    /// One catalog record, written by XmlSerializer as public fields. Store.Import fills Id, Blob,
    /// Name, Hash, Size and Added, and MetadataDialog supplies the rest. Hash is the lowercase hex
    /// SHA-256 of the payload.
    /// </summary>
    public class Entry
    {
        public string Id;
        public string Brand;
        public string Model;
        public string Year;
        public string Engine;
        public string Ecu;
        public string Software;
        public string Category;
        public string Notes;
        public string Name;
        public string Blob;
        public string Hash;
        public string Added;
        public long Size;
    }

    public class Catalog { public List<Entry> Files = new List<Entry>(); }

    public class Store
    {
        public readonly string Root;
        public Catalog Catalog;
        string Index => Path.Combine(Root, "catalog.xml");

        /// <summary>
        /// Root is made absolute so Within compares full paths. The files folder is created on
        /// every construction. An existing catalog.xml that deserializes to null or to a null list
        /// throws InvalidDataException instead of falling back to an empty catalog.
        /// </summary>
        public Store(string root)
        {
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Path.Combine(Root, "files"));
            if (File.Exists(Index))
            {
                using (var s = File.OpenRead(Index))
                    Catalog = (Catalog)new XmlSerializer(typeof(Catalog)).Deserialize(s);
                if (Catalog == null || Catalog.Files == null)
                    throw new InvalidDataException("ฐานข้อมูลไม่สมบูรณ์");
            }
            else
            {
                Catalog = new Catalog();
            }
        }

        /// <summary>
        /// BitConverter gives dash-separated uppercase pairs such as "AB-CD", so dashes are removed
        /// and case lowered to give the 64-character form stored in Entry.Hash.
        /// </summary>
        public static string Hash(string file)
        {
            using (var s = File.OpenRead(file))
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        public static bool Within(string path, string root)
        {
            // Trailing separators are trimmed so "C:\a\" and "C:\a" compare equal; the separator
            // added in the StartsWith test stops "C:\ab" counting as inside "C:\a". The system's
            // own separator is used, so the test also holds for "/" paths under Mono.
            var p = Path.GetFullPath(path).TrimEnd('\\', Path.DirectorySeparatorChar);
            var r = Path.GetFullPath(root).TrimEnd('\\', Path.DirectorySeparatorChar);
            return p.Equals(r, StringComparison.OrdinalIgnoreCase) ||
                   p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public string Payload(Entry e)
        {
            // Blob must be a bare file name. Path.GetFileName keeps only the last segment, so
            // "..\x" or "sub\x" no longer equal themselves and are rejected, and the result stays
            // directly under files.
            if (string.IsNullOrEmpty(e.Blob) || Path.GetFileName(e.Blob) != e.Blob)
                throw new InvalidDataException("ตำแหน่งไฟล์ไม่ถูกต้อง");
            return Path.Combine(Root, "files", e.Blob);
        }

        public void Save()
        {
            // The catalog is serialized to catalog.xml.tmp and flushed to disk first. File.Replace
            // then swaps it in and keeps the previous index as catalog.xml.bak, so a failed write
            // leaves the old index in place. On first save there is no index to replace, so a move
            // is used instead. The finally removes any leftover temp file.
            var tmp = Index + ".tmp";
            try
            {
                using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(Catalog)).Serialize(s, Catalog); s.Flush(true);
                }
                if (File.Exists(Index)) File.Replace(tmp, Index, Index + ".bak");
                else File.Move(tmp, Index);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        public void Import(string source, Entry e)
        {
            // Empty sources are refused before any state changes.
            if (new FileInfo(source).Length == 0) throw new InvalidDataException("ไม่สามารถนำเข้าไฟล์ว่างได้");
            // The "N" GUID format gives 32 hex digits, so each blob is named like "<32
            // hex>.payload" whatever the source is called; the source name survives only in Name.
            // The copy uses overwrite false, so an existing payload name makes it fail.
            e.Id = Guid.NewGuid().ToString("N");
            e.Blob = e.Id + ".payload";
            e.Name = Path.GetFileName(source);
            var dest = Payload(e);
            File.Copy(source, dest, false);
            try
            {
                // Hash and size are taken from the copy, then the source is hashed again; a
                // mismatch means the two differ, and the import aborts. If Save fails, the entry
                // is removed so memory matches disk, and the outer catch deletes the payload for
                // any failure after the copy.
                e.Hash = Hash(dest);
                e.Size = new FileInfo(dest).Length;
                e.Added = DateTime.UtcNow.ToString("o");
                if (e.Hash != Hash(source)) throw new IOException("ไฟล์ต้นทางเปลี่ยนระหว่างนำเข้า กรุณาลองใหม่");
                Catalog.Files.Add(e);
                try { Save(); }
                catch { Catalog.Files.Remove(e); throw; }
            }
            catch { File.Delete(dest); throw; }
        }

        public void Export(Entry e, string dest)
        {
            // Destinations inside the store root or either of two fixed Program Files folders are
            // refused, and an existing file is refused too, so an export never overwrites.
            if (Within(dest, Root) ||
                Within(dest, @"C:\Program Files\AUTOFLASHER") ||
                Within(dest, @"C:\Program Files (x86)\AUTOFLASHER"))
                throw new IOException("กรุณาส่งออกนอกฐานข้อมูลและโฟลเดอร์ต้นแบบ");
            if (File.Exists(dest)) throw new IOException("ชื่อไฟล์นี้มีอยู่แล้ว กรุณาเลือกชื่อใหม่เพื่อไม่เขียนทับ");
            // The payload is checked against its import hash before copying. CreateNew still fails
            // if the destination appears after the File.Exists check. created is set only once the
            // destination stream is open, so the catch deletes only a file this call made. The
            // finished copy is hashed again and deleted on a mismatch.
            if (Hash(Payload(e)) != e.Hash) throw new InvalidDataException("SHA-256 ไม่ตรงกับตอนนำเข้า หยุดส่งออกเพื่อป้องกันไฟล์เสีย");
            var created = false;
            try
            {
                using (var i = File.OpenRead(Payload(e)))
                using (var o = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    i.CopyTo(o); o.Flush(true);
                }
                if (Hash(dest) != e.Hash) throw new InvalidDataException("ตรวจสอบไฟล์ส่งออกไม่ผ่าน");
            }
            catch { if (created && File.Exists(dest)) File.Delete(dest); throw; }
        }
    }

    public static class UI
    {
        /// <summary>
        /// Shared dark theme colors, used by the helpers below and by the dialog.
        /// </summary>
        public static Color Bg = Color.FromArgb(14, 15, 17), Panel = Color.FromArgb(25, 27, 30), Text = Color.FromArgb(242, 243, 245),
            Muted = Color.FromArgb(153, 158, 167), Accent = Color.FromArgb(240, 225, 30);
        public static Label Label(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Fill,
                ForeColor = Text,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }
        /// <summary>
        /// accent is passed through as the button's Primary property.
        /// </summary>
        public static Button Button(string text, bool accent = false)
        {
            return new RacingButton
            {
                Text = text,
                Primary = accent
            };
        }

        public static TextBox Input()
        {
            // Every metadata input is limited to 500 characters.
            return new TextBox { Dock = DockStyle.Fill, BackColor = Panel, ForeColor = Text, BorderStyle = BorderStyle.FixedSingle, MaxLength = 500 };
        }
    }

    /// <summary>
    /// Collects metadata for one import. Result stays null unless the save button passes
    /// validation.
    /// </summary>
    public class MetadataDialog : Form
    {
        public Entry Result;
        /// <summary>
        /// Keyed by Entry field names, which the save handler uses to look up each box.
        /// </summary>
        Dictionary<string, TextBox> fields = new Dictionary<string, TextBox>();
        ComboBox category = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };

        public MetadataDialog(string path)
        {
            Text = "TORTATRA / เพิ่มไฟล์เข้าคลัง";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Size = new Size(680, 650); MinimumSize = Size;
            StartPosition = FormStartPosition.CenterParent; BackColor = UI.Bg; ForeColor = UI.Text; Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            category.FlatStyle = FlatStyle.Flat;
            category.BackColor = UI.Panel;
            category.ForeColor = UI.Text;

            // Eleven rows: row 0 shows the source name, rows 1–7 the text fields, row 8 the
            // category, row 9 a hint and row 10 the buttons.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 11 }; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.Controls.Add(UI.Label("ไฟล์ต้นทาง"), 0, 0); var file = UI.Label(Path.GetFileName(path)); file.AutoSize = false; file.AutoEllipsis = true; file.ForeColor = UI.Accent; grid.Controls.Add(file, 1, 0);
            var keys = new[] { "Brand", "Model", "Year", "Engine", "Ecu", "Software", "Notes" };
            var labels = new[] { "ยี่ห้อ *", "รุ่นรถ *", "ปี / ช่วงปี", "เครื่องยนต์", "ECU", "Software / HW ID", "หมายเหตุ" };
            // keys[i] and labels[i] pair up by index on row i+1, so both arrays must keep the same
            // length and order.
            for (var i = 0; i < keys.Length; i++) { grid.Controls.Add(UI.Label(labels[i]), 0, i + 1); var t = UI.Input(); fields.Add(keys[i], t); grid.Controls.Add(t, 1, i + 1); }
            // DropDownList with index 0 selected means Category is always one of these four
            // values, with ORI as the default.
            category.Items.AddRange(new object[] { "ORI", "TUNE", "EGR OFF", "OTHER" }); category.SelectedIndex = 0;
            grid.Controls.Add(UI.Label("ประเภท *"), 0, 8); grid.Controls.Add(category, 1, 8);
            var hint = UI.Label("คัดลอกข้อมูลเดิมเข้าคลัง • ยังไม่แปลงหรือถอดรหัสไฟล์"); hint.ForeColor = UI.Muted; grid.Controls.Add(hint, 0, 9); grid.SetColumnSpan(hint, 2);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var save = UI.Button("บันทึกเข้าคลัง", true); var cancel = UI.Button("ยกเลิก", false); cancel.DialogResult = DialogResult.Cancel;
            save.Click += delegate (object sender, EventArgs e)
            {
                // Brand and Model are required, and whitespace-only text counts as empty. The
                // dialog stays open after the message.
                if (fields["Brand"].Text.Trim() == "" || fields["Model"].Text.Trim() == "")
                { MessageBox.Show(this, "กรุณาระบุยี่ห้อและรุ่นรถ"); return; }
                // Only user-entered fields are set here; Import fills in the identity, hash and
                // file details.
                Result = new Entry
                {
                    Brand = fields["Brand"].Text.Trim(),
                    Model = fields["Model"].Text.Trim(),
                    Year = fields["Year"].Text.Trim(),
                    Engine = fields["Engine"].Text.Trim(),
                    Ecu = fields["Ecu"].Text.Trim(),
                    Software = fields["Software"].Text.Trim(),
                    Notes = fields["Notes"].Text.Trim(),
                    Category = category.Text
                };
                DialogResult = DialogResult.OK; Close();
            };
            buttons.Controls.Add(save); buttons.Controls.Add(cancel); grid.Controls.Add(buttons, 0, 10); grid.SetColumnSpan(buttons, 2);
            // Rows 0–8 are fixed at 42 pixels, the hint row takes the remaining height and the
            // button row gets 50 pixels.
            for (var i = 0; i < 9; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            // Enter triggers save. Escape closes with DialogResult.Cancel and leaves Result null.
            Controls.Add(grid); AcceptButton = save; CancelButton = cancel;
        }
    }
}
