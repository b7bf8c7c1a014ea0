/*
 * Exercises the msnp plugin of a client connected to the server that the base class starts. It
 * covers commands, variables and statistics, then nodes, persons, groups, exprs, bitmaps and
 * relations. Each test builds objects locally or by command. Because the server's updates arrive
 * as events on another thread, tests poll with WaitFor before asserting on counts or names. A
 * second Msnp() call opens another connection, so reading an object back through it checks what
 * the server holds rather than the local instance. The last test uses two connections to show one
 * connection's changes reaching objects cached by the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MilaRo;
using MilaRo.Plugins.Msnp;
using Xunit;

namespace MilaRo.Tests
{
    public class MsnpTests : StandInTest
    {
        public MsnpTests() : base("msnp")
        {
        }

        /// <summary>
        /// Without a server argument each call opens a new connection through Connect, which the
        /// base class tracks and disconnects after the test, so two calls give two separate plugin
        /// views of one server.
        /// </summary>
        MsnpPlugin Msnp(RemoteServer server = null)
        {
            return (MsnpPlugin)(server ?? Connect()).Plugins["msnp"].Interface;
        }

        /// <summary>Makes a person on the server through the root node.</summary>
        static MsnpPerson AddPerson(MsnpPlugin msnp, string name)
        {
            MsnpPerson person = new MsnpPerson(name, name + "@example.com");
            msnp.Root.Add(person);
            return person;
        }

        [Fact]
        public void The_plugin_sends_commands_and_keeps_variables_and_statistics()
        {
            // The two seconds taken off give the statistics window a margin before the first
            // command of the test.
            DateTime before = DateTime.Now.AddSeconds(-2);
            MsnpPlugin msnp = Msnp();
            Assert.Equal(0, msnp.SendCommand("new person carol carol@example.com").Header.ReturnCode);
            Assert.Equal("carol@example.com", msnp.SendCommand("serialize carol").Element["handle"].InnerText);
            // An unknown name makes SendCommand throw instead of returning a reply.
            Assert.Throws<MilaRoException>(() => msnp.SendCommand("serialize nobody"));

            msnp.Variables.SetValue("max-sessions", 5);
            Assert.Equal(5, msnp.Variables.GetValue<int>("max-sessions"));
            // A variable set through the plugin is read from another connection under the
            // plugin-prefixed name msnp:max-sessions.
            Assert.Equal("5", Connect().SendCommand("get msnp:max-sessions").Element.InnerText);

            // With DateTime.MinValue as the end, the window runs from before onward and the test
            // expects four commands; a window ending an hour before the test must count none.
            Assert.Equal(4UL, msnp.Statistics.GetAggregatedData(before, DateTime.MinValue, false)["msnp:stats-commands"]);
            Assert.Equal(0UL, msnp.Statistics.GetAggregatedData(before.AddHours(-2), before.AddHours(-1), false)["msnp:stats-commands"]);
        }

        [Fact]
        public void Nodes_hold_nodes_and_persons_and_are_renamed_moved_and_removed()
        {
            MsnpPlugin msnp = Msnp();
            MsnpNode root = msnp.Root;
            Assert.Equal("/", root.Name);
            // Objects returns the same instance as Root, so lookups by name share one cache per
            // plugin.
            Assert.Same(root, msnp.Objects["/"]);

            MsnpNode sales = new MsnpNode("/sales");
            root.Add(sales);
            MsnpPerson bob = AddPerson(msnp, "bob");
            // Add does not change Count at once; the child appears when the server's event
            // arrives.
            WaitFor(() => root.Count == 2);
            Assert.Same(sales, root.GetNodes().Single());
            Assert.Same(bob, root.GetUsers().Single());
            Assert.Same(sales, root["/sales"]);
            // Children enumerate in the order they were added, and the integer indexer follows
            // that order, so index 1 is bob.
            Assert.Equal(new MsnpObjectBase[] { sales, bob }, root.Cast<MsnpObjectBase>());
            Assert.Same(bob, root[1]);
            Assert.Equal("bob@example.com", bob.Handle);

            sales.Description = "sales team";
            // The description is read through a new connection, so the setter reached the server.
            Assert.Equal("sales team", Msnp().Objects["/sales"].Description);

            MsnpNode east = new MsnpNode("/sales/east");
            sales.Add(east);
            WaitFor(() => sales.Count == 1);
            // Names are full paths; changing only the last part keeps the node under sales.
            east.Name = "/sales/west";
            WaitFor(() => east.Name == "/sales/west");
            Assert.Same(east, sales.GetNodes().Single());
            // Changing the path prefix moves the node, so sales loses it and root grows from two
            // children to three.
            east.Name = "/west";
            WaitFor(() => east.Name == "/west" && root.Count == 3);
            Assert.Empty(sales.GetNodes());
            Assert.Same(east, msnp.Objects["/west"]);

            // Removing a person only unlinks it and bob stays in Objects, while the removed node
            // sales is gone from Objects.
            root.Remove(bob);
            root.Remove(sales);
            WaitFor(() => root.Count == 1);
            Assert.Same(east, root[0]);
            Assert.Null(msnp.Objects["/sales"]);
            Assert.NotNull(msnp.Objects["bob"]);
        }

        [Fact]
        public void Person_setters_reach_the_server_and_statistics_count_them()
        {
            DateTime before = DateTime.Now.AddSeconds(-2);
            MsnpPlugin msnp = Msnp();
            MsnpPerson bob = AddPerson(msnp, "bob");
            MsnpPerson alice = AddPerson(msnp, "alice");
            // Each of the eighteen setters below counts as one modification in the statistics
            // checked further down.
            bob.Friendly = "Bob the Builder";
            bob.PSM = "busy building";
            bob.PMM = "now playing";
            bob.FixedFriendly = true;
            bob.FixedPrivacy = "al";
            bob.NoWarnings = true;
            bob.FixedState = "away";
            bob.Disabled = true;
            bob.BountiesLife = 5;
            bob.BountiesInitial = 6;
            bob.BountiesLifeCurrent = 7;
            bob.BountiesCurrent = 8;
            bob.Username = "bobby";
            bob.NetworkSource = "lan";
            bob.AutoReply = "back soon";
            bob.NoLogs = true;
            bob.Risk = 3;
            bob.Handle = "bob@builder.example";
            // The local object reflects the setter at once, without waiting for an event.
            Assert.Equal("Bob the Builder", bob.Friendly);

            MsnpPerson copy = (MsnpPerson)Msnp().Objects["bob"];
            Assert.Equal("Bob the Builder", copy.Friendly);
            Assert.Equal("busy building", copy.PSM);
            Assert.Equal("now playing", copy.PMM);
            Assert.True(copy.FixedFriendly && copy.NoWarnings && copy.Disabled && copy.NoLogs);
            Assert.Equal("al", copy.FixedPrivacy);
            Assert.Equal("away", copy.FixedState);
            Assert.Equal(new[] { 5, 6, 7, 8, 3 }, new[] { copy.BountiesLife, copy.BountiesInitial, copy.BountiesLifeCurrent, copy.BountiesCurrent, copy.Risk });
            Assert.Equal("bobby", copy.Username);
            Assert.Equal("lan", copy.NetworkSource);
            Assert.Equal("back soon", copy.AutoReply);
            Assert.Equal("bob@builder.example", copy.Handle);
            // A person added through Add is a Contact, and its back references name the container
            // that holds it, here the root.
            Assert.Equal(MsnpPersonTypes.Contact, copy.PersonType);
            Assert.Equal(new[] { "/" }, copy.BackReferences);

            Assert.Equal(18UL, bob.GetAggregatedData(before, DateTime.MinValue)["msnp:stats-modifications"]);
            Assert.Equal(0UL, bob.GetAggregatedData(before.AddHours(-2), before.AddHours(-1))["msnp:stats-modifications"]);
            // After ZeroStats the same window counts zero modifications.
            bob.ZeroStats();
            Assert.Equal(0UL, bob.GetAggregatedData(before, DateTime.MinValue)["msnp:stats-modifications"]);

            // AddSuper takes a person, RemoveSuper takes a name, and Supers holds names.
            bob.AddSuper(alice);
            WaitFor(() => bob.Supers.Contains("alice"));
            bob.RemoveSuper("alice");
            WaitFor(() => bob.Supers.Length == 0);
        }

        [Fact]
        public void Groups_hold_persons_and_groups()
        {
            MsnpPlugin msnp = Msnp();
            MsnpPerson bob = AddPerson(msnp, "bob");
            msnp.SendCommand("new group team");
            MsnpGroup team = (MsnpGroup)msnp.Objects["team"];
            // Unlike team, leads is made locally and reaches the server only by being added to
            // team.
            MsnpGroup leads = new MsnpGroup("leads");

            team.Add(bob);
            team.Add(leads);
            WaitFor(() => team.Count == 2);
            Assert.Equal(new MsnpObjectBase[] { bob, leads }, team.Cast<MsnpObjectBase>());
            Assert.Same(leads, team[1]);
            // Membership in a group shows up in the person's back references, read here through a
            // new connection.
            Assert.Contains("team", ((MsnpPerson)Msnp().Objects["bob"]).BackReferences);

            team.Remove(bob);
            team.Remove(leads);
            WaitFor(() => team.Count == 0);
        }

        [Fact]
        public void Exprs_hold_expressions_and_other_exprs()
        {
            MsnpPlugin msnp = Msnp();
            msnp.SendCommand("new expr words");
            msnp.SendCommand("new expr more");
            MsnpExpr words = (MsnpExpr)msnp.Objects["words"];
            MsnpExpr more = (MsnpExpr)msnp.Objects["more"];
            // Only IgnoreCase and Body are set, so Header reads back false.
            MsnpExprData spam = new MsnpExprData();
            spam.Literal = "spam";
            spam.Type = ExprType.Ere;
            spam.IgnoreCase = true;
            spam.Body = true;

            words.Add(spam);
            words.Add(more);
            WaitFor(() => words.Count == 2);
            MsnpExprData read = (MsnpExprData)words[0];
            Assert.Equal("spam", read.Literal);
            Assert.Equal(ExprType.Ere, read.Type);
            Assert.True(read.IgnoreCase && read.Body && !read.Header);
            // ToString renders the literal with its type and flags in the form checked here.
            Assert.Equal("/spam/eib", read.ToString());
            // An expr can hold another expr, which keeps its position after the expression data.
            Assert.Same(more, words[1]);

            words.Remove(spam);
            words.Remove(more);
            WaitFor(() => words.Count == 0);
        }

        [Fact]
        public void ImBitmaps_hold_flags()
        {
            MsnpPlugin msnp = Msnp();
            msnp.SendCommand("new imbitmap allowed");
            MsnpImBitmap allowed = (MsnpImBitmap)msnp.Objects["allowed"];
            MsnpImBitmapData flags = new MsnpImBitmapData();
            // The two flags are combined in one value, but the bitmap stores one entry per flag,
            // so the count becomes two.
            flags.ACL = MsnpImBitmapType.Message_Plaintext | MsnpImBitmapType.Invite_Voice;

            allowed.Add(flags);
            WaitFor(() => allowed.Count == 2);
            Assert.Equal(MsnpImBitmapType.Message_Plaintext, ((MsnpImBitmapData)allowed[0]).ACL);
            Assert.Equal(MsnpImBitmapType.Invite_Voice, ((MsnpImBitmapData)allowed[1]).ACL);

            MsnpImBitmapData voice = new MsnpImBitmapData();
            voice.ACL = MsnpImBitmapType.Invite_Voice;
            // Removal matches by flag value: a new data object holding only Invite_Voice removes
            // that entry.
            allowed.Remove(voice);
            WaitFor(() => allowed.Count == 1);
            Assert.Equal(MsnpImBitmapType.Message_Plaintext, ((MsnpImBitmapData)allowed[0]).ACL);

            // A bitmap not yet on the server removes each flag, locally and on the server, as added.
            MsnpImBitmap local = new MsnpImBitmap("local");
            local.Add(flags);
            local.Remove(flags);
            Assert.Equal(0, local.Count);
            // The local bitmap, now empty, is added as a child after the remaining flag.
            allowed.Add(local);
            WaitFor(() => allowed.Count == 2);
            Assert.Same(local, allowed[1]);
        }

        [Fact]
        public void Relations_of_a_node_and_of_a_person()
        {
            MsnpPlugin msnp = Msnp();
            MsnpPerson bob = AddPerson(msnp, "bob");
            AddPerson(msnp, "alice");
            MsnpRelationCollection relations = msnp.Root.Relations;

            relations.Add(new MsnpRelation("bob", RelationActionType.Pass, RelationDirectionType.In));
            relations.Add(new MsnpRelation("alice", RelationActionType.Block, RelationDirectionType.Out));
            WaitFor(() => relations.Count == 2);
            Assert.Equal("bob", relations[0].ContactName);
            Assert.Equal(RelationActionType.Block, relations[1].Action);
            Assert.Equal(RelationDirectionType.Out, relations[1].Direction);
            // ContainerName is the name of the object whose relations these are, "/" for the root.
            Assert.Equal("/", relations[1].ContainerName);
            // The string indexer looks up by Name, and an unknown name throws
            // KeyNotFoundException.
            Assert.Same(relations[1], relations[relations[1].Name]);
            Assert.Throws<KeyNotFoundException>(() => relations["nothing"]);

            // Moving entry 0 to position 1 swaps the two relations, and Index reports the new
            // position.
            relations.MoveRelationTo(0, 1);
            WaitFor(() => relations[0].ContactName == "alice");
            Assert.Equal(1, relations[1].Index);
            relations.Remove(relations[0]);
            WaitFor(() => relations.Count == 1);
            Assert.Equal("bob", relations[0].ContactName);

            bob.Relations.Add(new MsnpRelation("alice", RelationActionType.Pass, RelationDirectionType.Both));
            WaitFor(() => bob.Relations.Count == 1);
            Assert.Equal("alice", bob.Relations[0].ContactName);
            Assert.Equal("bob", bob.Relations[0].ContainerName);
            // This Remove overload takes a position instead of a relation.
            bob.Relations.Remove(0);
            WaitFor(() => bob.Relations.Count == 0);
        }

        [Fact]
        public void Changes_by_another_connection_reach_cached_objects_except_during_a_reset()
        {
            MsnpPlugin msnp = Msnp();
            MsnpPerson bob = AddPerson(msnp, "bob");
            AddPerson(msnp, "carol");
            AddPerson(msnp, "bobby");
            MsnpPlugin other = Msnp();
            ((MsnpPerson)other.Objects["bob"]).Friendly = "Robert";
            // A change made through the other connection updates bob's cached instance, not a new
            // copy.
            WaitFor(() => bob.Friendly == "Robert");
            other.SendCommand("rename bob robert");
            // After a rename the same instance is found under the new name, and its place among
            // the root's users stays first.
            WaitFor(() => bob.Name == "robert");
            Assert.Same(bob, msnp.Objects["robert"]);
            WaitFor(() => msnp.Root.GetUsers().Select(u => u.Name).SequenceEqual(new[] { "robert", "carol", "bobby" }));

            MsnpObjectBase carol = msnp.Objects["carol"];
            // Collecting an object on one connection drops it from the other connection's cache.
            other.SendCommand("collect carol");
            WaitFor(() => msnp.Objects["carol"] == null);

            // The reset collects every object between its system reset and ready events; those
            // collect events are ignored, and the next change is applied again.
            other.SendCommand("reset");
            other.SendCommand("new node /after");
            WaitFor(() => msnp.Root.GetNodes().Length == 1);
            Assert.Equal("/after", msnp.Root.GetNodes()[0].Name);
            // The reset's collect events are ignored, so the cached bob still resolves under its
            // name.
            Assert.Same(bob, msnp.Objects["robert"]);
        }
    }
}
