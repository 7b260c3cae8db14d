/*
 * Dialog that turns an original BIN and its tuned counterpart into a saved .py patch file. The
 * file rows store the chosen paths and prefill the ECU and stage fields from file names. Create
 * checks the stage name, reads both files through PatchCodec.ReadBin and builds the source with
 * PatchCodec.Create. It then asks for a save path, writes the file with PatchCodec.Save and, if
 * the checkbox is ticked, passes the saved path, ECU and stage to the importer supplied to the
 * constructor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TortaTra
{
    public class PatchBuilderDialog : Form
    {
        /// <summary>
        /// Callback given the saved file path, trimmed ECU text and trimmed stage name, in that
        /// order.
        /// </summary>
        readonly Action<string, string, string> onImport;
        readonly TextBox original = UI.Input();
        readonly TextBox tuned = UI.Input();
        readonly TextBox ecu = UI.Input();
        readonly TextBox stage = UI.Input();
        readonly Label report = UI.Label("เลือกไฟล์ออริและไฟล์จูนที่มีขนาดเท่ากัน");
        readonly CheckBox import = new CheckBox { Text = "เพิ่มไฟล์ .py ที่สร้างแล้วเข้าคลังด้วย", Checked = true, AutoSize = true, ForeColor = UI.Text };

        public PatchBuilderDialog(Action<string, string, string> importer)
        {
            onImport = importer;
            Text = "TORTATRA / สร้างแพตช์ .py";
            Size = new Size(820, 610);
            MinimumSize = Size;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = UI.Bg;
            ForeColor = UI.Text;
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The window icon is taken from the running executable's own file.
            Icon = Icon.ExtractAssociatedIcon(typeof(MainWindow).Assembly.Location);

            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 3,
                RowCount = 9
            };
            // Three columns: fixed 120 px labels, stretching fields and fixed 144 px pick buttons.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 144F));
            Label title = UI.Label("BIN → PY  /  สร้างไฟล์ส่วนต่าง");
            title.Font = new Font("Segoe UI", 20F, FontStyle.Bold);
            title.ForeColor = UI.Accent;
            table.Controls.Add(title, 0, 0);
            table.SetColumnSpan(title, 3);
            Label hint = UI.Label("ใช้ไฟล์จูนที่เตรียมไว้แล้ว • ตรวจประกอบกลับเทียบทุกไบต์ก่อนบันทึก");
            hint.ForeColor = UI.Muted;
            table.Controls.Add(hint, 0, 1);
            table.SetColumnSpan(hint, 3);
            original.ReadOnly = tuned.ReadOnly = true;
            AddFileRow(table, "ออริ BIN", original, 2);
            AddFileRow(table, "ไฟล์จูน BIN", tuned, 3);
            table.Controls.Add(UI.Label("เบอร์ ECU"), 0, 4); table.Controls.Add(ecu, 1, 4); table.SetColumnSpan(ecu, 2);
            table.Controls.Add(UI.Label("ชื่อ Stage"), 0, 5); table.Controls.Add(stage, 1, 5); table.SetColumnSpan(stage, 2); stage.Text = "STAGE1";
            table.Controls.Add(import, 1, 6); table.SetColumnSpan(import, 2);
            report.AutoSize = false; report.TextAlign = ContentAlignment.TopLeft; report.ForeColor = UI.Muted;
            table.Controls.Add(report, 0, 7); table.SetColumnSpan(report, 3);
            // Right-to-left flow puts the first-added control, the build button, at the far right.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button build = UI.Button("สร้างและบันทึก .py", true); build.Width = 190; build.Click += Create;
            Button close = UI.Button("ปิด", false); close.Click += delegate { Close(); };
            buttons.Controls.Add(build); buttons.Controls.Add(close);
            table.Controls.Add(buttons, 0, 8); table.SetColumnSpan(buttons, 3);
            // Rows 0 to 6 get fixed heights in this order, row 7 (the report) takes all remaining
            // height and row 8 holds the 50 px button bar.
            foreach (int height in new[] { 54, 44, 54, 54, 46, 46, 40 }) table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            Controls.Add(table);
        }

        void AddFileRow(TableLayoutPanel table, string title, TextBox field, int row)
        {
            table.Controls.Add(UI.Label(title), 0, row);
            table.Controls.Add(field, 1, row);
            Button pick = UI.Button("เลือกไฟล์", false);
            pick.Dock = DockStyle.Top;
            pick.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "BIN files (*.bin)|*.bin|All files (*.*)|*.*", CheckFileExists = true })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    field.Text = dialog.FileName;
                    // The ECU box is filled from the original file name only when empty, e.g.
                    // "ABC123.bin" gives "ABC123", so typed text is kept; the stage name is always
                    // replaced by the tuned file name.
                    if (field == original && ecu.Text.Length == 0) ecu.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
                    if (field == tuned) stage.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
                }
            };
            table.Controls.Add(pick, 2, row);
        }

        void Create(object sender, EventArgs e)
        {
            try
            {
                // The trimmed stage must be 1 to 64 letters, digits, underscores or hyphens, so "
                // STAGE1 " passes; it is checked before reading files because it becomes part of
                // the default file name.
                if (!Regex.IsMatch(stage.Text.Trim(), @"\A[A-Za-z0-9_-]{1,64}\z")) throw new InvalidDataException("ชื่อ Stage ใช้ A-Z, 0-9, _ หรือ - ไม่เกิน 64 ตัว");
                UseWaitCursor = true;
                // Both files are read before anything is built, so a read failure stops here and
                // is reported by the outer catch.
                byte[] originalBytes = PatchCodec.ReadBin(original.Text), tunedBytes = PatchCodec.ReadBin(tuned.Text);
                int count;
                string source = PatchCodec.Create(originalBytes, tunedBytes, ecu.Text.Trim(), out count);
                // Default name is stage, "_CRC" and the CRC text of the original bytes, e.g.
                // STAGE1_CRC<crc>.py.
                using (SaveFileDialog dialog = new SaveFileDialog { Title = "บันทึกแพตช์เป็นชื่อใหม่", Filter = "Python patch (*.py)|*.py", DefaultExt = "py", AddExtension = true, FileName = stage.Text.Trim() + "_CRC" + PatchCodec.Crc(originalBytes) + ".py" })
                {
                    // Cancelling returns without saving; the finally block still clears the wait
                    // cursor.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    PatchCodec.Save(dialog.FileName, source, original.Text, tuned.Text);
                    // The size shown after the arrow is the saved .py file length, not the tuned
                    // BIN size.
                    report.Text = string.Format("บันทึกสำเร็จ • {0:N0} จุด • {1:N0} → {2:N0} bytes\r\nตรวจประกอบกลับตรงกับไฟล์จูนทุกไบต์\r\n{3}", count, originalBytes.Length, new FileInfo(dialog.FileName).Length, dialog.FileName);
                    if (import.Checked)
                    {
                        // Import failure gets its own catch so the success report stays and only a
                        // warning is shown about the file already saved.
                        try { onImport(dialog.FileName, ecu.Text.Trim(), stage.Text.Trim()); }
                        catch (Exception ex) { MessageBox.Show(this, "สร้างไฟล์ .py สำเร็จแล้ว แต่เพิ่มเข้าคลังไม่สำเร็จ:\n" + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "สร้างแพตช์ไม่สำเร็จ", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { UseWaitCursor = false; }
        }
    }
}
