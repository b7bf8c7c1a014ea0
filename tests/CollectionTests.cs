/*
 * Exercises the client's cached collections of filter objects, rules, users, the blackboard and
 * statistics against a server from the base test class. Most tests open two or more connections.
 * Edits made through one connection are checked twice: once through a fresh Connect() listing, and
 * once through events raised on another connection's collection. Events arrive asynchronously, so
 * each test polls with WaitFor before reading its event log. The counts expected in those logs
 * depend on the exact number and order of edits made before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MilaRo;
using MilaRo.Plugins.Msnp;
using MilaRo.StandIn;
using Xunit;

namespace MilaRo.Tests
{
    public class CollectionTests : StandInTest
    {
        [Fact]
        public void FilterObjects_are_added_changed_renamed_and_removed()
        {
            // The second connection creates "web" by raw command, so the first connection learns
            // of it only through its own listing of filter objects.
            RemoteServer server = Connect();
            RemoteServer other = Connect();
            other.SendCommand("new port web");
            other.SendCommand("add web 80");
            FilterObjectCollection objects = server.FilterObjects;
            Assert.Equal("80", objects["web"].GetEntry(0).Name);
            Assert.Equal(FilterObjectTypes.Port, objects["web"].FilterObjectType);

            // Events are watched on the second connection while edits go through the first. Each
            // logged entry therefore shows that an edit made elsewhere was announced to this
            // connection.
            FilterObjectCollection watched = other.FilterObjects;
            List<string> seen = new List<string>();
            watched.FilterObjectCreated += (s, e) => seen.Add("created " + e.Name);
            watched.FilterObjectChanged += (s, e) => seen.Add("changed " + e.Name);
            watched.FilterObjectRenamed += (s, e) => seen.Add("renamed " + e.OldName + " " + e.NewName);
            watched.FilterObjectRemoved += (s, e) => seen.Add("removed " + e.Name);

            Assert.Throws<InvalidOperationException>(() => objects.Add(new FilterObject(FilterObjectTypes.Cidr)));
            FilterObject nets = new FilterObject(FilterObjectTypes.Cidr, "nets");
            objects.Add(nets);
            Assert.Same(nets, objects["nets"]);
            nets.AddEntry("10.0.0.0/8");
            nets.AddEntry("192.168.0.0/16");
            nets.AddEntry(objects["web"]);
            nets.RemoveEntry("10.0.0.0/8");
            nets.Description = "private \"nets\"";
            nets.Name = "lans";
            Assert.Equal(new[] { "192.168.0.0/16", "web" }, nets.Select(e => e.Name));

            // Seven events are expected: one created for Add, three changed for the AddEntry
            // calls, one changed for RemoveEntry, one changed for Description, then the rename
            // last.
            WaitFor(() => seen.Count == 7);
            Assert.Equal("renamed nets lans", seen[6]);
            // The copy comes from the other connection, so the quoted description and the entry
            // order must survive the round trip through the server.
            FilterObject copy = watched["lans"];
            Assert.Equal("private \"nets\"", copy.Description);
            Assert.Equal(new[] { "192.168.0.0/16", "web" }, copy.Select(e => e.Name));
            Assert.Equal(FilterObjectTypes.Port, copy.GetEntry(1).Type);

            nets.RemoveEntry(objects["web"]);
            // The removal of the object entry must reach the server, so a fresh listing shows only
            // the one CIDR entry left.
            Assert.Equal(1, Connect().FilterObjects["lans"].EntryCount);
            objects.Remove("lans");

            // An object from the listing and one announced by another connection are re-keyed
            // when renamed here.
            other.SendCommand("new port mail");
            // After "lans" is removed, the first connection holds "web" from its listing and
            // "mail" once the second connection's announcement arrives, giving two.
            WaitFor(() => objects.Count == 2);
            objects["web"].Name = "www";
            objects["mail"].Name = "smtp";
            // Lookups by the new names succeed and the count stays at two, so each rename replaced
            // the old key rather than adding one.
            Assert.Equal("smtp", objects["smtp"].Name);
            Assert.Equal("www", objects["www"].Name);
            Assert.Equal(2, objects.Count);
            objects.Remove(objects["www"]);
            objects.Remove("smtp");
            // Twelve events are expected. The last four are "removed lans", the web rename, and
            // the two removals; the log has no entry for mail's rename.
            WaitFor(() => seen.Count == 12);
            Assert.Equal(new[] { "created nets", "changed nets" }, seen.Take(2));
            Assert.Equal(new[] { "removed lans", "renamed web www", "removed www", "removed smtp" }, seen.Skip(8));
            // A glob over all names returns no child nodes, so every filter object made in this
            // test is gone from the server.
            Assert.Empty(server.SendCommand("glob *").Element.ChildNodes.Cast<object>());

            // Requests queued before the object is added wait for a handler, even past a null one.
            FilterObject hosts = new FilterObject(FilterObjectTypes.Cidr, "hosts");
            hosts.AddEntry("10.1.0.0/16");
            hosts.AttachServerRequestHandler(null);
            objects.Add(hosts);
            // The entry added before Add, while a null handler was attached, still reaches the
            // server, so a fresh listing counts one entry.
            Assert.Equal(1, Connect().FilterObjects["hosts"].EntryCount);
        }

        [Fact]
        public void Rules_are_added_modified_moved_and_removed()
        {
            RemoteServer server = Connect();
            // The watched collection belongs to a separate connection, so its events prove each
            // change was announced by the server.
            RuleCollection watched = Connect().Rules;
            List<string> seen = new List<string>();
            watched.RuleCreated += (s, e) => seen.Add("created " + e.Name);
            watched.RuleChanged += (s, e) => seen.Add("changed " + e.Name);
            watched.RuleUnlinked += (s, e) => seen.Add("unlinked " + e.Name);

            RuleCollection rules = server.Rules;
            rules.Add(new Rule(RuleActions.Pass, RuleModifiers.Tracking_Related, "10.0.0.1", "1024", "10.0.0.2", "80", null));
            rules.Add(new Rule(RuleActions.Block, RuleModifiers.None, "10.0.0.3", null, null, "25", null));
            Rule plug = new Rule();
            plug.Plugin = "msnp";
            plug.DestinationPort = "1863";
            plug.Description = "first";
            // Only the last description set before Add is expected to stay on the rule.
            plug.Description = "msnp in";
            Assert.Equal("msnp in", plug.Description);
            rules.Add(plug);
            // Three created events, one for each Add.
            WaitFor(() => seen.Count == 3);

            Rule listed = Connect().Rules[0];
            Assert.Equal(RuleActions.Pass, listed.Action);
            Assert.Equal(RuleModifiers.Tracking_Related, listed.Modifiers);
            Assert.Equal("10.0.0.1", listed.SourceAddress);
            Assert.Equal("1024", listed.SourcePort);
            Assert.Equal("80", listed.DestinationPort);
            Assert.Equal(RuleActions.Block, rules[1].Action);
            Assert.Equal("None", rules[1].SourcePort);
            Assert.Equal("msnp", rules[2].Plugin);
            // Indexing by the rule's Uid string must return the same instance as indexing by
            // position.
            Assert.Same(rules[2], rules[rules[2].Uid]);

            Rule rule = rules[1];
            rule.Action = RuleActions.Pass;
            rule.Modifiers = RuleModifiers.Tracking_Multishot;
            rule.SourceAddress = "10.1.1.1";
            rule.SourcePort = "2000";
            rule.DestinationAddress = "10.2.2.2";
            rule.DestinationPort = "443";
            rule.Description = "web \"out\"";
            rules[0].Plugin = "rfc1929";
            // A new connection reads the server's copy, so every setter above must have been sent,
            // not only cached.
            Rule fresh = Connect().Rules[1];
            Assert.Equal(RuleActions.Pass, fresh.Action);
            Assert.Equal(RuleModifiers.Tracking_Multishot, fresh.Modifiers);
            Assert.Equal("10.1.1.1", fresh.SourceAddress);
            Assert.Equal("2000", fresh.SourcePort);
            Assert.Equal("10.2.2.2", fresh.DestinationAddress);
            Assert.Equal("443", fresh.DestinationPort);
            Assert.Equal("web \"out\"", fresh.Description);
            Assert.Equal(RuleActions.Plug, Connect().Rules[0].Action);
            Assert.Equal("rfc1929", Connect().Rules[0].Plugin);

            string first = rules[0].Uid, second = rules[1].Uid, third = rules[2].Uid;
            // Moving index 0 to index 2 turns the order first, second, third into second, third,
            // first.
            rules.MoveTo(0, 2);
            Assert.Equal(new[] { second, third, first }, new[] { rules[0].Uid, rules[1].Uid, rules[2].Uid });
            // The watcher's order changes only after the server's announcement arrives, so the
            // test waits before comparing.
            WaitFor(() => watched[0].Uid == second);
            Assert.Equal(new[] { second, third, first }, new[] { watched[0].Uid, watched[1].Uid, watched[2].Uid });
            Assert.Equal(3, watched.Count);
            // Removing index 0 leaves third and first. The remaining rule's RuleIndex must follow,
            // so first now reports 1.
            rules.Remove(0);
            Assert.Equal(2, rules.Count);
            Assert.Equal(new[] { third, first }, new[] { rules[0].Uid, rules[1].Uid });
            Assert.Equal(1, rules[rules[1].Uid].RuleIndex);
            RuleCollection listedAgain = Connect().Rules;
            Assert.Equal(new[] { third, first }, new[] { listedAgain[0].Uid, listedAgain[1].Uid });

            // The watcher is expected to log an unlink for "rule0" and a change for "rule1" after
            // the move and the removal.
            WaitFor(() => seen.Contains("unlinked rule0"));
            Assert.Contains("changed rule1", seen);
            // A later change arrives only after the reload that follows the unlink.
            rules[1].Description = "last";
            WaitFor(() => watched[1].Description == "last");
            Assert.Equal(new[] { third, first }, new[] { watched[0].Uid, watched[1].Uid });
            Assert.Equal(2, watched.Count);

            // A rule announced by another connection is re-keyed when it moves itself.
            server.SendCommand("pass source-port 7");
            WaitFor(() => watched.Count == 3);
            // Setting RuleIndex moves the announced rule to the top. The earlier two rules shift
            // to indexes 1 and 2.
            watched[2].RuleIndex = 0;
            Assert.Equal("7", watched[0].SourcePort);
            Assert.Equal(new[] { third, first }, new[] { watched[1].Uid, watched[2].Uid });
        }

        [Fact]
        public void A_rule_transaction_queues_its_changes_until_commit_or_rollback()
        {
            RemoteServer server = Connect();
            server.SendCommand("pass source-port 1000");
            Rule rule = server.Rules[0];

            // Inside a transaction the setters change only the local rule. A fresh connection
            // still reads 1000 until the commit.
            rule.BeginTransaction();
            rule.SourcePort = "2000";
            rule.DestinationPort = "3000";
            Assert.True(rule.HasPendingChanges);
            Assert.Equal("2000", rule.SourcePort);
            Assert.Equal("1000", Connect().Rules[0].SourcePort);
            // Commit sends both queued changes and clears HasPendingChanges, so a fresh connection
            // reads 2000 and 3000.
            rule.CommitTransaction();
            Assert.False(rule.HasPendingChanges);
            Assert.Equal("2000", Connect().Rules[0].SourcePort);
            Assert.Equal("3000", Connect().Rules[0].DestinationPort);

            rule.BeginTransaction();
            rule.SourcePort = "4000";
            // Rollback drops the queued 4000 and ends the transaction. Both the local rule and the
            // server keep 2000.
            rule.RollbackTransaction();
            Assert.False(rule.InTransaction);
            Assert.Equal("2000", rule.SourcePort);
            Assert.Equal("2000", Connect().Rules[0].SourcePort);
        }

        [Fact]
        public void Users_are_added_changed_and_removed()
        {
            // The server is started with a login of admin and secret, and every connection in this
            // test logs in.
            Server secured = StartServer("admin:secret");
            RemoteServer server = Connect(secured, "admin", "secret");
            UserCollection watched = Connect(secured, "admin", "secret").Users;
            List<string> seen = new List<string>();
            watched.UserCreated += (s, e) => seen.Add("created " + e.Name);
            watched.UserChanged += (s, e) => seen.Add("changed " + e.Name);
            watched.UserRemoved += (s, e) => seen.Add("removed " + e.Name);

            UserCollection users = server.Users;
            // The listed admin account is expected at level 9.
            Assert.Equal(9, users["admin"].Level);
            // A user without a name, or with an empty password, is refused with an exception.
            Assert.Throws<InvalidOperationException>(() => users.Add(new User(), "pw"));
            User bob = new User();
            bob.Name = "bob";
            Assert.Throws<InvalidOperationException>(() => users.Add(bob, ""));
            users.Add(bob, "first");
            Assert.Same(bob, users["bob"]);
            bob.Level = 3;
            bob.RealName = "Bob \"the\" Builder";
            bob.AddPlugin("msnp");
            bob.AddPlugin("rfc1929");
            bob.RemovePlugin("msnp");
            bob.SetPassword("second");

            User copy = Connect(secured, "admin", "secret").Users["bob"];
            Assert.Equal(3, copy.Level);
            Assert.Equal("Bob \"the\" Builder", copy.RealName);
            // After adding msnp and rfc1929 and removing msnp, only rfc1929 remains.
            Assert.Equal(new[] { "rfc1929" }, copy.Plugins);
            // Logging in as bob works with the new password and fails with the old one.
            Assert.Equal("bob", Connect(secured, "bob", "second").ServerInformation.User);
            Assert.Throws<AuthenticationFailedException>(() => { Connect(secured, "bob", "first"); });

            // A change to a user that this collection never cached is passed over.
            List<string> heard = new List<string>();
            users.UserCreated += (s, e) => heard.Add("created " + e.Name);
            server.SendCommand("user new carl pw");
            // carl is changed from another connection. The wait on dave, created afterwards,
            // passes only if the collection keeps raising events after that change.
            Connect(secured, "admin", "secret").SendCommand("user set-level carl 2");
            Connect(secured, "admin", "secret").SendCommand("user new dave pw");
            WaitFor(() => heard.Contains("created dave"));

            users.Remove("bob");
            WaitFor(() => seen.Contains("removed bob"));
            Assert.Equal("created bob", seen[0]);
            // The count is exactly six, one per edit, with "created bob" logged first.
            Assert.Equal(6, seen.Count(s => s == "changed bob"));
            Assert.Throws<AuthenticationFailedException>(() => { Connect(secured, "bob", "second"); });
        }

        [Fact]
        public void The_blackboard_is_imported_exported_reset_and_restored_after_a_failed_import()
        {
            RemoteServer server = Connect();
            Blackboard blackboard = server.Blackboard;
            // The payload's length is announced in bytes, so text beyond ASCII must arrive whole.
            blackboard.Import("<blackboard><note>été</note></blackboard>");
            Assert.Equal("<blackboard><note>été</note></blackboard>", blackboard.Export());
            blackboard.Import("<blackboard><note>first</note></blackboard>");
            // Commit stores the blackboard holding "first". Reset then empties the live
            // blackboard, which exports as an empty element.
            blackboard.Commit();
            blackboard.Reset();
            Assert.Equal("<blackboard />", blackboard.Export());

            // The server reset reloads the committed blackboard; its start event is the backup.
            blackboard.Import("<blackboard><note>second</note></blackboard>");
            // A rule is added so that the old rule collection dropping to zero shows the reset has
            // taken effect.
            server.SendCommand("pass");
            RuleCollection rules = server.Rules;
            server.SendCommand("reset");
            WaitFor(() => rules.Count == 0);
            // After the reset the blackboard holds the committed "first", not the later
            // uncommitted import.
            Assert.Equal("<blackboard><note>first</note></blackboard>", server.Blackboard.Export());
            // A malformed import is refused. The blackboard is then expected to export the
            // "second" import held as the backup.
            Assert.Throws<MilaRoException>(() => server.Blackboard.Import("<blackboard><unclosed></blackboard>"));
            Assert.Equal("<blackboard><note>second</note></blackboard>", server.Blackboard.Export());
        }

        [Fact]
        public void A_server_reset_drops_the_cached_collections_which_reload_when_next_asked()
        {
            // This server has no login and has the msnp plugin.
            Server standIn = StartServer(null, "msnp");
            RemoteServer server = Connect(standIn);
            RemoteServer other = Connect(standIn);
            other.SendCommand("block destination-port 25");
            RuleCollection rules = server.Rules;
            Rule rule = rules[0];
            UserCollection users = server.Users;
            MsnpPlugin msnp = (MsnpPlugin)server.Plugins["msnp"].Interface;
            MsnpPerson bob = new MsnpPerson("bob", "bob@example.com");
            msnp.Root.Add(bob);

            other.SendCommand("reset");
            WaitFor(() => rules.Count == 0);
            // The old collection empties and its rule is detached. Asking again yields new
            // collection instances that reload from the server and still include the block rule.
            Assert.False(rule.IsAttached);
            Assert.NotSame(rules, server.Rules);
            Assert.NotSame(users, server.Users);
            Assert.Equal("25", server.Rules[0].DestinationPort);

            // The connection is set up again: it hears of new rules and threads, and the plugin
            // it holds goes on hearing of its objects.
            RuleCollection reloaded = server.Rules;
            List<string> created = new List<string>();
            // The reloaded collection must raise RuleCreated for a rule made by another
            // connection, and then count two rules.
            reloaded.RuleCreated += (s, e) => created.Add(e.Instance.SourceAddress);
            Connect(standIn).SendCommand("pass source-address 5.6.7.8");
            WaitFor(() => created.Count == 1);
            Assert.Equal(new[] { "5.6.7.8" }, created);
            Assert.Equal(2, reloaded.Count);
            // A raw TCP connection to the threads port must appear in this connection's Threads
            // collection while it stays open.
            using (new System.Net.Sockets.TcpClient("127.0.0.1", standIn.ThreadsPort)) {
                WaitFor(() => server.Threads.Count == 1);
            }
            ((MsnpPerson)((MsnpPlugin)other.Plugins["msnp"].Interface).Objects["bob"]).Friendly = "Robert";
            WaitFor(() => bob.Friendly == "Robert");
        }

        [Fact]
        public void Statistics_count_the_servers_activity_over_a_range()
        {
            // The start is set two seconds in the past, so both connections made below fall inside
            // the range.
            DateTime before = DateTime.Now.AddSeconds(-2);
            RemoteServer server = Connect();
            Connect();
            Statistics statistics = server.Statistics;

            // DateTime.MinValue as the end makes the range open; the existing note below relies on
            // this.
            StatisticsData open = statistics.GetAggregatedData(before, DateTime.MinValue, false);
            Assert.Equal(2UL, open["milaro:stats-connections"]);
            Assert.True(open["milaro:stats-commands"] > 0);
            DateTime after = DateTime.Now.AddHours(1);
            StatisticsData closed = statistics.GetAggregatedData(before, after, false);
            Assert.Equal(2UL, closed["milaro:stats-connections"]);
            // A range wholly before the test counts zero, but the connections key is still present
            // in the data.
            StatisticsData earlier = statistics.GetAggregatedData(before.AddHours(-2), before.AddHours(-1), false);
            Assert.Equal(0UL, earlier["milaro:stats-connections"]);
            Assert.Contains("milaro:stats-connections", earlier.Keys);
            // A closed range is cached, an open one is asked for again.
            Connect();
            // After a third connection the closed range still reports the cached 2, while the open
            // range is asked for again and reports 3.
            Assert.Equal(2UL, statistics.GetAggregatedData(before, after, false)["milaro:stats-connections"]);
            Assert.Equal(3UL, statistics.GetAggregatedData(before, DateTime.MinValue, false)["milaro:stats-connections"]);
        }
    }
}
