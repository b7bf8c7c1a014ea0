// STAND-IN: the msnp plugin's side of the server: its object store and commands, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MilaRo.StandIn
{
    public class RelationRecord
    {
        public string Uid, Contact, Action, Direction;
    }

    /// <summary>One msnp object: a node (named by path), person, group, expr or imbitmap.</summary>
    public class MsnpRecord
    {
        public string Kind, Description = "", Handle = "", Friendly = "";
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        // Node users, person supers, group members.
        public List<string> Names = new List<string>();
        // Expr and imbitmap entries: type ("data" or "indirect") and text.
        public List<KeyValuePair<string, string>> Entries = new List<KeyValuePair<string, string>>();
        public List<RelationRecord> Relations = new List<RelationRecord>();
        public List<DateTime> Modifications = new List<DateTime>();
    }

    public partial class Server
    {
        static readonly string[] MsnpKinds = { "node", "person", "group", "expr", "imbitmap" };
        readonly SortedDictionary<string, MsnpRecord> myMsnp = new SortedDictionary<string, MsnpRecord>(StringComparer.Ordinal);
        int myRelationUid;

        void ResetMsnp()
        {
            myMsnp.Clear();
            myMsnp["/"] = new MsnpRecord { Kind = "node" };
        }

        static string Parent(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash <= 0 ? "/" : path.Substring(0, slash);
        }

        static string Child(string parent, string leaf)
        {
            return (parent == "/" ? "" : parent) + "/" + leaf;
        }

        /// <summary>Splits on spaces outside quotes; a quoted word comes back without its quotes.</summary>
        static List<KeyValuePair<string, bool>> Tokens(string command)
        {
            List<KeyValuePair<string, bool>> tokens = new List<KeyValuePair<string, bool>>();
            StringBuilder word = new StringBuilder();
            char quote = '\0';
            bool quoted = false;
            foreach (char c in command + " ") {
                if (quote != '\0') {
                    if (c == quote) quote = '\0'; else word.Append(c);
                } else if (c == '\'' || c == '"') {
                    quote = c;
                    quoted = true;
                } else if (c == ' ') {
                    if (word.Length > 0 || quoted) tokens.Add(new KeyValuePair<string, bool>(word.ToString(), quoted));
                    word.Clear();
                    quoted = false;
                } else {
                    word.Append(c);
                }
            }
            return tokens;
        }

        MsnpRecord Find(string name, params string[] kinds)
        {
            MsnpRecord o;
            if (!myMsnp.TryGetValue(name, out o) || (kinds.Length > 0 && !kinds.Contains(o.Kind))) throw new Fail(2, "no msnp object " + name);
            return o;
        }

        static XElement RelationXml(RelationRecord r)
        {
            return new XElement("relation", new XAttribute("uid", r.Uid), new XAttribute("contact", r.Contact),
                new XAttribute("action", r.Action), new XAttribute("direction", r.Direction));
        }

        /// <summary>"/literal/" then the type letter and the modifier letters, as MsnpExprData writes it.</summary>
        static XElement ExprXml(string text)
        {
            int last = text.LastIndexOf('/');
            string flags = text.Substring(last + 1);
            Dictionary<char, string> types = new Dictionary<char, string> { { 'x', "literal" }, { 's', "sre" }, { 'e', "ere" }, { 'g', "glob" } };
            Dictionary<char, string> modifiers = new Dictionary<char, string> { { 'b', "body" }, { 'h', "header" }, { 'i', "ignorecase" }, { 'v', "inverse" }, { 'n', "newline" }, { 'f', "filename" } };
            string type = flags.Length > 0 && types.ContainsKey(flags[0]) ? types[flags[0]] : "sre";
            return new XElement("expr", new XAttribute("type", type), text.Substring(1, last - 1),
                flags.Where(modifiers.ContainsKey).Select(c => new XElement(modifiers[c])));
        }

        XElement MsnpXml(string name)
        {
            MsnpRecord o = myMsnp[name];
            XElement description = new XElement("description", o.Description);
            switch (o.Kind) {
                case "node":
                    return new XElement("node", new XAttribute("identifier", name == "/" ? "root" : name.Substring(name.LastIndexOf('/') + 1)),
                        new XAttribute("path", name), description,
                        myMsnp.Where(c => c.Value.Kind == "node" && c.Key != "/" && Parent(c.Key) == name)
                            .Select(c => new XElement("node", new XAttribute("identifier", c.Key.Substring(c.Key.LastIndexOf('/') + 1)))),
                        o.Names.Select(u => new XElement("user", u)), o.Relations.Select(RelationXml));
                case "person":
                    return new XElement("person", new XAttribute("name", name), new XAttribute("type", 2), description,
                        new XElement("handle", o.Handle), new XElement("friendly", o.Friendly),
                        o.Attributes.Select(a => new XElement("attribute", new XAttribute("type", a.Key), a.Value)),
                        o.Names.Select(s => new XElement("super", s)),
                        new XElement("relation-list", o.Relations.Select(RelationXml)),
                        new XElement("back-references", myMsnp.Where(c => (c.Value.Kind == "node" || c.Value.Kind == "group") && c.Value.Names.Contains(name))
                            .Select(c => new XElement("reference", c.Key))));
                case "group":
                    return new XElement("group", new XAttribute("name", name), description, o.Names.Select(m => new XElement("member", new XAttribute("type", "data"), m)));
                default:
                    return new XElement(o.Kind, new XAttribute("identifier", name), description, o.Entries.Select(e => new XElement("entry", new XAttribute("type", e.Key),
                        e.Key == "indirect" ? (object)e.Value : o.Kind == "expr" ? ExprXml(e.Value) : new XElement("acl", e.Value))));
            }
        }

        static Event MsnpEvent(string type, string code, params XElement[] children)
        {
            Event e = NewEvent(type, code, children);
            e.Plugin = "msnp";
            return e;
        }

        /// <summary>A data event carries the object's name, then its serialization.</summary>
        void Changed(string name, List<Event> events)
        {
            if (myMsnp.ContainsKey(name)) events.Add(MsnpEvent("object", "data", new XElement("name", name), MsnpXml(name)));
        }

        /// <summary>Moves a node and every node below it to a new path, one rename event each.</summary>
        void MoveNode(string path, string newPath, List<Event> events)
        {
            if (myMsnp.ContainsKey(newPath)) throw new Fail("msnp object " + newPath + " exists");
            foreach (string key in myMsnp.Keys.Where(k => k == path || k.StartsWith(path + "/")).ToList()) {
                string renamed = newPath + key.Substring(path.Length);
                myMsnp[renamed] = myMsnp[key];
                myMsnp.Remove(key);
                events.Add(MsnpEvent("object", "rename", new XElement("name", key), new XElement("name", renamed)));
            }
            Changed(Parent(path), events);
            Changed(Parent(newPath), events);
        }

        /// <summary>Rewrites every reference to a person, group, expr or imbitmap.</summary>
        void Rereference(string name, string newName)
        {
            foreach (MsnpRecord o in myMsnp.Values) {
                for (int i = 0; i < o.Names.Count; i++) if (o.Names[i] == name) o.Names[i] = newName;
                for (int i = 0; i < o.Entries.Count; i++)
                    if (o.Entries[i].Key == "indirect" && o.Entries[i].Value == name) o.Entries[i] = new KeyValuePair<string, string>("indirect", newName);
                foreach (RelationRecord r in o.Relations) if (r.Contact == name) r.Contact = newName;
            }
        }

        XElement Msnp(string command, List<Event> events)
        {
            List<KeyValuePair<string, bool>> t = Tokens(command);
            string verb = t[0].Key, name = t.Count > 1 ? t[1].Key : null;
            switch (verb) {
                case "reset":
                    events.Add(MsnpEvent("system", "reset"));
                    foreach (string key in myMsnp.Keys.Where(k => k != "/")) events.Add(MsnpEvent("object", "collect", new XElement("name", key)));
                    ResetMsnp();
                    events.Add(MsnpEvent("system", "ready"));
                    return null;
                case "serialize":
                    Find(name);
                    XElement serialized = MsnpXml(name);
                    if (t.Count > 4 && t[2].Key == "with-statistics") {
                        MsnpRecord person = Find(name, "person");
                        serialized.Add(new XElement("statistics", new XElement("persisted-statistics", new XElement("variable",
                            new XAttribute("name", "msnp:stats-modifications"), CountIn(t[4].Key, person.Modifications)))));
                    }
                    return serialized;
                case "new":
                    // new <kind> <name> [handle]
                    string kind = name;
                    name = t[2].Key;
                    if (!MsnpKinds.Contains(kind)) throw new Fail("unknown msnp object type " + kind);
                    if (myMsnp.ContainsKey(name)) throw new Fail("msnp object " + name + " exists");
                    if (kind == "node" && (!name.StartsWith("/") || !myMsnp.ContainsKey(Parent(name)))) throw new Fail(2, "no parent node for " + name);
                    myMsnp[name] = new MsnpRecord { Kind = kind, Handle = t.Count > 3 ? t[3].Key : "" };
                    if (kind == "node") Changed(Parent(name), events);
                    return null;
                case "collect":
                    MsnpRecord collected = Find(name);
                    if (name == "/") throw new Fail("the root node cannot be collected");
                    foreach (string key in myMsnp.Keys.Where(k => k == name || (collected.Kind == "node" && k.StartsWith(name + "/"))).ToList()) {
                        myMsnp.Remove(key);
                        events.Add(MsnpEvent("object", "collect", new XElement("name", key)));
                    }
                    foreach (KeyValuePair<string, MsnpRecord> o in myMsnp.ToList()) {
                        if (o.Value.Names.Remove(name) | o.Value.Entries.RemoveAll(e => e.Key == "indirect" && e.Value == name) > 0
                            | o.Value.Relations.RemoveAll(r => r.Contact == name) > 0 || (collected.Kind == "node" && o.Key == Parent(name)))
                            Changed(o.Key, events);
                    }
                    return null;
                case "rename":
                    MsnpRecord renamed = Find(name);
                    if (t[2].Key == "description:") {
                        renamed.Description = t[3].Key;
                        Changed(name, events);
                    } else if (renamed.Kind == "node") {
                        if (name == "/") throw new Fail("the root node cannot be renamed");
                        MoveNode(name, Child(Parent(name), t[2].Key), events);
                    } else {
                        if (myMsnp.ContainsKey(t[2].Key)) throw new Fail("msnp object " + t[2].Key + " exists");
                        myMsnp.Remove(name);
                        myMsnp[t[2].Key] = renamed;
                        Rereference(name, t[2].Key);
                        events.Add(MsnpEvent("object", "rename", new XElement("name", name), new XElement("name", t[2].Key)));
                    }
                    return null;
                case "modify":
                    // modify <name> <attribute>: <value>
                    MsnpRecord modified = Find(name, "person");
                    string attribute = t[2].Key.TrimEnd(':'), value = t.Count > 3 ? t[3].Key : "";
                    if (attribute == "zero_stats") {
                        modified.Modifications.Clear();
                    } else {
                        if (attribute == "handle") modified.Handle = value;
                        else if (attribute == "friendly") modified.Friendly = value;
                        else modified.Attributes[attribute] = value;
                        modified.Modifications.Add(DateTime.UtcNow);
                    }
                    Changed(name, events);
                    return null;
                case "add":
                    return MsnpAdd(t, events);
                case "del":
                    return MsnpDelete(t, events);
                case "move":
                    // move <container> <from> <to>: reorders the container's relations.
                    MsnpRecord container = Find(name, "node", "person");
                    int from = int.Parse(t[2].Key), to = int.Parse(t[3].Key);
                    if (from < 0 || from >= container.Relations.Count || to < 0 || to >= container.Relations.Count) throw new Fail(2, "no relation " + from);
                    RelationRecord relation = container.Relations[from];
                    container.Relations.RemoveAt(from);
                    container.Relations.Insert(to, relation);
                    Changed(name, events);
                    return null;
            }
            throw new Fail("unknown msnp command: " + command);
        }

        /// <summary>add &lt;item&gt; &lt;target&gt; ['action_x' 'direction_y']</summary>
        XElement MsnpAdd(List<KeyValuePair<string, bool>> t, List<Event> events)
        {
            string item = t[1].Key, name = t[2].Key;
            MsnpRecord target = Find(name);
            if (t.Count > 3) {
                Find(item, "person");
                string action = t.Select(x => x.Key).FirstOrDefault(x => x.StartsWith("action_"));
                string direction = t.Select(x => x.Key).FirstOrDefault(x => x.StartsWith("direction_"));
                Find(name, "node", "person").Relations.Add(new RelationRecord { Uid = "rel" + (++myRelationUid), Contact = item,
                    Action = action == null ? "pass" : action.Substring(7), Direction = direction == null ? "both" : direction.Substring(10) });
            } else if (target.Kind == "expr" || target.Kind == "imbitmap") {
                if (t[1].Value) {
                    // A literal is one expression, or one imbitmap flag.
                    target.Entries.Add(new KeyValuePair<string, string>("data", item));
                } else {
                    Find(item, target.Kind);
                    target.Entries.Add(new KeyValuePair<string, string>("indirect", item));
                }
            } else if (target.Kind == "node" && Find(item).Kind == "node") {
                MoveNode(item, Child(name, item.Substring(item.LastIndexOf('/') + 1)), events);
                return null;
            } else {
                Find(item, target.Kind == "group" ? new[] { "person", "group" } : new[] { "person" });
                if (!target.Names.Contains(item)) target.Names.Add(item);
                Changed(item, events);
            }
            Changed(name, events);
            return null;
        }

        /// <summary>del &lt;target&gt; &lt;item&gt;; a number names a relation by its index.</summary>
        XElement MsnpDelete(List<KeyValuePair<string, bool>> t, List<Event> events)
        {
            string name = t[1].Key, item = t[2].Key;
            MsnpRecord target = Find(name);
            int index;
            if ((target.Kind == "node" || target.Kind == "person") && !target.Names.Contains(item) && int.TryParse(item, out index)) {
                if (index < 0 || index >= target.Relations.Count) throw new Fail(2, "no relation " + index);
                target.Relations.RemoveAt(index);
            } else if (target.Kind == "expr" || target.Kind == "imbitmap") {
                if (target.Entries.RemoveAll(e => e.Value == item) == 0) throw new Fail(2, "no entry " + item + " in " + name);
            } else {
                if (!target.Names.Remove(item)) throw new Fail(2, "no " + item + " in " + name);
                Changed(item, events);
            }
            Changed(name, events);
            return null;
        }
    }
}
