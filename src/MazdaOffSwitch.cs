/*
 * Draws a checkbox as a toggle switch with its caption to the right, repainting on every check or
 * enable change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TortaTra
{
    public sealed class MazdaOffSwitch : CheckBox
    {
        public MazdaOffSwitch()
        {
            AutoSize=false; Size=new Size(650,48);
            // User painting with double buffering replaces the stock box and avoids flicker on
            // each Invalidate.
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            Cursor=Cursors.Hand; AccessibleRole=AccessibleRole.CheckButton;
        }
        protected override void OnCheckedChanged(EventArgs e){base.OnCheckedChanged(e);Invalidate();}
        protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e);Cursor=Enabled?Cursors.Hand:Cursors.Default;Invalidate();}
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
            Rectangle track=new Rectangle(2,7,88,34);
            // Checked means off: a red track, the knob on the left and OFF text on the right.
            // Unchecked is green with the knob on the right and ON on the left. Disabled is grey
            // with a dash.
            Color bg=!Enabled?Color.FromArgb(72,82,96):(Checked?Color.FromArgb(197,65,74):Color.FromArgb(24,145,103));
            using(GraphicsPath path=RacingCard.Round(track,17))using(SolidBrush b=new SolidBrush(bg)) g.FillPath(b,path);
            using(SolidBrush knob=new SolidBrush(Enabled?Color.White:Color.FromArgb(190,199,211))) g.FillEllipse(knob,Checked?7:61,12,24,24);
            TextRenderer.DrawText(g,!Enabled?"—":(Checked?"OFF":"ON"),Font,
                new Rectangle(Checked?32:7,7,52,34),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            // The caption starts at x=108, past the 90-pixel track, and spans the remaining width.
            TextRenderer.DrawText(g,Text,Font,new Rectangle(108,0,Width-110,Height),
                Enabled?Color.FromArgb(234,240,248):Color.FromArgb(174,187,205),TextFormatFlags.VerticalCenter);
            if(Focused&&Enabled) ControlPaint.DrawFocusRectangle(g,new Rectangle(0,0,Width-1,Height-1));
        }
    }
}
