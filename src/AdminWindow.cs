/*
 * Provides an admin console that loads user accounts from a server and edits each one's name,
 * enabled flag, expiry, model quota and allowed models and functions. Every server call goes
 * through Run, which rebuilds connection settings from the URL and key boxes and stamps the
 * command with the last known revision. Run sends the command on a BackgroundWorker, then replaces
 * the cached reply and rebuilds the user grid from it. Selecting a grid row copies that user into
 * the editor. The model tree, model list and function rows are kept in step by flag-guarded event
 * handlers, while a dirty flag tracks unsaved edits and is reset after each load or refresh.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace TortaTra
{
    public class AdminWindow : Form
    {
        /// <summary>
        /// Rebuilt from the URL and key boxes on every Run, and read by the issued-key export so an
        /// exported client file points at the server last contacted.
        /// </summary>
        ConnectionSettings connection;
        /// <summary>
        /// Last reply from the server. It starts with an empty user array so the credentials lookup
        /// and the grid loop work before the first list call. Its Revision is copied into every
        /// outgoing command.
        /// </summary>
        AccessReply state = new AccessReply { Users = new AccessUser[0] };
        /// <summary>
        /// Id of the user loaded in the editor. Null means the editor holds a new user, so save
        /// sends no Id and the credentials and delete actions do nothing.
        /// </summary>
        string selectedId;
        readonly TextBox url = UI.Input(), key = UI.Input(), name = UI.Input(), userSearch=UI.Input();
        readonly TextBox modelSearch=UI.Input();
        /// <summary>
        /// The upper bound is the catalog size, so a quota can never exceed the number of models
        /// that exist. Assigning a MaxModels outside 1 to that size throws.
        /// </summary>
        readonly NumericUpDown quota = new NumericUpDown { Minimum = 1, Maximum = AccessCatalog.Models.Length, Value = 1 };
        /// <summary>
        /// Length of one extension step, combined with the unit box's choice of days, months or
        /// years.
        /// </summary>
        readonly NumericUpDown term = new NumericUpDown { Minimum = 1, Maximum = 3650, Value = 30 };
        readonly ComboBox unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly DateTimePicker expiry = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Value = DateTime.Now.AddDays(30) };
        readonly CheckBox enabled = new CheckBox { Text = "เปิดใช้งานบัญชี", Checked = true, AutoSize = true };
        readonly CheckBox maintenance = new CheckBox { Text = "พักให้บริการลูกค้าทั้งหมด", AutoSize = true };
        readonly CheckedListBox models = new CheckedListBox(), functions = new CheckedListBox();
        readonly DataGridView grid = new DataGridView();
        readonly TextBox audit = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        readonly Label status = UI.Label("เชื่อมต่อ Server ด้วยคีย์ Admin");
        readonly TreeView modelTree=new TreeView();
        readonly Label counts=UI.Label("");
        readonly Panel body = new Panel { Dock = DockStyle.Fill };
        /// <summary>
        /// Set while a request is in flight. Run returns at once while it is set, so only one
        /// command runs at a time and clicks during a request are dropped.
        /// </summary>
        bool busy;
        /// <summary>
        /// True when opened with a session login. The URL is fixed, the key box is hidden, the list
        /// loads on Shown, and issued keys are never displayed.
        /// </summary>
        bool sessionMode;
        CenterShell center;
        /// <summary>
        /// Suppresses the tree's AfterCheck handler while the tree is rebuilt or while a handler
        /// cascades checks, so programmatic check changes do not feed back into the model list.
        /// </summary>
        bool syncingTree;
        /// <summary>
        /// Set while a grid row is copied into the editor, so the change events this raises do not
        /// mark the form dirty.
        /// </summary>
        bool loadingAccount;
        bool editingDirty;
        /// <summary>
        /// Set while RefreshUserFilter puts back the current cell, so CurrentCellChanged returns
        /// early instead of reloading the editor.
        /// </summary>
        bool restoringCell;
        /// <summary>
        /// A non-null initial supplies the URL and key. Otherwise the URL defaults to a local
        /// address and the key starts empty.
        /// </summary>
        public AdminWindow(ConnectionSettings initial = null)
        {
            Text = "TORTATRA / ADMIN CONTROL"; Size = new Size(1280, 800); MinimumSize = new Size(900, 600);
            BackColor = UI.Bg; ForeColor = UI.Text; Font = new Font("Segoe UI", 11F); StartPosition = FormStartPosition.CenterScreen;
            url.Text = initial == null ? "http://localhost:8787/" : initial.Url;
            key.Text = initial == null ? "" : initial.ApiKey; key.UseSystemPasswordChar = true;
            sessionMode = initial != null && initial.SessionLogin;
            // The buttons are created here and handed to BuildControlCenter for layout, while
            // their click handlers are attached below.
            var connect = UI.Button("เชื่อมต่อ / รีเฟรช");
            var add = UI.Button("＋ เพิ่มผู้ใช้"); var save = UI.Button("บันทึกสิทธิ์", true);
            var pass = UI.Button("Username / Password"); var delete = UI.Button("ลบผู้ใช้"); var extend = UI.Button("ต่ออายุสมาชิก");
            var applyMaintenance = UI.Button("ใช้สถานะบริการ");
            BuildControlCenter(connect,add,save,pass,delete,extend,applyMaintenance);
            // Fires whenever the current cell moves, including when Run rebuilds the grid and
            // picks a row. Rows without an AccessUser tag are ignored.
            grid.CurrentCellChanged += (_, __) => {
                if (grid.CurrentRow == null || restoringCell) return; var u = grid.CurrentRow.Tag as AccessUser; if (u == null) return;
                loadingAccount=true; selectedId = u.Id; name.Text = u.Name;quota.Value = u.MaxModels;
                enabled.Checked = u.Enabled; expiry.Value = u.ExpiresUtc.ToLocalTime();
                // List item i corresponds to catalog entry i because both lists were filled from
                // the catalog arrays in order. Item i is checked when the user's array contains
                // that entry.
                for (int i = 0; i < models.Items.Count; i++) models.SetItemChecked(i, u.Models.Contains(AccessCatalog.Models[i]));
                for (int i = 0; i < functions.Items.Count; i++) functions.SetItemChecked(i, u.Functions.Contains(AccessCatalog.Functions[i]));
                // The tree is rebuilt from the model list so it shows the same checks.
                SyncPermissionTree();
                loadingAccount=false;
                // Called after loadingAccount is cleared so the counts appear without the unsaved
                // marker.
                SetClean();
            };
                connect.Click += (_, __) => Run(new AccessCommand { Action = "list" });
                // Resets the editor to a blank new user. Clearing selectedId makes the next save
                // send no Id. The name, enabled, quota and expiry change events raised here do
                // mark the form dirty.
                add.Click += (_, __) => { selectedId = null; grid.ClearSelection(); name.Clear(); enabled.Checked = true; quota.Value = 1; expiry.Value = DateTime.Now.AddDays(30); for (int i = 0; i < models.Items.Count; i++) models.SetItemChecked(i, false); for (int i = 0; i < functions.Items.Count; i++) functions.SetItemChecked(i, false); SyncPermissionTree(); status.Text = "สร้างผู้ใช้ใหม่ • เลือกรุ่นและฟังก์ชันแล้วบันทึก"; };
                // Extends from the later of the current expiry and now, so an expired account gets
                // a full term from today. For example, an expiry three days in the past with term
                // 30 and unit days gives now plus 30 days. Index 0 means days, 1 means months and
                // anything else means years. A result outside the date or picker range throws, and
                // a message is shown with the value unchanged. Only the picker changes; the server
                // is updated by save.
                extend.Click += (_, __) => { var baseTime = expiry.Value > DateTime.Now ? expiry.Value : DateTime.Now; try { expiry.Value = unit.SelectedIndex == 0 ? baseTime.AddDays((int)term.Value) : unit.SelectedIndex == 1 ? baseTime.AddMonths((int)term.Value) : baseTime.AddYears((int)term.Value); } catch { MessageBox.Show("อายุที่ระบุมากเกินไป"); } };
                // Checked indices map back to catalog entries, and the local expiry is converted
                // to UTC. A null selectedId sends no Id for a new user.
                save.Click += (_, __) => Run(new AccessCommand{ Action="save", Id=selectedId, User=new AccessUser{ Name=name.Text, Enabled=enabled.Checked, MaxModels=(int)quota.Value, ExpiresUtc=expiry.Value.ToUniversalTime(), Models=models.CheckedIndices.Cast<int>().Select(i=>AccessCatalog.Models[i]).ToArray(), Functions=functions.CheckedIndices.Cast<int>().Select(i=>AccessCatalog.Functions[i]).ToArray() }});
                // Runs only for a loaded user still present in the last reply. The username box is
                // read-only for super admins. Apply accepts a password of at least 8 characters,
                // and MaxLength caps it at 128. The password box is cleared after the dialog
                // closes, whether or not it was accepted.
                pass.Click += (_, __) => { if (selectedId == null) return; var u = state.Users.FirstOrDefault(x => x.Id == selectedId); if (u==null) return; using (var dialog=new Form{Text="ตั้งค่า Username / Password",Size=new Size(480,320),StartPosition=FormStartPosition.CenterParent,BackColor=UI.Bg,ForeColor=UI.Text}) { var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=5,ColumnCount=1}; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(var h in new[]{30,40,30,40,55}) panel.RowStyles.Add(new RowStyle(SizeType.Absolute,h)); var userBox=UI.Input(); userBox.Text=u.Username ?? "";userBox.ReadOnly=u.IsSuperAdmin; var passBox=UI.Input();passBox.UseSystemPasswordChar=true;passBox.MaxLength=128; panel.Controls.Add(UI.Label("Username"));panel.Controls.Add(userBox);panel.Controls.Add(UI.Label("Password ใหม่ (8–128 ตัว)"));panel.Controls.Add(passBox);var apply=UI.Button("บันทึก",true);apply.Click+=(s,e)=>{if(passBox.Text.Length<8){MessageBox.Show(dialog,"Password อย่างน้อย 8 ตัว");return;}dialog.DialogResult=DialogResult.OK;};panel.Controls.Add(apply);dialog.Controls.Add(panel); if (dialog.ShowDialog(this)==DialogResult.OK) Run(new AccessCommand{Action="credentials",Id=selectedId,Username=userBox.Text,Password=passBox.Text}); passBox.Clear(); } };
                // The confirmation names whoever is in the editor. Nothing happens while the
                // editor holds a new, unsaved user.
                delete.Click += (_, __) => { if (selectedId != null && MessageBox.Show(this, "ลบบัญชี " + name.Text + " และเพิกถอนสิทธิ์ทั้งหมด?", "ลบผู้ใช้", MessageBoxButtons.YesNo) == DialogResult.Yes) Run(new AccessCommand { Action = "delete", Id = selectedId }); };
                applyMaintenance.Click += (_, __) => Run(new AccessCommand { Action = "maintenance", Maintenance = maintenance.Checked });
            // In session mode the list is fetched as soon as the window is shown, with no connect
            // click needed.
            if (sessionMode) { url.ReadOnly = true; key.Visible = false; Shown += (_,__)=>Run(new AccessCommand { Action = "list" }); }
        }
        /// <summary>
        /// Validation and the URL check run on the UI thread first. Any exception is shown in a
        /// message box and nothing is sent.
        /// </summary>
        void Run(AccessCommand cmd)
        {
            if (busy) return;
            try { connection = new ConnectionSettings { Url = url.Text.Trim(), ApiKey = key.Text.Trim(), SessionLogin=sessionMode }; connection.Validate(); Wire.SecureAccessUrl(connection); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); return; }
            // body stays disabled until completion, so no edits or clicks reach the editor
            // mid-request.
            cmd.Revision = state.Revision; busy = true; body.Enabled = false; status.Text = "กำลังติดต่อ Server…";
            var worker = new BackgroundWorker();
            // Only the server call runs on the worker thread. Its result or exception comes back
            // through e.Result or e.Error to the completion handler on the UI thread.
            worker.DoWork += (s, e) => e.Result = Wire.Admin(connection, cmd);
            worker.RunWorkerCompleted += (s, e) => {
                cmd.Password = null; // best-effort release after the operation completes
                // busy and body are reset before the checks below, so a failed request still
                // leaves the window usable.
                busy = false; body.Enabled = true; worker.Dispose();
                // The form was closed while the request ran, so there are no controls left to
                // update.
                if (IsDisposed) return;
                // On error the previous state and grid are kept as they were.
                if (e.Error != null) { status.Text = "ไม่สำเร็จ: " + e.Error.Message; MessageBox.Show(this, e.Error.Message); return; }
                // The reply replaces state wholesale. The grid is rebuilt with one row per user,
                // holding the user object in the row's Tag.
                state = (AccessReply)e.Result; grid.Rows.Clear();
                foreach (var u in state.Users)
                {
                    // In the status column, disabled takes precedence over expired, which takes
                    // precedence over active. The quota column shows the allowed count over the
                    // maximum, for example 3 models with a maximum of 5 gives "3 / 5". Super
                    // admins get a no-expiry text instead of a date.
                    int row = grid.Rows.Add(u.Name, !u.Enabled?"ระงับ":u.ExpiresUtc<=DateTime.UtcNow?"หมดอายุ":"ใช้งาน", u.Models.Length+" / "+u.MaxModels, u.IsSuperAdmin?"ไม่มีวันหมดอายุ":u.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    grid.Rows[row].Tag = u;
                }
                if (grid.Rows.Count > 0)
                {
                    // The current cell is cleared first so the assignment below raises
                    // CurrentCellChanged and reloads the editor from the fresh reply.
                    grid.CurrentCell = null;
                    // Keeps the previously edited user selected after a save or refresh. It falls
                    // back to the first row when no row has that Id, for example after a delete or
                    // when selectedId was null.
                    var match = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((AccessUser)r.Tag).Id == selectedId) ?? grid.Rows[0];
                    grid.CurrentCell = match.Cells[0];
                }
                // Reapplies the current search text to the rebuilt rows.
                RefreshUserFilter();
                // The editor now mirrors the server reply, so any unsaved marker is dropped.
                SetClean();
                maintenance.Checked = state.Maintenance;
                audit.Text = string.Join(Environment.NewLine, state.Audit ?? new string[0]);
                status.Text = "อัปเดตแล้ว • " + state.Users.Length + " ผู้ใช้ • Revision " + state.Revision;
                // In session mode an issued key is discarded before the check below, so the key
                // dialog appears only in key-based sessions.
                if(sessionMode && !string.IsNullOrEmpty(state.IssuedKey)) { state.IssuedKey=null; status.Text="บันทึกบัญชีแล้ว • เลือกบัญชีแล้วกด Username / Password เพื่อตั้งค่าล็อกอิน";}
                // A newly issued key is shown once in this dialog and then cleared from state.
                if (!string.IsNullOrEmpty(state.IssuedKey)) {
                    using (var dialog = new Form { Text = "คีย์ผู้ใช้ใหม่ — แสดงครั้งนี้เท่านั้น", Size = new Size(640, 250), StartPosition = FormStartPosition.CenterParent }) {
                        var token = new TextBox { Text = state.IssuedKey, ReadOnly = true, Dock = DockStyle.Top };
                        var message = new Label { Text = "เก็บคีย์นี้ให้ผู้ใช้ หรือส่งออกตั้งค่า Client\nServer เก็บเฉพาะแฮชของคีย์", Dock = DockStyle.Top, Height = 60 };
                        var export = UI.Button("ส่งออก Client XML", true); export.Dock = DockStyle.Bottom;
                        // Writes a client settings file that pairs the server URL last contacted
                        // with the issued key.
                        export.Click += (_, __) => { using (var d = new SaveFileDialog { Filter = "XML|*.xml", FileName = "client-server.xml" }) if (d.ShowDialog(dialog) == DialogResult.OK) new ConnectionSettings { Url = connection.Url, ApiKey = token.Text }.Save(d.FileName); };
                        dialog.Controls.Add(message); dialog.Controls.Add(token); dialog.Controls.Add(export); dialog.ShowDialog(this);
                    } state.IssuedKey = null;
                }
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Lays out a user-list card on the left and the account, permission and action areas on
        /// the right. It then wires the search, tree, check-all, dirty-tracking and navigation
        /// handlers. It sets Text again, replacing the title set earlier in the constructor.
        /// </summary>
        void BuildControlCenter(Button connect,Button add,Button save,Button pass,Button delete,Button extend,Button applyMaintenance)
        {
            Text="TORTATRA / CONTROL CENTER";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            center=new CenterShell("จัดการผู้ใช้และสิทธิ์","จัดการบัญชีผู้ใช้ การอนุญาตรุ่นรถ และฟังก์ชันการใช้งาน",true);Controls.Add(center);
            body.AutoScroll=true;body.AutoScrollMinSize=new Size(710,560);center.Content.Controls.Add(body);
            // Reads url.Text and sessionMode, both of which the constructor sets before calling
            // this method.
            center.Connection.Text=(sessionMode?"บัญชีแอดมิน\n":"LOCAL SERVER\n")+url.Text;center.Connection.AutoSize=false;
            var page=CenterUI.Table(2,1);page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,258));page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));body.Controls.Add(page);
            // Narrows the user column to 210 pixels when body is under 900 pixels wide, and
            // restores 258 otherwise.
            body.Resize+=(_,__)=>page.ColumnStyles[0].Width=body.Width<900?210:258;
            var users=CenterUI.Table(1,3);users.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));users.RowStyles.Add(new RowStyle(SizeType.Absolute,42));users.RowStyles.Add(new RowStyle(SizeType.Absolute,36));users.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            CenterUI.ButtonFit(add);users.Controls.Add(add,0,0);
            userSearch.Text="";CenterUI.Cue(userSearch,"ค้นหาผู้ใช้ / ชื่อร้าน");CenterUI.Cue(modelSearch,"ค้นหารุ่น / ยี่ห้อ");
            userSearch.AccessibleName="ค้นหาผู้ใช้ / ชื่อร้าน";
            users.Controls.Add(userSearch,0,1);userSearch.TextChanged+=(_,__)=>RefreshUserFilter();
            grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.AllowUserToResizeRows=false;
            grid.RowHeadersVisible=false;grid.ColumnHeadersVisible=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;
            grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;grid.BackgroundColor=UI.Bg;grid.BorderStyle=BorderStyle.None;grid.GridColor=Color.FromArgb(50,55,57);
            grid.DefaultCellStyle.BackColor=UI.Panel;grid.DefaultCellStyle.ForeColor=UI.Text;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(63,58,10);grid.DefaultCellStyle.SelectionForeColor=UI.Text;grid.RowTemplate.Height=76;
            // Only the first column is visible. PaintUser draws the name, status and expiry into
            // it from the row's Tag, while the hidden columns just hold the text values.
            foreach(string h in new[]{"ผู้ใช้","สถานะ","รุ่น / จำกัด","หมดอายุ"}) grid.Columns.Add(h,h);for(int i=1;i<4;i++)grid.Columns[i].Visible=false;
            grid.CellPainting+=PaintUser;users.Controls.Add(grid,0,2);page.Controls.Add(CenterUI.Card("ผู้ใช้",users),0,0);
            var detail=CenterUI.Table(1,4);detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));detail.RowStyles.Add(new RowStyle(SizeType.Absolute,183));detail.RowStyles.Add(new RowStyle(SizeType.Percent,100));detail.RowStyles.Add(new RowStyle(SizeType.Absolute,62));detail.RowStyles.Add(new RowStyle(SizeType.Absolute,32));page.Controls.Add(detail,1,0);
            var account=CenterUI.Table(4,4);foreach(int p in new[]{38,19,21,22})account.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,p));foreach(int h in new[]{24,38,24,40})account.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            account.Controls.Add(UI.Label("ชื่อผู้ใช้ / ร้านค้า"),0,0);account.Controls.Add(UI.Label("เปิดใช้งานบัญชี"),1,0);name.Dock=DockStyle.Fill;account.Controls.Add(name,0,1);
            enabled.Text="เปิดใช้งาน";enabled.ForeColor=UI.Accent;account.Controls.Add(enabled,1,1);CenterUI.ButtonFit(pass);CenterUI.ButtonFit(delete);account.Controls.Add(pass,2,1);account.Controls.Add(delete,3,1);
            account.Controls.Add(UI.Label("วันหมดอายุ · เวลาท้องถิ่น"),0,2);account.Controls.Add(UI.Label("จำนวนรุ่นสูงสุด"),1,2);account.Controls.Add(UI.Label("ต่ออายุสมาชิก"),2,2);
            expiry.Dock=DockStyle.Fill;expiry.CustomFormat="dd MMM yyyy HH:mm";account.Controls.Add(expiry,0,3);quota.Dock=DockStyle.Fill;account.Controls.Add(quota,1,3);
            var extendLayout=CenterUI.Table(2,1);extendLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));extendLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));term.Dock=DockStyle.Fill;unit.Dock=DockStyle.Fill;unit.Items.AddRange(new object[]{"วัน","เดือน","ปี"});unit.SelectedIndex=0;
            extendLayout.Controls.Add(term,0,0);extendLayout.Controls.Add(unit,1,0);account.Controls.Add(extendLayout,2,3);CenterUI.ButtonFit(extend);account.Controls.Add(extend,3,3);detail.Controls.Add(CenterUI.Card("ข้อมูลบัญชี",account),0,0);
            var permissions=CenterUI.Table(2,1);permissions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,51));permissions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,49));
            detail.Controls.Add(permissions,0,1);
            // Items are added in catalog order so the item index equals the catalog index, which
            // both the load and save code rely on.
            foreach(string m in AccessCatalog.Models) models.Items.Add(AccessCatalog.Label(m));
            functions.Items.AddRange(AccessCatalog.Functions);functions.Dock=DockStyle.Fill;functions.CheckOnClick=true;functions.IntegralHeight=false;functions.BorderStyle=BorderStyle.None;functions.BackColor=UI.Panel;functions.ForeColor=UI.Text;functions.Font=new Font("Segoe UI",12,FontStyle.Bold);functions.ItemHeight=36;
            var modelBox=CenterUI.Table(1,2);modelBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));modelBox.RowStyles.Add(new RowStyle(SizeType.Absolute,40));modelBox.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            var modelTools=CenterUI.Table(2,1);modelTools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52));modelTools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48));
            modelSearch.AccessibleName="ค้นหารุ่น / ยี่ห้อ";modelTools.Controls.Add(modelSearch,0,0);var allModels=UI.Button("อนุญาตทุกรุ่น",false);CenterUI.ButtonFit(allModels);modelTools.Controls.Add(allModels,1,0);modelBox.Controls.Add(modelTools,0,0);
            modelTree.Dock=DockStyle.Fill;modelTree.CheckBoxes=true;modelTree.BackColor=UI.Panel;modelTree.ForeColor=UI.Text;modelTree.BorderStyle=BorderStyle.None;modelTree.ItemHeight=29;modelTree.FullRowSelect=true;modelTree.ShowLines=false;modelTree.HideSelection=false;modelBox.Controls.Add(modelTree,0,1);
            modelSearch.TextChanged+=(_,__)=>SyncPermissionTree();
            // A leaf's Tag is its catalog index. A group node has no Tag, so checking it cascades
            // to every child it currently shows and to their list items. syncingTree stops the
            // children's check changes from re-entering this handler.
            modelTree.AfterCheck+=(o,e)=>{if(syncingTree)return;syncingTree=true;try{if(e.Node.Tag is int)models.SetItemChecked((int)e.Node.Tag,e.Node.Checked);else foreach(TreeNode child in e.Node.Nodes){child.Checked=e.Node.Checked;models.SetItemChecked((int)child.Tag,child.Checked);}}finally{syncingTree=false;}MarkDirty();};
            // Checks every model and raises the quota to the catalog size so the quota admits all
            // of them.
            allModels.Click+=(_,__)=>{for(int i=0;i<models.Items.Count;i++)models.SetItemChecked(i,true);quota.Value=AccessCatalog.Models.Length;SyncPermissionTree();MarkDirty();};
            permissions.Controls.Add(CenterUI.Card("รุ่นที่อนุญาต",modelBox),0,0);
            var functionBox=CenterUI.Table(1,2);functionBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));functionBox.RowStyles.Add(new RowStyle(SizeType.Absolute,44));functionBox.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Checks every function. The ItemCheck handlers then update the matching permission
            // rows and the counts.
            var allFunctions=UI.Button("อนุญาตทุกฟังก์ชัน",false);CenterUI.ButtonFit(allFunctions);allFunctions.Click+=(_,__)=>{for(int i=0;i<functions.Items.Count;i++)functions.SetItemChecked(i,true);MarkDirty();};functionBox.Controls.Add(allFunctions,0,0);
            var rows=CenterUI.Table(1,7);rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Each function gets a PermissionRow bound both ways to the matching list item. Each
            // side sets the other only when their values differ, which stops the two handlers from
            // echoing each other. Copying i into index gives every lambda its own position.
            for(int i=0;i<AccessCatalog.Functions.Length;i++){int index=i;rows.RowStyles.Add(new RowStyle(SizeType.Absolute,36));var row=new PermissionRow{Text=AccessCatalog.Functions[i]};row.CheckedChanged+=(_,__)=>{if(functions.GetItemChecked(index)!=row.Checked)functions.SetItemChecked(index,row.Checked);};functions.ItemCheck+=(sender,e)=>{if(e.Index==index&&row.Checked!=(e.NewValue==CheckState.Checked))row.Checked=e.NewValue==CheckState.Checked;};rows.Controls.Add(row,0,i);}
            rows.RowStyles.Add(new RowStyle(SizeType.Percent,100));functionBox.Controls.Add(rows,0,1);permissions.Controls.Add(CenterUI.Card("ฟังก์ชันที่อนุญาต",functionBox),1,0);
            var actions=CenterUI.Table(3,1);actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,142));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
            counts.ForeColor=UI.Accent;counts.AutoSize=false;actions.Controls.Add(counts,0,0);
            // Discarding re-fetches the list, which reloads the selected user from the server and
            // clears the dirty flag.
            var discard=UI.Button("ยกเลิกการแก้ไข",false);CenterUI.ButtonFit(discard);CenterUI.ButtonFit(save);discard.Click+=(_,__)=>Run(new AccessCommand { Action = "list" });actions.Controls.Add(discard,1,0);actions.Controls.Add(save,2,0);detail.Controls.Add(actions,0,2);
            status.AutoSize=false;status.AutoEllipsis=true;status.Font=new Font("Segoe UI",9);detail.Controls.Add(status,0,3);
            // The connect button is pinned to the header's right edge. The 200-pixel right padding
            // keeps other header content out from under it.
            connect.Size=new Size(190,40);connect.Anchor=AnchorStyles.Top|AnchorStyles.Right;connect.Location=new Point(center.Header.Width-200,20);center.Header.Controls.Add(connect);center.Header.Resize+=(_,__)=>connect.Left=center.Header.Width-connect.Width-10;center.Header.Padding=new Padding(0,0,200,0);
            audit.BackColor=UI.Panel;audit.ForeColor=UI.Muted;audit.BorderStyle=BorderStyle.None;
            center.HistoryNav.Click+=(_,__)=>CenterUI.Dialog(this,"ประวัติการจัดการ",audit);
            // The shared url and key boxes are placed into a temporary layout for the dialog and
            // taken back out after CenterUI.Dialog returns, so the same boxes and their text are
            // reused next time.
            center.ConnectNav.Click+=(_,__)=>{var form=CenterUI.Table(1,5);form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(int h in new[]{28,40,28,40,46})form.RowStyles.Add(new RowStyle(SizeType.Absolute,h));form.Controls.Add(UI.Label("URL Server"));form.Controls.Add(url);form.Controls.Add(UI.Label(sessionMode?"ใช้บัญชีแอดมินที่เข้าสู่ระบบอยู่":"คีย์ Admin"));form.Controls.Add(key);CenterUI.Dialog(this,"การเชื่อมต่อ",form);form.Controls.Remove(url);form.Controls.Remove(key);};
            // Like the connection dialog, this borrows the maintenance checkbox and button, then
            // takes them back out after the dialog returns.
            center.ServiceNav.Click+=(_,__)=>{var service=CenterUI.Table(1,2);service.Controls.Add(maintenance);CenterUI.ButtonFit(applyMaintenance);service.Controls.Add(applyMaintenance);CenterUI.Dialog(this,"สถานะบริการ",service);service.Controls.Remove(maintenance);service.Controls.Remove(applyMaintenance);};
            // Closes this window only when its owner is a form whose type name is ServerWindow;
            // otherwise it just shows a message.
            center.ServerNav.Click+=(_,__)=>{if(Owner!=null&&Owner.GetType().Name=="ServerWindow")Close();else MessageBox.Show(this,"เปิด TORTATRA SERVER บนเครื่อง SERVER DONGLE เพื่อควบคุมการรับไฟล์\nหน้านี้จัดการผู้ใช้และพักบริการผ่าน Server ที่เชื่อมต่ออยู่","ควบคุม Server");};
            center.UsersNav.Click+=(_,__)=>userSearch.Focus();
            // ItemCheck fires before the item's state changes, so the counts are refreshed through
            // BeginInvoke after the change lands. The handle check avoids calling BeginInvoke
            // before the window exists.
            functions.ItemCheck+=(_,__)=>{if(!loadingAccount)editingDirty=true;if(IsHandleCreated)BeginInvoke(new Action(UpdateCounts));};name.TextChanged+=(_,__)=>MarkDirty();enabled.CheckedChanged+=(_,__)=>MarkDirty();quota.ValueChanged+=(_,__)=>MarkDirty();expiry.ValueChanged+=(_,__)=>MarkDirty();
                // Builds the tree once at startup from the still-unchecked model list.
                SyncPermissionTree();Shown+=(_,__)=>ResponsiveUI.Fit(this);
        }
        void SetClean(){editingDirty=false;UpdateCounts();}
        /// <summary>
        /// For example, with 3 models and 2 functions checked and unsaved edits, the counts text is
        /// the unsaved marker followed by the 3 and 2 counts.
        /// </summary>
        void UpdateCounts(){counts.Text=(editingDirty?"● ยังไม่บันทึก  |  ":"")+"เลือก "+models.CheckedItems.Count+" รุ่น · "+functions.CheckedItems.Count+" ฟังก์ชัน";}
        /// <summary>
        /// Ignored while loadingAccount is set, so loading a user does not count as an edit; the
        /// counts are refreshed either way.
        /// </summary>
        void MarkDirty(){if(!loadingAccount)editingDirty=true;UpdateCounts();}
        void RefreshUserFilter()
        {
            // The current cell is cleared before rows are hidden, because a row holding the
            // current cell cannot be made invisible; it is restored only if its row is still
            // shown, and without reloading the editor, so unsaved edits and a new user stay.
            var oldCell=grid.CurrentCell;if(grid.CurrentCell!=null)grid.CurrentCell=null;
            // A row is shown when the trimmed search text appears anywhere in the user's name plus
            // username, ignoring case. An empty search matches at index 0, so every row is shown.
            foreach(DataGridViewRow row in grid.Rows)
            {var user=row.Tag as AccessUser;row.Visible=user==null||(user.Name+" "+user.Username).IndexOf(userSearch.Text.Trim(),StringComparison.OrdinalIgnoreCase)>=0;}
            if(oldCell!=null&&oldCell.OwningRow.Visible){restoringCell=true;grid.CurrentCell=oldCell;restoringCell=false;}grid.Invalidate();
        }
        /// <summary>
        /// Custom-draws column 0 of each user row: a bold name, then a status line with the local
        /// expiry date or a super-admin tag, and a 4-pixel accent bar on the selected row. Setting
        /// Handled keeps the default painting from drawing over it.
        /// </summary>
        void PaintUser(object sender,DataGridViewCellPaintingEventArgs e)
        {
            if(e.RowIndex<0 || e.ColumnIndex!=0)return;var user=grid.Rows[e.RowIndex].Tag as AccessUser;if(user==null)return;
            // A user counts as active when enabled and either a super admin or not yet expired.
            // Inactive users get the muted colour.
            e.PaintBackground(e.CellBounds,true);var b=e.CellBounds;bool active=user.Enabled&&(user.IsSuperAdmin||user.ExpiresUtc>DateTime.UtcNow);
            using(var nameFont=new Font("Segoe UI",11,FontStyle.Bold))TextRenderer.DrawText(e.Graphics,user.Name,nameFont,new Rectangle(b.X+12,b.Y+8,b.Width-22,28),UI.Text,TextFormatFlags.EndEllipsis);
            using(var subFont=new Font("Segoe UI",9))TextRenderer.DrawText(e.Graphics,(active?"● ใช้งาน":"○ ระงับ / หมดอายุ")+"  ·  "+(user.IsSuperAdmin?"แอดมินสูงสุด":user.ExpiresUtc.ToLocalTime().ToString("dd MMM yy")),subFont,new Rectangle(b.X+12,b.Y+39,b.Width-22,25),active?UI.Accent:UI.Muted,TextFormatFlags.EndEllipsis);
            if((e.State&DataGridViewElementStates.Selected)!=0)using(var brush=new SolidBrush(UI.Accent))e.Graphics.FillRectangle(brush,b.X,b.Y,4,b.Height);
            e.Handled=true;
        }
        /// <summary>
        /// Rebuilds the whole tree from the catalog on every call, keeping only models whose label
        /// contains the search text. Checks are copied from the model list, so the list, not the
        /// tree, holds the permission state.
        /// </summary>
        void SyncPermissionTree()
        {
            syncingTree=true;modelTree.BeginUpdate();
            try{
            modelTree.Nodes.Clear();
            for(int i=0;i<AccessCatalog.Models.Length;i++)
            {var label=AccessCatalog.Label(AccessCatalog.Models[i]);if(label.IndexOf(modelSearch.Text.Trim(),StringComparison.OrdinalIgnoreCase)<0)continue;
            // Labels beginning with any of three fixed prefixes share one fixed group. Any other
            // label is grouped by its first space-separated word, for example "X 123" goes under
            // "X".
            string group=label.StartsWith("4JJ3")||label.StartsWith("6UZ1")||label.StartsWith("4HK1")?"ISUZU":label.Split(' ')[0];
            var parent=modelTree.Nodes.Cast<TreeNode>().FirstOrDefault(n=>n.Text==group);if(parent==null){parent=new TreeNode(group);modelTree.Nodes.Add(parent);}
            parent.Nodes.Add(new TreeNode(label){Tag=i,Checked=models.GetItemChecked(i)});}
            // Scrolls back to the first group after the rebuild, when any group matched the
            // search.
            modelTree.ExpandAll();if(modelTree.Nodes.Count>0)modelTree.TopNode=modelTree.Nodes[0];
            }finally{modelTree.EndUpdate();syncingTree=false;}
            // The counts are read from the checked lists, which the rebuild leaves unchanged.
            UpdateCounts();
        }
    }
}
