// STAND-IN: a plain replacement for the milaro proxy/firewall server, which is not available.
// It listens on 127.0.0.1, keeps all of its state in memory and answers, from that state, the
// commands that the client libraries send. It relays no traffic anywhere and has no licence.
// Core change events go to the watches of the other connections, not to the one whose command
// caused them, since its collections already applied the change; reset events and the msnp
// plugin's events go to every watch, as msnp objects reload from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace MilaRo.StandIn
{
    /// <summary>A request that fails with a return code and message.</summary>
    public class Fail : Exception
    {
        public readonly int Code;
        public Fail(int code, string message) : base(message) { Code = code; }
        public Fail(string message) : this(1, message) { }
    }

    /// <summary>An event waiting to be sent to the watches that let it through.</summary>
    public class Event
    {
        public string Plugin = "milaro", Type, Code, Thread = "";
        public XElement[] Children;
        // The session whose command caused a core change event; its own watches do not get it.
        public Session Origin;
    }

    public class WatchState
    {
        public string Type = "none", Code = "none";
        public List<string> Plugins = new List<string>(), Threads = new List<string>();

        public bool Passes(Event e)
        {
            if (Plugins.Count > 0 && !Plugins.Contains(e.Plugin)) return false;
            if (Threads.Count > 0 && !Threads.Contains(e.Thread)) return false;
            if (Type == "all") return true;
            // A plugin's own watch, type and code "plugin", takes every event that a plugin raises.
            if (Type == "plugin" && Code == "plugin") return e.Plugin != "milaro";
            return Type == e.Type && (Code == "none" || Code == "all" || Code == e.Code);
        }
    }

    /// <summary>One client connection on the command port.</summary>
    public class Session
    {
        public TcpClient Client;
        public Stream Stream;
        public string Id, User;
        public bool Authenticated;
        public Dictionary<int, WatchState> Watches = new Dictionary<int, WatchState>();

        public void Write(string head, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(head + "\r\n" + body);
            lock (this) {
                try { Stream.Write(data, 0, data.Length); } catch (IOException) { } catch (ObjectDisposedException) { }
            }
        }
    }

    public partial class Server
    {
        readonly object myLock = new object();
        readonly string myLogin, myPassword;
        TcpListener myListener, myThreadListener;
        readonly List<Session> mySessions = new List<Session>();
        int mySessionCount, myEventSequence;
        readonly DateTime myStartup = DateTime.UtcNow;
        readonly Dictionary<string, KeyValuePair<string, string>> myVariables = new Dictionary<string, KeyValuePair<string, string>>();
        // Known plugins and whether each is loaded.
        readonly Dictionary<string, bool> myPlugins = new Dictionary<string, bool> { { "msnp", false }, { "rfc1929", false } };
        // Every counted activity with its time, for the statistics ranges.
        readonly List<KeyValuePair<string, DateTime>> myActivity = new List<KeyValuePair<string, DateTime>>();
        static readonly string[] Counters = { "milaro:stats-commands", "milaro:stats-connections", "msnp:stats-commands", "msnp:stats-lines" };

        public int Port { get { return ((IPEndPoint)myListener.LocalEndpoint).Port; } }
        public int ThreadsPort { get { return ((IPEndPoint)myThreadListener.LocalEndpoint).Port; } }

        /// <param name="login">"user:password" when a login is required, else null.</param>
        /// <param name="plugins">The plugins loaded at start.</param>
        public Server(string login, params string[] plugins)
        {
            if (login != null) {
                myLogin = login.Substring(0, login.IndexOf(':'));
                myPassword = login.Substring(login.IndexOf(':') + 1);
                myUsers[myLogin] = new UserRecord { Password = myPassword, Level = 9 };
            }
            foreach (string plugin in plugins) {
                if (!myPlugins.ContainsKey(plugin)) throw new ArgumentException("unknown plugin " + plugin);
                myPlugins[plugin] = true;
            }
            ResetMsnp();
        }

        /// <summary>Starts listening on 127.0.0.1; port 0 takes a free one.</summary>
        public void Start(int port, int threadsPort)
        {
            myListener = new TcpListener(IPAddress.Loopback, port);
            myListener.Start();
            myThreadListener = new TcpListener(IPAddress.Loopback, threadsPort);
            myThreadListener.Start();
            Background(() => Accept(myListener, ServeSession));
            Background(() => Accept(myThreadListener, ServeThread));
        }

        public void Stop()
        {
            myListener.Stop();
            myThreadListener.Stop();
            lock (myLock) {
                foreach (Session s in mySessions) s.Client.Close();
                foreach (ThreadRecord t in myThreads.Values) t.Client.Close();
            }
        }

        static void Background(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        static void Accept(TcpListener listener, Action<TcpClient> serve)
        {
            try {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    Background(() => serve(client));
                }
            } catch (SocketException) { } catch (ObjectDisposedException) { }
        }

        void Count(string counter)
        {
            myActivity.Add(new KeyValuePair<string, DateTime>(counter, DateTime.UtcNow));
        }

        static long Unix(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        void ServeSession(TcpClient client)
        {
            Session session = new Session { Client = client, Stream = client.GetStream() };
            lock (myLock) {
                session.Id = "conn" + (++mySessionCount);
                session.Authenticated = myLogin == null;
                mySessions.Add(session);
                Count("milaro:stats-connections");
            }
            byte[] greeting = Encoding.UTF8.GetBytes("milaro 1.0-standin standin 1" + (myLogin != null ? " auth-required" : "") + "\r\n");
            session.Stream.Write(greeting, 0, greeting.Length);
            try {
                string line;
                while ((line = ReadLine(session.Stream)) != null) {
                    Handle(session, line);
                }
            } catch (IOException) {
            } finally {
                lock (myLock) mySessions.Remove(session);
                client.Close();
            }
        }

        /// <summary>Reads one CRLF-terminated line as UTF-8; null at the end of the stream.</summary>
        static string ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0) {
                if (b == '\n') {
                    byte[] data = line.ToArray();
                    int length = data.Length > 0 && data[data.Length - 1] == '\r' ? data.Length - 1 : data.Length;
                    return Encoding.UTF8.GetString(data, 0, length);
                }
                line.WriteByte((byte)b);
            }
            return null;
        }

        static string ReadPayload(Stream stream, int size)
        {
            byte[] data = new byte[size];
            for (int read = 0; read < size; ) {
                int n = stream.Read(data, read, size - read);
                if (n <= 0) throw new IOException("payload cut short");
                read += n;
            }
            return Encoding.UTF8.GetString(data);
        }

        void Handle(Session session, string line)
        {
            int space = line.IndexOf(' ');
            string trid = space < 0 ? line : line.Substring(0, space);
            string command = space < 0 ? "" : line.Substring(space + 1);
            string ns = null;
            int colon = command.IndexOf(": ");
            if (colon > 0 && command.Substring(0, colon).All(char.IsLetterOrDigit)) {
                ns = command.Substring(0, colon);
                command = command.Substring(colon + 2);
            }
            if (ns == "milaro") ns = null;
            // A payload's byte count ends the line; the payload follows it.
            string payload = null;
            if (command.StartsWith("blackboard import ") || command.StartsWith("license import ")) {
                int last = command.LastIndexOf(' ');
                payload = ReadPayload(session.Stream, int.Parse(command.Substring(last + 1)));
                command = command.Substring(0, last);
            }

            List<Event> events = new List<Event>();
            XElement body = null;
            int code = 0;
            string message = null;
            bool unset = false;
            lock (myLock) {
                try {
                    Count(ns == "msnp" ? "msnp:stats-commands" : "milaro:stats-commands");
                    if (!session.Authenticated && !command.StartsWith("user auth ")) throw new Fail(10, "login required");
                    if (ns == "msnp" && !myPlugins["msnp"]) throw new Fail("plugin msnp is not loaded");
                    if (ns != null && ns != "msnp") throw new Fail("unknown namespace " + ns);
                    // Variables and statistics are served alike in every namespace.
                    if (ns == "msnp" && !new[] { "get", "set", "unset", "list" }.Contains(Words(command)[0])) {
                        body = Msnp(command, events);
                    } else {
                        body = Core(session, command, payload, events, out unset);
                    }
                } catch (Exception e) {
                    // A malformed command is answered as an error, like a refused one.
                    code = e is Fail ? ((Fail)e).Code : 1;
                    message = e.Message;
                    events.Clear();
                }
            }
            string content = body == null ? "" : body.ToString(SaveOptions.DisableFormatting);
            StringBuilder head = new StringBuilder();
            head.Append("Transaction-ID: " + trid + "\r\n");
            head.Append("Return-Code: " + code + "\r\n");
            if (message != null) head.Append("Return-Message: " + message + "\r\n");
            if (unset) head.Append("Warning-List-Size: 1\r\n");
            AppendCommonHeaders(head, session, content);
            session.Write(head.ToString(), content);
            foreach (Event e in events) {
                if (e.Plugin == "milaro" && e.Type != "reset") e.Origin = session;
            }
            Raise(events);
        }

        static void AppendCommonHeaders(StringBuilder head, Session session, string content)
        {
            head.Append("Content-Size: " + Encoding.UTF8.GetByteCount(content) + "\r\n");
            head.Append("From: " + session.Id + "\r\n");
            head.Append("Date: " + DateTime.UtcNow.ToString("r") + "\r\n");
        }

        /// <summary>Sends each event to every watch of every session that lets it through.</summary>
        void Raise(List<Event> events)
        {
            foreach (Event e in events) {
                XElement root = new XElement("event", new XAttribute("type", e.Type), new XAttribute("code", e.Code),
                    new XAttribute("thread", e.Thread), new XAttribute("sent", Unix(DateTime.UtcNow)), e.Children);
                string content = root.ToString(SaveOptions.DisableFormatting);
                List<KeyValuePair<Session, int>> targets = new List<KeyValuePair<Session, int>>();
                int sequence;
                lock (myLock) {
                    sequence = ++myEventSequence;
                    foreach (Session s in mySessions.Where(x => x != e.Origin))
                        foreach (KeyValuePair<int, WatchState> w in s.Watches)
                            if (w.Value.Passes(e)) targets.Add(new KeyValuePair<Session, int>(s, w.Key));
                }
                foreach (KeyValuePair<Session, int> target in targets) {
                    StringBuilder head = new StringBuilder();
                    head.Append("Event-Sequence: " + sequence + "\r\n");
                    head.Append("Transaction-ID: " + target.Value + "\r\n");
                    head.Append("Return-Code: 0\r\n");
                    head.Append("Plugin: " + e.Plugin + "\r\n");
                    AppendCommonHeaders(head, target.Key, content);
                    target.Key.Write(head.ToString(), content);
                }
            }
        }

        static Event NewEvent(string type, string code, params XElement[] children)
        {
            return new Event { Type = type, Code = code, Children = children };
        }

        static string[] Words(string command)
        {
            return command.Split(' ');
        }

        /// <summary>
        /// A quoted value without its quotes; a backslash takes the next character as it is.
        /// Text after the closing quote would be further arguments, and is refused.
        /// </summary>
        static string Unquote(string text)
        {
            text = text.Trim();
            if (text.Length == 0 || (text[0] != '"' && text[0] != '\'')) return text;
            StringBuilder value = new StringBuilder();
            for (int i = 1; i < text.Length; i++) {
                if (text[i] == '\\' && i + 1 < text.Length) {
                    value.Append(text[++i]);
                } else if (text[i] == text[0]) {
                    if (i < text.Length - 1) throw new Fail("unexpected text after a quoted value: " + text.Substring(i + 1));
                    return value.ToString();
                } else {
                    value.Append(text[i]);
                }
            }
            throw new Fail("unclosed quote in " + text);
        }

        /// <summary>The words after the first <paramref name="skip"/> ones, as one string.</summary>
        static string Rest(string command, int skip)
        {
            string[] words = Words(command);
            return string.Join(" ", words.Skip(skip).ToArray());
        }

        XElement Core(Session session, string command, string payload, List<Event> events, out bool unset)
        {
            unset = false;
            string[] w = Words(command);
            string verb = w[0], sub = w.Length > 1 ? w[1] : "";
            switch (verb) {
                case "noop":
                    return null;
                case "info":
                    return Info(session);
                case "license":
                    if (sub == "show") throw new Fail(2, "no licence installed");
                    if (sub == "import") throw new Fail(3, "licence import refused: the stand-in has no licence server");
                    break;
                case "get":
                case "set":
                case "unset":
                    return Variable(verb, command, out unset);
                case "list":
                    return List(w);
                case "watch":
                    return Watch(session, w);
                case "plugin":
                    return Plugin(w, events);
                case "thread":
                    return Threads(w);
                case "user":
                    return User(session, w, command, events);
                case "pass":
                case "block":
                case "plug":
                    return AddRule(w, events);
                case "rule":
                    return Rule(w, command, events);
                case "glob":
                case "serialize":
                case "new":
                case "collect":
                case "rename":
                case "add":
                case "del":
                    return FilterObject(w, command, events);
                case "blackboard":
                    return Blackboard(sub, payload);
                case "reset":
                    return Reset(events);
            }
            throw new Fail("unknown command: " + command);
        }

        XElement Info(Session session)
        {
            return new XElement("info", new XAttribute("host", Environment.MachineName),
                new XElement("version", "1.0-standin"),
                new XElement("user", session.User ?? ""),
                new XElement("users", mySessions.Count),
                new XElement("uptime", (int)(DateTime.UtcNow - myStartup).TotalSeconds),
                new XElement("timestamp", Unix(DateTime.UtcNow)),
                new XElement("startup", Unix(myStartup)),
                new XElement("features", myLogin != null ? new XElement("feature", "auth-required") : null));
        }

        void Authenticate(Session session, string user, string password)
        {
            UserRecord record;
            if (!myUsers.TryGetValue(user, out record) || record.Password != password) throw new Fail(11, "login failed");
            session.User = user;
            session.Authenticated = true;
        }

        /// <summary>A plugin's variables exist only while it is loaded.</summary>
        void CheckNamespace(string name)
        {
            string ns = name.Contains(':') ? name.Substring(0, name.IndexOf(':')) : "milaro";
            if (myPlugins.ContainsKey(ns) && !myPlugins[ns]) throw new Fail("plugin " + ns + " is not loaded");
        }

        XElement Variable(string verb, string command, out bool unset)
        {
            unset = false;
            string[] w = Words(command);
            if (verb == "set") {
                // set <i|s|f>/<ns>:<name> <value>
                string type = w[1].Substring(0, w[1].IndexOf('/'));
                string name = w[1].Substring(w[1].IndexOf('/') + 1);
                CheckNamespace(name);
                string value = Rest(command, 2);
                if (type == "i") long.Parse(value);
                if (type == "f") double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                myVariables[name] = new KeyValuePair<string, string>(type == "i" ? "integer" : type == "f" ? "float" : "string", value);
                return null;
            }
            CheckNamespace(w[1]);
            if (verb == "unset") {
                myVariables.Remove(w[1]);
                return null;
            }
            KeyValuePair<string, string> variable;
            if (!myVariables.TryGetValue(w[1], out variable)) {
                unset = true;
                return null;
            }
            return new XElement("variable", new XAttribute("name", w[1]), new XAttribute("type", variable.Key), variable.Value);
        }

        static bool Glob(string pattern, string name)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$");
        }

        XElement List(string[] w)
        {
            CheckNamespace(w[1]);
            if (w.Length >= 4) return Statistics(w[1], w[3]);
            return new XElement("variables", myVariables.Where(v => Glob(w[1], v.Key)).OrderBy(v => v.Key)
                .Select(v => new XElement("variable", new XAttribute("name", v.Key), new XAttribute("type", v.Value.Key), v.Value.Value)));
        }

        /// <summary>How many of the times fall in "start:end"; either side may be empty.</summary>
        static int CountIn(string range, IEnumerable<DateTime> times)
        {
            string[] bounds = range.Split(':');
            long start = bounds[0] == "" ? long.MinValue : long.Parse(bounds[0]);
            long end = bounds[1] == "" ? long.MaxValue : long.Parse(bounds[1]);
            return times.Count(time => Unix(time) >= start && Unix(time) < end);
        }

        /// <summary>
        /// The counters matching the pattern over "start:end". Every activity is persisted as it
        /// happens, so all figures stand in persisted-statistics.
        /// </summary>
        XElement Statistics(string pattern, string range)
        {
            XElement period = new XElement("period", new XAttribute("start", range.Split(':')[0]), new XAttribute("end", range.Split(':')[1]));
            foreach (string counter in Counters.Where(c => Glob(pattern, c))) {
                int count = CountIn(range, myActivity.Where(a => a.Key == counter).Select(a => a.Value));
                period.Add(new XElement("variable", new XAttribute("name", counter), count));
            }
            return new XElement("statistics", new XElement("persisted-statistics", period));
        }

        XElement Watch(Session session, string[] w)
        {
            int number = int.Parse(w[2]);
            if (w[1] == "create") {
                session.Watches[number] = new WatchState();
                return null;
            }
            WatchState watch;
            if (!session.Watches.TryGetValue(number, out watch)) throw new Fail(2, "no watch " + number);
            switch (w[1]) {
                case "destroy": session.Watches.Remove(number); break;
                case "show":
                    return new XElement("watches", new XElement("watch", new XAttribute("transaction", number),
                        new XAttribute("type", watch.Type), new XAttribute("code", watch.Code),
                        watch.Plugins.Select(p => new XElement("plugin", p)), watch.Threads.Select(t => new XElement("thread", t))));
                case "set-type": watch.Type = w[3]; break;
                case "set-code": watch.Code = w[3]; break;
                case "add-plugin": watch.Plugins.Add(w[3]); break;
                case "del-plugin": watch.Plugins.Remove(w[3]); break;
                case "add-thread": watch.Threads.Add(w[3]); break;
                case "del-thread": watch.Threads.Remove(w[3]); break;
                default: throw new Fail("unknown watch command " + w[1]);
            }
            return null;
        }

        XElement Plugin(string[] w, List<Event> events)
        {
            string name = w.Length > 2 ? w[2] : null;
            if (name != null && !myPlugins.ContainsKey(name)) throw new Fail(2, "no plugin " + name);
            switch (w[1]) {
                case "search":
                    return new XElement("plugins", myPlugins.Keys.Where(p => name == null || p == name).Select(p =>
                        new XElement("plugin", new XAttribute("name", p), new XAttribute("version", "1.0"), new XAttribute("patch", "0"),
                            new XAttribute("tasklet", "0"), new XElement("description", p + " plugin of the stand-in"), new XElement("author", "stand-in"))));
                case "list":
                    return new XElement("plugins", myPlugins.Select(p => new XElement("plugin", new XAttribute("name", p.Key), new XAttribute("used", p.Value ? "1" : "0"))));
                case "load":
                case "unload":
                case "reload":
                    bool load = w[1] != "unload";
                    if (myPlugins[name] == (w[1] == "load")) throw new Fail("plugin " + name + (load ? " is already loaded" : " is not loaded"));
                    myPlugins[name] = load;
                    events.Add(NewEvent("plugin", w[1], new XElement("plugin", name)));
                    return null;
            }
            throw new Fail("unknown plugin command " + w[1]);
        }

        public static void Main(string[] args)
        {
            int port = 7070, threadsPort = 7071;
            string login = null;
            string[] plugins = new string[0];
            for (int i = 0; i + 1 < args.Length; i += 2) {
                switch (args[i]) {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--threads-port": threadsPort = int.Parse(args[i + 1]); break;
                    case "--login": login = args[i + 1]; break;
                    case "--plugins": plugins = args[i + 1].Split(','); break;
                    default: throw new ArgumentException("usage: MilaRoStandIn [--port N] [--threads-port N] [--login user:password] [--plugins msnp,rfc1929]");
                }
            }
            Server server = new Server(login, plugins);
            server.Start(port, threadsPort);
            Console.WriteLine("milaro stand-in listening on 127.0.0.1:{0}, threads on 127.0.0.1:{1}", server.Port, server.ThreadsPort);
            System.Threading.Thread.Sleep(Timeout.Infinite);
        }
    }
}
