/*
 * Shows a modal form for editing a server URL and API key, prefilled from the given
 * ConnectionSettings. It closes with OK only once the trimmed new values pass Validate.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TortaTra
{
    public class ConnectionDialog : Form
    {
        public ConnectionSettings Result;
        readonly TextBox url=UI.Input(), key=UI.Input();

        public ConnectionDialog(ConnectionSettings current)
        {
            Text="ตั้งค่า Server"; Size=new Size(620,310); MinimumSize=Size; StartPosition=FormStartPosition.CenterParent;
            BackColor=UI.Bg; ForeColor=UI.Text; Font=new Font("Segoe UI",10);
            var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),RowCount=5,ColumnCount=1};
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Each row gets a fixed height: label, URL box, label, masked key box, then the save
            // button.
            foreach(int h in new[]{30,42,30,42,65}) panel.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            panel.Controls.Add(UI.Label("URL ของ Server"),0,0);
            url.Text=current.Url; panel.Controls.Add(url,0,1);
            panel.Controls.Add(UI.Label("คีย์ผู้ใช้จาก Admin"),0,2); key.UseSystemPasswordChar=true;
            key.Text=current.ApiKey; panel.Controls.Add(key,0,3);
            var save=UI.Button("บันทึกการเชื่อมต่อ",true); save.Width=230;
            // Validate reports failure by throwing, so the message is shown and DialogResult stays
            // unset, which keeps the form open even though Result already holds the rejected
            // values.
            save.Click+=(s,e)=>{try{Result=new ConnectionSettings{Url=url.Text.Trim(),ApiKey=key.Text.Trim()};Result.Validate();DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
            panel.Controls.Add(save,0,4); Controls.Add(panel);
        }
    }
}
