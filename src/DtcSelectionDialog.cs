/*
 * Builds a modal dialog where the user marks catalog DTC entries ON or OFF before the caller uses
 * the result. The constructor seeds one DtcTogglePlan from the seed arrays, lays out a header,
 * summary, search box, bulk buttons, grid, details box and footer, and wires handlers that all
 * edit that same plan. refresh rebuilds the grid rows from the search text and then calls update,
 * which recounts pending changes, restyles any preset buttons and repaints the grid. The toggle
 * column is drawn from the plan at paint time. Apply copies the plan's ON and OFF code lists into
 * the public fields and closes with OK when allowed.
 */
namespace TortaTra {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Windows.Forms;

	public class DtcSelectionDialog : Form {
		/// <summary>
		/// Results for the caller. They stay empty arrays until apply is clicked, so they are
		/// meaningful only after the dialog returns OK.
		/// </summary>
		public int[] OnCodes = new int[0], OffCodes = new int[0];
		/// <summary>
		/// selectionOnly lets apply close the dialog even with no pending change and relabels it.
		/// preset is applied only for the family handled by the flag computed below.
		/// </summary>
		public DtcSelectionDialog(DtcCatalog catalog, string preset = null, bool selectionOnly = false, int[] seedOn = null, int[] seedOff = null) {
			Text = "TORTATRA / DTC CONTROL"; Size = new Size(1160, 820); MinimumSize = new Size(760, 480);
			StartPosition = FormStartPosition.CenterParent; BackColor = UI.Bg; ForeColor = UI.Text; Font = new Font("Segoe UI", 11.0f);
			bool nissan = catalog.Family == "NISSAN-HITACHI-H70582";
			// One delegate decides whether a code belongs to a preset group. The preset buttons,
			// the completion check in update and the preset argument all use it, so they agree on
			// group membership.
			Func<int,string,bool> includes = (c,g) => nissan ? Sid209Groups.NissanIncludes(c,g) : Sid209Groups.Includes(c,g);
			// Maps a group key to its caption. Keys without a special case fall back to the key
			// followed by OFF.
			Func<string,string> presetLabel = g => nissan ? (g == "ALL" ? "CAT + O2 + EGR OFF" : g + " OFF") : (g == "BOTH" ? "EGR + GLOW PLUG OFF" : g == "GLOWPLUG" ? "GLOW PLUG DTC OFF" : g + " OFF");
			var plan = new DtcTogglePlan();
			// Seeds the plan from codes chosen earlier. OFF is applied after ON, so a code listed
			// in both seed arrays ends up OFF.
			foreach (var seeded in catalog.Entries) {
				if (seedOn != null && Array.Exists(seedOn, c => c == seeded.Code)) plan.Set(seeded, true);
				if (seedOff != null && Array.Exists(seedOff, c => c == seeded.Code)) plan.Set(seeded, false);
			}
			var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 };
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			// These starting heights are overwritten at once by resizeDtc, which resets rows 0 to
			// 3, 5 and 6. Only the percent row keeps this style.
			foreach (int h in new int[] { 144, 44, 66, 76 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 98));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
			Controls.Add(layout);
			layout.Controls.Add(new BrandHeader { ClientMode = true, DisplayTitle = "DTC CONTROL", DisplaySubtitle = "จัดการรหัสข้อผิดพลาด DTC • เปิด–ปิดรายรหัสก่อนส่งออกไฟล์" }, 0, 0);
			// The summary chains a brand prefix chosen by family, a family label, the entry count
			// and a capability note. The note depends on the entries: any CanRestore gives the
			// reference note, otherwise any CanDisable gives the OFF-only note, otherwise the
			// view-only note.
			var summary = new Label { Dock = DockStyle.Fill, Text = (catalog.Family == "SUZUKI-SWIFT" ? "SUZUKI Swift • " + catalog.Entries.Length + " รายการ • DTC OFF" : ((catalog.Family == "FORD-FIESTA-ECOSPORT" || catalog.Family == "FORD-SID208" || catalog.Family == "FORD-SID209" ? "FORD / " : (catalog.Family == "NISSAN-HITACHI-H70582" || catalog.Family == "NISSAN-NAVARA-D40-SH7058" || catalog.Family == "NISSAN-NP300-SH7059" ? "NISSAN / " : (catalog.Family == "MAZDA" ? "MAZDA / " : (catalog.Family == "MITSUBISHI-DENSO-157" ? "MITSUBISHI / " : (catalog.Family == "TOYOTA-DENSO-GEN1" ? "TOYOTA / " : ((catalog.Family.StartsWith("HINO-", StringComparison.Ordinal) ? "HINO / " : "ISUZU  /  ")))))))) + (catalog.Family == "U1" ? "EURO 1" : (catalog.Family == "U2-U5 1.9" ? "EURO 2–5" : catalog.Family)) + "     •     " + catalog.Entries.Length + " รายการ     •     " + ((catalog.Entries.Any(e => e.CanRestore)) ? "มีออริอ้างอิง" : (catalog.Entries.Any(e => e.CanDisable) ? "OFF ได้ / ยังไม่มีออริสำหรับ ON" : "ตรวจรายการเท่านั้น / ยังไม่ยืนยันการปิด DTC"))), ForeColor = UI.Accent, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 11.0f, FontStyle.Bold), Margin = new Padding(4, 0, 0, 0) };
			layout.Controls.Add(summary, 0, 1);
			var note = UI.Label("เปิด–ปิดรหัสข้อผิดพลาด DTC\nกดสวิตช์ด้านซ้ายเพื่อสลับ • เขียว ON / แดง OFF / ส้ม ปิดบางแถว • Ctrl / Shift เลือกหลายรายการ"); note.ForeColor = UI.Muted; note.Font = new Font("Segoe UI", 11.0f); layout.Controls.Add(note, 0, 2);
			var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 }; top.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			for (int i = 0; i < 3; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
			var search = new TextBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(30, 32, 36), ForeColor = UI.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11.0f), Margin = new Padding(0, 2, 8, 0) };
			var all = UI.Button("เลือกทั้งหมดที่แสดง", false);
			var on = UI.Button("ON ที่เลือกทั้งหมด", false);
			var off = UI.Button("OFF ที่เลือกทั้งหมด", false); on.ForeColor = Color.MediumSpringGreen; off.ForeColor = Color.Salmon;
			// For these families only OFF is offered, so bulk ON is disabled and the hint text
			// changes.
			if (catalog.Family == "SUZUKI-SWIFT" || catalog.Family == "FORD-FIESTA-ECOSPORT" || catalog.Family == "NISSAN-NAVARA-D40-SH7058") { on.Enabled = false; note.Text = "เลือก DTC ที่ต้องการปิด • ยืนยันรายการ แล้วกดบันทึกส่ง Server"; }
			// When no entry can be disabled, both bulk buttons are turned off. This runs after the
			// family check, so its note text wins.
			if (!catalog.Entries.Any(e => e.CanDisable)) { off.Enabled = false; on.Enabled = false; note.Text = "ตรวจรายการ DTC เท่านั้น • ยังไม่ยืนยันตำแหน่งสำหรับเปิดหรือปิด"; }
			var searchCard = new RacingCard { Dock = DockStyle.Fill, Padding = new Padding(8, 2, 8, 2), Margin = new Padding(0, 0, 8, 0) };
			var searchLabel = new Label { Text = "ค้นหา DTC  •  พิมพ์รหัส เช่น P0090 หรือคำอธิบาย", Dock = DockStyle.Top, Height = 18, Font = new Font("Segoe UI", 8.0f), ForeColor = UI.Muted };
			search.Dock = DockStyle.Bottom; search.BorderStyle = BorderStyle.None; search.BackColor = UI.Panel; search.AccessibleName = "ค้นหารหัส DTC หรือคำอธิบาย";
			searchCard.Controls.Add(search); searchCard.Controls.Add(searchLabel); top.Controls.Add(searchCard, 0, 0); top.Controls.Add(all, 1, 0); top.Controls.Add(on, 2, 0); top.Controls.Add(off, 3, 0);
			foreach (Control c in top.Controls) c.Dock = DockStyle.Fill;
			layout.Controls.Add(top, 0, 3);
			var grid = new DataGridView { Name = "DtcGrid", Dock = DockStyle.Fill, BackgroundColor = UI.Bg, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, ReadOnly = true, MultiSelect = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, EnableHeadersVisualStyles = false };
			grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "code", HeaderText = "DTC", FillWeight = 18 });
			grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "description", HeaderText = "ชื่อ DTC / คำอธิบาย", FillWeight = 90 });
			grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "original", HeaderText = "สถานะในไฟล์", FillWeight = 24 });
			grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "toggle", HeaderText = "เปิด / ปิด", FillWeight = 22 });
			grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "sequence", HeaderText = "ลำดับ", Width = 70, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
			// The toggle column is hidden when no entry can change either way.
			if (!catalog.Entries.Any(e => e.CanDisable || e.CanRestore)) grid.Columns[3].Visible = false;
			// Shows the columns in this order: toggle, sequence, code, description, file status.
			// The column indexes used elsewhere stay the insertion order.
			grid.Columns[3].DisplayIndex = 0; grid.Columns[4].DisplayIndex = 1; grid.Columns[0].DisplayIndex = 2; grid.Columns[1].DisplayIndex = 3; grid.Columns[2].DisplayIndex = 4;
			foreach(int i in new int[] { 0, 2, 3 }){grid.Columns[i].AutoSizeMode=DataGridViewAutoSizeColumnMode.None; grid.Columns[i].Width=i==2?160:i==0?130:150;}
			grid.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
			// Sorting is disabled, so rows always appear in the catalog order in which refresh
			// adds them.
			foreach(DataGridViewColumn c in grid.Columns)c.SortMode=DataGridViewColumnSortMode.NotSortable;
			grid.RowTemplate.Height=58; grid.ColumnHeadersHeight=46; grid.BorderStyle=BorderStyle.None; grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal; grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None; grid.GridColor=Color.FromArgb(43,45,48); grid.AllowUserToResizeRows=false; grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(27,29,32); grid.DefaultCellStyle.Padding=new Padding(12,0,8,0); grid.Columns[0].DefaultCellStyle.Font=new Font("Consolas", 14.0f, FontStyle.Bold); grid.Columns[0].DefaultCellStyle.ForeColor=UI.Accent; grid.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",10.0f,FontStyle.Bold); grid.DefaultCellStyle.BackColor=Color.FromArgb(23,25,28); grid.DefaultCellStyle.ForeColor=Color.White; grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(63,60,30); grid.DefaultCellStyle.SelectionForeColor=Color.White; grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(34,36,39); grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
			layout.Controls.Add(grid, 0, 4);
			var details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = UI.Bg, ForeColor = UI.Text };
			var detailsCard = new RacingCard { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8), Margin = new Padding(0, 10, 0, 8) }; details.BorderStyle = BorderStyle.None; details.BackColor = UI.Panel; details.Font = new Font("Segoe UI",10.0f); detailsCard.Controls.Add(details); layout.Controls.Add(detailsCard, 0, 5);
			var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 }; bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
			// Families with server saving get a save-and-send caption. selectionOnly then
			// overrides it with a confirm caption.
			var apply = UI.Button((catalog.Family == "FORD-SID209" || catalog.Family == "FORD-SID208" || nissan) ? "บันทึก / ส่งให้ Server" : "ใช้การเปลี่ยนแปลง", true); if (selectionOnly) apply.Text = "ยืนยันรายการ DTC"; apply.Name = "DtcSaveSelection"; apply.Width = 280;
			// With CancelButton set, Esc closes the dialog with Cancel and leaves OnCodes and
			// OffCodes untouched.
			var cancel = UI.Button("ยกเลิก", false); cancel.Width = 140; cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
			var count = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = UI.Text, Padding = new Padding(6), Font = new Font("Segoe UI", 9.0f) };
			apply.Dock = DockStyle.Fill; cancel.Dock = DockStyle.Fill;
			bottom.Controls.Add(apply); bottom.Controls.Add(cancel); bottom.Controls.Add(count); layout.Controls.Add(bottom, 0, 6);
			Action resizeDtc = () => {
				// Any client height under 800 switches to the shorter header, note and details
				// rows.
				bool compact = ClientSize.Height < 800;
				layout.Padding = new Padding(12);
				layout.RowStyles[0].Height = compact ? 76 : 112; layout.RowStyles[1].Height = 40; layout.RowStyles[2].Height = compact ? 48 : 60; layout.RowStyles[3].Height = 54; layout.RowStyles[5].Height = compact ? 68 : 98; layout.RowStyles[6].Height = 56;
				// A new Font is created only when the size is not already 9, so repeated resize
				// events do not build a font each time.
				foreach(Button b in new[]{all,on,off}){b.MinimumSize=new Size(90, 38); if(Math.Abs(b.Font.Size-9F)>0.1F)b.Font=new Font("Segoe UI",9F,FontStyle.Bold);}
				foreach(int i in new[]{0,2,3})grid.Columns[i].Width=i==2?110:i==0?100:120; grid.Columns[4].Width=52; if(Math.Abs(summary.Font.Size-9F)>0.1F)summary.Font=new Font("Segoe UI",9F,FontStyle.Bold);
			};
			// Runs once now, so the compact sizes apply before the first paint, and again on every
			// client resize.
			ClientSizeChanged += (sender, e) => resizeDtc(); resizeDtc();
			var presetButtons = new Dictionary<string, Button>();
			// Recomputes everything that depends on the plan. Each handler that changes the plan
			// calls this directly or through refresh.
			Action update = () => {
				foreach (var pair in presetButtons) {
					var matched = catalog.Entries.Where(e => includes(e.Code, pair.Key)).ToArray();
					// A preset counts as complete only when it matches at least one entry and
					// every match is planned OFF. For example, three matches with two OFF and one
					// partial are not complete.
					bool complete = matched.Length > 0 && matched.All(e => plan.State(e) == false);
					pair.Value.Enabled = matched.Length > 0;
					pair.Value.Text = (matched.Length == 0 ? "ไม่พบรหัส • " : (complete ? "✓ " : "")) + presetLabel(pair.Key);
					pair.Value.ForeColor = complete ? Color.MediumSpringGreen : UI.Text;
				}
				int changedOn = plan.Codes(true).Length, changedOff = plan.Codes(false).Length;
				count.Text = "รอใช้: ON " + changedOn + " / OFF " + changedOff + " รหัส • * = เปลี่ยนจากไฟล์";
				// Without selectionOnly, apply stays disabled until at least one code is pending
				// ON or OFF.
				apply.Enabled = selectionOnly || changedOn + changedOff > 0;
				// Toggle pills are painted from the plan in CellPainting, so the grid must repaint
				// to show the new states.
				grid.Invalidate();
			};
			// Rebuilds every row from the catalog. An empty search text matches all entries,
			// because IndexOf with an empty string returns 0.
			Action refresh = () => {
				grid.Rows.Clear();
				foreach (var e in catalog.Entries) {
					// Search compares the entry text, the Thai description and the English text,
					// ignoring case. The code is split into a letter from the top two bits, a
					// digit from the next two bits and three hex digits. For example, 0x0090 gives
					// P0090 and 0x4123 gives C0123. Negative codes show as ????. The sequence
					// value is the 1-based catalog position, not the position among filtered rows.
					if ((e.ToString() + " " + e.DescriptionThai + " " + e.OriginalEnglish).IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) { var code = e.Code >= 0 ? "PCBU"[e.Code >> 14].ToString() + ((e.Code >> 12) & 3).ToString() + (e.Code & 0x0FFF).ToString("X3") : "????"; int row = grid.Rows.Add(code, e.DescriptionThai, e.Status, "", Array.IndexOf(catalog.Entries, e) + 1); grid.Rows[row].Tag = e; }
				}
				// Clearing CurrentCell before setting it to the first cell makes the current row
				// change even when row 0 was already current, so the details box refreshes.
				if (grid.Rows.Count > 0) { grid.CurrentCell = null; grid.CurrentCell = grid.Rows[0].Cells[0]; }
				// Selection is cleared after the rebuild, so bulk ON and OFF act only on rows the
				// user picks afterwards.
				grid.ClearSelection();
				update();
			};
			// For these families, bulk ON is disabled and the hint note is replaced in row 2 by a
			// panel of preset group buttons.
			if (catalog.Family == "FORD-SID209" || catalog.Family == "FORD-SID208" || nissan) {
				on.Enabled = false; on.ForeColor = UI.Muted;
				layout.Controls.Remove(note); note.Dispose();
				var presets = new FlowLayoutPanel { Dock = DockStyle.Fill }; var groups = nissan ? new string[] { "CAT", "O2", "EGR", "ALL" } : new string[] { "EGR", "GLOWPLUG", "BOTH" };
				foreach (var group in groups) {
					string choice = group; var button = UI.Button(presetLabel(group), false); button.Name = (nissan ? "NissanPreset" : "Sid209Preset") + group; button.Width = 240; button.Height = 52; presetButtons.Add(group, button);
					// A preset marks every matching catalog entry OFF, including entries hidden by
					// the search, and then rebuilds the grid. refresh also calls update, so the
					// checkmarks refresh too.
					button.Click += (sender, e) => { foreach (var target in catalog.Entries) if (includes(target.Code, choice)) plan.Set(target, false); refresh(); };
					presets.Controls.Add(button);
				}
				Action fitPresets = () => {
					// Splits the panel width evenly with a floor of 110. For example, a 1000-wide
					// panel with four buttons gives 1000 / 4 - 10 = 240.
					int width = Math.Max(110, presets.ClientSize.Width / Math.Max(1, presets.Controls.Count) - 10);
					foreach(Control c in presets.Controls){c.Width=width;c.Height=42;c.Font=new Font("Segoe UI",9F,FontStyle.Bold);}
				};
				presets.SizeChanged += (sender, e) => fitPresets(); fitPresets();
				layout.Controls.Add(presets, 0, 2);
				count.Font = new Font("Segoe UI", 10.0f);
				summary.Text += selectionOnly ? " • ยืนยันเพื่อกลับไปเลือกฟังก์ชัน" : " • เลือกสะสม แล้วกดบันทึกส่ง Server";
			}
			// Only the toggle column is drawn by hand. Rows without a DtcEntry tag and header
			// cells keep default painting.
			grid.CellPainting += (sender, e) => {
				if (e.RowIndex < 0 || e.ColumnIndex != 3) return;
				var entry = grid.Rows[e.RowIndex].Tag as DtcEntry; if (entry == null) return;
				// Entries that can neither be disabled nor restored show a muted view-only label
				// instead of a switch.
				if (!entry.CanDisable && !entry.CanRestore) { e.PaintBackground(e.ClipBounds, true); TextRenderer.DrawText(e.Graphics, "ดูรายการ", Font, e.CellBounds, UI.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); e.Handled = true; return; }
				e.PaintBackground(e.ClipBounds, true);
				bool? state = plan.State(entry);
				// Unknown codes are grey, a null state (only some rows off) is orange, ON is green
				// and OFF is red.
				Color back = entry.Code < 0 ? Color.DimGray : !state.HasValue ? Color.FromArgb(194, 131, 34) : state.Value ? Color.FromArgb(24, 166, 106) : Color.FromArgb(218, 68, 85);
				Rectangle rect = new Rectangle(e.CellBounds.X + 10, e.CellBounds.Y + 8, e.CellBounds.Width - 20, e.CellBounds.Height - 16);
				var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
				// Build a true pill path; Graphics has no FillRounded helper.
				using (var path = new GraphicsPath()) {
					int diameter = rect.Height;
					// The left half circle sweeps from 90 to 270 degrees and the right one from
					// 270 to 90. CloseFigure joins them with straight top and bottom edges.
					path.AddArc(rect.X, rect.Y, diameter, diameter, 90F, 180F);
					path.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270F, 180F);
					path.CloseFigure();
					using (var fill = new SolidBrush(back)) g.FillPath(fill, path);
				}
				// The knob sits at the right for ON and at the left for OFF. The text rectangle is
				// then narrowed to the side away from the knob.
				if (state.HasValue && entry.Code > 0) { var dia = rect.Height - 10; using (var knob = new SolidBrush(Color.White)) g.FillEllipse(knob, state.Value ? rect.Right - dia - 5 : rect.Left + 5, rect.Top + 5, dia, dia); rect = new Rectangle(state.Value ? rect.Left : rect.Left + dia + 8, rect.Top, rect.Width - dia - 8, rect.Height); }
				// The asterisk marks codes whose planned state differs from the file, matching the
				// legend in the count label.
				string label = entry.Code < 0 ? "ไม่ทราบ" : !state.HasValue ? "บางแถว" : state.Value ? "ON" : "OFF"; if (plan.Changed(entry.Code)) label += " *";
				TextRenderer.DrawText(g, label, Font, rect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
				e.Handled = true;
			};
			grid.CellMouseEnter += (sender, e) => grid.Cursor = e.RowIndex >= 0 && e.ColumnIndex == 3 ? Cursors.Hand : Cursors.Default;
			grid.CellClick += (sender, e) => {
				if (e.RowIndex < 0 || e.ColumnIndex != 3) return;
				// Clicks on unknown codes or on view-only entries are ignored.
				var entry = (DtcEntry)grid.Rows[e.RowIndex].Tag; if (entry.Code < 0 || (!entry.CanDisable && !entry.CanRestore)) return;
				// Only an entry planned OFF turns ON. ON and partial entries turn OFF. When Set
				// refuses, a message box is shown and the view is left as it was.
				bool enable = plan.State(entry) == false; if (!plan.Set(entry, enable)) { MessageBox.Show(this, "ไม่มีออริที่ตรงกันสำหรับคืนค่า ON ของรหัสนี้"); return; } update();
			};
			// Space toggles the current row with the same rule as a click. The key press is
			// suppressed so the grid does not also handle it.
			grid.KeyDown += (sender, e) => { if (e.KeyCode != Keys.Space || grid.CurrentRow == null) return; var entry = (DtcEntry)grid.CurrentRow.Tag; if(entry.Code < 0 || (!entry.CanDisable && !entry.CanRestore)) return; if (!plan.Set(entry, plan.State(entry) == false)) MessageBox.Show(this, "ไม่สามารถคืนค่า ON ได้: ไม่มีออริที่ตรงกัน"); update(); e.Handled = true; e.SuppressKeyPress = true; };
			// Applies one state to all selected rows. Rows that Set refuses are counted and
			// reported after the normal count text.
			Action<bool> bulk = enable => { int skipped = 0; if(grid.SelectedRows.Count==0){count.Text="กรุณาเลือกแถว หรือกดเลือกทั้งหมดที่แสดงก่อน"; return;} foreach (DataGridViewRow r in grid.SelectedRows) if(!plan.Set((DtcEntry)r.Tag, enable)) skipped++; update(); if(skipped>0)count.Text+=" • ข้าม "+skipped+" รหัสที่ระบุไม่ได้ / ไม่มีออริ"; };
			on.Click += (sender, e) => bulk(true); off.Click += (sender, e) => bulk(false); all.Click += (sender, e) => grid.SelectAll();
			search.TextChanged += (sender, e) => refresh();
			// The details box follows the current row and shows the reference name, reference
			// rows, original status, row count and Thai description.
			grid.SelectionChanged += (sender, e) => { if (grid.CurrentRow == null) return; var entry = grid.CurrentRow.Tag as DtcEntry; if (entry == null) return; details.Text = (entry.CanRestore ? "ออริอ้างอิง: " + catalog.ReferenceName : "ยังไม่มีออริตรงกันสำหรับ ON • " + catalog.ReferenceName) + "\r\nแถว: " + entry.ReferenceRows + "\r\nสถานะเดิม: " + entry.Status + " • " + entry.Rows + " แถว\r\n" + entry.DescriptionThai; };
			// The codes are always copied, but the dialog closes with OK only in selection mode or
			// when something is pending. Otherwise it stays open.
			apply.Click += (sender, e) => { OnCodes = plan.Codes(true); OffCodes = plan.Codes(false); if (selectionOnly || OnCodes.Length + OffCodes.Length > 0) DialogResult = DialogResult.OK; };
			// The preset is applied before the first refresh, so its OFF marks show in the first
			// grid and count.
			if (nissan && preset != null) foreach (var t in catalog.Entries) if (includes(t.Code, preset)) plan.Set(t, false);
			// First population of the grid. It also runs update, which sets the counts, the preset
			// captions and whether apply is enabled.
			refresh();
		}
	}
}
