using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TortaTra.StandIn;
using Xunit;

namespace TortaTra.Tests
{
    /// <summary>Each test talks to its own stand-in server through the project's Wire calls.</summary>
    public class ServerTests : IDisposable
    {
        static int next = 21000 + System.Diagnostics.Process.GetCurrentProcess().Id % 2000 * 10;
        readonly StandInServer server;
        readonly string url;
        const string AdminKey = "admin-key-admin-key-admin-key-admin-key";

        public ServerTests()
        {
            int port = Interlocked.Increment(ref next);
            server = new StandInServer(port, AdminKey, "boss", "secret-pass");
            server.Start();
            url = "http://localhost:" + port + "/";
        }

        public void Dispose() { server.Dispose(); }

        ConnectionSettings Session(string user, string password)
        {
            var reply = Wire.Login(url, user, password);
            return new ConnectionSettings { Url = url, ApiKey = reply.Token, SessionLogin = true, IsSuperAdmin = reply.User.IsSuperAdmin };
        }

        ConnectionSettings Key() { return new ConnectionSettings { Url = url, ApiKey = AdminKey }; }

        static AccessUser User(string name, params string[] functions)
        {
            return new AccessUser { Name = name, MaxModels = 1, Models = new[] { "MAZDA" }, Functions = functions, ExpiresUtc = DateTime.UtcNow.AddDays(30) };
        }

        [Fact]
        public void SuperAdminManagesAccountsThenLogsOut()
        {
            var admin = Session("boss", "secret-pass");
            var state = Wire.Admin(admin, new AccessCommand { Action = "list" });
            state = Wire.Admin(admin, new AccessCommand { Action = "save", Revision = state.Revision, User = User("Shop A", "EGR") });
            Assert.False(string.IsNullOrEmpty(state.IssuedKey));
            var shop = state.Users.Single(u => u.Name == "Shop A");
            state = Wire.Admin(admin, new AccessCommand { Action = "credentials", Id = shop.Id, Username = "shopa", Password = "shop-pass-1", Revision = state.Revision });
            var changed = User("Shop A", "EGR", "DTC_OFF"); changed.MaxModels = 2; changed.Models = new[] { "MAZDA", "U1" };
            state = Wire.Admin(admin, new AccessCommand { Action = "save", Id = shop.Id, User = changed, Revision = state.Revision });
            Assert.Equal(new[] { "MAZDA", "U1" }, state.Users.Single(u => u.Id == shop.Id).Models);
            Assert.Equal("shopa", Wire.Account(Session("shopa", "shop-pass-1")).Username);
            state = Wire.Admin(admin, new AccessCommand { Action = "maintenance", Maintenance = true, Revision = state.Revision });
            state = Wire.Admin(admin, new AccessCommand { Action = "maintenance", Maintenance = false, Revision = state.Revision });
            state = Wire.Admin(admin, new AccessCommand { Action = "delete", Id = shop.Id, Revision = state.Revision });
            Assert.Single(state.Users);
            Assert.Equal(6, state.Audit.Length);
            Wire.Logout(admin);
            Assert.Throws<IOException>(() => Wire.Admin(admin, new AccessCommand { Action = "list" }));
            Assert.Throws<IOException>(() => Wire.Login(url, "boss", "wrong-pass"));
        }

        [Fact]
        public void AdminWindowKeepsUnsavedEditsWhileTheUserListIsSearched()
        {
            var context = SynchronizationContext.Current;
            using (var window = new AdminWindow(Key()))
            try
            {
                Func<string, object> field = name => typeof(AdminWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
                var posted = new PostedWork();
                SynchronizationContext.SetSynchronizationContext(posted);
                typeof(AdminWindow).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { new AccessCommand { Action = "list" } });
                posted.RunOne();
                var name = (TextBox)field("name");
                Assert.Equal("boss", name.Text);
                name.Text = "boss shop";
                ((TextBox)field("userSearch")).Text = "bo";
                Assert.Equal("boss shop", name.Text);
            }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }

        /// <summary>Runs the reply that a BackgroundWorker posts back on the test's own thread, as a window's message loop does.</summary>
        sealed class PostedWork : SynchronizationContext
        {
            readonly System.Collections.Concurrent.BlockingCollection<Action> queue = new System.Collections.Concurrent.BlockingCollection<Action>();
            public override void Post(SendOrPostCallback callback, object state) { queue.Add(() => callback(state)); }
            public void RunOne() { Action work; if (queue.TryTake(out work, 30000)) work(); }
        }

