/*
 * Plays two game instances against each other on a Lan, sending commands to each Peer and polling
 * their JSON states until the expected change shows or the time runs out. The assembly attribute
 * turns off parallel test runs, so only one Lan runs at a time. Join, Launch and Finish chain the
 * lobby, the launch and the race for the tests that need them, in that order: a lobby must exist
 * before a track is picked, and a race must be launched before anyone drives.
 */
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Multiplayer.Tests
{
    /// <summary>
    /// Two game instances play together, each driven by the calls of the game's buttons (see Peer)
    /// </summary>
    public class MultiplayerTests
    {
        /// <summary>
        /// True when the group flag equals inGroup and exactly two players are listed.
        /// </summary>
        static bool Both(JObject state, bool inGroup = true) => (bool)state["group"] == inGroup && state["players"].Count() == 2;

        static void Join(Lan lan)
        {
            // The host must be hosting before the joiner connects. The joiner gets 30 s to get in;
            // the host only 5 s, because by then it should already list the joiner.
            lan.host.Do("host");
            lan.joiner.Do("join " + lan.HostAddress);
            lan.joiner.Until(o => Both(o), 30, "in the host's lobby");
            lan.host.Until(o => Both(o), 5, "with the joiner");
        }

        [Fact]
        public void HostedLobbyIsJoinedByIpAndPlayerChangesAndHornsReachTheOthers()
        {
            using (var lan = new Lan())
            {
                // The default Lan starts no relay.
                Join(lan);
                // No relay is running: the game plays directly
                Assert.False((bool)lan.joiner.State["relayUp"]);

                // Each change is made on one instance and awaited on the other, in both
                // directions.
                lan.joiner.Do("color 5");
                lan.host.Until(o => (int)lan.host.Player(o, true)["color"] == 5, 5, "seeing the joiner's new colour");
                lan.host.Do("color 7");
                lan.joiner.Until(o => (int)lan.joiner.Player(o, true)["color"] == 7, 5, "seeing the host's new colour");

                lan.joiner.Do("horn");
                lan.host.Until(o => (bool)lan.host.Player(o, true)["horning"], 5, "hearing the joiner's horn");
            }
        }

        [Fact]
        public void HostsTrackReachesTheJoinerWholeAndMissingChunksAreSentAgain()
        {
            using (var lan = new Lan())
            {
                Join(lan);
                // The host's track value is what the joiner's must equal once it holds the same
                // track.
                string track = (string)lan.host.State["track"];
                lan.joiner.Until(o => (string)o["track"] == track, 10, "holding the host's track");
                lan.host.Until(o => (bool)lan.host.Player(o, true)["ready"], 5, "seeing the joiner ready");

                // With no names, the command picks a new track, so the comparison below is against
                // a fresh value.
                lan.host.Do("track");
                track = (string)lan.host.State["track"];
                JObject joiner = lan.joiner.Until(o => (string)o["track"] == track, 10, "holding the host's new track");
                lan.host.Until(o => (bool)lan.host.Player(o, true)["ready"], 5, "seeing the joiner ready again");
                // The host's own slot shows it ready once the track is loaded
                Assert.True((bool)lan.host.Player(lan.host.State, false)["slotReady"]);

                // Passing only when trackChanges goes past the saved count shows that the joiner
                // has completed the track once more after the resend.
                lan.joiner.Do("resend 2");
                lan.joiner.Until(o => (int)o["trackChanges"] > (int)joiner["trackChanges"] && (string)o["track"] == track, 10, "completing the track again");

                // Picked again before a track of many chunks went out: the one-chunk track is the one held, its chunks no longer count
                lan.host.Do("track TRACK0.PNG CIRCUIT.PNG");
                track = (string)lan.host.State["track"];
                // The pause lets late traffic arrive before the joiner's track is compared with
                // the host's last pick.
                Thread.Sleep(2000);
                lan.joiner.Until(o => (string)o["track"] == track, 10, "holding the host's last track");
            }
        }

        [Fact]
        public void JoiningWhereNobodyHostsGivesUpAndShowsItCannotConnect()
        {
            using (var lan = new Lan())
            {
                // No host command was sent, so the join has nothing to reach and must end out of
                // any group.
                lan.joiner.Do("join " + lan.HostAddress);
                lan.joiner.Until(o => (bool)o["cannotConnect"], 20, "showing that it cannot connect");
                Assert.False((bool)lan.joiner.State["group"]);
            }
        }

        /// <summary>
        /// True when the instance is in a game at the named race step.
        /// </summary>
        static bool Step(JObject state, string step) => (bool)state["inGame"] && (string)state["step"] == step;

        static void Launch(Lan lan, bool join = true)
        {
            // With join false, the instances are assumed to share a lobby already.
            if (join)
            {
                // Circuit setup gets 60 s before the lobby is made.
                lan.host.Do("circuit", 60);
                Join(lan);
            }
            lan.host.Do("track CIRCUIT.PNG");
            lan.host.Until(o => (bool)lan.host.Player(o, true)["ready"], 10, "seeing the joiner holding the circuit");
            // Launch must answer exactly "ok". The joiner then has 20 s to reach GO; the host, 5 s
            // more.
            Assert.Equal("ok", lan.host.Do("launch"));
            lan.joiner.Until(o => Step(o, "GO"), 20, "racing");
            lan.host.Until(o => Step(o, "GO"), 5, "racing");
        }

        /// <summary>
        /// Each instance drives its car through the three laps; the host's race state ends the race for the joiner
        /// </summary>
        static void Finish(Lan lan)
        {
            // The host drives first and the joiner waits until it sees the host's finish time, so
            // the host ends the race first.
            lan.host.Do("drive 18");
            lan.joiner.Until(o => lan.joiner.Player(o, true)["finish"].Type != JTokenType.Null, 5, "seeing the host finished");
            lan.joiner.Do("drive 18");
            lan.host.Until(o => Step(o, "POST_RACE"), 10, "after the race");
            lan.joiner.Until(o => Step(o, "POST_RACE"), 10, "after the race");
        }

        [Fact]
        public void JoinerStartsTheRaceTheHostLaunchedRestartsWithItAndReturnsToTheLobby()
        {
            using (var lan = new Lan())
            {
                Launch(lan);
                Finish(lan);

                lan.host.Do("restart");
                // A restart shows first as every finish value being null again, then as the GO
                // step.
                lan.joiner.Until(o => (bool)o["inGame"] && o["players"].All(p => p["finish"].Type == JTokenType.Null), 10, "racing again");
                lan.joiner.Until(o => Step(o, "GO"), 10, "racing again");

                lan.host.Do("lobby");
                lan.joiner.Until(o => !(bool)o["inGame"] && Both(o), 10, "back in the lobby");
                Assert.True(Both(lan.host.State));

                // Only the host launches: the joiner's StartGame input launches nothing
                lan.joiner.Do("startgame");
                // The joiner's state offers nothing to wait for, so a fixed second passes before
                // it is checked.
                Thread.Sleep(1000);
                Assert.False((bool)lan.joiner.State["inGame"]);
            }
        }

        [Fact]
        public void CarStatesRacePositionsFinishTimesAndPowerUpsReachTheOthers()
        {
            using (var lan = new Lan())
            {
                Launch(lan);
                // Two elements against one puts the cars at different places; each instance's own
                // position is then compared with what the other shows.
                lan.host.Do("drive 2");
                lan.joiner.Do("drive 1");
                JToken hostCar = lan.host.Player(lan.host.State, false), joinerCar = lan.joiner.Player(lan.joiner.State, false);
                lan.joiner.Until(o => Near(lan.joiner.Player(o, true), hostCar), 5, "seeing the host's car where it is");
                lan.host.Until(o => Near(lan.host.Player(o, true), joinerCar), 5, "seeing the joiner's car where it is");

                lan.joiner.Do("powerup OIL");
                // The host sees the oil first; the joiner's own splat follows the host's word.
                lan.host.Until(o => (int)o["splats"] == 1, 5, "seeing the joiner's oil");
                lan.joiner.Until(o => (int)o["splats"] == 1, 5, "dropping its oil on the host's word");

                Finish(lan);
                JObject host = lan.host.State, joiner = lan.joiner.State;
                // For both players, the host's entry and the matching entry on the joiner must
                // have the same finish time and place, so the two instances agree on the result.
                foreach (bool remote in new[] { false, true })
                {
                    Assert.Equal((double)lan.host.Player(host, remote)["finish"], (double)lan.joiner.Player(joiner, !remote)["finish"]);
                    Assert.Equal((int)lan.host.Player(host, remote)["place"], (int)lan.joiner.Player(joiner, !remote)["place"]);
                }
            }
        }

        /// <summary>
        /// Sum of the x and z gaps, with height ignored: gaps of 0.3 and 0.1 give 0.4, which counts
        /// as near.
        /// </summary>
        static bool Near(JToken car, JToken at) => System.Math.Abs((float)car["x"] - (float)at["x"]) + System.Math.Abs((float)car["z"] - (float)at["z"]) < 0.5;

        [Fact]
        public void QuietPeerStaysLeaverKickedAndSilentPeersAreDroppedClosedSlotsRefuse()
        {
            using (var lan = new Lan())
            {
                Join(lan);
                // Twelve idle seconds must not drop a peer that is connected but sends no
                // commands.
                Thread.Sleep(12000);
                Assert.True(Both(lan.host.State) && Both(lan.joiner.State));

                lan.joiner.Do("leave");
                lan.host.Until(o => o["players"].Count() == 1, 3, "without the leaver");

                lan.joiner.Do("join " + lan.HostAddress);
                lan.host.Until(o => Both(o), 20, "with the joiner back");
                // The host lists one player right after the kick; the joiner, no longer answered,
                // leaves its group within 15 s.
                lan.host.Do("kick " + lan.host.Player(lan.host.State, true)["id"]);
                Assert.Single(lan.host.State["players"]);
                lan.joiner.Until(o => !(bool)o["group"], 15, "out of the lobby after the host went silent");

                // The negative count closes the slots: the join is refused and five seconds later
                // the host still lists only itself.
                lan.host.Do("slots -7");
                lan.joiner.Do("join " + lan.HostAddress);
                Thread.Sleep(5000);
                Assert.Single(lan.host.State["players"]);
                // Reopening one slot lets the joiner's join, still under way, succeed within 25 s.
                lan.host.Do("slots 1");
                lan.joiner.Until(o => Both(o), 25, "in the lobby once a slot opened");

                // Killing the joiner's process sends no leave, so the host must drop it for
                // silence.
                lan.joiner.Dispose();
                lan.host.Until(o => o["players"].Count() == 1, 15, "without the silent joiner");
            }
        }

        [Fact]
        public void RelayCarriesTheGameWhenDirectPlayFailsOrTheRelayCheatIsOnAndReconnects()
        {
            // Without forwarding, the instances cannot reach each other directly; only the relay
            // in R can carry their traffic.
            using (var lan = new Lan(forward: false, relayed: true))
            {
                lan.host.Do("circuit", 60);
                lan.host.Do("host");
                lan.joiner.Do("type RELAY");
                lan.joiner.Do("join " + lan.HostAddress);
                lan.joiner.Until(o => Both(o), 10, "in the host's lobby through the relay at once");
                Assert.True((bool)lan.host.Player(lan.host.State, true)["relay"]);

                lan.joiner.Do("type RELAY");
                lan.joiner.Do("leave");
                lan.host.Until(o => o["players"].Count() == 1, 3, "without the leaver");
                lan.joiner.Do("join " + lan.HostAddress);
                // This join gets 40 s for the direct tries before it ends on the relay.
                JObject joiner = lan.joiner.Until(o => Both(o), 40, "in the host's lobby through the relay after direct tries");
                Assert.True((bool)lan.joiner.Player(joiner, false)["relay"]);
                lan.joiner.Until(o => o["track"].Type != JTokenType.Null, 10, "holding the track");

                // The relay is stopped and started again; the colour change must then cross the
                // new relay within 10 s.
                lan.relay.Dispose();
                lan.StartRelay();
                Thread.Sleep(2000);
                lan.joiner.Do("color 3");
                lan.host.Until(o => (int)lan.host.Player(o, true)["color"] == 3, 10, "seeing the joiner's colour through the relay again");

                // The instances already share the lobby, so Launch skips its own Join.
                Launch(lan, join: false);
                lan.host.Do("drive 2");
                JToken hostCar = lan.host.Player(lan.host.State, false);
                lan.joiner.Until(o => Near(lan.joiner.Player(o, true), hostCar), 5, "seeing the host's car through the relay");
            }
        }

        /// <summary>
        /// The one lobby the joiner lists, once it shows that many players
        /// </summary>
        static JToken Listed(Lan lan, int players)
        {
            JArray lobbies = null;
            // Asks for the list up to 20 times, half a second apart, until the first lobby shows
            // the player count.
            for (int i = 0; i < 20 && ((lobbies = JArray.Parse(lan.joiner.Do("list"))).Count == 0 || (int)lobbies[0]["players"] != players); i++) Thread.Sleep(500);
            // Single also fails when the list is empty or holds more than one lobby.
            Assert.Equal(players, (int)lobbies.Single()["players"]);
            return lobbies[0];
        }

        [Fact]
        public void DirectoryListsThePublishedLobbyJoinsItWithAPunchAndForgetsItWhenItCloses()
        {
            using (var lan = new Lan(withDirectory: true, loggedIn: true))
            {
                // Peers started with auth must show they are logged in before the directory can
                // list a lobby.
                lan.host.Until(o => (bool)o["loggedIn"], 10, "logged in");
                lan.joiner.Until(o => (bool)o["loggedIn"], 10, "logged in");
                // Nothing is listed before the host hosts.
                Assert.Empty(JArray.Parse(lan.joiner.Do("list")));
                lan.host.Do("host");
                JObject host = lan.host.Until(o => o["track"].Type != JTokenType.Null, 10, "holding a track");
                JToken lobby = Listed(lan, 1);
                // The listed title is the host's own player name.
                Assert.Equal((string)lan.host.Player(host, false)["name"], (string)lobby["title"]);

                lan.joiner.Do("joinlisted");
                lan.joiner.Until(o => Both(o), 30, "in the listed lobby");
                Listed(lan, 2);

                // Hidden, then shown again by the lobby's visibility button
                lan.host.Do("visibility");
                Assert.Empty(JArray.Parse(lan.joiner.Do("list")));
                lan.host.Do("visibility");
                Listed(lan, 2);

                lan.host.Do("leave");
                // Leaving removes the lobby from the list at once.
                Assert.Empty(JArray.Parse(lan.joiner.Do("list")));
            }
        }

        [Fact]
        public void DirectoryLeavesOutAFullLobbyThatItsHostNoLongerRefreshes()
        {
            using (var lan = new Lan(withDirectory: true, loggedIn: true))
            {
                lan.host.Until(o => (bool)o["loggedIn"], 10, "logged in");
                lan.host.Do("host");
                Listed(lan, 1);

                // With the slots closed, the single player fills the lobby; after five seconds it
                // is no longer listed.
                lan.host.Do("slots -7");
                Thread.Sleep(5000);
                Assert.Empty(JArray.Parse(lan.joiner.Do("list")));
                lan.host.Do("slots 7");
                JToken lobby = Listed(lan, 1);

                // Found by its host's name while still listed, a lobby that has filled cannot be joined: the friend prompt shows it
                lan.host.Do("slots -7");
                lan.joiner.Do("joinfriend " + (string)lobby["title"]);
                lan.joiner.Until(o => (bool)o["cannotConnect"], 30, "showing that it cannot connect");
            }
        }
    }
}
