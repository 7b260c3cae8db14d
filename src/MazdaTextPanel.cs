/*
 * Provides a monospaced, unwrapped text editor with a single clipboard button, plus a modal dialog
 * that hosts it for pasting or showing .abt text. In read-only mode the button copies the editor
 * text; otherwise it replaces the editor text from the clipboard. The dialog hands back whatever
 * the editor holds through Value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaTra
{
    public sealed class MazdaTextPanel : Panel
    {
        public TextBox Editor;
        public MazdaTextPanel(string text, bool readOnly)
        {
            Dock = DockStyle.Fill; BackColor = Color.FromArgb(20,24,30); Padding = new Padding(12);
            Editor = new TextBox{Multiline=true,AcceptsReturn=true,AcceptsTab=true,WordWrap=false,
                ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,Font=new Font("Consolas",11),
                BackColor=Color.FromArgb(30,36,44),ForeColor=Color.White,ReadOnly=readOnly,Text=text??""};
            Controls.Add(Editor);
            FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=54};
            // SendToBack docks the button bar first, so the fill editor takes only the space above it.
            Controls.Add(bar); bar.SendToBack();
            Button copy=UI.Button(readOnly?"คัดลอก TEXT NEW":"วางจากคลิปบอร์ด",false);
            copy.Width=250; bar.Controls.Add(copy);
            Label lbl=new Label{AutoSize=true,ForeColor=Color.LightGray,Padding=new Padding(8,14,0,0)};
            bar.Controls.Add(lbl);
            copy.Click+=delegate{try{
                // Empty text is skipped because Clipboard.SetText throws on an empty string, and
                // the label confirms only a copy that succeeded.
                if(readOnly){ if(Editor.Text.Length==0)return; Clipboard.SetText(Editor.Text); lbl.Text="คัดลอกแล้ว"; }
                else if(Clipboard.ContainsText()) Editor.Text=Clipboard.GetText();
            }catch(Exception ex){MessageBox.Show(this,ex.Message,"คลิปบอร์ด");}};
        }
    }

    public sealed class MazdaTextDialog:Form{
        private MazdaTextPanel panel;
        /// <summary>
        /// Read after ShowDialog returns; it gives the editor's current text whichever button
        /// closed the form.
        /// </summary>
        public string Value{get{return panel.Editor.Text;}}
        public MazdaTextDialog(string title,string text,bool readOnly)
        {
            Text=title; Size=new Size(880,650); MinimumSize=new Size(650,450); StartPosition=FormStartPosition.CenterParent;
            panel=new MazdaTextPanel(text,readOnly); Controls.Add(panel);
            // Right-to-left flow puts the first-added OK button at the far right, with Cancel to
            // its left.
            FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=56,FlowDirection=FlowDirection.RightToLeft}; Controls.Add(bar);bar.SendToBack();
            // Setting DialogResult on a modal form closes it and becomes the value ShowDialog
            // returns.
            Button use=UI.Button("ใช้ข้อความต้นฉบับ",true);use.Width=230;use.Click+=(s,e)=>{DialogResult=DialogResult.OK;};bar.Controls.Add(use);
            Button cancel=UI.Button("ยกเลิก",false);cancel.Click+=(s,e)=>{DialogResult=DialogResult.Cancel;};bar.Controls.Add(cancel);
            // Sent to back like the bar, so the hint docks at the top before the text panel fills the rest.
            Label info=new Label{Text="วางข้อความ .abt ของกล่องนี้ทั้งหมด พร้อมรหัสแถวและ checksum",Dock=DockStyle.Top,Height=35};Controls.Add(info);info.SendToBack();
        }
    }
}
