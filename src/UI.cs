/*
 * Draws a clickable tile, and keeps a set of pending on/off changes to diagnostic codes. The tile
 * paints a rounded gradient card with an accent-coloured icon picked by kind, then a column of
 * header, title, subtitle and action text. It repaints when the pointer enters or leaves and when
 * focus changes, so the border and gradient follow pointer and keyboard state. The plan keeps a
 * code only while its requested state differs from what the entry's row counts show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TortaTra {
public class SeriesTile : Button {
    /// <summary>
    /// When the override strings are non-null they replace the built-in header and action text.
    /// TitleSizeOverride is used only when above zero.
    /// </summary>
    public string HeaderOverride, ActionOverride; public float TitleSizeOverride;
    readonly string title, subtitle; readonly int kind; readonly bool ready; readonly Color accent;
    bool hover;
    /// <summary>
    /// Kind 1 gets teal, kind 0 yellow, and any other kind grey-blue.
    /// </summary>
    public SeriesTile(string title,string subtitle,int kind,bool ready){ this.title=title;this.subtitle=subtitle;this.kind=kind;this.ready=ready; accent=kind==1?Color.FromArgb(64,210,191):kind==0?Color.FromArgb(235,219,72):Color.FromArgb(135,151,179); Text=title; AccessibleName=title+" "+subtitle; Dock=DockStyle.Fill;Margin=new Padding(0,0,14,14);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;DoubleBuffered=true; }
    protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnGotFocus(EventArgs e){Invalidate();base.OnGotFocus(e);}
    protected override void OnLostFocus(EventArgs e){Invalidate();base.OnLostFocus(e);}
    /// <summary>
    /// Below 60 px the inner rectangle is only cleared. For example, a tile 62 px wide gives
    /// r.Width 59, so nothing else is drawn.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){ var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(UI.Bg); var r=new Rectangle(1,1,Width-3,Height-3);if(r.Width<60||r.Height<60)return;using(var p=RacingCard.Round(r,18))using(var b=new LinearGradientBrush(r,Color.FromArgb(hover?40:30,hover?46:35,hover?55:43),Color.FromArgb(17,21,28),35f))using(var pn=new Pen(hover||Focused?accent:Color.FromArgb(57,65,77),hover||Focused?2:1)){g.FillPath(b,p);g.DrawPath(pn,p);}
        // Icons are drawn in a 90-unit box scaled to d. With Height 100, d is 64 and the scale is
        // about 0.71. Save and Restore keep this transform off the text drawn after it.
        int d=Math.Min(72,Height-36);var st=g.Save();g.TranslateTransform(22,(Height-d)/2);g.ScaleTransform(d/90f,d/90f);using(SolidBrush a=new SolidBrush(Color.FromArgb(22,accent)))g.FillEllipse(a,0,0,90,90);using(Pen pen=new Pen(accent,3)){pen.LineJoin=LineJoin.Round;pen.StartCap=pen.EndCap=LineCap.Round;
        if(kind==0){g.DrawLines(pen,new Point[]{new Point(18,36),new Point(29,36),new Point(29,25),new Point(58,25),new Point(58,33),new Point(71,33),new Point(71,62),new Point(62,62),new Point(62,69),new Point(28,69),new Point(28,59),new Point(18,59),new Point(18,36)});g.DrawLine(pen,36,17,51,17);g.DrawLine(pen,44,17,44,25);g.DrawLine(pen,12,39,12,56);}
        else if(kind==1){g.DrawArc(pen,17,17,56,56,135,270);g.DrawLine(pen,45,45,62,31);g.DrawEllipse(pen,40,40,10,10);g.DrawLine(pen,28,69,62,69);g.DrawLine(pen,23,34,28,37);g.DrawLine(pen,45,22,45,28);g.DrawLine(pen,67,48,61,48);}
        else if(kind==2){g.DrawEllipse(pen,22,20,50,50);g.DrawArc(pen,34,32,26,26,0,285);g.DrawLine(pen,22,45,13,45);g.DrawLine(pen,13,45,13,69);g.DrawLine(pen,13,69,41,69);g.DrawLine(pen,41,69,41,77);g.DrawLine(pen,61,25,74,25);}
        else{g.DrawPolygon(pen,new Point[]{new Point(45,13),new Point(73,29),new Point(73,61),new Point(45,77),new Point(17,61),new Point(17,29)});g.DrawLines(pen,new Point[]{new Point(48,26),new Point(34,47),new Point(47,47),new Point(40,64),new Point(58,40),new Point(45,40)});}
        }g.Restore(st);
        // The text column starts 18 px past the icon and leaves 20 px on the right.
        int x=22+d+18,w=Width-x-20;
        using(var f=new Font("Segoe UI",8,FontStyle.Bold))TextRenderer.DrawText(g,HeaderOverride??(ready?"ISUZU  /  READY":"ISUZU  /  COMING SOON"),f,new Rectangle(x,Height<160?14:22,w,20),accent,TextFormatFlags.EndEllipsis);
        // The size is the smaller of the preferred size and a width cap. For kind 0 on a 600 px
        // tile, that is min(22, 13) = 13.
        using(var f=new Font("Segoe UI",Math.Min(TitleSizeOverride>0?TitleSizeOverride:kind==1?18:22,Width<800?13:18),FontStyle.Bold))TextRenderer.DrawText(g,title,f,new Rectangle(x,Height<160?30:Height/2-27,w,44),UI.Text,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
        using(var f=new Font("Segoe UI",10))TextRenderer.DrawText(g,subtitle,f,new Rectangle(x,Height<160?70:Height/2+14,w,26),UI.Muted,TextFormatFlags.EndEllipsis);
        // The action line appears only on tiles at least 180 px high.
        if(Height>=180)using(var f=new Font("Segoe UI",9,FontStyle.Bold))TextRenderer.DrawText(g,ActionOverride??(ready?"เลือกและเปิดไฟล์  →":"ดูสถานะการรองรับ  →"),f,new Rectangle(x,Height-40,w,24),accent,TextFormatFlags.EndEllipsis);
    }
}
public sealed class DtcTogglePlan {
    readonly Dictionary<int,bool> changes=new Dictionary<int,bool>();
    /// <summary>
    /// A pending change wins. Otherwise the state is null for a negative code, any unknown rows, or
    /// a mix of active and off rows. Two active rows with no others gives true.
    /// </summary>
    public bool? State(DtcEntry e){ bool v;return changes.TryGetValue(e.Code,out v)?v:(e.Code<0||e.UnknownRows>0||(e.ActiveRows>0&&e.OffRows>0))?(bool?)null:e.ActiveRows>0; }
    public bool Changed(int code){return changes.ContainsKey(code);}
    /// <summary>
    /// A request that already matches the rows removes the pending entry. For "on", that means
    /// every row is active; for "off", no active or unknown rows. Enabling a code that doesn't
    /// match also needs CanRestore.
    /// </summary>
    public bool Set(DtcEntry e,bool on){ if(e.Code<=0||(!on&&!e.CanDisable))return false; bool original=on?e.ActiveRows>0&&e.OffRows==0&&e.UnknownRows==0:e.ActiveRows==0&&e.UnknownRows==0; if(original)changes.Remove(e.Code);else if(on&&!e.CanRestore)return false;else changes[e.Code]=on; return true; }
    /// <summary>
    /// Returns the pending codes with the given target state, in ascending order.
    /// </summary>
    public int[] Codes(bool on){var l=new List<int>();foreach(var x in changes)if(x.Value==on)l.Add(x.Key);l.Sort();return l.ToArray();}
}
}
