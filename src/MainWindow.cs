/*
 * Builds the main window of a local library of vehicle ECU files: a filterable grid of catalog
 * entries from Store, a detail pane for the selected entry, and buttons that import, export,
 * hash-check or build patches through Store. The constructor first lays controls out in a plain
 * root table, then ApplyRacingLayout moves the shared controls into a sidebar-and-canvas shell and
 * discards the rest. Edits to the search box, brand list and category list all lead to
 * RefreshRows, which rebuilds the grid, rewrites the stats line (which in turn updates the count
 * cards) and calls Details. Import, Export and Verify run their Store work through Run, so an
 * exception becomes an error box and a status message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TortaTra;

public class MainWindow : Form
{
    /// <summary>
    /// Catalog and file storage behind every list, import, export and hash check; the window reads
    /// store.Catalog.Files directly each time it refreshes.
    /// </summary>
    private readonly Store store;
    /// <summary>
    /// Free-text filter; RefreshRows matches its trimmed text against several entry fields at once.
    /// </summary>
    private readonly TextBox search = UI.Input();
    /// <summary>
    /// Index 0 is always the "all brands" item that RefreshBrands inserts, so any index above 0
    /// means filter by brand.Text.
    /// </summary>
    private readonly ComboBox brand = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Items are fixed in the constructor: index 0 means all categories, then ORI, TUNE, EGR OFF,
    /// OTHER; the sidebar buttons rely on this same order.
    /// </summary>
    private readonly ComboBox category = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DataGridView grid = new();
    /// <summary>
    /// Summary line rewritten by every RefreshRows; its TextChanged event also drives the four
    /// count cards built in ApplyRacingLayout.
    /// </summary>
    private readonly Label stats = UI.Label("");
    private readonly Label status = UI.Label("พร้อมใช้งาน • ฐานข้อมูลบนเครื่องนี้");
    /// <summary>
    /// Read-only text filled by Details with the selected entry's size, hash and notes, or a hint
    /// when nothing is selected.
    /// </summary>
    private readonly TextBox detail = new()
    {
        Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
        BackColor = UI.Panel, ForeColor = UI.Text, BorderStyle = BorderStyle.None,
        ScrollBars = ScrollBars.Vertical
    };

    /// <summary>
    /// Wiring order matters: ApplyRacingLayout must run before the filter handlers are attached and
    /// before the first RefreshRows, because it sets refreshSelectionActions, which Details
    /// invokes.
    /// </summary>
    public MainWindow(Store data)
    {
        store = data;
        Text = "TORTATRA AUTOFILE — คลังไฟล์รีแมพ";
        Size = new Size(1380, 900);
        MinimumSize = new Size(1120, 820);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = UI.Bg;
        ForeColor = UI.Text;
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;

        // Eight rows: four fixed header and filter rows, one stretching row for the grid, then
        // fixed rows for details, buttons and status. This table is replaced at the end of the
        // constructor by ApplyRacingLayout.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 8 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Heights in pixels for title, subtitle, filters and stats, added in row order.
        foreach (var height in new[] { 65, 46, 60, 42 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Heights for the detail panel, action buttons and status line that follow the stretching
        // grid row.
        foreach (var height in new[] { 132, 52, 28 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        var title = UI.Label("TORTATRA  /  AUTOFILE");
        title.Font = new Font("Segoe UI", 23, FontStyle.Bold);
        title.ForeColor = UI.Accent;
        root.Controls.Add(title, 0, 0);
        var subtitle = UI.Label("คลังไฟล์รีแมพ  •  Original / Tune / EGR Off");
        subtitle.ForeColor = UI.Muted;
        root.Controls.Add(subtitle, 0, 1);

        // Labels sit in row 0 and their inputs in row 1, so each label lines up above its control;
        // the 56/24/20 percent split gives the search box most of the width.
        var filters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = Padding.Empty };
        foreach (var width in new[] { 56, 24, 20 }) filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        filters.Controls.Add(UI.Label("ค้นหารุ่นรถ / ECU / Software / ชื่อไฟล์"), 0, 0);
        filters.Controls.Add(UI.Label("ยี่ห้อ"), 1, 0);
        filters.Controls.Add(UI.Label("ประเภท"), 2, 0);
        filters.Controls.Add(search, 0, 1); filters.Controls.Add(brand, 1, 1); filters.Controls.Add(category, 2, 1);
        root.Controls.Add(filters, 0, 2);

        stats.ForeColor = UI.Muted;
        root.Controls.Add(stats, 0, 3);

        grid.Dock = DockStyle.Fill;
        grid.BackgroundColor = UI.Panel;
        grid.BorderStyle = BorderStyle.None;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Columns are added by hand below and rows filled by RefreshRows, so no columns should be
        // generated from data.
        grid.AutoGenerateColumns = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = UI.Bg, ForeColor = UI.Muted, Padding = new Padding(4),
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = UI.Panel, ForeColor = UI.Text, SelectionBackColor = Color.FromArgb(35, 81, 83),
            SelectionForeColor = Color.White, Padding = new Padding(4)
        };
        // Mono's DataGridView does not fall back to the grid's font for a cell style without one.
        grid.DefaultCellStyle.Font = Font;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(29, 40, 54);
        grid.GridColor = UI.Bg;
        grid.RowTemplate.Height = 36;
        grid.ColumnHeadersHeight = 38;
        // Column order here must match the value order in RefreshRows' Rows.Add call and the index
        // 5 (category) used by the CellFormatting handler.
        foreach (var column in new[] { "ยี่ห้อ", "รุ่นรถ", "ปี", "ECU", "Software ID", "ประเภท", "ชื่อไฟล์" })
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = column, SortMode = DataGridViewColumnSortMode.Automatic
            });
        // Fill weights are relative (default 100): the file name column, index 6, gets about 1.8
        // times a normal share and the year column, index 2, about 0.6 times.
        grid.Columns[6].FillWeight = 180;
        grid.Columns[2].FillWeight = 60;
        root.Controls.Add(grid, 0, 4);

        var detailPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14), BackColor = UI.Panel,
            Margin = new Padding(0, 12, 0, 12) };
        detailPanel.Controls.Add(detail);
        root.Controls.Add(detailPanel, 0, 5);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        var add = UI.Button("+ เพิ่มไฟล์", true);
        var export = UI.Button("ส่งออกไฟล์", false);
        var verify = UI.Button("ตรวจสอบ SHA-256", false);
        var help = UI.Button("วิธีใช้งาน", false);
        add.Click += Import; export.Click += Export; verify.Click += Verify;
        // Help text ends with store.Root, so the dialog shows which data folder the library uses.
        help.Click += (_, _) => MessageBox.Show(this,
            "1. เพิ่มไฟล์แล้วระบุยี่ห้อ รุ่นรถ และประเภท\n" +
            "2. ค้นหาจากรถ ECU หรือ Software ID\n" +
            "3. เลือกรายการแล้วส่งออกเป็นชื่อไฟล์ใหม่\n\n" +
            "ส่งออกข้อมูลเดิมทุกไบต์ ไม่มีการแก้แมพหรือเขียน ECU\n" +
            "ไฟล์เข้ารหัสเก็บได้ แต่ยังไม่แปลงเป็น BIN\n" +
            "สำรองข้อมูลโดยปิดแอปแล้วคัดลอกโฟลเดอร์ data ทั้งหมด\n\n" +
            "ฐานข้อมูล: " + store.Root, "วิธีใช้งาน");
        actions.Controls.AddRange(new Control[] { add, export, verify, help });
        root.Controls.Add(actions, 0, 6);
        status.ForeColor = UI.Muted;
        root.Controls.Add(status, 0, 7);
        Controls.Add(root);
        // Moves the shared controls into the new shell and disposes this root table; anything only
        // in root, such as the title, subtitle and filter labels, goes with it.
        ApplyRacingLayout(root, add, export, verify, help);

        // Setting SelectedIndex here fires only the sidebar highlight handler from
        // ApplyRacingLayout, since the RefreshRows handlers are attached afterwards.
        category.Items.AddRange(new object[] { "ทุกประเภท", "ORI", "TUNE", "EGR OFF", "OTHER" });
        category.SelectedIndex = 0;
        RefreshBrands();
        search.TextChanged += (_, _) => RefreshRows();
        brand.SelectedIndexChanged += (_, _) => RefreshRows();
        category.SelectedIndexChanged += (_, _) => RefreshRows();
        // Grid selection changes update the detail text; ApplyRacingLayout also attaches a handler
        // that enables or disables Export and Verify.
        grid.SelectionChanged += (_, _) => Details();
        RefreshRows();
    }

    /// <summary>
    /// Set by ApplyRacingLayout to toggle the Export and Verify buttons; null before that, hence
    /// the null-conditional call in Details.
    /// </summary>
    private Action? refreshSelectionActions;

    /// <summary>
    /// Rebuilds the brand list from the distinct brands now in the catalog, sorted, after the "all
    /// brands" item at index 0.
    /// </summary>
    private void RefreshBrands()
    {
        // Saved so the user's brand choice survives a rebuild; if that brand no longer exists the
        // list falls back to index 0, all brands.
        var previous = brand.Text;
        brand.Items.Clear(); brand.Items.Add("ทุกยี่ห้อ");
        foreach (var item in store.Catalog.Files.Select(x => x.Brand).Distinct().OrderBy(x => x))
            brand.Items.Add(item);
        brand.SelectedIndex = brand.Items.Contains(previous) ? brand.Items.IndexOf(previous) : 0;
    }

    /// <summary>
    /// Shows catalog entries newest first, keeping only those that pass the brand filter, the
    /// category filter and the text search, in that order.
    /// </summary>
    private void RefreshRows()
    {
        grid.Rows.Clear();
        var q = search.Text.Trim();
        foreach (var item in store.Catalog.Files.OrderByDescending(x => x.Added))
        {
            if (brand.SelectedIndex > 0 && item.Brand != brand.Text) continue;
            if (category.SelectedIndex > 0 && item.Category != category.Text) continue;
            // Fields are joined with spaces so one query can span neighbouring fields: with Brand
            // "Toyota", Model "Hilux" and Year "2015", the query "hilux 2015" matches because the
            // joined text contains "Hilux 2015".
            var text = string.Join(" ", item.Brand, item.Model, item.Year, item.Engine, item.Ecu, item.Software, item.Name, item.Notes, item.Category);
            // An empty query skips the test; otherwise the match is a case-insensitive substring,
            // so "edc17" finds an ECU "EDC17C64".
            if (q.Length > 0 && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var index = grid.Rows.Add(item.Brand, item.Model, item.Year, item.Ecu, item.Software, item.Category, item.Name);
            // The Entry is kept on the row so Selected can recover it even after the user sorts a
            // column.
            grid.Rows[index].Tag = item;
        }
        // The first pair is visible rows over catalog total, for example 3 of 40; the category
        // counts that follow cover the whole catalog and ignore the filters.
        stats.Text = $"แสดง {grid.Rows.Count} / {store.Catalog.Files.Count} ไฟล์     |     ORI {store.Catalog.Files.Count(x => x.Category == "ORI")}     TUNE {store.Catalog.Files.Count(x => x.Category == "TUNE")}     EGR OFF {store.Catalog.Files.Count(x => x.Category == "EGR OFF")}";
        Details();
    }

    /// <summary>
    /// Returns null when no row is selected or the row carries no Entry, so callers must check
    /// before using it.
    /// </summary>
    private Entry? Selected() => grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as Entry;

    /// <summary>
    /// Refreshes the button state first, then writes either a hint or the selected entry's details.
    /// </summary>
    private void Details()
    {
        refreshSelectionActions?.Invoke();
        var item = Selected();
        // Size uses N0 grouping, so 2097152 bytes shows as 2,097,152 under a comma-grouping
        // culture; the extension comes from the stored name, so "ori.bin" shows ".bin".
        detail.Text = item == null ? "ยังไม่มีรายการที่เลือก\r\nกด + เพิ่มไฟล์ เพื่อเริ่มสร้างคลังไฟล์ของคุณ" :
            $"{item.Brand} {item.Model}  |  เครื่องยนต์: {item.Engine}  |  {item.Size:N0} bytes\r\n" +
            $"SHA-256: {item.Hash}\r\nหมายเหตุ: {item.Notes}\r\nรูปแบบเดิม: {Path.GetExtension(item.Name)} • ส่งออกข้อมูลเดิม ไม่มีการถอดรหัส";
    }

    /// <summary>
    /// Shows the wait cursor while action runs and turns any exception into an error box plus a
    /// failure status; success messages are set inside action, so they appear only when it finishes
    /// without throwing.
    /// </summary>
    private void Run(Action action)
    {
        try { UseWaitCursor = true; action(); }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "ดำเนินการไม่สำเร็จ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            status.Text = "ดำเนินการไม่สำเร็จ • ดูรายละเอียดจากข้อความแจ้งเตือน";
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Two dialogs in turn, a file picker and then the metadata form; cancelling either returns
    /// with nothing imported.
    /// </summary>
    private void Import(object? sender, EventArgs args)
    {
        using var picker = new OpenFileDialog
        {
            Title = "เลือกไฟล์เข้าคลัง", Filter = "ไฟล์ BIN (*.bin)|*.bin|ไฟล์ทุกประเภท (*.*)|*.*",
            CheckFileExists = true
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        using var form = new MetadataDialog(picker.FileName);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        Run(() =>
        {
            store.Import(picker.FileName, form.Result);
            // Brands are refreshed too, because the new entry may add a brand the list does not
            // yet have.
            RefreshBrands(); RefreshRows();
            status.Text = "นำเข้าแล้ว: " + form.Result.Name;
        });
    }

    /// <summary>
    /// Asks for a target path and hands the stored entry to store.Export; with no selection it only
    /// shows a prompt.
    /// </summary>
    private void Export(object? sender, EventArgs args)
    {
        var item = Selected();
        if (item == null) { MessageBox.Show(this, "กรุณาเลือกไฟล์ก่อนส่งออก"); return; }
        using var picker = new SaveFileDialog
        {
            Title = "ส่งออกไฟล์เดิม — เลือกชื่อที่ยังไม่มี", FileName = Path.GetFileName(item.Name),
            Filter = "ไฟล์ทุกประเภท (*.*)|*.*", AddExtension = true,
            DefaultExt = Path.GetExtension(item.Name).TrimStart('.'), OverwritePrompt = true
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        Run(() => { store.Export(item, picker.FileName); status.Text = "ส่งออกสำเร็จ • SHA-256 ตรงกับต้นฉบับ"; });
    }

    /// <summary>
    /// Recomputes the hash of the stored payload and compares it with the hash recorded on the
    /// entry.
    /// </summary>
    private void Verify(object? sender, EventArgs args)
    {
        var item = Selected();
        if (item == null) { MessageBox.Show(this, "กรุณาเลือกไฟล์ก่อนตรวจสอบ"); return; }
        Run(() =>
        {
            // The comparison is an exact string match, so a mismatch throws and Run reports it as
            // a failure instead of setting the success status.
            if (Store.Hash(store.Payload(item)) != item.Hash)
                throw new InvalidDataException("ไฟล์ในคลังเปลี่ยนแปลงหรือเสียหาย SHA-256 ไม่ตรง");
            status.Text = "ตรวจสอบผ่าน • SHA-256 ตรงกับตอนนำเข้า";
        });
    }

    /// <summary>
    /// Builds the final layout: a brand header spanning the top, a sidebar on the left and a canvas
    /// on the right, then moves the controls made by the constructor into it. Adding a control to a
    /// new parent removes it from the old one, so disposing old afterwards leaves those moved
    /// controls alive.
    /// </summary>
    private void ApplyRacingLayout(TableLayoutPanel old, Button add, Button export, Button verify, Button help)
    {
        // Layout is suspended while many controls change parent, and resumed with a full layout
        // pass at the end.
        SuspendLayout();
        DoubleBuffered = true;
        Icon = Icon.ExtractAssociatedIcon(typeof(MainWindow).Assembly.Location);
        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(22),
            BackColor = UI.Bg
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 184));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 164));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The header is placed at cell 0,0 and then read back from that cell to span both columns.
        shell.Controls.Add(new BrandHeader(), 0, 0); shell.SetColumnSpan(shell.GetControlFromPosition(0,0), 2);

        // Nine rows: a caption, five navigation buttons, a stretching gap, the help button and a
        // footer label.
        var side = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(0, 24, 18, 0),
            Margin = Padding.Empty
        };
        side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        for (var i = 0; i < 5; i++) side.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        var menu = UI.Label("WORKSPACE"); menu.ForeColor = UI.Muted;
        menu.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        side.Controls.Add(menu, 0, 0);
        string[] labels = { "คลังไฟล์ทั้งหมด", "ORI  /  ออริจินัล", "TUNE  /  ไฟล์จูน", "EGR OFF", "OTHER  /  อื่น ๆ" };
        var nav = new RacingButton[5];
        for (var i = 0; i < 5; i++)
        {
            // Copies the loop counter so each click handler keeps its own index; capturing i
            // directly would give every button the final value 5.
            var index = i;
            nav[i] = new RacingButton { Text = labels[i], Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10), AccessibleName = labels[i] };
            // Button i selects category item i, so this works only while the sidebar labels keep
            // the same order as the category items.
            nav[i].Click += (_, _) => category.SelectedIndex = index;
            side.Controls.Add(nav[i], 0, i + 1);
        }
        // Highlights the sidebar button whose index equals the category index, whether the change
        // came from a button or from the drop-down.
        category.SelectedIndexChanged += (_, _) =>
        {
            for (var i = 0; i < nav.Length; i++) { nav[i].Active = category.SelectedIndex == i; nav[i].Invalidate(); }
        };
        help.Dock = DockStyle.Fill;
        help.Margin = new Padding(0, 0, 0, 6);
        side.Controls.Add(help, 0, 7);
        var local = UI.Label("●  LOCAL LIBRARY"); local.ForeColor = UI.Accent;
        local.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        side.Controls.Add(local, 0, 8);
        shell.Controls.Add(side, 0, 1);

        // Same row plan as the old root: fixed heading, cards, search card and stats rows, the
        // grid stretching, then detail, buttons and status.
        var canvas = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Margin = Padding.Empty,
            Padding = new Padding(8, 20, 0, 0)
        };
        canvas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var height in new[] { 42, 88, 88, 32 }) canvas.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        canvas.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (var height in new[] { 110, 58, 26 }) canvas.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        var heading = UI.Label("คลังไฟล์รีแมพ");
        heading.Font = new Font("Segoe UI", 18, FontStyle.Bold);
        canvas.Controls.Add(heading, 0, 0);

        var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1,
            Margin = new Padding(0, 8, 0, 8) };
        var numbers = new Label[4];
        string[] names = { "TOTAL FILES", "ORIGINAL", "TUNED", "EGR OFF" };
        for (var i = 0; i < 4; i++)
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // Only the last card drops its right margin, so the 10-pixel gaps fall between cards
            // and not at the edge.
            var card = new RacingCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, i == 3 ? 0 : 10, 0),
                Padding = new Padding(14, 5, 10, 4) };
            var stack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty };
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 21));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var name = UI.Label(names[i]); name.Font = new Font("Segoe UI", 8, FontStyle.Bold); name.ForeColor = UI.Muted;
            numbers[i] = UI.Label("0"); numbers[i].Font = new Font("Segoe UI", 19, FontStyle.Bold);
            numbers[i].ForeColor = i == 0 ? UI.Accent : UI.Text;
            stack.Controls.Add(name, 0, 0); stack.Controls.Add(numbers[i], 0, 1);
            card.Controls.Add(stack); cards.Controls.Add(card, i, 0);
        }
        canvas.Controls.Add(cards, 0, 1);

        var searchCard = new RacingCard { Dock = DockStyle.Fill, Padding = new Padding(12, 7, 12, 9),
            Margin = new Padding(0, 3, 0, 7) };
        var searchLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
        foreach (var width in new[] { 52, 25, 23 }) searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        searchLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        searchLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        searchLayout.Controls.Add(UI.Label("ค้นหารุ่นรถ / ECU / Software ID"), 0, 0);
        searchLayout.Controls.Add(UI.Label("ยี่ห้อรถ"), 1, 0);
        searchLayout.Controls.Add(UI.Label("ประเภทไฟล์"), 2, 0);
        search.Font = new Font("Segoe UI", 11);
        searchLayout.Controls.Add(search, 0, 1);
        foreach (var box in new[] { brand, category }) { box.FlatStyle = FlatStyle.Flat;
            box.BackColor = Color.FromArgb(39, 41, 44); box.ForeColor = UI.Text; box.Font = new Font("Segoe UI", 11); }
        searchLayout.Controls.Add(brand, 1, 1); searchLayout.Controls.Add(category, 2, 1);
        searchCard.Controls.Add(searchLayout);
        canvas.Controls.Add(searchCard, 0, 2);

        stats.Font = new Font("Segoe UI", 9);
        canvas.Controls.Add(stats, 0, 3);
        // Card totals follow the stats line, because every RefreshRows rewrites it; since that
        // text contains the same category counts, any change in them also changes the text and
        // fires this handler.
        stats.TextChanged += (_, _) =>
        {
            numbers[0].Text = store.Catalog.Files.Count.ToString("N0");
            numbers[1].Text = store.Catalog.Files.Count(x => x.Category == "ORI").ToString("N0");
            numbers[2].Text = store.Catalog.Files.Count(x => x.Category == "TUNE").ToString("N0");
            numbers[3].Text = store.Catalog.Files.Count(x => x.Category == "EGR OFF").ToString("N0");
        };

        // These colours replace the selection and header styles set in the constructor.
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(65, 62, 28);
        grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(255, 247, 146);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(29, 31, 34);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(34, 36, 39);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = UI.Muted;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Color.FromArgb(42, 44, 47);
        grid.ColumnHeadersHeight = 42; grid.RowTemplate.Height = 42;
        grid.AllowUserToResizeRows = false;
        canvas.Controls.Add(grid, 0, 4);
        // One font is shared by every category cell and disposed with the window, instead of
        // creating a font on each formatting call.
        var badgeFont = new Font("Segoe UI", 9, FontStyle.Bold);
        Disposed += (_, _) => badgeFont.Dispose();
        grid.CellFormatting += (_, e) =>
        {
            // Column 5 is the category column; TUNE entries get the accent colour and every other
            // category a light grey.
            if (e.ColumnIndex == 5 && e.Value != null)
            {
                e.CellStyle.ForeColor = e.Value.ToString() == "TUNE"
                    ? UI.Accent : Color.FromArgb(207, 213, 222);
                e.CellStyle.Font = badgeFont;
            }
        };
        var detailCard = new RacingCard { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 8),
            Margin = new Padding(0, 10, 0, 10) };
        detail.Font = new Font("Segoe UI", 9);
        detail.ScrollBars = ScrollBars.Vertical;
        detailCard.Controls.Add(detail);
        canvas.Controls.Add(detailCard, 0, 5);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(0, 3, 0, 0) };
        add.Text = "＋  เพิ่มไฟล์เข้าคลัง"; export.Text = "↗  ส่งออกไฟล์"; verify.Text = "✓  ตรวจสอบไฟล์";
        actions.Controls.AddRange(new Control[] { add, export, verify });
        canvas.Controls.Add(actions, 0, 6);
        status.Font = new Font("Segoe UI", 9);
        canvas.Controls.Add(status, 0, 7);
        // This button exists only in the new layout; it opens the patch builder, which can import
        // its result into the library.
        var patch = UI.Button("สร้างแพตช์ .py", true);
        patch.Click += OpenPatchBuilder;
        actions.Controls.Add(patch);
        // Turning AutoSize off and resetting margin and font keeps the card numbers at a fixed
        // size inside their rows.
        foreach (var label in numbers) { label.AutoSize = false; label.Margin = Padding.Empty;
            label.TextAlign = ContentAlignment.TopLeft; label.Font = new Font("Segoe UI", 17, FontStyle.Bold); }
        // Selection colour is set on the row, alternating-row and template styles as well, so
        // every kind of row uses the same highlight.
        grid.RowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(65, 62, 28);
        grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(65, 62, 28);
        grid.RowTemplate.DefaultCellStyle.SelectionBackColor = Color.FromArgb(65, 62, 28);
        // Export/Verify only make sense with a selection; keep them disabled until one exists.
        refreshSelectionActions = () => export.Enabled = verify.Enabled = Selected() != null;
        grid.SelectionChanged += (_, _) => refreshSelectionActions();
        // Runs once now so the buttons start disabled while nothing is selected.
        refreshSelectionActions();

        shell.Controls.Add(canvas, 1, 1);
        Controls.Remove(old); old.Dispose(); Controls.Add(shell);
        ResumeLayout(true);
    }

    /// <summary>
    /// The builder calls back with a file path, an ECU value and a stage; the callback asks for
    /// metadata and imports the file like a normal import.
    /// </summary>
    private void OpenPatchBuilder(object? sender, EventArgs e)
    {
        using var builder = new PatchBuilderDialog((path, ecu, stage) =>
        {
            using var form = new MetadataDialog(path);
            if (form.ShowDialog(this) != DialogResult.OK) return;
            // The builder's ECU value replaces whatever was typed in the metadata form.
            form.Result.Ecu = ecu;
            // Trim drops the leading space when notes are empty: "" becomes "| Patch: Stage1" for
            // a stage named Stage1.
            form.Result.Notes = (form.Result.Notes + " | Patch: " + stage).Trim();
            store.Import(path, form.Result);
            // Same refresh pair as Import, so a new brand appears and the grid and counts include
            // the entry.
            RefreshBrands(); RefreshRows();
            status.Text = "เพิ่มแพตช์เข้าคลังแล้ว: " + Path.GetFileName(path);
        });
        builder.ShowDialog(this);
    }
}

/// <summary>
/// Starts the file library on the data folder beside the executable. Returns 1 when it cannot
/// start, for example on a damaged catalog.xml.
/// </summary>
public static class LibraryProgram{[STAThread]public static int Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);try{Application.Run(new MainWindow(new Store(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data"))));return 0;}catch(Exception ex){MessageBox.Show(ex.Message,"เปิดคลังไฟล์ไม่สำเร็จ");return 1;}}}
