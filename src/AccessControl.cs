/*
 * Plain data classes carried as XML between client and server for login, account lookup and user
 * administration. Their public fields and parameterless constructors are what XmlSerializer needs
 * to write and read them.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace TortaTra
{
    public class AccessUser
    {
        public string Id;
        public string Name;
        public string Username;
        public bool IsSuperAdmin;
        /// <summary>
        /// New users start enabled and limited to one model, with empty model and function arrays
        /// rather than null.
        /// </summary>
        public bool Enabled = true;
        public int MaxModels = 1;
        public string[] Models = new string[0];
        public string[] Functions = new string[0];
        public DateTime ExpiresUtc;
    }
    public class LoginRequest { public string Username; public string Password; }
    public class LoginReply { public string Token; public DateTime ExpiresUtc; public AccessUser User; }
    public class AccessCommand
    {
        public string Action;
        public string Id;
        public string Username;
        public string Password;
        public AccessUser User;
        public int Revision;
        public bool Maintenance;
    }
    public class AccessReply { public AccessUser[] Users; public string[] Audit; public string IssuedKey; public int Revision; public bool Maintenance; }
}
