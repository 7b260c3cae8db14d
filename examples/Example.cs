// The one short example of the library parts, playing only their caller's part against the server
// stand-in: a window of type ServerWindow opens AdminWindow in key mode (create an account, export
// client-server.xml); that file goes through ConnectionSettings.Load, ConnectionDialog, Wire.Status
// and Wire.Account; a library window shows LibraryBanner, LibrarySearchInput and one SeriesTile per
// model the account allows; a tile opens a BIN and runs Wire.CheckAccess, Identify, DtcList, the
// DtcSelectionDialog, BatchProcess and Process, saving each result as a new file; MazdaFunctionDialog
// (authorized by MAZDA_EDIT) and FeaturePreviewDialog for MAZDA or MITSUBISHI open from the library window.
using System; using System.Drawing; using System.IO; using System.Linq; using System.Windows.Forms;
namespace TortaTra.Example {
 public static class ExampleProgram{
  [STAThread]public static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new ServerWindow());}
  /// <summary>Runs one step; any error, a Wire error with the server's message included, goes to a MessageBox.</summary>
  public static void Try(IWin32Window owner,Action step){try{step();}catch(Exception ex){MessageBox.Show(owner,ex.Message,"TORTATRA");}}
  /// <summary>
  /// Saves beside the opened BIN under a name the user picks; an existing name is refused and asked
  /// again, and CreateNew still refuses a file that appears meanwhile, so nothing is overwritten.
  /// </summary>
  public static void SaveNew(IWin32Window owner,byte[] bytes,string suggested){using(var d=new SaveFileDialog{Filter="BIN (*.bin)|*.bin",InitialDirectory=Path.GetDirectoryName(suggested),FileName=Path.GetFileName(suggested),OverwritePrompt=false})
   while(d.ShowDialog(owner)==DialogResult.OK){if(File.Exists(d.FileName)){MessageBox.Show(owner,"ชื่อไฟล์นี้มีอยู่แล้ว กรุณาเลือกชื่อใหม่เพื่อไม่เขียนทับ");continue;}using(var f=new FileStream(d.FileName,FileMode.CreateNew,FileAccess.Write))f.Write(bytes,0,bytes.Length);return;}}
 }
 /// <summary>Named as AdminWindow's ServerNav expects of its Owner, so that button closes the admin window.</summary>
 public class ServerWindow:Form{
  public ServerWindow(){Text="TORTATRA / SERVER • ตัวอย่าง";Size=new Size(540,240);BackColor=UI.Bg;ForeColor=UI.Text;Font=new Font("Segoe UI",11);StartPosition=FormStartPosition.CenterScreen;
   var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new Padding(24)};Controls.Add(panel);
   var admin=UI.Button("1 / จัดการผู้ใช้ด้วยคีย์ Admin",true);admin.Width=460;admin.Click+=(s,e)=>new AdminWindow().Show(this);panel.Controls.Add(admin);
   var client=UI.Button("2 / เปิดตั้งค่า Client (client-server.xml)");client.Width=460;client.Click+=(s,e)=>OpenClient();panel.Controls.Add(client);
  }
  void OpenClient(){using(var d=new OpenFileDialog{Filter="XML|*.xml"}){if(d.ShowDialog(this)!=DialogResult.OK)return;ExampleProgram.Try(this,()=>{
   ConnectionSettings settings;using(var check=new ConnectionDialog(ConnectionSettings.Load(d.FileName))){if(check.ShowDialog(this)!=DialogResult.OK)return;settings=check.Result;}
   new LibraryWindow(settings,Wire.Status(settings),Wire.Account(settings)).Show(this);});}}
 }
 public class LibraryWindow:Form{
  readonly ConnectionSettings settings;readonly Label line=UI.Label("");
  public LibraryWindow(ConnectionSettings settings,ServerStatus status,AccessUser account){this.settings=settings;
   Text="TORTATRA / VEHICLE LIBRARY";Size=new Size(1100,760);BackColor=UI.Bg;ForeColor=UI.Text;Font=new Font("Segoe UI",11);StartPosition=FormStartPosition.CenterScreen;
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=1,RowCount=5};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(int h in new[]{130,40})layout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));foreach(int h in new[]{56,30})layout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));Controls.Add(layout);
   layout.Controls.Add(new LibraryBanner{Dock=DockStyle.Fill},0,0);
   var search=new LibrarySearchInput{Dock=DockStyle.Fill,BackColor=UI.Panel,ForeColor=UI.Text,BorderStyle=BorderStyle.FixedSingle};layout.Controls.Add(search,0,1);
   var tiles=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};layout.Controls.Add(tiles,0,2);
   string[] supported=status.SupportedEcus??new string[0];
   foreach(string model in AccessCatalog.Models.Where(m=>account.Models.Contains(m))){string id=model;bool ready=supported.Contains(id);
    var tile=new SeriesTile(AccessCatalog.Label(id),id,1,ready){Dock=DockStyle.None,Size=new Size(500,190),Tag=AccessCatalog.Label(id)+" "+id,HeaderOverride=id.Split('-',' ')[0]+(ready?"  /  READY":"  /  COMING SOON")};
    tile.Click+=(s,e)=>OpenBin(id);tiles.Controls.Add(tile);}
   search.TextChanged+=(s,e)=>{foreach(Control t in tiles.Controls)t.Visible=((string)t.Tag).IndexOf(search.Text.Trim(),StringComparison.OrdinalIgnoreCase)>=0;};
   var actions=new FlowLayoutPanel{Dock=DockStyle.Fill};layout.Controls.Add(actions,0,3);
   var functions=UI.Button("MAZDA / ฟังก์ชัน IC • SSU");functions.Width=300;functions.Click+=(s,e)=>{using(var d=new MazdaFunctionDialog(()=>Wire.CheckAccess(settings,"MAZDA","MAZDA_EDIT")))d.ShowDialog(this);};actions.Controls.Add(functions);
   foreach(var brand in new[]{"MAZDA","MITSUBISHI"}){string b=brand;var preview=UI.Button("ทดลองฟังก์ชัน "+b);preview.Width=260;preview.Click+=(s,e)=>{using(var d=new FeaturePreviewDialog(b,null))d.ShowDialog(this);};actions.Controls.Add(preview);}
   line.ForeColor=UI.Muted;line.Text=status.Name+" • "+status.ProfileCount+" โปรไฟล์ • "+account.Name+" • "+account.Models.Length+" / "+account.MaxModels+" รุ่น • หมดอายุ "+account.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd");layout.Controls.Add(line,0,4);
  }
  void OpenBin(string model){string path;using(var d=new OpenFileDialog{Filter="BIN (*.bin)|*.bin|All files (*.*)|*.*"}){if(d.ShowDialog(this)!=DialogResult.OK)return;path=d.FileName;}
   ExampleProgram.Try(this,()=>{
    byte[] data=SharedInput.ReadStable(path);string name=Path.Combine(Path.GetDirectoryName(path),Path.GetFileNameWithoutExtension(path));
    Wire.CheckAccess(settings,model,"DTC_OFF");
    IdentificationResult id=Wire.Identify(settings,data);line.Text=id.Message+" • "+id.EngineModel;
    DtcCatalog catalog=Wire.DtcList(settings,data);
    using(var d=new DtcSelectionDialog(catalog))if(d.ShowDialog(this)==DialogResult.OK){ProcessResult dtc=Wire.BatchProcess(settings,data,catalog.Family,new string[0],d.OnCodes,d.OffCodes);line.Text=dtc.Ecu+" • "+dtc.Notice;ExampleProgram.SaveNew(this,dtc.Bytes,name+"-DTC.bin");}
    ProcessResult result=Wire.Process(settings,data,id.Family);line.Text=result.Ecu+" • "+result.Notice;ExampleProgram.SaveNew(this,result.Bytes,name+"-"+id.Family+".bin");
   });}
 }
}
