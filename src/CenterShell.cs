/*
 * Builds the two-column shell for the center screens. On the left is a fixed sidebar with
 * navigation buttons, a group label and a server status card. On the right is a header banner
 * above a scrolling content panel. CenterUI provides the shared builders the shell uses for
 * tables, nav buttons and titled cards, plus helpers for cue text, button sizing and modal
 * dialogs. Callers fill Content and work through the public nav buttons, Header and the Connection
 * label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace TortaTra
{
public class CenterShell : UserControl
{
 public Button ServerNav,UsersNav,HistoryNav,ServiceNav,ConnectNav; public CenterBanner Header; public Panel Content=new Panel{Dock=DockStyle.Fill,AutoScroll=true}; public Label Connection=UI.Label("ยังไม่เชื่อมต่อ");
 /// <summary>
 /// The sidebar has nine rows: seven fixed heights for the banner, five nav buttons and the group
 /// label, then a percent row that takes up spare height so the 136-pixel card row stays at the
 /// bottom.
 /// </summary>
 public CenterShell(string title,string subtitle,bool users){Dock=DockStyle.Fill;BackColor=UI.Bg;TableLayoutPanel layout=CenterUI.Table(2,1);layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,220));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));TableLayoutPanel side=CenterUI.Table(1,9);side.Padding=new Padding(12,0,12,16);side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));int[] heights=new[]{166,54,50,50,38,50,50};foreach(int h in heights)side.RowStyles.Add(new RowStyle(SizeType.Absolute,h));side.RowStyles.Add(new RowStyle(SizeType.Percent,100));side.RowStyles.Add(new RowStyle(SizeType.Absolute,136));side.Controls.Add(new CenterBanner{Sidebar=true},0,0);
  // The users flag decides which of the first two buttons starts active; the other three always
  // start inactive.
  ServerNav=CenterUI.Nav("ควบคุม Server","server",!users);UsersNav=CenterUI.Nav("ผู้ใช้และสิทธิ์","user",users);HistoryNav=CenterUI.Nav("ประวัติการจัดการ","history",false);ServiceNav=CenterUI.Nav("สถานะบริการ","server",false);ConnectNav=CenterUI.Nav("การเชื่อมต่อ","link",false);
  side.Controls.Add(ServerNav,0,1);side.Controls.Add(UsersNav,0,2);side.Controls.Add(HistoryNav,0,3);side.Controls.Add(UI.Label("ระดับระบบ"),0,4);side.Controls.Add(ServiceNav,0,5);side.Controls.Add(ConnectNav,0,6);var card=CenterUI.Card("SERVER",Connection);side.Controls.Add(card,0,8);layout.Controls.Add(side,0,0);
  TableLayoutPanel shell=CenterUI.Table(1,2);shell.Padding=new Padding(12,0,14,14);shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));shell.RowStyles.Add(new RowStyle(SizeType.Absolute,96));shell.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  // The resize handler narrows the sidebar column whenever the control is under 1150 pixels wide:
  // at 1100 it is 180 pixels, at 1200 it is 220.
  Header=new CenterBanner{Heading=title,Subtitle=subtitle};shell.Controls.Add(Header,0,0);shell.Controls.Add(Content,0,1);layout.Controls.Add(shell,1,0);Controls.Add(layout);Resize+=delegate{layout.ColumnStyles[0].Width=Width<1150?180:220;};}
}
public static class CenterUI
{
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr hwnd,int msg,IntPtr wparam,string text);
 /// <summary>
 /// The message is sent from HandleCreated because the native box must exist before it can receive
 /// it; the text travels as Unicode through the string parameter.
 /// </summary>
 public static void Cue(TextBox box,string text){box.HandleCreated+=delegate{SendMessage(box.Handle,0x1501,new IntPtr(1),text);};}
 public static TableLayoutPanel Table(int columns,int rows){return new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=columns,RowCount=rows,Margin=Padding.Empty,BackColor=UI.Bg};}
 public static Button Nav(string text,string icon,bool active){return new RacingButton{Text=text,IconKind=icon,Primary=active,Dock=DockStyle.Fill,Margin=new Padding(0,5,0,3),MinimumSize=new Size(70,32)};}
 /// <summary>
 /// The title takes a fixed 32-pixel row and the content fills the rest; content is re-docked to
 /// Fill, replacing any Dock the caller set.
 /// </summary>
 public static RacingCard Card(string title,Control content){CenterCard card=new CenterCard{Dock=DockStyle.Fill,Padding=new Padding(12,8,12,10),Margin=new Padding(0,4,8,4)};TableLayoutPanel p=Table(1,2);p.BackColor=Color.Transparent;p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));p.RowStyles.Add(new RowStyle(SizeType.Absolute,32));p.RowStyles.Add(new RowStyle(SizeType.Percent,100));Label h=UI.Label("▎"+title);h.Font=new Font("Segoe UI",13,FontStyle.Bold);h.AutoSize=false;h.AutoEllipsis=true;h.BackColor=Color.Transparent;p.Controls.Add(h,0,0);content.Dock=DockStyle.Fill;p.Controls.Add(content,0,1);card.Controls.Add(p);return card;}
 public static void ButtonFit(Button button){button.Dock=DockStyle.Fill;button.MinimumSize=new Size(60,30);button.Margin=new Padding(4);button.Font=new Font("Segoe UI",9,FontStyle.Bold);}
 /// <summary>
 /// Content is removed before the form is disposed, so disposing the dialog does not also dispose
 /// the caller's control; the finally block disposes the form even if ShowDialog throws.
 /// </summary>
 public static void Dialog(Form owner,string title,Control content){Form dialog=new Form{Text=title,Size=new Size(780,520),BackColor=UI.Bg,ForeColor=UI.Text,StartPosition=FormStartPosition.CenterParent,Padding=new Padding(20)};try{content.Dock=DockStyle.Fill;dialog.Controls.Add(content);dialog.ShowDialog(owner);dialog.Controls.Remove(content);}finally{dialog.Dispose();}}
}
}
