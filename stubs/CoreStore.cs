// STAND-IN: the server's users, rules, filter objects, blackboard, reset and threads, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace MilaRo.StandIn
{
    public class UserRecord
    {
        public string Password, RealName;
        public int Level;
        public List<string> Plugins = new List<string>();
    }

    public class RuleRecord
    {
        public string Uid, Action, Plugin, Description;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();
        public List<string> Properties = new List<string>();
    }

    public class ObjectRecord
    {
        public string Type, Description = "";
        public List<KeyValuePair<string, string>> Entries = new List<KeyValuePair<string, string>>();
    }

    /// <summary>A connection through the threads port: the server's view of one proxied connection.</summary>
    public class ThreadRecord
    {
        public int Number, Lines;
        public TcpClient Client;
        public DateTime Creation, MsnpCreation;
        public IPEndPoint Source, Destination;
        public long BytesIn;
        public bool Msnp, Master;
        public List<string> Handles = new List<string>();
    }

    public partial class Server
    {
        static readonly string[] RuleFields = { "source-address", "source-port", "destination-address", "destination-port" };
        static readonly string[] ObjectTypes = { "object", "cidr", "netrange", "port", "portrange" };
        readonly SortedDictionary<string, UserRecord> myUsers = new SortedDictionary<string, UserRecord>();
        readonly List<RuleRecord> myRules = new List<RuleRecord>();
        readonly SortedDictionary<string, ObjectRecord> myObjects = new SortedDictionary<string, ObjectRecord>();
        readonly Dictionary<int, ThreadRecord> myThreads = new Dictionary<int, ThreadRecord>();
        XElement myBlackboard = new XElement("blackboard"), myCommittedBlackboard = new XElement("blackboard");
        int myRuleUid, myThreadCount;

        static XElement UserXml(string name, UserRecord user)
        {
            return new XElement("user", new XAttribute("user", name), new XElement("level", user.Level),
                user.RealName != null ? new XElement("name", user.RealName) : null,
                new XElement("plugin-list", user.Plugins.Select(p => new XElement("plugin", p))));
        }

        UserRecord FindUser(string name)
        {
            UserRecord user;
            if (!myUsers.TryGetValue(name, out user)) throw new Fail(2, "no user " + name);
            return user;
        }

        XElement User(Session session, string[] w, string command, List<Event> events)
        {
            string name = w.Length > 2 ? w[2] : null;
            switch (w[1]) {
                case "auth":
                    Authenticate(session, name, Rest(command, 3));
                    return null;
                case "show":
                    if (name == null) return new XElement("users", myUsers.Select(u => UserXml(u.Key, u.Value)));
                    return UserXml(name, FindUser(name));
                case "new":
                    if (myUsers.ContainsKey(name)) throw new Fail("user " + name + " exists");
                    myUsers[name] = new UserRecord { Password = Rest(command, 3) };
                    events.Add(NewEvent("user", "new", UserXml(name, myUsers[name])));
                    return null;
                case "remove":
                    FindUser(name);
                    myUsers.Remove(name);
                    events.Add(NewEvent("user", "remove", new XElement("user", new XAttribute("user", name))));
                    return null;
            }
            UserRecord user = FindUser(name);
            string value = Rest(command, 3);
            switch (w[1]) {
                case "set-level": user.Level = int.Parse(value); break;
                case "set-name": user.RealName = Unquote(value); break;
                case "set-pass": user.Password = value; break;
                case "add-plugin": user.Plugins.Add(value); break;
                case "del-plugin": user.Plugins.Remove(value); break;
                default: throw new Fail("unknown user command " + w[1]);
            }
            events.Add(NewEvent("user", "data", UserXml(name, user)));
            return null;
        }

        XElement RuleXml(int index)
        {
            RuleRecord rule = myRules[index];
            return new XElement("rule", new XAttribute("index", index), new XAttribute("uid", rule.Uid), new XAttribute("action", rule.Action),
                rule.Plugin != null ? new XAttribute("data", rule.Plugin) : null,
                rule.Description != null ? new XElement("description", rule.Description) : null,
                rule.Fields.Select(f => new XElement(f.Key, f.Value)),
                new XElement("property-list", rule.Properties.Select(p => new XElement("property", p))));
        }

        XElement RuleSet()
        {
            return new XElement("ruleset", Enumerable.Range(0, myRules.Count).Select(RuleXml));
        }

        int RuleIndex(string text)
        {
            int index = int.Parse(text);
            if (index < 0 || index >= myRules.Count) throw new Fail(2, "no rule " + text);
            return index;
        }

        /// <summary>pass|block [modifier] | plug &lt;plugin&gt;, then address and port clauses and modifiers.</summary>
        XElement AddRule(string[] w, List<Event> events)
        {
            RuleRecord rule = new RuleRecord { Uid = "r" + (++myRuleUid), Action = w[0] };
            int i = 1;
            if (rule.Action == "plug") rule.Plugin = w[i++];
            for (; i < w.Length; i++) {
                if (RuleFields.Contains(w[i])) {
                    rule.Fields[w[i]] = w[++i];
                } else if (w[i] == "tracking_related" || w[i] == "tracking_multishot") {
                    if (rule.Properties.Contains(w[i])) throw new Fail("rule modifier " + w[i] + " given twice");
                    rule.Properties.Add(w[i]);
                } else if (w[i] != "") {
                    throw new Fail("unknown rule word " + w[i]);
                }
            }
            myRules.Add(rule);
            events.Add(NewEvent("rule", "action", RuleXml(myRules.Count - 1)));
            return RuleXml(myRules.Count - 1);
        }

        XElement Rule(string[] w, string command, List<Event> events)
        {
            switch (w[1]) {
                case "serialize":
                    return w.Length > 2 ? RuleXml(RuleIndex(w[2])) : RuleSet();
                case "move":
                    int from = RuleIndex(w[2]), to = RuleIndex(w[3]);
                    RuleRecord moved = myRules[from];
                    myRules.RemoveAt(from);
                    myRules.Insert(to, moved);
                    events.Add(NewEvent("rule", "data", RuleSet()));
                    return null;
                case "unlink":
                    int index = RuleIndex(w[2]);
                    XElement unlinked = RuleXml(index);
                    myRules.RemoveAt(index);
                    events.Add(NewEvent("rule", "unlink", unlinked));
                    return null;
                case "modify":
                    // rule modify <i> <field> <value>; an empty field carries the action and modifiers.
                    int modified = RuleIndex(w[2]);
                    RuleRecord rule = myRules[modified];
                    string value = Rest(command, 4);
                    if (w[3] == "description") {
                        rule.Description = Unquote(value);
                    } else if (w[3] == "plug") {
                        rule.Action = "plug";
                        rule.Plugin = value;
                    } else if (RuleFields.Contains(w[3])) {
                        rule.Fields[w[3]] = value;
                    } else if (w[3] == "") {
                        foreach (string word in Words(value).Where(x => x != "")) {
                            if (word == "pass" || word == "block") {
                                rule.Action = word;
                                rule.Plugin = null;
                            } else if (word.StartsWith("no_") || word == "tracking_oneshot") {
                                rule.Properties.Remove(word == "tracking_oneshot" ? "tracking_multishot" : word.Substring(3));
                            } else if (word.StartsWith("tracking_")) {
                                if (!rule.Properties.Contains(word)) rule.Properties.Add(word);
                            } else {
                                throw new Fail("unknown rule word " + word);
                            }
                        }
                    } else {
                        throw new Fail("unknown rule field " + w[3]);
                    }
                    events.Add(NewEvent("rule", "data", RuleXml(modified)));
                    return null;
            }
            throw new Fail("unknown rule command " + w[1]);
        }

        static XElement ObjectXml(string name, ObjectRecord o)
        {
            return new XElement("object", new XAttribute("name", name), new XAttribute("type", o.Type), new XElement("description", o.Description),
                o.Entries.Select(e => new XElement("entry", new XAttribute("class", e.Key), e.Value)));
        }

        ObjectRecord FindObject(string name)
        {
            ObjectRecord o;
            if (!myObjects.TryGetValue(name, out o)) throw new Fail(2, "no object " + name);
            return o;
        }

        XElement FilterObject(string[] w, string command, List<Event> events)
        {
            string name = w[1];
            switch (w[0]) {
                case "glob":
                    return new XElement("objects", myObjects.Where(o => Glob(name, o.Key)).Select(o => ObjectXml(o.Key, o.Value)));
                case "serialize":
                    return ObjectXml(name, FindObject(name));
                case "new":
                    // new <type> <name>
                    if (!ObjectTypes.Contains(w[1])) throw new Fail("unknown object type " + w[1]);
                    if (myObjects.ContainsKey(w[2])) throw new Fail("object " + w[2] + " exists");
                    myObjects[w[2]] = new ObjectRecord { Type = w[1] };
                    events.Add(NewEvent("object", "new", ObjectXml(w[2], myObjects[w[2]])));
                    return null;
                case "collect":
                    FindObject(name);
                    myObjects.Remove(name);
                    events.Add(NewEvent("object", "collect", new XElement("name", name)));
                    return null;
            }
            ObjectRecord target = FindObject(name);
            string value = Rest(command, 2);
            if (w[0] == "rename" && w[2] == "description:") {
                target.Description = Unquote(Rest(command, 3));
            } else if (w[0] == "rename") {
                if (myObjects.ContainsKey(value)) throw new Fail("object " + value + " exists");
                myObjects.Remove(name);
                myObjects[value] = target;
                events.Add(NewEvent("object", "rename", new XElement("old", name), new XElement("new", value)));
                return null;
            } else if (w[0] == "add") {
                ObjectRecord referenced;
                target.Entries.Add(new KeyValuePair<string, string>(myObjects.TryGetValue(value, out referenced) ? referenced.Type : target.Type, value));
            } else {
                int index = target.Entries.FindIndex(e => e.Value == value);
                if (index < 0) throw new Fail(2, "no entry " + value + " in " + name);
                target.Entries.RemoveAt(index);
            }
            events.Add(NewEvent("object", "data", ObjectXml(name, target)));
            return null;
        }

        XElement Blackboard(string sub, string payload)
        {
            switch (sub) {
                case "show":
                    return new XElement(myBlackboard);
                case "reset":
                    myBlackboard = new XElement("blackboard");
                    return null;
                case "commit":
                    myCommittedBlackboard = new XElement(myBlackboard);
                    return null;
                case "import":
                    if (payload == null) throw new Fail("blackboard import without data");
                    try {
                        myBlackboard = XElement.Parse(payload);
                    } catch (System.Xml.XmlException e) {
                        throw new Fail("invalid blackboard data: " + e.Message);
                    }
                    return null;
            }
            throw new Fail("unknown blackboard command " + sub);
        }

        /// <summary>A server reset reloads the committed blackboard between its start and end events.</summary>
        XElement Reset(List<Event> events)
        {
            events.Add(NewEvent("reset", "start", new XElement(myBlackboard)));
            myBlackboard = new XElement(myCommittedBlackboard);
            events.Add(NewEvent("reset", "end"));
            return null;
        }

        XElement ThreadXml(ThreadRecord t)
        {
            XElement plugins = new XElement("plugin-list");
            if (t.Msnp) {
                plugins.Add(new XElement("plugin", new XAttribute("plugin", "msnp"),
                    new XElement("msnp-conntrack", new XAttribute("creation", Unix(t.MsnpCreation)), new XAttribute("master", t.Master ? "1" : "0"),
                        t.Handles.Select(h => new XElement("handle", h)),
                        new XElement("statistics", new XElement("variable", new XAttribute("name", "msnp:stats-lines"), t.Lines)))));
            }
            return new XElement("thread", new XAttribute("thread", t.Number), new XAttribute("creation", Unix(t.Creation)),
                new XElement("conn",
                    new XElement("source-address", t.Source.Address), new XElement("source-port", t.Source.Port),
                    new XElement("destination-address", t.Destination.Address), new XElement("destination-port", t.Destination.Port),
                    new XElement("statistics", new XElement("bytes-in", t.BytesIn), new XElement("bytes-out", 0)),
                    plugins));
        }

        XElement Threads(string[] w)
        {
            if (w[1] == "list") return new XElement("threads", myThreads.Values.Select(ThreadXml));
            ThreadRecord t;
            if (w.Length < 3 || !myThreads.TryGetValue(int.Parse(w[2]), out t)) throw new Fail(2, "no such thread");
            if (w[1] == "show") return new XElement("threads", ThreadXml(t));
            if (w[1] == "cancel") {
                t.Client.Close();
                return null;
            }
            throw new Fail("unknown thread command " + w[1]);
        }

        Event ThreadEvent(string code, ThreadRecord t)
        {
            Event e = NewEvent("thread", code, ThreadXml(t));
            e.Thread = t.Number.ToString();
            return e;
        }

        /// <summary>
        /// Each connection on the threads port is a thread until it closes. Lines of MSNP (three
        /// capital letters first) are tracked by the msnp plugin while it is loaded.
        /// </summary>
        void ServeThread(TcpClient client)
        {
            ThreadRecord t = new ThreadRecord { Client = client, Creation = DateTime.UtcNow,
                Source = (IPEndPoint)client.Client.RemoteEndPoint, Destination = (IPEndPoint)client.Client.LocalEndPoint };
            lock (myLock) {
                t.Number = ++myThreadCount;
                myThreads[t.Number] = t;
            }
            Raise(new List<Event> { ThreadEvent("create", t) });
            try {
                string line;
                while ((line = ReadLine(client.GetStream())) != null) {
                    List<Event> events = new List<Event>();
                    lock (myLock) {
                        t.BytesIn += Encoding.UTF8.GetByteCount(line) + 2;
                        string[] w = Words(line);
                        if (myPlugins["msnp"] && w[0].Length == 3 && w[0].All(char.IsUpper)) {
                            if (!t.Msnp) t.MsnpCreation = DateTime.UtcNow;
                            t.Msnp = true;
                            t.Lines++;
                            Count("msnp:stats-lines");
                            if (w[0] == "USR" && !t.Handles.Contains(w[w.Length - 1])) {
                                // The first connection that carries a handle is its master.
                                t.Master |= !myThreads.Values.Any(o => o != t && o.Handles.Contains(w[w.Length - 1]));
                                t.Handles.Add(w[w.Length - 1]);
                            }
                            Event log = NewEvent("log", "message", new XElement("line", line));
                            log.Plugin = "msnp";
                            log.Thread = t.Number.ToString();
                            events.Add(log);
                        }
                        events.Add(ThreadEvent("data", t));
                    }
                    Raise(events);
                }
            } catch (System.IO.IOException) {
            } catch (ObjectDisposedException) {
            } finally {
                client.Close();
                lock (myLock) myThreads.Remove(t.Number);
                Raise(new List<Event> { ThreadEvent("destroy", t) });
            }
        }
    }
}
