/*
 * Builds a test dialog that turns a brand, model, mode, checked functions and numeric offsets into
 * a plain-text report, and it never changes the ECU file's bytes. Opening a file reads it and
 * stores its path, length and hash. For MITSUBISHI it also stores a detector's text, and then it
 * enables export. Changing the model rebuilds the function list through Populate. Every other
 * input change calls RefreshPreview, the only method that writes the preview text. Export saves
 * that text and the stored hash to a new .txt file.
 */
namespace TortaTra{
using System;using System.Drawing;using System.IO;using System.Text;using System.Windows.Forms;

public sealed class FeaturePreviewDialog:Form{
 readonly string brand;ComboBox model=new ComboBox(),mode=new ComboBox();CheckedListBox features=new CheckedListBox();NumericUpDown fuel=new NumericUpDown(),boost=new NumericUpDown(),rail=new NumericUpDown(),rpm=new NumericUpDown(),idle=new NumericUpDown();TextBox preview=new TextBox();Label file=new Label();Button export;
 /// <summary>
 /// State from the last successful open. An empty source means no file has been opened yet, and an
 /// empty detected adds no extra block to the preview.
 /// </summary>
 string source="",hash="",detected="";long length;
 public FeaturePreviewDialog(string brandName,string initialModel){
  brand=brandName;Text="TORTATRA / "+brand+" / FUNCTION LAB";Size=new Size(1240,900);MinimumSize=new Size(760,480);StartPosition=FormStartPosition.CenterParent;BackColor=UI.Bg;ForeColor=UI.Text;Font=new Font("Segoe UI",11);
  // Five rows: header 86, notice 54, file row 56, the body taking the rest, and the action bar 60.
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=5};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(var h in new[]{86,54,56}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,60));Controls.Add(root);
  root.Controls.Add(new BrandHeader{ClientMode=true,DisplayTitle=brand+" / LAB",DisplaySubtitle="ทดลองฟังก์ชัน • เลือกค่าที่ต้องการและบันทึกรายงานทดสอบ"},0,0);
  root.Controls.Add(new Label{Dock=DockStyle.Fill,Text="โหมดทดลองหน้าจอ — ยังไม่แก้ไขหรือส่งออก BIN ในหน้านี้\nรุ่นที่เลือกเป็นข้อมูลจากผู้ใช้ ยังไม่ใช่ผลตรวจรุ่นจาก Server",ForeColor=Color.Gold,TextAlign=ContentAlignment.MiddleLeft},0,1);
  var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,230));top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  var open=UI.Button("เปิดไฟล์ออริ / รีแมพ",true);open.Dock=DockStyle.Fill;top.Controls.Add(open,0,0);file.Dock=DockStyle.Fill;file.Text="ยังไม่ได้เปิดไฟล์";file.AutoEllipsis=true;file.TextAlign=ContentAlignment.MiddleLeft;top.Controls.Add(file,1,0);root.Controls.Add(top,0,2);
  var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));root.Controls.Add(body,0,3);
  var left=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,AutoScroll=true,Padding=new Padding(10)};left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,180));left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));body.Controls.Add(left,0,0);
  // An unknown brand gets one placeholder model. initialModel is used only if it exactly matches a
  // listed item, otherwise index 0 stays selected. The change handler is attached later, so these
  // selections do not trigger Populate.
  model.DropDownStyle=mode.DropDownStyle=ComboBoxStyle.DropDownList;var models=(brand=="MITSUBISHI"?new[]{"ATTRAGE เบนซิน","MIRAGE เบนซิน","TRITON ดีเซล","PAJERO ดีเซล","LANCER EX","XPANDER"}:brand=="MAZDA"?new[]{"MAZDA 2 เบนซิน","MAZDA 2 ดีเซล","MAZDA รุ่นอื่น"}:brand=="ISUZU"?new[]{"U1","U2-U5 1.9","4JJ3","2.2MAXFOCE","6UZ1","4HK1"}:new[]{"เลือกรุ่น / รอยืนยันไฟล์"});model.Items.AddRange(models);model.SelectedIndex=0;if(initialModel!=null&&model.Items.Contains(initialModel))model.SelectedItem=initialModel;
  // RefreshPreview depends on the order of mode entries: index 2 enables only the cut RPM, and
  // index 3 enables every numeric field.
  mode.Items.AddRange(new[]{"เลือกฟังก์ชันระบบ","STAGE 1 • คงรอบตัดเดิม","STAGE 1 • HARD CUT","MANUAL • 3 ตารางหลัก"});mode.SelectedIndex=0;Add(left,"รุ่นที่ต้องการทดสอบ",model,0,45);Add(left,"โหมด",mode,1,45);
  features.CheckOnClick=true;features.BackColor=UI.Panel;features.ForeColor=UI.Text;features.BorderStyle=BorderStyle.None;Add(left,"ฟังก์ชันที่ต้องการ",features,2,150);
  // Each value starts at 0, which is inside every range. For rpm and idle, 0 is printed as unset
  // or as keeping the original value.
  Configure(fuel,-100,100);Configure(boost,-100,100);Configure(rail,-100,100);Configure(rpm,0,10000);Configure(idle,0,3000);Add(left,"น้ำมัน INJ (%)",fuel,3,42);Add(left,"เทอร์โบ (%)",boost,4,42);Add(left,"แรงดันราง CRP (%)",rail,5,42);Add(left,"รอบตัด RPM",rpm,6,42);Add(left,"เดินเบา RPM",idle,7,42);
  preview.Multiline=true;preview.ReadOnly=true;preview.ScrollBars=ScrollBars.Vertical;preview.Dock=DockStyle.Fill;preview.BackColor=UI.Panel;preview.ForeColor=UI.Text;preview.BorderStyle=BorderStyle.None;preview.Font=new Font("Segoe UI",12);preview.Margin=new Padding(18,10,10,10);body.Controls.Add(preview,1,0);
  var actions=new FlowLayoutPanel{Dock=DockStyle.Fill};export=UI.Button("บันทึกรายงานทดลอง",true);export.Width=260;export.Enabled=false;var back=UI.Button("กลับ",false);back.Click+=(s,e)=>Close();actions.Controls.Add(export);actions.Controls.Add(back);root.Controls.Add(actions,0,4);
  // ItemCheck fires before the checked state changes, so RefreshPreview is deferred with
  // BeginInvoke until CheckedItems includes the click.
  model.SelectedIndexChanged+=(s,e)=>Populate();mode.SelectedIndexChanged+=(s,e)=>RefreshPreview();features.ItemCheck+=(s,e)=>BeginInvoke(new Action(RefreshPreview));foreach(var n in new[]{fuel,boost,rail,rpm,idle})n.ValueChanged+=(s,e)=>RefreshPreview();
  // Size is checked from FileInfo before reading, and the same 64 MB cap is passed to ReadStable.
  // A 0-byte file is rejected with a message. Fields change only after the read and hash succeed,
  // so a failure keeps the previous file's state.
  open.Click+=(s,e)=>{using(var dialog=new OpenFileDialog{Filter="ECU files|*.bin;*.fls|All files|*.*"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;try{var f=new FileInfo(dialog.FileName);if(f.Length==0||f.Length>64L*1024*1024)throw new InvalidDataException("รองรับไฟล์ขนาด 1 byte ถึง 64 MB สำหรับการทดลอง");var data=SharedInput.ReadStable(dialog.FileName,64*1024*1024);var currentHash=Wire.Hash(data);source=dialog.FileName;length=f.Length;hash=currentHash;detected=brand=="MITSUBISHI"?MitsubishiAxisDetector.Inspect(data):"";file.Text=Path.GetFileName(source)+"\n"+length.ToString("N0")+" bytes • อ่านไฟล์สำเร็จ";export.Enabled=true;RefreshPreview();}catch(Exception ex){MessageBox.Show(this,ex.Message,"เปิดไฟล์ไม่สำเร็จ");}}};
  // Export is only enabled after an open, so source is set here. Writing over the source path is
  // refused, using a case-insensitive full-path comparison, and a non-.txt name is rejected. The
  // file holds the preview plus a CRLF hash line, and UTF8Encoding(true) writes a BOM.
  export.Click+=(s,e)=>{using(var dialog=new SaveFileDialog{Filter="รายงานทดลอง (*.txt)|*.txt",FileName=Path.GetFileNameWithoutExtension(source)+"-FUNCTION-PREVIEW.txt"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;try{if(string.Equals(Path.GetFullPath(source),Path.GetFullPath(dialog.FileName),StringComparison.OrdinalIgnoreCase))throw new IOException("กรุณาใช้ชื่อใหม่สำหรับรายงาน");if(!string.Equals(Path.GetExtension(dialog.FileName),".txt",StringComparison.OrdinalIgnoreCase))throw new IOException("รายงานต้องใช้นามสกุล .txt");File.WriteAllText(dialog.FileName,preview.Text+"\r\nSHA256: "+hash,new UTF8Encoding(true));MessageBox.Show(this,"บันทึกรายงานทดลองแล้ว");}catch(Exception ex){MessageBox.Show(this,ex.Message);}}};
  // Fills the function list and draws the first preview.
  Populate();
 }
 static void Configure(NumericUpDown n,int min,int max){n.Minimum=min;n.Maximum=max;n.BackColor=UI.Panel;n.ForeColor=UI.Text;}
 /// <summary>
 /// Each call appends one fixed-height RowStyle, so the row argument should equal the number of
 /// earlier calls to keep heights aligned.
 /// </summary>
 static void Add(TableLayoutPanel p,string label,Control control,int row,int height){p.RowStyles.Add(new RowStyle(SizeType.Absolute,height));p.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,row);control.Dock=DockStyle.Fill;control.Margin=new Padding(4,5,4,5);p.Controls.Add(control,1,row);}
 /// <summary>
 /// Clearing the list drops any checks when the model changes. MITSUBISHI models are matched by
 /// prefix and MAZDA models by whether they contain "ดีเซล". For example, "MAZDA 2 ดีเซล" yields
 /// DPF OFF, EGR OFF and DTC.
 /// </summary>
 void Populate(){features.Items.Clear();string modelName=model.Text;var items=brand=="ISUZU"?new[]{"EGR OFF","DTC รายตัว","VGS OFF","AIR FLOW OFF"}:brand=="MITSUBISHI"?(modelName.StartsWith("ATTRAGE")||modelName.StartsWith("MIRAGE")?new[]{"CAT OFF","EGR OFF","O2 OFF"}:(modelName.StartsWith("TRITON")||modelName.StartsWith("PAJERO")?new[]{"EGR OFF","DTC รายตัว"}:new[]{"REMAP / รอระบุฟังก์ชัน"})):brand=="MAZDA"?(modelName.Contains("ดีเซล")?new[]{"DPF OFF","EGR OFF","DTC รายตัว"}:new[]{"CAT OFF","EGR OFF","DTC รายตัว"}):new[]{"REMAP / รอระบุฟังก์ชัน","DTC / รอระบุโครงสร้าง"};features.Items.AddRange(items);RefreshPreview();}
 /// <summary>
 /// Mode 3 enables all numeric fields and prints them, mode 2 enables only the cut RPM, and other
 /// modes disable every numeric field. The detector text is appended last, after a blank line.
 /// </summary>
 void RefreshPreview(){bool custom=mode.SelectedIndex==3;fuel.Enabled=boost.Enabled=rail.Enabled=custom;rpm.Enabled=mode.SelectedIndex==2||custom;idle.Enabled=custom;var b=new StringBuilder();b.AppendLine("รายการที่ต้องการทดลอง (ยังไม่ประมวลผล)");b.AppendLine(brand+" / "+model.Text);b.AppendLine("ไฟล์: "+(source==""?"ยังไม่ได้เลือก":Path.GetFileName(source)));b.AppendLine("โหมด: "+mode.Text);foreach(object item in features.CheckedItems)b.AppendLine("• "+item);if(custom){b.AppendLine("INJ: "+fuel.Value+"% / BOOST: "+boost.Value+"% / CRP: "+rail.Value+"%");b.AppendLine("เดินเบา: "+(idle.Value==0?"คงค่าเดิม":idle.Value+" RPM"));}if(rpm.Enabled)b.AppendLine("รอบตัด: "+(rpm.Value==0?"ยังไม่กำหนด":rpm.Value+" RPM"));b.AppendLine();b.AppendLine("สถานะ: รอสูตรและการตรวจสอบไฟล์แต่ละเบอร์");b.AppendLine("ค่าที่กรอกเป็นข้อเสนอทดสอบ ไม่ใช่ช่วงค่าที่รับรองสำหรับรถ");b.AppendLine("ยังไม่ได้ตรวจจับตารางจูนหรือลิมิต และยังไม่มีการแก้ไขไบต์");if(brand=="ISUZU")b.AppendLine("EGR / DTC ที่รองรับ ให้ใช้งานจากหน้า ISUZU เดิม");if(detected!=""){b.AppendLine();b.AppendLine(detected);}preview.Text=b.ToString();}
}
}
