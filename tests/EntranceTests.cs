/*
 * Checks the entrance plug-in end to end by writing a settings file, starting a host-and-client
 * Session with a fixed seed, landing, and then reading the triggers each game built and where
 * player 1 ends up. The helpers are meant to chain: Landed prepares the config and lands, Entered
 * uses the first trigger, and Send pushes a hand-built EntranceState from the host to client 1.
 * Index 0 of Triggers is the outside hatch and index 1 is the inside rope, since the door test
 * compares building entrances with [0] and inside doors with the bottom of [1]. Console output is
 * captured so the tests can match the plug-in's log lines.
 */
using System;
using System.IO;
using System.Linq;
using AnotherEntrance.Example;
using BepInEx;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The stand-in host's games and clock are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnotherEntrance.Tests
{
    /// <summary>
    /// Drives the plug-in as the start does, through the example's host and client session.
    /// </summary>
    public sealed class EntranceTests
    {
        /// <summary>
        /// The stub's ConfigFile writes every bound value back to this file, so Landed overwrites
        /// it each time to keep one test's settings out of the next.
        /// </summary>
        private static readonly string config = Path.Combine(Paths.ConfigPath, EntrancePlugin.Id + ".cfg");
        // A seed whose search takes the node 4 m from the ship if the 6 m rule fails.
        private const int Seed = 2;
        private readonly StringWriter log = new StringWriter();

        /// <summary>
        /// The stub logger writes to Console, so every log line lands in log; xUnit builds a new
        /// instance for each test, so each test's log starts empty.
        /// </summary>
        public EntranceTests() => Console.SetOut(log);

        private static Session Landed(string settings = "")
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            // The settings text goes under [Host], so "HoldTime = 9" is read as key HoldTime in
            // section Host.
            File.WriteAllText(config, "[Host]\n" + settings + "\n");
            Session session = new Session(Seed);
            session.Land();
            return session;
        }

        private static Session Entered(Session session)
        {
            // Player 1 stands 1 m along x from the hatch, and the 5 s hold is longer than the 1.2
            // s hold time the tests use.
            session.Walk(1, session.Triggers(session.Client)[0].transform.position + new Vector3(1f, 0f, 0f));
            session.Hold(session.Client, session.Triggers(session.Client)[0], 5f);
            return session;
        }

        /// <summary>
        /// This is where player 1 is expected to stand after entering: the rope's x and z at the
        /// lowest y of its collider.
        /// </summary>
        private static Vector3 Bottom(InteractTrigger rope) => new Vector3(rope.transform.position.x, rope.GetComponent<Collider>().bounds.min.y, rope.transform.position.z);

        /// <summary>
        /// A squared-distance limit of 1e-4 means the positions must agree to within 1 cm.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).sqrMagnitude < 1e-4f, actual + " is not " + expected);

        /// <summary>
        /// The fields are chosen to pass Valid: the feet are 1.85 m from the hatch along x, and the
        /// ceiling at -146 is 3.96 m above the inside feet at -149.96.
        /// </summary>
        private static EntranceState State(ulong epoch, int seed) => new EntranceState { Epoch = epoch, Seed = seed, Level = 1, Exists = true, OutsideHatch = new Vector3(40f, 0.14f, 0f), OutsideFeet = new Vector3(41.85f, 0.04f, 0f), InsideFeet = new Vector3(0f, -149.96f, 0f), Ceiling = -146f, HoldTime = 1.2f };

        private static void Send(Session session, EntranceState state)
        {
            // Game.Current is set to the host first, so the message is sent from the host's game
            // to client id 1.
            Game.Current = session.Host;
            using (FastBufferWriter writer = new FastBufferWriter(EntranceState.Size, Allocator.Temp))
            {
                state.Write(writer);
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("galtavo.anotherentrance/v1/state", 1, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            // Running 0.2 s lets the client handle the message before the caller asserts.
            session.Run(0.2f);
        }

        [Fact]
        public void LoadBindsTheSettingsFileAndClampsItsValues()
        {
            // A spawn chance of 0 builds nothing on either side, and the client still logs that
            // landing 1 has no entrance.
            Session none = Landed("SpawnChance = 0");
            Assert.Contains("Another Entrance 0.1.1 loaded. All players need this mod.", log.ToString());
            Assert.Contains("Received extra entrance for landing 1: False", log.ToString());
            Assert.Empty(none.Triggers(none.Host));
            // 9 is above the range's upper bound, so Clamp returns 5, and that is the client
            // trigger's hold time.
            Session clamped = Landed("HoldTime = 9");
            Assert.Equal(5f, clamped.Triggers(clamped.Client)[0].timeToHold);
        }

        [Fact]
        public void PlaceKeepsClearOfDoorsAndShipAndRepeatsForASeed()
        {
            // Every building entrance must be at least 20 m from the hatch and every inside door
            // at least 20 m from the rope's bottom.
            Session session = Landed("MinimumEntranceDistance = 20");
            InteractTrigger[] placed = session.Triggers(session.Host);
            foreach (EntranceTeleport door in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                Assert.True((door.transform.position - (door.isEntranceToBuilding ? placed[0].transform.position : Bottom(placed[1]))).magnitude >= 20f);
            }
            // 36 is 6 squared, because SqrDistance returns a squared distance to the ship's room
            // box.
            Assert.True(StartOfRound.Instance.shipInnerRoomBounds.bounds.SqrDistance(placed[0].transform.position) >= 36f);
            // A second landing with the same seed and settings must give the same positions in the
            // same order.
            Session again = Landed("MinimumEntranceDistance = 20");
            Assert.Equal(placed.Select(t => t.transform.position), again.Triggers(again.Host).Select(t => t.transform.position));
        }

        [Fact]
        public void SyncBuildsTheHostsEntranceInTheClientsGame()
        {
            Session session = Landed();
            // The client builds its triggers from the synced state, so they must sit exactly where
            // the host's are.
            Assert.Equal(session.Triggers(session.Host).Select(t => t.transform.position), session.Triggers(session.Client).Select(t => t.transform.position));
            Assert.Contains("Received extra entrance for landing 1: True", log.ToString());
        }

        [Fact]
        public void EnterMovesTheClientsPlayerAndItemInsideInBothGames()
        {
            Session session = Entered(Landed());
            // Both runs the check in each game in turn, so allPlayerScripts[1] is the client's
            // player as seen by each side.
            session.Both(() =>
            {
                PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[1];
                Near(Bottom(session.Triggers(Game.Current)[1]), player.transform.position);
                Assert.True(player.isInsideFactory && player.ItemSlots[0].isInFactory);
            });
        }

        [Fact]
        public void LeaveBringsThePlayerBackOutByTheRope()
        {
            Session session = Entered(Landed());
            // Waiting 1.5 s lets the 1.2 s cooldown from entering run out before the rope is used.
            session.Run(1.5f);
            session.Hold(session.Client, session.Triggers(session.Client)[1], 5f);
            session.Both(() =>
            {
                PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[1];
                Assert.True((session.Triggers(Game.Current)[0].transform.position - player.transform.position).magnitude < 5f);
                Assert.False(player.isInsideFactory || player.ItemSlots[0].isInFactory);
            });
        }

        [Fact]
        public void ClearRemovesTheEntranceAndRefusesLateStateForTheLanding()
        {
            Session session = Landed();
            session.Leave();
            Assert.Empty(session.Triggers(session.Host));
            Assert.Empty(session.Triggers(session.Client));
            // The ship lands again, and landing 1's state arrives before the host places landing 2.
            session.Both(() => StartOfRound.Instance.shipIsLeaving = false);
            session.Run(0.2f);
            // Epoch 1 matches the landing that was just cleared, so the client must not rebuild
            // from it.
            Send(session, State(1, Seed));
            Assert.Empty(session.Triggers(session.Client));
        }

        [Fact]
        public void StateRoundTripsAndValidRefusesBadValues()
        {
            EntranceState state = State(7, Seed);
            using (FastBufferWriter writer = new FastBufferWriter(EntranceState.Size, Allocator.Temp))
            {
                state.Write(writer);
                // Assert.Equal compares the struct's fields, so every field must survive Write and
                // Read.
                Assert.Equal(state, EntranceState.Read(new FastBufferReader(writer.ToArray(), Allocator.Temp)));
            }
            Assert.True(state.Valid);
            EntranceState[] bad = Enumerable.Repeat(state, 5).ToArray();
            // Each copy breaks exactly one rule: epoch 0, a NaN yaw, a hold time above the 5 s
            // cap, and a ceiling only 2 m above the inside feet.
            bad[0].Epoch = 0;
            bad[1].InsideYaw = float.NaN;
            bad[2].HoldTime = 5.5f;
            bad[3].Ceiling = state.InsideFeet.y + 2f;
            // This puts the hatch 5 m from the outside feet, where the valid state has them 1.85 m
            // apart.
            bad[4].OutsideHatch = state.OutsideFeet + new Vector3(5f, 0f, 0f);
            Assert.All(bad, b => Assert.False(b.Valid));
        }

        [Fact]
        public void HandleUseRefusesEarlyShortFarRepeatedAndWrongSideTrips()
        {
            Session session = Landed();
            InteractTrigger hatch = session.Triggers(session.Client)[0];
            Vector3 near = hatch.transform.position + new Vector3(1f, 0f, 0f);
            PlayerControllerB player = session.Player(session.Host, 1);
            // Stays checks that player 1 was not moved, then waits 1.1 s so the next attempt is
            // not refused merely for coming too soon.
            void Stays(Vector3 at)
            {
                Assert.Equal(at, player.transform.position);
                session.Run(1.1f);
            }
            session.Walk(1, near);
            // Released early, then completed without a new start.
            session.Hold(session.Client, hatch, 0.5f);
            session.Run(1f);
            hatch.Interact(session.Player(session.Client, 1).transform);
            session.Run(0.2f);
            Stays(near);
            // A client that completes after 0.5 s.
            hatch.timeToHold = 0.5f;
            session.Hold(session.Client, hatch, 5f);
            hatch.timeToHold = 1.2f;
            Stays(near);
            // Player 1 is now 5 m from the hatch along x, too far for the use to count.
            session.Walk(1, near + new Vector3(4f, 0f, 0f));
            session.Hold(session.Client, hatch, 5f);
            Stays(near + new Vector3(4f, 0f, 0f));
            session.Walk(1, near);
            Entered(session);
            Vector3 inside = player.transform.position;
            // Within the host's 1.2 s cooldown, past the client's own 1 s.
            session.Run(0.85f);
            session.Hold(session.Client, session.Triggers(session.Client)[1], 5f);
            Stays(inside);
            // Player 1 entered and has not left, so holding the outside hatch, even from beside
            // it, is a trip from the wrong side and must leave them where they stand.
            session.Walk(1, near);
            session.Hold(session.Client, hatch, 5f);
            Stays(near);
        }

        [Fact]
        public void ReceiveStateRefusesAnotherSeedAndNoNewerEpoch()
        {
            Session session = Landed();
            Vector3 hatch = session.Triggers(session.Client)[0].transform.position;
            // The first state has a newer epoch but a different seed, and the second has the right
            // seed but is no newer than landing 1, so the client's hatch must stay where it was.
            Send(session, State(5, Seed + 1));
            Send(session, State(1, Seed));
            Assert.Equal(hatch, session.Triggers(session.Client)[0].transform.position);
        }

        [Fact]
        public void AMoonWithNoSafeSpotBuildsNothingAndLogsTheRejections()
        {
            // No spot in the 24 m room is 50 m from its door.
            Session session = Landed("MinimumEntranceDistance = 50");
            Assert.Empty(session.Triggers(session.Host));
            // The outdoor counts may be any number, but the regex pins indoor ground at 640 and
            // ceiling at 0.
            Assert.Matches(@"\[Warning:Another Entrance\] No safe hatch/ceiling pair found on Moon\. Skipping this landing\. Rejected: outdoor ground=\d+, outdoor space=\d+, outdoor doors=\d+, outdoor paths=\d+, indoor ground=640, ceiling=0", log.ToString());
        }
    }
}
