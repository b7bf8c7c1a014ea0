/*
 * Covers a RemoteServer's connection life cycle and the server features reached through it. These
 * are login, rejection of a server that is not MiLaRo, raw command exchange, server and license
 * information, variables, plugins and watches. The base class is given "msnp", and the plugin
 * tests expect msnp to start loaded and rfc1929 unloaded. Connection ids such as conn1 to conn3
 * depend on the order of connects within one test. Several tests read values back through a second
 * connection to prove they were stored on the server.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MilaRo;
using MilaRo.StandIn;
using Xunit;

namespace MilaRo.Tests
{
    public class ConnectionTests : StandInTest
    {
        /// <summary>
        /// The plugin name passed to the base class is why msnp is in use from the start.
        /// </summary>
        public ConnectionTests() : base("msnp")
        {
        }

        [Fact]
        public void Connect_Disconnect_Reconnect_and_Clone()
        {
            RemoteServer server = Connect();
            Assert.True(server.IsConnected);
            Assert.Equal("1.0-standin", server.ServerVersion);
            Assert.Equal("conn1", server.ConnectionId);
            Assert.False(server.RequiresAuthentication);
            Assert.Equal(1, server.ServerInformation.Users);

            // The clone opens its own connection and gets the next id. Track is applied to it like
            // other connections here.
            RemoteServer clone = Track(server.Clone());
            Assert.True(clone.IsConnected);
            Assert.Equal("conn2", clone.ConnectionId);

            // Reconnecting takes a new id, conn3, instead of reusing conn1.
            server.Reconnect();
            Assert.True(server.IsConnected);
            Assert.Equal("conn3", server.ConnectionId);
            // The server information is read again on the new connection, beside the clone's.
            Assert.True(server.ServerInformation.Users >= 2);

            server.Disconnect();
            Assert.False(server.IsConnected);
            // Once disconnected, reading server values throws rather than returning cached data.
            Assert.Throws<NotConnectedException>(() => server.ServerVersion);
        }

        [Fact]
        public void A_login_is_required_and_checked()
        {
            Server secured = StartServer("admin:secret");
            RemoteServer server = Connect(secured, "admin", "secret");
            Assert.True(server.RequiresAuthentication);
            Assert.Equal("admin", server.ServerInformation.User);
            // With a login configured, the features list holds only "auth-required".
            Assert.Equal(new[] { "auth-required" }, server.ServerInformation.Features);

            // A wrong password and no credentials at all fail with different exceptions.
            Assert.Throws<AuthenticationFailedException>(() => { Connect(secured, "admin", "wrong"); });
            Assert.Throws<AuthenticationRequiredException>(() => { Connect(secured); });
        }

        [Fact]
        public void A_server_that_is_not_milaro_is_rejected()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The listener answers with a greeting line of another protocol, which Connect must
            // reject.
            listener.BeginAcceptTcpClient(result => {
                byte[] greeting = Encoding.UTF8.GetBytes("220 smtp.example ready\r\n");
                listener.EndAcceptTcpClient(result).GetStream().Write(greeting, 0, greeting.Length);
            }, null);
            try {
                RemoteServer server = new RemoteServer(true);
                Assert.Throws<InvalidServerException>(() => server.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
                // A rejected server leaves the client disconnected.
                Assert.False(server.IsConnected);
            } finally {
                listener.Stop();
            }
        }

        [Fact]
        public void SendCommand_returns_the_response_or_throws_its_error()
        {
            RemoteServer server = Connect();
            // Content-Size counts bytes, so text beyond ASCII must come back whole.
            server.SendCommand("set s/milaro:motd héllo wörld");
            ResponseMessage response = server.SendCommand("get milaro:motd");
            // Return code 0 marks success, and the value comes back with its type attribute.
            Assert.Equal(0, response.Header.ReturnCode);
            Assert.Equal("héllo wörld", response.Element.InnerText);
            Assert.Equal("string", response.Element.GetAttribute("type"));

            // An unknown command throws, with return code 1 and the server's message carried in
            // the exception.
            MilaRoException error = Assert.Throws<MilaRoException>(() => server.SendCommand("frobnicate"));
            Assert.Equal(1, error.Response.Header.ReturnCode);
            Assert.Contains("unknown command", error.Message);

            // Two threads sending at once each get their own replies.
            System.Threading.Tasks.Task<bool> other = System.Threading.Tasks.Task.Run(() =>
                Enumerable.Range(0, 20).All(i => server.SendCommand("get milaro:motd").Element.InnerText == "héllo wörld"));
            for (int i = 0; i < 20; i++) {
                Assert.Equal(0, server.SendCommand("noop").Header.ReturnCode);
            }
            // The background task made twenty reads while this thread sent twenty noops. It must
            // see only its own replies.
            Assert.True(other.Result);

            // A reply without Content-Size has no body.
            NameValueCollection header = new NameValueCollection { { "Transaction-ID", "1" }, { "Return-Code", "0" } };
            Assert.Null(new ResponseMessage(new ResponseHeader(header), null).Element);
        }

        [Fact]
        public void ServerInformation_and_LicenseInformation()
        {
            RemoteServer server = Connect();
            // A second connection is opened so the server reports two users.
            Connect();
            Info info = server.ServerInformation;
            Assert.Equal(Environment.MachineName, info.Host);
            Assert.Equal("1.0-standin", info.Version);
            Assert.Equal(2, info.Users);
            Assert.True(info.Uptime >= TimeSpan.Zero && info.Uptime < TimeSpan.FromMinutes(1));
            Assert.True(Math.Abs((info.Time - DateTime.Now).TotalSeconds) < 5);
            Assert.True(info.Startup <= info.Time);
            Assert.Empty(info.Features);

            License license = server.LicenseInformation;
            Assert.False(license.Valid);
            Assert.Null(license.Owner);
            // The server refuses this key with return code 3.
            MilaRoException refused = Assert.Throws<MilaRoException>(() => license.Import("00ff00ff"));
            Assert.Equal(3, refused.Response.Header.ReturnCode);
        }

        [Fact]
        public void Variables_are_set_read_back_and_unset()
        {
            MilaRoVariables variables = Connect().Variables;
            // Defaults before any change: timeout 0, scheduler autosave 120, no plugin directory.
            Assert.Equal(0, variables.ConnectionTimeout);
            Assert.Equal(120, variables.SchedulerAutoSave);
            Assert.Null(variables.PluginDirectory);

            variables.ConnectionTimeout = 300;
            variables.SchedulerAutoSave = 60;
            variables.PluginDirectory = "/usr/lib/milaro";
            variables.PersistStatistics = true;
            variables.BlackboardAutoSave = true;
            variables.BlackboardSaveOnExit = false;
            variables.SetValue<double>("ratio", 0.5);

            // A new connection reads the values back, so each setter must have stored its value on
            // the server.
            variables = Connect().Variables;
            Assert.Equal(300, variables.ConnectionTimeout);
            Assert.Equal(60, variables.SchedulerAutoSave);
            Assert.Equal("/usr/lib/milaro", variables.PluginDirectory);
            Assert.True(variables.PersistStatistics);
            Assert.True(variables.BlackboardAutoSave);
            Assert.False(variables.BlackboardSaveOnExit);
            Assert.Equal(0.5, variables.GetValue<double>("ratio"));
            // A value of another type than the one asked for reads as that type's default.
            Assert.Equal(0, variables.GetValue<int>("plugin-dir"));

            // Unsetting restores the default of 120, and setting an empty directory reads back as
            // null.
            variables.Unset("scheduler-autosave");
            variables.PluginDirectory = "";
            Assert.Equal(120, variables.SchedulerAutoSave);
            Assert.Null(variables.PluginDirectory);
        }

        [Fact]
        public void Plugins_are_listed_loaded_unloaded_and_reloaded()
        {
            RemoteServer server = Connect();
            PluginCollection watcher = Connect().Plugins;
            Plugin loaded = null, unloaded = null;
            watcher.PluginLoaded += (sender, e) => loaded = e.Instance;
            watcher.PluginUnloaded += (sender, e) => unloaded = e.Instance;

            PluginCollection plugins = server.Plugins;
            // Names are sorted before comparing, so the test does not depend on listing order.
            Assert.Equal(new[] { "msnp", "rfc1929" }, plugins.Select(p => p.Name).OrderBy(n => n));
            Assert.True(plugins["msnp"].InUse);
            Assert.False(plugins["rfc1929"].InUse);
            // An unloaded plugin exposes no interface object.
            Assert.Null(plugins["rfc1929"].Interface);
            Assert.Equal("1.0", plugins["rfc1929"].Version);
            Assert.Equal("stand-in", plugins["rfc1929"].Author);

            plugins["rfc1929"].Load();
            Assert.True(plugins["rfc1929"].InUse);
            // The watcher on another connection hears the load and updates its own copy's InUse.
            WaitFor(() => loaded != null);
            Assert.Equal("rfc1929", loaded.Name);
            Assert.True(watcher["rfc1929"].InUse);

            // Reload leaves the plugin in use.
            plugins["rfc1929"].Reload();
            Assert.True(plugins["rfc1929"].InUse);

            plugins["msnp"].Unload();
            Assert.False(plugins["msnp"].InUse);
            WaitFor(() => unloaded != null);
            Assert.Equal("msnp", unloaded.Name);
            Assert.False(watcher["msnp"].InUse);

            // Loading a plugin that is loaded already fails on the server and changes nothing.
            Assert.Throws<MilaRoException>(() => plugins["rfc1929"].Load());
            Assert.True(plugins["rfc1929"].InUse);
        }

        [Fact]
        public void The_rfc1929_plugin_keeps_its_users()
        {
            RemoteServer server = Connect();
            server.Plugins["rfc1929"].Load();
            // The typed interface is available once the plugin is loaded.
            Rfc1929Plugin rfc1929 = (Rfc1929Plugin)server.Plugins["rfc1929"].Interface;

            rfc1929.Add("alice", "one");
            rfc1929.Add("bob", "two");
            Assert.Equal(new[] { "alice", "bob" }, rfc1929.GetUserList());

            rfc1929.SetPassword("bob", "three");
            // The new password can be read back as the server variable named after the user.
            Assert.Equal("three", server.SendCommand("get rfc1929:user-bob").Element.InnerText);

            rfc1929.Remove("alice");
            Assert.Equal(new[] { "bob" }, rfc1929.GetUserList());
        }

        [Fact]
        public void Watches_are_configured_on_the_server_and_receive_events()
        {
            RemoteServer server = Connect();
            Watch watch = server.Watches.Create();
            watch.Type = WatchTypes.Plugin;
            watch.Code = WatchCodes.Load;
            watch.AddPlugin("milaro");
            watch.AddPlugin("msnp");
            watch.DeletePlugin("msnp");
            watch.AddThread("7");
            watch.AddThread("8");
            watch.DeleteThread("7");
            // The watch number is its name without the "watch" prefix and is used to query the
            // server directly.
            string number = watch.Name.Replace("watch", "");
            string shown = server.SendCommand("watch show " + number).Element.InnerXml;
            // The server's copy holds only what is left after the deletions: plugin milaro and
            // thread 8.
            Assert.Equal("<watch transaction=\"" + number + "\" type=\"plugin\" code=\"load\"><plugin>milaro</plugin><thread>8</thread></watch>", shown);
            Assert.Equal(WatchTypes.Plugin, watch.Type);
            Assert.Equal(WatchCodes.Load, watch.Code);

            watch.DeleteThread("8");
            EventMessage received = null;
            // After the last thread is deleted, a load by another connection must reach this
            // watch. The message names the plugin and points back to this watch instance.
            watch.ServerEvent += (sender, e) => received = (EventMessage)e.Message;
            Connect().Plugins["rfc1929"].Load();
            WaitFor(() => received != null);
            Assert.Equal(WatchTypes.Plugin, received.Type);
            Assert.Equal(WatchCodes.Load, received.Code);
            Assert.Equal("rfc1929", received.Message);
            Assert.Same(watch, received.RelatedWatch);

            server.Watches.Remove(watch);
            // Once the watch is removed, the server no longer knows its number.
            Assert.Throws<MilaRoException>(() => server.SendCommand("watch show " + number));
        }
    }
}
