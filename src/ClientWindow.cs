/*
 * A Windows Forms client that lets a user pick a vehicle brand, open an original ECU BIN, see
 * which library patches match it and save a patched copy. One form holds two pages, the home page
 * of brand tiles and the workflow page with file picker, match grid, detail text and save button,
 * and visibility decides which shows. State flows from LoadLibrary (fills the library and brand
 * filter) to SelectBrand (required before LoadOriginal) to LoadOriginal (reads bytes and filters
 * rows with Matches) to Save, which passes the chosen patch and original bytes to library.Export.
 * ShowHome clears the original and the brand, so returning home restarts the workflow.
 */
using System; using System.Drawing; using System.Diagnostics; using System.IO; using System.Linq; using System.Text.RegularExpressions; using System.Windows.Forms;
namespace TortaTra {
 public class ClientWindow : Form {
  /// <summary>
  /// original and originalPath are set together after a successful read and cleared together
  /// whenever the library, brand or page changes; selectedBrand is null while the home page shows,
  /// which LoadOriginal checks before reading anything.
  /// </summary>
  ClientLibrary library; byte[] original; string originalPath; ComboBox brands; TextBox fileBox; Label libraryLabel, summary, status; TextBox detail; DataGridView grid; Button save; Control workflow; TableLayoutPanel home; FlowLayoutPanel tiles; string selectedBrand;
  public ClientWindow(){
   brands=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill,FlatStyle=FlatStyle.Flat}; fileBox=UI.Input(); libraryLabel=UI.Label("ยังไม่ได้เลือกคลังไฟล์"); summary=UI.Label("เปิดไฟล์ออริเพื่อค้นหา Stage ที่ตรงกัน"); status=UI.Label("พร้อมใช้งาน • อ่านคลังไฟล์อย่างเดียว");
   detail=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,BorderStyle=BorderStyle.None}; grid=new DataGridView(); save=UI.Button("บันทึก BIN",true);
   Text="TORTATRA CLIENT — เลือก Stage / บันทึก BIN"; Size=new Size(1280,900); MinimumSize=new Size(1080,820); BackColor=UI.Bg; ForeColor=UI.Text; Font=new Font("Segoe UI",10f); StartPosition=FormStartPosition.CenterScreen; AutoScaleMode=AutoScaleMode.Dpi; DoubleBuffered=true; Icon=Icon.ExtractAssociatedIcon(typeof(ClientWindow).Assembly.Location);
   // Nine rows in order: header, title, a zero-height spacer, file selection, summary, the grid
   // taking all remaining height, detail card, buttons and status; the loops below add the row
   // styles in exactly that order.
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=9};
   layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
   foreach(int h in new[]{158,52,0,86,34}) layout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
   layout.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
   foreach(int h in new[]{112,58,28}) layout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
   layout.Controls.Add(new BrandHeader{ClientMode=true},0,0);
   var title=UI.Label("CLIENT  /  เลือกไฟล์ • เลือก Stage • บันทึก BIN"); title.Font=new Font("Segoe UI",19f,FontStyle.Bold); title.ForeColor=UI.Accent; layout.Controls.Add(title,0,1);
   // The first column is zero wide, so the label and file box sit in column 1 and the open button
   // gets a fixed 200 pixels in column 2.
   var selection=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=2,Padding=new Padding(0,10,0,5)}; selection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,0)); selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); selection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,200)); selection.RowStyles.Add(new RowStyle(SizeType.Absolute,26)); selection.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   selection.Controls.Add(UI.Label("01  /  เปิด BIN ออริ"),1,0);
   brands.BackColor=UI.Panel; brands.ForeColor=UI.Text; fileBox.ReadOnly=true;
   // Loading goes through Run, so a missing brand selection or a read failure ends in a message
   // box rather than escaping the click handler.
   selection.Controls.Add(fileBox,1,1); var open=UI.Button("เปิดไฟล์ออริ .bin",true); open.Dock=DockStyle.Fill; open.Click+=(s,e)=>{using(var picker=new OpenFileDialog{Filter="BIN (*.bin)|*.bin|All files (*.*)|*.*"}) if(picker.ShowDialog(this)==DialogResult.OK) Run(()=>LoadOriginal(picker.FileName));}; selection.Controls.Add(open,2,1); layout.Controls.Add(selection,0,3);
   summary.ForeColor=UI.Muted; layout.Controls.Add(summary,0,4);
   grid.Dock=DockStyle.Fill; grid.ReadOnly=true; grid.AllowUserToAddRows=false; grid.AllowUserToDeleteRows=false; grid.AllowUserToResizeRows=false; grid.RowHeadersVisible=false; grid.MultiSelect=false; grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; grid.BackgroundColor=UI.Panel; grid.BorderStyle=BorderStyle.None; grid.EnableHeadersVisualStyles=false; grid.ColumnHeadersHeight=42; grid.RowTemplate.Height=43; grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(36,38,41),ForeColor=UI.Muted,Padding=new Padding(6)}; grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=UI.Panel,ForeColor=UI.Text,SelectionBackColor=Color.FromArgb(65,62,28),SelectionForeColor=UI.Accent,Padding=new Padding(6)}; grid.GridColor=Color.FromArgb(43,45,48); grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal; foreach(string c in new[]{"ยี่ห้อ / รุ่น","เบอร์ ECU","Stage / ตัวเลือก","CRC32 ออริ","สถานะ"}) grid.Columns.Add(c,c); layout.Controls.Add(grid,0,5);
   // Mono's DataGridView does not fall back to the grid's font for a cell style without one.
   grid.ColumnHeadersDefaultCellStyle.Font=grid.DefaultCellStyle.Font=Font;
   var detailCard=new RacingCard{Dock=DockStyle.Fill,Margin=new Padding(0,10,0,10),Padding=new Padding(14,10,14,8)};
   detail.BackColor=UI.Panel;detail.ForeColor=UI.Text;detail.ScrollBars=ScrollBars.Vertical; detailCard.Controls.Add(detail); layout.Controls.Add(detailCard,0,6);
   var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft}; save.Width=200; save.Enabled=false; save.Click+=Save; panel.Controls.Add(save); var back=UI.Button("← กลับ Home",false); back.Click+=(s,e)=>ShowHome(); panel.Controls.Add(back); layout.Controls.Add(panel,0,7);
   status.ForeColor=UI.Muted; layout.Controls.Add(status,0,8); Controls.Add(layout);
   // InitializeHome must run after layout is filled and added, because it stores layout as the
   // workflow page that ShowHome hides.
   InitializeHome(layout);
   // Changing the brand filter rebuilds the rows, and any change of the selected row recomputes
   // the detail text and the save button state.
   brands.SelectedIndexChanged+=(s,e)=>RefreshRows(); grid.SelectionChanged+=(s,e)=>Details();
   Shown+=(s,e)=>{
    string defaultPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"client-library.txt");
    // On first show the library root is read from client-library.txt beside the executable, and a
    // catalog.xml inside that root turns on managed mode. Any failure, including a missing config
    // file, ends in Run's message box and leaves library null, so the home tiles all show zero
    // files.
    if(library==null) Run(()=>{if(!File.Exists(defaultPath)) throw new IOException("ยังไม่ได้ตั้งค่าฐานข้อมูล กรุณาติดต่อผู้ดูแล"); string root=File.ReadAllText(defaultPath).Trim(); LoadLibrary(root,File.Exists(Path.Combine(root,"catalog.xml")));});
   };
   Details();
  }
  /// <summary>
  /// Everything tied to the previous library is reset first, so a failed Load leaves library null
  /// and no stale rows. The filter gets an all-brands entry at index 0, then each distinct brand
  /// sorted; setting SelectedIndex refreshes rows through the change event, and ShowHome rebuilds
  /// the tiles. At most the first ten skipped-file errors are shown.
  /// </summary>
  public void LoadLibrary(string root,bool managed){library=null;original=null;originalPath=null;fileBox.Clear();grid.Rows.Clear();save.Enabled=false;libraryLabel.Text="กำลังอ่านคลัง...";library=ClientLibrary.Load(root,managed);libraryLabel.Text=root;brands.Items.Clear();brands.Items.Add("ทุกยี่ห้อ");foreach(string b in library.Files.Select(x=>x.Brand).Distinct().OrderBy(x=>x))brands.Items.Add(b);brands.SelectedIndex=0;RefreshRows();status.Text="โหลด "+library.Files.Count+" แพตช์ • ข้าม "+library.Errors.Count+" ไฟล์ที่อ่านไม่ได้";ShowHome();if(library.Errors.Count>0)MessageBox.Show(this,string.Join("\n",library.Errors.Take(10)),"บางไฟล์ไม่รองรับ");}
  /// <summary>
  /// The original is cleared and rows refreshed before reading, so if ReadBin throws the grid falls
  /// back to the unfiltered list; only after a successful read are the bytes and path stored and
  /// the rows filtered by match.
  /// </summary>
  public void LoadOriginal(string path){if(selectedBrand==null)throw new InvalidOperationException("กรุณาเลือกยี่ห้อจากหน้า Home ก่อน");original=null;originalPath=null;fileBox.Clear();RefreshRows();byte[] bytes=PatchCodec.ReadBin(path);original=bytes;originalPath=path;fileBox.Text=path;RefreshRows();status.Text="ออริ "+bytes.Length.ToString("N0")+" bytes • CRC32 "+PatchCodec.Crc(bytes);}
  /// <summary>
  /// Rebuilds the grid in library order, applying the brand filter and, once an original is loaded,
  /// keeping only patches that accept it; each row's Tag holds its patch so Selected can find it.
  /// </summary>
  void RefreshRows(){grid.Rows.Clear();
   if(library!=null)foreach(var p in library.Files){
    // SelectedIndex 0 means all brands; otherwise the brand text must match, ignoring case as the
    // tile matching on the home page does.
    if(brands.SelectedIndex>0&&!string.Equals(brands.Text,p.Brand,StringComparison.OrdinalIgnoreCase))continue;
    if(original!=null&&!p.Matches(original))continue;
    // Brand and model are joined and trimmed, so an empty model leaves just the brand; the status
    // column only distinguishes waiting from matched because non-matching rows were already
    // skipped.
    int i=grid.Rows.Add((p.Brand+" "+p.Model).Trim(),p.Ecu,p.Stage,p.Crc,original==null?"รอไฟล์ออริ":"ตรงกับออริ");grid.Rows[i].Tag=p;
   }
   // Three cases: no original yet, an original with no matching rows, or the count of matches.
   summary.Text=original==null?"02  /  เลือก Stage — เปิด BIN ออริเพื่อค้นหาตัวเลือกที่ตรงกัน":grid.Rows.Count==0?"ไม่พบแพตช์ที่ตรงกับออริในคลัง / ยี่ห้อที่เลือก":"02  /  พบ "+grid.Rows.Count+" ตัวเลือกที่ตรงกัน • เลือกครั้งละหนึ่งรายการ";Details();
  }
  /// <summary>
  /// Returns null when no row is selected or the selected row's Tag is not a patch.
  /// </summary>
  ClientPatch Selected(){return grid.SelectedRows.Count==0?null:grid.SelectedRows[0].Tag as ClientPatch;}
  /// <summary>
  /// Save is enabled only when a patch is selected, an original is loaded and that patch still
  /// matches it, checked again here rather than relying on the row filter. The detail text reports
  /// whether the patch carries an original SHA-256 hash; without one, matching uses CRC32 alone.
  /// </summary>
  void Details(){var p=Selected();save.Enabled=p!=null&&original!=null&&p.Matches(original);detail.Text=p==null?"เปิดไฟล์ออริ จากนั้นเลือก Stage ที่ต้องการ\r\nClient จะประกอบไฟล์และบันทึก BIN ใหม่ ไม่เขียนข้อมูลลง ECU":"ECU "+p.Ecu+"  /  "+p.Stage+"\r\n"+(string.IsNullOrEmpty(p.OriginalHash)?"แพตช์เดิม: ตรวจจับคู่ด้วย CRC32 (ไม่มี SHA-256 ต้นทางในแพตช์)":"แพตช์ใหม่: ตรวจจับคู่ CRC32 และ SHA-256")+"\r\nต้องใช้ออริที่ตรงกัน • ไม่แก้ checksum ECU เพิ่มเติม";}
  /// <summary>
  /// Wraps an action in the wait cursor and turns any exception into a status line and error box;
  /// Details runs again so the save button reflects whatever state the failed action left behind.
  /// </summary>
  void Run(Action a){try{UseWaitCursor=true;a();}catch(Exception ex){status.Text="ดำเนินการไม่สำเร็จ";MessageBox.Show(this,ex.Message,"TORTATRA CLIENT",MessageBoxButtons.OK,MessageBoxIcon.Error);Details();}finally{UseWaitCursor=false;}}
  /// <summary>
  /// The suggested name turns every character outside ASCII letters, digits, underscore and hyphen
  /// into an underscore, so ECU "A 1/2" with stage "S1" gives "A_1_2_S1.bin". Export receives both
  /// the original path and its bytes and runs inside Run, so a write failure shows an error.
  /// </summary>
  void Save(object sender,EventArgs e){var patch=Selected();if(patch==null||original==null)return;string defaultName=Regex.Replace(patch.Ecu+"_"+patch.Stage,"[^A-Za-z0-9_-]","_");using(var picker=new SaveFileDialog{Filter="BIN (*.bin)|*.bin",DefaultExt="bin",AddExtension=true,FileName=defaultName+".bin",Title="บันทึก BIN เป็นไฟล์ใหม่ นอกโฟลเดอร์คลัง"})if(picker.ShowDialog(this)==DialogResult.OK)Run(()=>{library.Export(patch,originalPath,original,picker.FileName);status.Text="บันทึกสำเร็จ: "+picker.FileName;MessageBox.Show(this,"บันทึก BIN สำเร็จ\n"+picker.FileName,"TORTATRA CLIENT");});}
  /// <summary>
  /// Builds the home page as a sibling of the workflow page; both fill the form, and Visible plus
  /// BringToFront decide which one is seen.
  /// </summary>
  void InitializeHome(Control page) {
   workflow=page;
   home=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=5};
   home.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
   home.RowStyles.Add(new RowStyle(SizeType.Absolute,158)); home.RowStyles.Add(new RowStyle(SizeType.Absolute,62)); home.RowStyles.Add(new RowStyle(SizeType.Absolute,38)); home.RowStyles.Add(new RowStyle(SizeType.Percent,100)); home.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
   home.Controls.Add(new BrandHeader{ClientMode=true},0,0);
   var title=UI.Label("HOME  /  เลือกยี่ห้อรถของคุณ"); title.Font=new Font("Segoe UI",22f,FontStyle.Bold); title.ForeColor=UI.Accent; home.Controls.Add(title,0,1);
   var hint=UI.Label("เลือกยี่ห้อ → เปิดไฟล์ออริ → เลือก Stage → บันทึก BIN"); hint.ForeColor=UI.Muted; home.Controls.Add(hint,0,2);
   tiles=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(0,12,0,0)}; home.Controls.Add(tiles,0,3);
   var note=UI.Label("ยี่ห้อที่ยังไม่มีข้อมูลจะเปิดใช้งานเมื่อเพิ่มไฟล์เข้าคลัง"); note.ForeColor=UI.Muted; home.Controls.Add(note,0,4);
   Controls.Add(home); ShowHome();
  }
  public void ShowHome() {
   selectedBrand=null; original=null; originalPath=null; fileBox.Clear(); save.Enabled=false; grid.Rows.Clear(); workflow.Visible=false; home.Visible=true; home.BringToFront();
   // Old tiles are removed and disposed before rebuilding; the ToArray copy is needed because the
   // collection changes during the loop.
   foreach(Control control in tiles.Controls.Cast<Control>().ToArray()) {tiles.Controls.Remove(control); control.Dispose();}
   string[] known={"ISUZU","TOYOTA","HONDA","MITSUBISHI","NISSAN","MAZDA"};
   // The six fixed brands always come first, then library brands; Distinct ignoring case keeps the
   // first spelling, so a library brand "Toyota" merges into the "TOYOTA" tile and its files are
   // counted there.
   foreach(string brand in known.Concat(library==null?new string[0]:library.Files.Select(x=>x.Brand)).Distinct(StringComparer.OrdinalIgnoreCase)) {
    int models=library==null?0:library.Files.Count(x=>string.Equals(x.Brand,brand,StringComparison.OrdinalIgnoreCase));
    // Each foreach iteration gets its own brand variable, so every tile's handler selects its own
    // brand.
    var tile=new VehicleTile(brand,models); tile.Click+=(s,e)=>SelectBrand(brand); tiles.Controls.Add(tile);
   }
   Text="TORTATRA CLIENT — Home";
  }
  public void SelectBrand(string brand) {
   // A brand without any library file is rejected, so the workflow page is only reached for a
   // brand that has patches.
   if(library==null||!library.Files.Any(x=>string.Equals(x.Brand,brand,StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("ยี่ห้อนี้ยังไม่มีไฟล์ในคลัง");
   original=null;originalPath=null;fileBox.Clear();selectedBrand=brand;
   // Starts at index 1 to skip the all-brands entry and compares case-insensitively; if no item
   // matches, the previous filter stays selected.
   for(int i=1;i<brands.Items.Count;i++) if(string.Equals(brands.Items[i].ToString(),brand,StringComparison.OrdinalIgnoreCase)) {brands.SelectedIndex=i;break;}
   // RefreshRows is called directly because setting SelectedIndex to its current value raises no
   // change event.
   RefreshRows();home.Visible=false;workflow.Visible=true;workflow.BringToFront();Text="TORTATRA CLIENT — "+brand;status.Text=brand+" • เปิดไฟล์ออริเพื่อค้นหา Stage";
  }
 }
 /// <summary>
 /// Returns 1 after showing the message if creating or running the window throws, and 0 after a
 /// normal close.
 /// </summary>
 public static class ClientProgram{[STAThread]public static int Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);try{Application.Run(new ClientWindow());return 0;}catch(Exception ex){MessageBox.Show(ex.Message,"เปิด Client ไม่สำเร็จ");return 1;}}}
}
