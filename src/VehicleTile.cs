/*
 * Paints a Windows Forms button as a brand tile: a gradient card with an emblem drawn in a fixed
 * 160×110 design space, scaled into place, plus text. Two layouts exist. The default stacks the
 * emblem, brand name and footer, while LibraryMode puts the emblem in a left column beside a
 * title, a subtitle and an arrow. The mouse and focus overrides only update hover and invalidate,
 * so OnPaint redraws with the current highlight. A tile built with a count of zero or less is
 * disabled and shows an empty-library footer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TortaTra {
public class VehicleTile : Button {
    bool hover;
    /// <summary>
    /// When non-null, FooterOverride replaces the computed footer in the default layout and the
    /// subtitle in LibraryMode.
    /// </summary>
    public string BrandName, FooterOverride;
    public int PatchCount;
    public bool LibraryMode;
    /// <summary>
    /// Enabled and Cursor are derived from count only here. Changing PatchCount later does not
    /// re-enable a tile that was built disabled.
    /// </summary>
    public VehicleTile(string brand,int count){
        BrandName=brand; PatchCount=count; Text=brand; AccessibleName="เลือก "+brand;
        Size=new Size(260,255); Margin=new Padding(0,0,20,20);
        FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0;
        BackColor=UI.Panel; ForeColor=UI.Text; Cursor=count>0?Cursors.Hand:Cursors.Default;
        Enabled=count>0; DoubleBuffered=true;
    }
    /// <summary>
    /// hover feeds the border colour and width in OnPaint and the arrow colour in DrawLibrary.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnMouseDown(MouseEventArgs e){Invalidate();base.OnMouseDown(e);}
    protected override void OnMouseUp(MouseEventArgs e){Invalidate();base.OnMouseUp(e);}
    protected override void OnGotFocus(EventArgs e){Invalidate();base.OnGotFocus(e);}
    protected override void OnLostFocus(EventArgs e){Invalidate();base.OnLostFocus(e);}
    protected override void OnPaint(PaintEventArgs e){
        // Clearing first fills the corners outside the card path with the background, since this
        // override draws the whole surface itself.
        Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit; g.Clear(UI.Bg);
        // The card is inset 2 px and shrunk by 5, so a 2 px border stroke around the path stays
        // inside the control bounds.
        Rectangle rect=new Rectangle(2,2,Width-5,Height-5);
        using(GraphicsPath p=RacingCard.Round(rect,14)){
            using(LinearGradientBrush b=new LinearGradientBrush(rect,Color.FromArgb(36,38,39),Color.FromArgb(16,17,19),70f)){
                g.FillPath(b,p);
                // The border is accent-coloured only on an enabled tile that is hovered or
                // focused, and it is 2 px wide only when hovered. A disabled tile always gets the
                // dim 1 px border.
                using(Pen pen=new Pen(Enabled&&(hover||Focused)?UI.Accent:Color.FromArgb(67,66,43),Enabled&&hover?2:1))g.DrawPath(pen,p);
            }
        }
        if(LibraryMode){DrawLibrary(g);return;}
        // Tiles under 180 px tall use tighter offsets and smaller fonts throughout.
        bool small=Height<180;
        // Scale fits the 160×110 emblem into the width minus 36 and into the height minus the text
        // area, taking the tighter of the two. For 260×255 this gives min(224/160=1.4,
        // 171/110≈1.55) = 1.4. The Max(34,…) keeps the height budget from dropping below 34 px on
        // very short tiles.
        float s=Math.Min((Width-36)/160f,Math.Max(34,Height-(small?58:84))/110f);
        // The emblem is centred horizontally, so (260−224)/2 = 18 at scale 1.4. Save/Restore keeps
        // the transform from affecting the text drawn afterwards.
        var st=g.Save();g.TranslateTransform((Width-160*s)/2f,small?8:22);g.ScaleTransform(s,s);DrawEmblem(g);g.Restore(st);
        // On a 255 px tile the name band starts at 183, above the separator at Height−39.
        int textY=Height-(small?57:72);
        using(Font f=new Font("Segoe UI",small?11:14,FontStyle.Bold))
            TextRenderer.DrawText(g,BrandName,f,new Rectangle(8,textY,Width-16,26),UI.Text,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        using(Pen pen=new Pen(Color.FromArgb(55,UI.Accent)))g.DrawLine(pen,18,Height-39,Width-18,Height-39);
        // Footer text has three cases. A disabled tile shows the empty text in muted colour. An
        // enabled tile shows FooterOverride if it is set, otherwise the count sentence, in accent
        // colour.
        using(Font f=new Font("Segoe UI",small?7.5f:8.5f))TextRenderer.DrawText(g,Enabled?(FooterOverride??("พร้อมใช้งาน • "+PatchCount+" ตัวเลือก")):"ยังไม่มีไฟล์ในคลัง",f,new Rectangle(10,Height-36,Width-20,32),Enabled?UI.Accent:UI.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak|TextFormatFlags.EndEllipsis);
        if(Focused) ControlPaint.DrawFocusRectangle(g,new Rectangle(8,8,Width-16,Height-16),UI.Accent,UI.Bg);
    }
    Color BrandColor(){
        switch(BrandName.ToUpperInvariant()){
            case "FORD": return Color.FromArgb(35,115,235);
            case "MAZDA": return Color.FromArgb(120,180,235);
            case "SUZUKI": case "ISUZU": case "MITSUBISHI": return Color.FromArgb(240,45,55);
            default: return Color.FromArgb(190,205,225);
        }
    }
    /// <summary>
    /// Draws in unscaled 160×110 coordinates, and callers set translation and scale first. The
    /// 5-unit pen and silver brush are shared by the outline-style emblems, so stroke width scales
    /// with the emblem.
    /// </summary>
    void DrawEmblem(Graphics g){
        Color hi=Color.FromArgb(250,251,245), lo=Color.FromArgb(106,112,117);
        using(LinearGradientBrush brush=new LinearGradientBrush(new Rectangle(0,0,160,110),hi,lo,90f))
        using(Pen pen=new Pen(brush,5.0f)) {
        pen.LineJoin=LineJoin.Round; pen.StartCap=pen.EndCap=LineCap.Round;
        // These five stops replace the plain hi-to-lo blend given to the constructor.
        brush.InterpolationColors=new ColorBlend{Positions=new[]{0f,.35f,.52f,.70f,1f},
            Colors=new[]{Color.White,Color.FromArgb(218,229,240),Color.FromArgb(109,125,143),Color.FromArgb(236,242,249),Color.FromArgb(149,167,185)}};
        // Matching is case-insensitive. Any name not listed falls to the default case, which draws
        // the brand name as text.
        switch(BrandName.ToUpperInvariant()){
            case "SUZUKI":
                using(GraphicsPath p=new GraphicsPath()){ p.AddPolygon(new[]{new Point(80,2),new Point(126,29),new Point(105,44),new Point(80,29),new Point(61,42),new Point(126,80),new Point(80,108),new Point(34,81),new Point(55,66),new Point(80,81),new Point(99,68),new Point(34,30)});
                // The drop shadow is the same path filled in translucent black, 3 units lower,
                // before the red fill covers it.
                var st=g.Save(); g.TranslateTransform(0,3); using(SolidBrush b=new SolidBrush(Color.FromArgb(130,0,0,0)))g.FillPath(b,p); g.Restore(st);
                using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(34,2,92,106),Color.FromArgb(255,65,70),Color.FromArgb(166,9,25),70f))g.FillPath(b,p);
                using(Pen ed=new Pen(Color.FromArgb(240,255,105,107),1.2f))g.DrawPath(ed,p); } break;
            case "FORD":
                using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(5,19,150,76),Color.FromArgb(30,104,200),Color.FromArgb(3,28,80),90f))g.FillEllipse(b,5,19,150,76);
                g.DrawEllipse(pen,5,19,150,76);
                using(Pen p=new Pen(Color.FromArgb(180,210,235),1))g.DrawEllipse(p,11,25,138,64);
                using(Font f=new Font("Segoe Script",29,FontStyle.Italic|FontStyle.Bold)) using(SolidBrush b=new SolidBrush(Color.White))
                using(StringFormat sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})g.DrawString("Ford",f,b,new RectangleF(9,24,142,67),sf);
                break;
            case "ISUZU":
                using(GraphicsPath p=new GraphicsPath()){
                    using(FontFamily ff=new FontFamily("Arial"))using(StringFormat sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}){
                        // Style argument 1 is FontStyle.Bold passed as an int, with an em size of
                        // 40 design units.
                        p.AddString("ISUZU",ff,1,40,new RectangleF(0,25,160,60),sf);
                        using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(0,25,160,60),Color.FromArgb(255,80,85),Color.FromArgb(190,15,30),90f))g.FillPath(b,p);
                    }
                }
                using(Pen p=new Pen(Color.FromArgb(130,235,65,70),1))g.DrawLine(p,24,83,136,83);
                break;
            case "TOYOTA": g.DrawEllipse(pen,16,22,128,72); g.DrawEllipse(pen,60,23,40,70); g.DrawEllipse(pen,31,24,98,29); break;
            case "HONDA":
                using(GraphicsPath p=new GraphicsPath()){
                    p.AddBezier(34,17,56,10,104,10,126,17); p.AddBezier(126,17,125,47,122,75,118,94);
                    p.AddBezier(118,94,90,98,70,98,42,94); p.AddBezier(42,94,38,75,35,47,34,17);
                    g.DrawPath(pen,p);
                    // The filled polygon inside the outlined shape uses the shared silver brush
                    // rather than the pen.
                    g.FillPolygon(brush,new[]{new Point(48,25),new Point(63,27),new Point(68,48),new Point(92,48),new Point(97,27),new Point(112,25),new Point(105,85),new Point(91,85),new Point(92,62),new Point(68,62),new Point(69,85),new Point(55,85)});
                } break;
            case "MITSUBISHI":
                using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(20,4,120,102),Color.FromArgb(255,75,80),Color.FromArgb(180,12,28),90f)){
                    g.FillPolygon(b,new[]{new Point(80,4),new Point(100,39),new Point(80,74),new Point(60,39)});
                    g.FillPolygon(b,new[]{new Point(80,74),new Point(40,74),new Point(20,108),new Point(60,108)});
                    g.FillPolygon(b,new[]{new Point(80,74),new Point(100,108),new Point(140,108),new Point(120,74)});
                } break;
            case "NISSAN":
                // Two 144° arcs, 198→342 and 18→162, leave 36° gaps at left and right. The text
                // band and the accent dashes sit across those gaps.
                g.DrawArc(pen,33,7,94,94,198,144); g.DrawArc(pen,33,7,94,94,18,144);
                using(Font f=new Font("Segoe UI",17,FontStyle.Bold)) using(SolidBrush b=new SolidBrush(UI.Text))
                using(StringFormat sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})g.DrawString("NISSAN",f,b,new RectangleF(5,31,150,37),sf);
                using(Pen p=new Pen(UI.Accent,2)){g.DrawLine(p,10,48,28,48);g.DrawLine(p,132,48,150,48);}
                break;
            case "MAZDA":
                g.DrawEllipse(pen,18,13,124,86); using(GraphicsPath p=new GraphicsPath()){p.AddBezier(23,38,42,38,66,48,80,75);p.AddBezier(80,75,94,48,118,38,137,38);g.DrawPath(pen,p);}
                using(GraphicsPath p=new GraphicsPath()){p.AddBezier(25,39,45,65,65,61,80,87);p.AddBezier(80,87,95,61,115,65,135,39);g.DrawPath(pen,p);} break;
            default:
                using(Font f=new Font("Segoe UI",32,FontStyle.Bold)) using(SolidBrush b=new SolidBrush(UI.Text))
                using(StringFormat sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})g.DrawString(BrandName,f,b,new RectangleF(0,15,160,85),sf); break;
        }
        }
    }
    /// <summary>
    /// Library layout reserves a left column of 40% of the width, with a minimum of 92 px. For
    /// 400×150 that is 160 px, with scale min(132/160=0.825, 114/110≈1.04) = 0.825, centred in both
    /// axes.
    /// </summary>
    void DrawLibrary(Graphics g){
        int iconW=Math.Max(92,(int)(Width*.40));
        float s=Math.Min((iconW-28)/160f,(Height-36)/110f);
        var st=g.Save();g.TranslateTransform((iconW-160*s)/2f,(Height-110*s)/2f);g.ScaleTransform(s,s);DrawEmblem(g);g.Restore(st);
        using(Pen p=new Pen(Color.FromArgb(102,111,117)))g.DrawLine(p,iconW,30,iconW,Height-30);
        // Text starts 16 px right of the divider and leaves 22 px at the right edge for the arrow.
        int textX=iconW+16,textW=Width-textX-22;
        // Tiles narrower than 330 px use 12 pt titles and 9 pt subtitles instead of 15 and 10.
        float titleSize=Width<330?12:15;
        using(Font f=new Font("Segoe UI",titleSize,FontStyle.Bold))TextRenderer.DrawText(g,BrandName,f,new Rectangle(textX,Height/2-42,textW,30),UI.Text,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
        using(Font f=new Font("Segoe UI",Width<330?9:10))TextRenderer.DrawText(g,FooterOverride??"เลือกหมวดการทำงาน",f,new Rectangle(textX,Height/2-7,textW,64),Color.FromArgb(217,221,224),TextFormatFlags.WordBreak|TextFormatFlags.EndEllipsis);
        using(Font f=new Font("Segoe UI",18))TextRenderer.DrawText(g,"→",f,new Rectangle(Width-35,10,26,30),hover||Focused?UI.Accent:UI.Muted);
        // This compares BrandName exactly and with its case intact, unlike the case-insensitive
        // switch in DrawEmblem, so only the upper-case spelling gets the extra badge.
        if(BrandName=="HONDA")using(Font f=new Font("Segoe UI",8,FontStyle.Bold))TextRenderer.DrawText(g,"ทดลอง",f,new Rectangle(textX,Height-26,textW,20),UI.Accent);
        // The focus rectangle is drawn last so it sits above all the tile content.
        if(Focused)ControlPaint.DrawFocusRectangle(g,new Rectangle(8,8,Width-16,Height-16),UI.Accent,UI.Bg);
    }
}
}
