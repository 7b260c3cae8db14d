/*
 * Two custom controls for a library screen: a text box that shows a search hint through a native
 * window message, and a banner that paints its own background, optional logo and headings. The
 * banner loads the logo once into a bitmap it owns and disposes, and at paint time picks a compact
 * sidebar form, a full sidebar form or a wide heading form.
 */
using System; using System.IO; using System.Runtime.InteropServices; using System.Drawing; using System.Windows.Forms;
namespace TortaTra {
 /// <summary>
 /// The hint can only be sent once the native handle exists, so it is set in OnHandleCreated, after
 /// the base handler.
 /// </summary>
 public class LibrarySearchInput : TextBox{[DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern IntPtr SendMessage(IntPtr handle,int message,IntPtr wparam,string text);protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);SendMessage(Handle,0x1501,new IntPtr(1),"ค้นหายี่ห้อ รุ่นรถ หรือ ECU...");}}
 /// <summary>
 /// The image is copied into a new Bitmap and the loaded file image disposed, so the file is not
 /// held open; without the file, logo stays null and the banner paints without it.
 /// </summary>
 public class LibraryBanner:Control{Image logo;public bool Sidebar;public LibraryBanner(){DoubleBuffered=true;string p=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","tortatra-brand.png");if(File.Exists(p))using(Image source=Image.FromFile(p))logo=new Bitmap(source);}
  /// <summary>
  /// Sizes under 2 pixels are skipped; otherwise it clears to the background, draws diagonal hatch
  /// lines every 7 pixels starting at -Height so the left edge is covered too, then an accent line
  /// along the bottom.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing&&logo!=null)logo.Dispose();base.Dispose(disposing);}protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;if(Width<2||Height<2)return;g.Clear(UI.Bg);using(var l=new Pen(Color.FromArgb(20,150,160,170)))for(int x=-Height;x<Width;x+=7)g.DrawLine(l,x,Height,x+Height,0);using(var b=new Pen(Color.FromArgb(130,UI.Accent)))g.DrawLine(b,0,Height-1,Width,Height-1);
   // A sidebar under 110 pixels tall shows only the inset logo and returns before the text and
   // corner accent.
   if(Sidebar&&Height<110){if(logo!=null)g.DrawImage(logo,new Rectangle(8,5,Width-16,Height-10));return;}
   // The logo height is capped at 85 pixels or half the height, and the two text lines sit 67 and
   // 49 pixels above the bottom.
   if(Sidebar){if(logo!=null)g.DrawImage(logo,new Rectangle(12,10,Width-24,Math.Min(85,Height/2)));using(var small=new Font("Segoe UI",10,FontStyle.Bold|FontStyle.Italic))TextRenderer.DrawText(g,"/  FILE LIBRARY",small,new Point(20,Height-67),UI.Muted);using(var large=new Font("Segoe UI",25,FontStyle.Bold|FontStyle.Italic))TextRenderer.DrawText(g,"CLIENT",large,new Point(20,Height-49),UI.Text);}
   else {using(var small=new Font("Segoe UI",11,FontStyle.Bold))TextRenderer.DrawText(g,"┃ VEHICLE LIBRARY",small,new Point(12,8),UI.Accent);using(var heading=new Font("Segoe UI",Width<650?23:30,FontStyle.Bold))TextRenderer.DrawText(g,"เลือกรถของคุณ",heading,new Rectangle(16,37,Width-32,55),UI.Text,TextFormatFlags.Default);using(var body=new Font("Segoe UI",11))TextRenderer.DrawText(g,"เลือกยี่ห้อรถเพื่อเข้าสู่หมวดการทำงาน",body,new Rectangle(18,94,Width-36,30),UI.Muted,TextFormatFlags.Default);}
   // Both the full sidebar and the wide form end with this filled accent in the bottom-right
   // corner, drawn over everything else.
   using(var accent=new SolidBrush(Color.FromArgb(170,UI.Accent)))g.FillPolygon(accent,new[]{new Point(Width-50,Height),new Point(Width-30,Height),new Point(Width,Height-42),new Point(Width,Height-65)});}}
}
