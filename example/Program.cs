/*
 * Runs one connection from start to end: connect, query server, licence and plugin details, write
 * and read back a variable, then walk the msnp root's nodes and persons. Every query after Connect
 * sits inside a try whose finally always disconnects.
 */
using System;
using MilaRo;
using MilaRo.Plugins.Msnp;

/// <summary>
/// Connects to a milaro server (or the stand-in), prints what it tells about itself and its
/// plugins, sets and reads back a variable, browses the msnp root, and disconnects.
/// Usage: Example [host] [port] [user password]
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        string host = args.Length > 0 ? args[0] : "127.0.0.1";
        int port = args.Length > 1 ? int.Parse(args[1]) : 7070;
        RemoteServer server = new RemoteServer(true);
        // Credentials are sent only when both user and password are given (four arguments); with
        // three, both are null.
        server.Connect(host, port, args.Length > 3 ? args[2] : null, args.Length > 3 ? args[3] : null);
        // Connect stays outside the try, so a failed connect throws before Disconnect could run.
        try {
            Info info = server.ServerInformation;
            Console.WriteLine("server {0} version {1} on {2}, up {3}, {4} connection(s), connection id {5}",
                host, info.Version, info.Host, info.Uptime, info.Users, server.ConnectionId);
            Console.WriteLine("licence valid: {0}", server.LicenseInformation.Valid);
            foreach (Plugin plugin in server.Plugins) {
                Console.WriteLine("plugin {0} {1}{2}: {3}", plugin.Name, plugin.Version, plugin.InUse ? " (in use)" : "", plugin.Description);
            }

            // Writes the timeout, then reads it back from the server.
            server.Variables.ConnectionTimeout = 300;
            Console.WriteLine("milaro:conn-timeout = {0}", server.Variables.ConnectionTimeout);

            // The as cast gives null when the plugin's interface is not an MsnpPlugin, and
            // browsing is then skipped.
            MsnpPlugin msnp = server.Plugins["msnp"].Interface as MsnpPlugin;
            if (msnp != null) {
                MsnpNode root = msnp.Root;
                Console.WriteLine("msnp root {0}: {1} node(s), {2} user(s)", root.Name, root.GetNodes().Length, root.GetUsers().Length);
                foreach (MsnpNode node in root.GetNodes()) {
                    Console.WriteLine("  node {0}", node.Name);
                }
                foreach (MsnpPerson person in root.GetUsers()) {
                    Console.WriteLine("  person {0} <{1}>", person.Name, person.Handle);
                }
            }
        } finally {
            server.Disconnect();
        }
    }
}