        [Fact]
        public void StaleRevisionsOverLimitModelsAndOrdinaryAccountsAreRefused()
        {
            var state = Wire.Admin(Key(), new AccessCommand { Action = "save", User = User("Shop B") });
            Assert.Contains("409", Assert.Throws<IOException>(() => Wire.Admin(Key(), new AccessCommand { Action = "maintenance", Maintenance = true, Revision = state.Revision - 1 })).Message);
            var two = User("Shop C"); two.Models = new[] { "MAZDA", "U1" };
            Assert.Throws<IOException>(() => Wire.Admin(Key(), new AccessCommand { Action = "save", User = two, Revision = state.Revision }));
            var shop = state.Users.Single(u => u.Name == "Shop B");
            Wire.Admin(Key(), new AccessCommand { Action = "credentials", Id = shop.Id, Username = "shopb", Password = "shop-pass-2", Revision = state.Revision });
            var session = Session("shopb", "shop-pass-2");
            Assert.False(session.IsSuperAdmin);
            Assert.Contains("403", Assert.Throws<IOException>(() => Wire.Admin(session, new AccessCommand { Action = "list" })).Message);
        }

        [Fact]
        public void ExpiredAccountsAndMaintenanceStopClients()
        {
            var expired = User("Old"); expired.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
            var state = Wire.Admin(Key(), new AccessCommand { Action = "save", User = expired });
            Assert.Contains("403", Assert.Throws<IOException>(() => Wire.Account(new ConnectionSettings { Url = url, ApiKey = state.IssuedKey })).Message);
            state = Wire.Admin(Key(), new AccessCommand { Action = "save", User = User("New"), Revision = state.Revision });
            var client = new ConnectionSettings { Url = url, ApiKey = state.IssuedKey };
            Wire.Admin(Key(), new AccessCommand { Action = "maintenance", Maintenance = true, Revision = state.Revision });
            Assert.Contains("503", Assert.Throws<IOException>(() => Wire.Status(client)).Message);
            Assert.True(Wire.Admin(Session("boss", "secret-pass"), new AccessCommand { Action = "list" }).Maintenance);
        }

        [Fact]
        public void ClientLoadsItsSettingsAndProcessesAMazdaFile()
        {
            var state = Wire.Admin(Key(), new AccessCommand { Action = "save", User = User("Shop D", "EGR", "DTC_OFF") });
            string file = Path.Combine(Samples.Folder(), "client-server.xml");
            new ConnectionSettings { Url = url, ApiKey = state.IssuedKey }.Save(file);
            var settings = ConnectionSettings.Load(file);
            Assert.Equal(1, Wire.Status(settings).Protocol);
            Assert.Equal(new[] { "MAZDA" }, Wire.Account(settings).Models);
            Wire.CheckAccess(settings, "MAZDA", "EGR");
            Assert.Contains("MAZDA_EDIT", Assert.Throws<IOException>(() => Wire.CheckAccess(settings, "MAZDA", "MAZDA_EDIT")).Message);
            byte[] data = Samples.Mazda();
            Assert.Equal("MAZDA", Wire.Identify(settings, data).Family);
            Assert.Equal(MazdaDieselS55W.Process(data, "EGR").Bytes, Wire.Process(settings, data, "MAZDA", "EGR").Bytes);
            Assert.Throws<IOException>(() => Wire.Identify(settings, new byte[1000]));
        }

        [Fact]
        public void DtcSelectionSwitchesOffTheChosenCodes()
        {
            var state = Wire.Admin(Key(), new AccessCommand { Action = "save", User = User("Shop E", "DTC_OFF") });
            var settings = new ConnectionSettings { Url = url, ApiKey = state.IssuedKey };
            byte[] data = Samples.Mazda();
            var catalog = Wire.DtcList(settings, data);
            var egr = catalog.Entries.First(e => e.Code == 0x0406);
            Assert.Equal(egr.Rows, egr.ActiveRows);
            var result = Wire.DtcProcess(settings, data, catalog.Family, new[] { 0x0406 });
            var after = Wire.DtcList(settings, result.Bytes).Entries.First(e => e.Code == 0x0406);
            Assert.Equal(after.Rows, after.OffRows);
            var match = MazdaDieselS55W.Find(data);
            int row = Array.IndexOf(match.Codes, 0x0406);
            var changed = Enumerable.Range(0, data.Length).Where(i => data[i] != result.Bytes[i]).ToArray();
            Assert.All(changed, i => Assert.Contains(i, Enumerable.Range(0, 6).SelectMany(t => Enumerable.Range(match.Starts[t] + row * (t == 0 ? 1 : 2), t == 0 ? 1 : 2))));
            Assert.Equal(Wire.BatchProcess(settings, data, catalog.Family, new string[0], new int[0], new[] { 0x0406 }).Bytes, result.Bytes);
        }
    }
}
