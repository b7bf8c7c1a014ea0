/*
 * Gives each test class a running server with the named plugins, client connections through
 * Connect, and cleanup. The server started by the constructor, and any started later, are tracked
 * alongside every client; Dispose, which xUnit calls after each test, disconnects the clients and
 * then stops the servers. The assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using MilaRo;
using MilaRo.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilaRo.Tests
{
    /// <summary>
    /// Starts a stand-in server on free loopback ports for each test, and disconnects every
    /// client and stops every server that the test made.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        readonly List<Server> myServers = new List<Server>();
        readonly List<RemoteServer> myClients = new List<RemoteServer>();
        protected readonly Server StandIn;

        protected StandInTest(params string[] plugins)
        {
            StandIn = StartServer(null, plugins);
        }

        protected Server StartServer(string login, params string[] plugins)
        {
            Server server = new Server(login, plugins);
            server.Start(0, 0);
            myServers.Add(server);
            return server;
        }

        protected RemoteServer Connect(Server server = null, string user = null, string password = null)
        {
            RemoteServer client = new RemoteServer(true);
            // The client is tracked before Connect, so Dispose still disconnects it if the connect
            // fails.
            myClients.Add(client);
            client.Connect("127.0.0.1", (server ?? StandIn).Port, user, password);
            return client;
        }

        protected RemoteServer Track(RemoteServer client)
        {
            myClients.Add(client);
            return client;
        }

        /// <summary>Polls until the condition holds, for events that arrive on another thread.</summary>
        protected static void WaitFor(Func<bool> condition)
        {
            // Ten seconds bound the wait; the condition is checked once more after the loop so the
            // final state decides the assertion.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < deadline) {
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(condition(), "timed out waiting for the condition");
        }

        public void Dispose()
        {
            foreach (RemoteServer client in myClients) {
                client.Disconnect();
            }
            foreach (Server server in myServers) {
                server.Stop();
            }
        }
    }
}
