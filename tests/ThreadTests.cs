/*
 * Checks how the server reports the connections it serves. Each raw TCP connection to the StandIn
 * ThreadsPort becomes a thread, named thread1, thread2 and so on in order. Clients see these
 * threads through Threads events, plugin data, msnp logs and watches. Tests write raw text to such
 * a connection and then poll with WaitFor for the events that arrive on another thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MilaRo;
using MilaRo.Plugins.Msnp;
using Xunit;

namespace MilaRo.Tests
{
    public class ThreadTests : StandInTest
    {
        public ThreadTests() : base("msnp")
        {
        }

        /// <summary>Opens a connection through the stand-in, which makes it a server thread.</summary>
        TcpClient Proxied()
        {
            return new TcpClient("127.0.0.1", StandIn.ThreadsPort);
        }

        static void Send(TcpClient client, string lines)
        {
            // "hello\r\n" encodes to seven bytes, the bytes-in count checked in the first test.
            byte[] data = Encoding.UTF8.GetBytes(lines);
            client.GetStream().Write(data, 0, data.Length);
        }

        [Fact]
        public void Threads_are_listed_changed_and_cancelled()
        {
            RemoteServer server = Connect();
            ThreadCollection threads = server.Threads;
            List<string> seen = new List<string>();
            // The handlers are attached before the connection opens so the created event is not
            // missed.
            threads.ThreadCreated += (s, e) => seen.Add("created " + e.Instance.Name);
            threads.ThreadChanged += (s, e) => seen.Add("changed " + e.Instance.Name);
            threads.ThreadDestroyed += (s, e) => seen.Add("destroyed " + e.ThreadName);

            TcpClient proxied = Proxied();
            Send(proxied, "hello\r\n");
            // Opening the connection gives a created event and the data gives a changed event, in
            // that order.
            WaitFor(() => seen.Count == 2);
            Assert.Equal(new[] { "created thread1", "changed thread1" }, seen);

            Thread thread = Connect().Threads["thread1"];
            Assert.Equal(1, thread.Id);
            Assert.Equal("127.0.0.1", thread.SourceAddress);
            // The source port is the client socket's local port, and the destination is
            // ThreadsPort.
            Assert.Equal(((IPEndPoint)proxied.Client.LocalEndPoint).Port, thread.SourcePort);
            Assert.Equal("127.0.0.1", thread.DestinationAddress);
            Assert.Equal(StandIn.ThreadsPort, thread.DestinationPort);
            Assert.Equal("7", thread.GetStatistics("bytes-in"));
            // A known counter comes back as text, while an unknown one gives 0.
            Assert.Equal(0, thread.GetStatistics("no-such-counter"));
            Assert.True(Math.Abs((thread.Creation - DateTime.Now).TotalSeconds) < 5);
            Assert.Empty(thread.Plugins);

            Connect().Threads.Cancel("thread1");
            // Read returns 0 once the server closes the socket, so cancelling ends the connection.
            Assert.Equal(0, proxied.GetStream().Read(new byte[1], 0, 1));
            WaitFor(() => seen.Count == 3);
            Assert.Equal("destroyed thread1", seen[2]);
            Assert.Null(threads["thread1"]);
        }

        [Fact]
        public void The_msnp_plugin_tracks_the_thread_and_logs_its_lines()
        {
            RemoteServer server = Connect();
            MsnpPlugin msnp = (MsnpPlugin)server.Plugins["msnp"].Interface;
            List<string> lines = new List<string>();
            // Each received line is recorded with its thread number in front, as in "1 VER 1 MSNP8
            // CVR0".
            msnp.Logs.LogReceived += (s, e) => lines.Add(((EventMessage)e.Message).Thread + " " + ((EventMessage)e.Message).Message);

            Send(Proxied(), "VER 1 MSNP8 CVR0\r\nUSR 2 TWN I bob@example.com\r\n");
            WaitFor(() => lines.Count == 2);
            Assert.Equal(new[] { "1 VER 1 MSNP8 CVR0", "1 USR 2 TWN I bob@example.com" }, lines);

            Thread thread = server.Threads["thread1"];
            // Both sent lines are counted, and the handle comes from the USR line.
            WaitFor(() => ((MsnpThreadData)thread.GetPluginData("msnp")).Statistics["msnp:stats-lines"] == 2);
            MsnpThreadData data = (MsnpThreadData)thread.GetPluginData("msnp");
            Assert.Equal(1, data.Thread);
            Assert.Equal("msnp", data.PluginName);
            Assert.Equal(new[] { "bob@example.com" }, data.Handles);
            Assert.True(data.IsMaster);
            Assert.True(Math.Abs((data.Creation - DateTime.Now).TotalSeconds) < 5);
            Assert.Equal(new[] { "msnp" }, thread.Plugins);
        }

        [Fact]
        public void A_watch_narrowed_to_a_thread_receives_only_its_events()
        {
            RemoteServer server = Connect();
            List<string> changed = new List<string>();
            server.Threads.ThreadChanged += (s, e) => changed.Add(e.Instance.Name);
            // The stand-in numbers threads as it serves them, so the first is served before the second opens.
            TcpClient first = Proxied();
            WaitFor(() => server.Threads.Count == 1);
            TcpClient second = Proxied();
            WaitFor(() => server.Threads.Count == 2);

            Watch watch = server.Watches.Create();
            // The watch is narrowed to thread "1", so events of thread2 must not reach its
            // handler.
            watch.Type = WatchTypes.Thread;
            watch.AddThread("1");
            List<string> seen = new List<string>();
            watch.ServerEvent += (s, e) => seen.Add(((EventMessage)e.Message).Thread);

            // Writing to the second connection first and waiting for its change gives its event
            // time to reach the watch before the first's.
            Send(second, "to the second\r\n");
            WaitFor(() => changed.Contains("thread2"));
            Send(first, "to the first\r\n");
            WaitFor(() => seen.Count > 0);
            Assert.Equal(new[] { "1" }, seen);
        }
    }
}
