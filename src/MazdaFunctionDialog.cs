/*
 * Builds a dialog that loads IC and SSU backups as text and lets the user pick quick-off switches
 * and per-feature bit values. Each pick is written into a fresh copy of the loaded text, giving
 * new .abt output that can be viewed or exported. Loading a file or pasted text goes through
 * PickModule or the paste handler, which store the text and call refresh. That resets the switches
 * and, through refreshFeatures, clears edits and rebuilds the grid. generate reparses the stored
 * text on every call, so repeated output always starts from the original rather than from earlier
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;

namespace TortaTra
{
/// <summary>
/// Only the raw text and a path per module are kept; the paths double as flags that a module is
/// loaded.
/// </summary>
public sealed class MazdaFunctionDialog:Form
{
 string icPath,ssuPath,icText,ssuText;
 /// <summary>
 /// Returns a new parse of the stored text on every call, so changes made by QuickOff or Bits never
 /// reach icText or ssuText.
 /// </summary>
 MazdaAbt Source(string module){return new MazdaAbt(module=="IC"?icText:ssuText, module, true);}
 void PickModule(string module,Label label,Action refresh){
  using(OpenFileDialog dlg=new OpenFileDialog()){dlg.Filter="FORScan backup (*.abt)|*.abt";dlg.Title="เพิ่มไฟล์ "+module;if(dlg.ShowDialog(this)!=DialogResult.OK)return;
  try{
   // Each data line must start with the module prefix, then four characters alternating letter G–Z
   // and hex digit, then whole hex byte pairs.
   string pfx=module=="IC"?"720":"731";int n=0;HashSet<string>seen=new HashSet<string>();
   // Blank lines and lines starting with ';' are skipped and not counted.
   foreach(string raw in File.ReadAllLines(dlg.FileName)){string ln=raw.Trim();if(ln.Length==0||ln.StartsWith(";"))continue;
    if(!Regex.IsMatch(ln,"^"+pfx+"[G-Z][0-9A-F][G-Z][0-9A-F](?:[0-9A-F]{2})+$"))throw new InvalidDataException("ไฟล์ไม่ตรงกับกล่อง "+module+" หรือรูปแบบไม่รองรับ");
    // The first seven characters (prefix plus the four-character key) must be unique; for example
    // a second line starting 720G0H1 throws.
    if(!seen.Add(ln.Substring(0,7)))throw new InvalidDataException("พบรายการซ้ำในไฟล์");n++;
   }
   if(n==0)throw new InvalidDataException("ไม่พบข้อมูลกล่องในไฟล์");
   // The parsed object is discarded, so any exception from parsing reaches the catch below and
   // leaves the previous selection untouched.
   new MazdaAbt(dlg.FileName,module);
   // State changes only after every check has passed; the file is read again here as one text.
   if(module=="IC"){icPath=dlg.FileName;icText=File.ReadAllText(dlg.FileName);}else{ssuPath=dlg.FileName;ssuText=File.ReadAllText(dlg.FileName);}
   label.Text=module+": "+Path.GetFileName(dlg.FileName)+" • "+n+" รายการ";
   refresh();
  }catch(Exception ex){MessageBox.Show(this,ex.Message,"เปิดไฟล์ "+module,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
 }
}
static string FeatureTitle(MazdaFeature f){return f.Description.Split('\n')[0];}
 /// <summary>
 /// Pads the value in binary to the feature width, then looks in the description for that pattern
 /// followed by '-', '=' or '—'. For width 3 and value 2 it finds "010 - label" and returns "010 —
 /// label"; with no match it returns just "010".
 /// </summary>
 static string OptionText(MazdaFeature f,int value){string b=Convert.ToString(value,2).PadLeft(f.Width,'0');Match m=Regex.Match(f.Description,"(?:^|[;\\r\\n])\\s*"+b+"\\s*[-=—]\\s*([^;\\r\\n]+)");return b+(m.Success?" — "+m.Groups[1].Value.Trim():"");}
 /// <summary>
 /// stop and loop reject edits that overlap the cells the quick switches write, so a bit cannot be
 /// set two ways.
 /// </summary>
 static void ApplyEdits(MazdaAbt ab,Dictionary<MazdaFeature,string> edits,bool stop,bool loop){
 Dictionary<string,int>masks=new Dictionary<string,int>();
 foreach(KeyValuePair<MazdaFeature,string> e in edits){
  // Edits for the other module are skipped, which lets the IC and SSU passes share one dictionary.
  MazdaFeature f=e.Key;if(f.Module!=ab.Module)continue;
  if(stop && ((f.Module=="IC"&&f.Block==1&&f.Row==1&&f.Offset==2&&(f.Mask&0x10)!=0)||(f.Module=="IC"&&f.Block==4&&f.Row==36&&f.Offset==3&&(f.Mask&0x04)!=0)||(f.Module=="SSU"&&f.Block==1&&f.Row==1&&f.Offset==1&&(f.Mask&0x10)!=0)))throw new InvalidOperationException("เลือก i-stop / i-ELOOP ซ้ำกับรายการฟังก์ชัน กรุณาเลือกทางเดียว");
  if(loop && f.Module=="IC"&&f.Block==4&&f.Row==25&&f.Offset==2&&((f.Mask&0x30)!=0))throw new InvalidOperationException("เลือก i-stop / i-ELOOP ซ้ำกับรายการฟังก์ชัน กรุณาเลือกทางเดียว");
  // Masks are summed per block/row/offset, and two edits sharing any bit of one byte are refused.
  string key=f.Block+"/"+f.Row+"/"+f.Offset;int used=masks.ContainsKey(key)?masks[key]:0;
  if((used&f.Mask)!=0)throw new InvalidOperationException("รายการแก้ไขใช้บิตซ้ำกัน: "+f.Cell);masks[key]=used|f.Mask;
  // The combo text starts with the binary value, so "010 — label" parses to 2; it must be one of
  // the feature's options.
  int value=Convert.ToInt32(e.Value.Split(' ')[0],2);
  if(Array.IndexOf(f.Options,value)<0)throw new InvalidDataException("ค่าไม่อยู่ในตัวเลือก Excel");
  // The value is shifted into place under the mask; with Shift 4, value 2 becomes 0x20.
  ab.Bits(f.Block,f.Row,f.Offset,f.Mask,value<<f.Shift);
 }}
 /// <summary>
 /// Starts as a no-op and is replaced once the grid exists, so refresh can run safely before then.
 /// </summary>
 Action refreshFeatures=()=>{};
 public MazdaFunctionDialog(Action authorize=null){
  Text="MAZDA / ตั้งค่า i-stop–i-ELOOP และฟังก์ชัน";Size=new Size(900,650);MinimumSize=new Size(780,560);StartPosition=FormStartPosition.CenterParent;
  BackColor=Color.FromArgb(20,24,30);ForeColor=Color.White;Font=new Font("Tahoma",11f);
  TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=4};
  root.RowStyles.Add(new RowStyle(SizeType.Absolute,50f));root.RowStyles.Add(new RowStyle(SizeType.Absolute,70f));root.RowStyles.Add(new RowStyle(SizeType.Percent,100f));root.RowStyles.Add(new RowStyle(SizeType.Absolute,55f));
  Controls.Add(root);
  Label title=UI.Label("MAZDA / ตั้งค่าฟังก์ชัน IC และ SSU");title.Font=new Font(Font.FontFamily,19f,FontStyle.Bold);title.ForeColor=UI.Accent;root.Controls.Add(title,0,0);
  Label hint=UI.Label("เพิ่มไฟล์หรือวาง TEXT ORIGINAL ของ IC / SSU แล้วเลือกฟังก์ชัน\r\nคัดลอก TEXT NEW หรือส่งออกเป็นไฟล์ .abt ได้");hint.AutoSize=false;hint.Dock=DockStyle.Fill;root.Controls.Add(hint,0,1);
  TabControl tabs=new TabControl{Dock=DockStyle.Fill};root.Controls.Add(tabs,0,2);
  TabPage quick=new TabPage("ปิด i-stop / i-ELOOP"){BackColor=BackColor,ForeColor=ForeColor};
  TabPage other=new TabPage("ตั้งค่าเปิด–ปิดฟังก์ชัน"){BackColor=BackColor,ForeColor=ForeColor};
  tabs.TabPages.Add(quick);tabs.TabPages.Add(other);
  FlowLayoutPanel flow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(18)};quick.Controls.Add(flow);
  MazdaOffSwitch stop=new MazdaOffSwitch{Text="i-stop  •  IC + SSU",AutoSize=false,Enabled=false,Margin=new Padding(3,12,3,18)};
  MazdaOffSwitch loop=new MazdaOffSwitch{Text="i-ELOOP  •  IC",AutoSize=false,Enabled=false,Margin=new Padding(3,12,3,18)};
  // i-stop needs both modules and i-ELOOP only IC; both switches are unchecked after every load so
  // stale choices do not carry over.
  Action refresh=()=>{stop.Enabled=icPath!=null&&ssuPath!=null;loop.Enabled=icPath!=null;stop.Checked=false;loop.Checked=false;refreshFeatures();};
  foreach(string name in new[]{"IC","SSU"}){string module=name;
   Label label=new Label{Text=module+": ยังไม่ได้เลือกไฟล์",AutoSize=false,Width=700,Height=44,AutoEllipsis=true};
   Button add=UI.Button("+ เพิ่มไฟล์ "+module,false);add.Width=240;add.Height=40;add.Click+=(s,a)=>PickModule(module,label,refresh);
   Button paste=UI.Button("วาง TEXT ORIGINAL "+module,false);paste.Width=290;
   paste.Click+=(s,a)=>{using(MazdaTextDialog dlg=new MazdaTextDialog("วางข้อความต้นฉบับ "+module,module=="IC"?icText:ssuText,false)){if(dlg.ShowDialog(this)!=DialogResult.OK)return;
    // Pasted text gets a placeholder path, so its output file is named IC-TEXT-NEW.abt or
    // SSU-TEXT-NEW.abt.
    try{new MazdaAbt(dlg.Value,module,true);if(module=="IC"){icText=dlg.Value;icPath="IC-TEXT.abt";}else{ssuText=dlg.Value;ssuPath="SSU-TEXT.abt";}label.Text=module+": ใช้ข้อความต้นฉบับที่วาง";refresh();}
    catch(Exception ex){MessageBox.Show(this,ex.Message,"ตรวจข้อความต้นฉบับ",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}};
   FlowLayoutPanel buttons=new FlowLayoutPanel{Width=700,Height=48};buttons.Controls.Add(add);buttons.Controls.Add(paste);flow.Controls.Add(buttons);flow.Controls.Add(label);
  }
  flow.Controls.Add(stop);flow.Controls.Add(loop);
  flow.Controls.Add(new Label{Text="OFF = เลือกปิดระบบ • ON = คงค่าจากไฟล์ ไม่ใช่คำสั่งเปิดคืน\r\nรวม i-STOP equipped • คงชนิดไฟหน้าและค่าอื่นจากต้นฉบับ",AutoSize=true});
  CheckBox includeOther=new CheckBox{Text="ใช้รายการแก้ไขจากฟังก์ชันเพิ่มเติมด้วย",AutoSize=true,Checked=false};flow.Controls.Add(includeOther);
  Button toOther=UI.Button("ตั้งค่าเปิด–ปิดฟังก์ชันอื่น ๆ →",false);toOther.Width=360;toOther.Height=48;toOther.Click+=(s,a)=>tabs.SelectedTab=other;flow.Controls.Add(toOther);
  TableLayoutPanel page=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
  page.RowStyles.Add(new RowStyle(SizeType.Absolute,42f));page.RowStyles.Add(new RowStyle(SizeType.Percent,100f));page.RowStyles.Add(new RowStyle(SizeType.Absolute,115f));
  other.Controls.Add(page);
  FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Fill};
  TextBox search=new TextBox{Width=340};
  CheckBox showAll=new CheckBox{Text="แสดงค่าคงที่ / ยังไม่ทราบหน้าที่",AutoSize=true};
  bar.Controls.Add(new Label{Text="ค้นหา",AutoSize=true});bar.Controls.Add(search);bar.Controls.Add(showAll);page.Controls.Add(bar,0,0);
  TextBox detail=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=BackColor,ForeColor=Color.White};page.Controls.Add(detail,0,2);
  DataGridView grid=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=BackColor,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
  grid.DefaultCellStyle.BackColor=Color.FromArgb(35,41,50);grid.DefaultCellStyle.ForeColor=Color.White;grid.RowTemplate.Height=36;page.Controls.Add(grid,0,1);
  grid.Columns.Add(new DataGridViewTextBoxColumn{Name="module",HeaderText="กล่อง / เซลล์อ้างอิง",ReadOnly=true,FillWeight=22f});
  grid.Columns.Add(new DataGridViewTextBoxColumn{Name="feature",HeaderText="ฟังก์ชัน",ReadOnly=true,FillWeight=60f});
  grid.Columns.Add(new DataGridViewTextBoxColumn{Name="original",HeaderText="ค่าเดิม",ReadOnly=true,FillWeight=18f});
  grid.Columns.Add(new DataGridViewTextBoxColumn{Name="value",HeaderText="ค่าใหม่",FillWeight=35f});
  // filling stops CellValueChanged from treating grid rebuilds as user edits.
  Dictionary<MazdaFeature,string> edits=new Dictionary<MazdaFeature,string>();bool filling=false;
  Action fill=()=>{
   filling=true;grid.Rows.Clear();
   MazdaAbt ic=icPath==null?null:Source("IC");MazdaAbt ssu=ssuPath==null?null:Source("SSU");
   foreach(MazdaFeature f in MazdaFeatures.All){
    // Features with no options are hidden unless showAll is checked.
    if(!showAll.Checked&&f.Options.Length==0)continue;
    string ftitle=FeatureTitle(f);string hay=ftitle+" "+f.Description+" "+f.Module+" "+f.Cell;
    // Matching ignores case, and an empty search box matches every feature.
    if(hay.IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)<0)continue;
    // -1 marks a module that is not loaded; that row shows a no-data text and its value cell is
    // read-only.
    MazdaAbt src=f.Module=="IC"?ic:ssu;int orig=src==null?-1:src.ReadBits(f);
    DataGridViewRow row=grid.Rows[grid.Rows.Add(f.Module+" / "+f.Cell,ftitle,orig<0?"ไม่มีข้อมูล":Convert.ToString(orig,2).PadLeft(f.Width,'0'),"คงค่าเดิม")];
    row.Tag=f;
    DataGridViewComboBoxCell combo=new DataGridViewComboBoxCell();combo.Items.Add("คงค่าเดิม");
    foreach(int opt in f.Options)combo.Items.Add(OptionText(f,opt));
    // The combo is set from edits, so a choice survives filtering and searching; the first item
    // means keep the original.
    row.Cells[3]=combo;row.Cells[3].Value=edits.ContainsKey(f)?edits[f]:"คงค่าเดิม";row.Cells[3].ReadOnly=orig<0||f.Options.Length==0;
   }
   filling=false;
  };
  grid.CellValueChanged+=(s,a)=>{
   if(filling||a.RowIndex<0||a.ColumnIndex!=3)return;
   DataGridViewRow row=grid.Rows[a.RowIndex];MazdaFeature f=(MazdaFeature)row.Tag;string val=(string)row.Cells[3].Value;
   // Picking the keep-original item removes the edit, so edits holds only real changes.
   if(val=="คงค่าเดิม")edits.Remove(f);else edits[f]=val;
  };
  // Commits combo choices as soon as they are made, so CellValueChanged fires without leaving the
  // cell.
  grid.CurrentCellDirtyStateChanged+=(s,a)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
  grid.SelectionChanged+=(s,a)=>{
   if(grid.CurrentRow==null)return;MazdaFeature f=grid.CurrentRow.Tag as MazdaFeature;
   if(f!=null)detail.Text=f.Module+" / "+f.Cell+"  •  "+f.Block.ToString("00")+"-"+f.Row.ToString("00")+" B"+f.Offset+"\r\n"+f.Description.Replace("\n","\r\n");
  };
  search.TextChanged+=(s,a)=>fill();
  showAll.CheckedChanged+=(s,a)=>fill();
  // A new load makes existing edits invalid, so they are cleared before the grid is rebuilt.
  refreshFeatures=()=>{edits.Clear();fill();};
  fill();
  FlowLayoutPanel bottom=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};root.Controls.Add(bottom,0,3);
  Button back=UI.Button("← กลับ",false);back.Click+=(s,a)=>Close();bottom.Controls.Add(back);
  Button export=UI.Button("ส่งออกสำหรับ FORScan",true);export.Width=260;export.Enabled=true;bottom.Controls.Add(export);
  // Calls authorize before doing any work, and anything it throws goes to the caller's catch.
  // EndEdit then flushes a pending cell edit.
  Func<Dictionary<string,string>> generate=()=>{
   if(authorize!=null)authorize();
   grid.EndEdit();
   // Grid edits are ignored unless includeOther is checked.
   Dictionary<MazdaFeature,string> chosen=includeOther.Checked?edits:new Dictionary<MazdaFeature,string>();
   bool needIc=stop.Checked||loop.Checked,needSsu=stop.Checked;
   foreach(KeyValuePair<MazdaFeature,string> e in chosen){if(e.Key.Module=="IC")needIc=true;else needSsu=true;}
   if(!needIc&&!needSsu)throw new InvalidOperationException("กรุณาเลือกฟังก์ชันที่ต้องการเปลี่ยน");
   // && binds before ||, so this fails when a needed module has no loaded data.
   if(needIc&&icPath==null||needSsu&&ssuPath==null)throw new InvalidOperationException("กรุณาเพิ่มไฟล์กล่องที่ต้องใช้ให้ครบ");
   Dictionary<string,string> result=new Dictionary<string,string>();
   if(needIc){MazdaAbt ab=Source("IC");ab.QuickOff(stop.Checked,loop.Checked);ApplyEdits(ab,chosen,stop.Checked,loop.Checked);result.Add(Path.GetFileNameWithoutExtension(icPath)+"-NEW.abt",ab.Output());}
   // SSU gets only the i-stop switch; i-ELOOP is passed as false.
   if(needSsu){MazdaAbt ab=Source("SSU");ab.QuickOff(stop.Checked,false);ApplyEdits(ab,chosen,stop.Checked,loop.Checked);result.Add(Path.GetFileNameWithoutExtension(ssuPath)+"-NEW.abt",ab.Output());}
   return result;
  };
  Button view=UI.Button("ดู / คัดลอก TEXT NEW",false);view.Width=240;bottom.Controls.Add(view);
  view.Click+=(s,a)=>{
   try{
    Dictionary<string,string> files=generate();
    using(Form win=new Form{Text="TEXT NEW / คัดลอกผลลัพธ์",Size=new Size(880,650),StartPosition=FormStartPosition.CenterParent}){
     TabControl pages=new TabControl{Dock=DockStyle.Fill};win.Controls.Add(pages);
     foreach(KeyValuePair<string,string> file in files){TabPage tp=new TabPage(file.Key);tp.Controls.Add(new MazdaTextPanel(file.Value,true));pages.TabPages.Add(tp);}
     win.ShowDialog(this);
    }
   }catch(Exception ex){MessageBox.Show(this,ex.Message,"สร้าง TEXT NEW",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  };
  export.Click+=(s,a)=>{
   try{
    Dictionary<string,string> files=generate();
    using(FolderBrowserDialog dlg=new FolderBrowserDialog{Description="เลือกโฟลเดอร์ส่งออกไฟล์ NEW สำหรับ FORScan"}){
     if(dlg.ShowDialog(this)!=DialogResult.OK)return;
     // A timestamp and six GUID hex characters give each export its own folder, so earlier exports
     // are never overwritten.
     string dir=Path.Combine(dlg.SelectedPath,"MAZDA-NEW-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
     Directory.CreateDirectory(dir);
     // Written as UTF-8 without a byte-order mark.
     foreach(KeyValuePair<string,string> file in files)File.WriteAllText(Path.Combine(dir,file.Key),file.Value,new UTF8Encoding(false));
     MessageBox.Show(this,"ส่งออกสำเร็จ "+files.Count+" ไฟล์\r\n"+dir,"FORScan");
    }
   }catch(Exception ex){MessageBox.Show(this,ex.Message,"ส่งออก FORScan",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  };
 }
}
}
