using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AnotherEntrance.Example
{
    // Does the game's part, for the start and the tests: the same small moon in a host's game and a
    // client's game, each with Netcode running and the plug-in added as the mod loader adds it.
    public sealed class Session
    {
        public const string Moon = "Moon";
        // 60 frames per second of game time.
        public const float Frame = 1f / 60f;
        public readonly Game Host = new Game();
        public readonly Game Client = new Game();

        public Session(int seed)
        {
            Setup(Host, seed, 0);
            Setup(Client, seed, 1);
        }

        // Does the same in the host's game, then in the client's.
        public void Both(Action action)
        {
            foreach (Game game in new[] { Host, Client })
            {
                Game.Current = game;
                action();
            }
        }

        private static void Setup(Game game, int seed, int local)
        {
            Game.Current = game;
            StartOfRound round = At("StartOfRound", default(Vector3)).AddComponent<StartOfRound>();
            round.randomMapSeed = seed;
            round.currentLevelID = 1;
            round.currentLevel = new SelectableLevel { sceneName = Moon, spawnEnemiesAndScrap = true };
            round.inShipPhase = true;
            // The ship's inner room, 12 m by 6 m, 20 m south of the middle.
            round.shipInnerRoomBounds = Box("Ship", new Vector3(0f, 2f, -20f), new Vector3(12f, 4f, 6f), true);
            round.allPlayerScripts = new[] { NewPlayer(0, new Vector3(-2f, 0f, -12f)), NewPlayer(1, new Vector3(2f, 0f, -12f)) };
            At("RoundManager", default(Vector3)).AddComponent<RoundManager>();
            At("GameNetworkManager", default(Vector3)).AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[local];
            NetworkManager network = At("NetworkManager", default(Vector3)).AddComponent<NetworkManager>();
            if (local == 0) { network.StartHost(); } else { network.StartClient(); }
            At("BepInEx_Manager", default(Vector3)).AddComponent<EntrancePlugin>();
        }

        private static PlayerControllerB NewPlayer(ulong client, Vector3 position)
        {
            PlayerControllerB player = At("Player " + client, position).AddComponent<PlayerControllerB>();
            player.actualClientId = client;
            player.isPlayerControlled = true;
            player.ItemSlots = new GrabbableObject[4];
            player.ItemSlots[0] = At("Flashlight", position).AddComponent<GrabbableObject>();
            return player;
        }

        private static GameObject At(string name, Vector3 position)
        {
            GameObject at = new GameObject(name);
            at.transform.position = position;
            return at;
        }

        private static BoxCollider Box(string name, Vector3 center, Vector3 size, bool trigger)
        {
            BoxCollider box = At(name, center).AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        // Loads the moon and its interior in both games, lands the ship and runs until the client
        // has the entrance, or for 10 s.
        public void Land()
        {
            Both(() =>
            {
                SceneManager.LoadScene(Moon, LoadSceneMode.Additive);
                SceneManager.SetActiveScene(SceneManager.GetSceneByName(Moon));
                // Flat terrain 200 m square with its top at 0, and the facility front 60 m north.
                Box("Terrain", new Vector3(0f, -1f, 0f), new Vector3(200f, 2f, 200f), false);
                Box("Facility", new Vector3(0f, 7.5f, 60f), new Vector3(30f, 15f, 10f), false);
                At("Main entrance", new Vector3(0f, 0f, 54f)).AddComponent<EntranceTeleport>().isEntranceToBuilding = true;
                foreach (Vector3 node in new[] { new Vector3(40f, 0f, 0f), new Vector3(-40f, 0f, 10f), new Vector3(10f, 0f, -24f) }) { At("OutsideAINode", node).tag = "OutsideAINode"; }
                // A 6 m quicksand patch by the first node.
                Box("Quicksand", new Vector3(44f, 0f, 4f), new Vector3(6f, 1f, 6f), true).gameObject.AddComponent<QuicksandTrigger>();
                // Far below, a 24 m square room: floor top at -150, ceiling 4 m up, 1 m walls.
                Box("Floor", new Vector3(0f, -150.5f, 0f), new Vector3(24f, 1f, 24f), false);
                Box("Ceiling", new Vector3(0f, -145.5f, 0f), new Vector3(24f, 1f, 24f), false);
                for (int side = -1; side <= 1; side += 2)
                {
                    Box("Wall", new Vector3(12.5f * side, -148f, 0f), new Vector3(1f, 4f, 26f), false);
                    Box("Wall", new Vector3(0f, -148f, 12.5f * side), new Vector3(26f, 4f, 1f), false);
                }
                At("Inside entrance", new Vector3(0f, -150f, -11f)).AddComponent<EntranceTeleport>();
                foreach (Vector3 node in new[] { new Vector3(-6f, -150f, 6f), new Vector3(6f, -150f, 6f), new Vector3(0f, -150f, 0f) }) { At("AINode", node).tag = "AINode"; }
                StartOfRound.Instance.inShipPhase = false;
                StartOfRound.Instance.shipHasLanded = true;
                RoundManager.Instance.dungeonCompletedGenerating = true;
            });
            RunUntil(() => Triggers(Client).Length > 0, 10f);
        }

        public void Run(float seconds) => RunUntil(() => false, seconds);

        public void RunUntil(Func<bool> done, float seconds)
        {
            for (float run = 0f; run < seconds && !done(); run += Frame) { Game.Step(Frame, Host, Client); }
        }

        // The entrance's triggers in that game, highest first: the hatch, then the rope.
        public InteractTrigger[] Triggers(Game game)
        {
            Game.Current = game;
            return UnityEngine.Object.FindObjectsOfType<InteractTrigger>().OrderByDescending(t => t.transform.position.y).ToArray();
        }

        public PlayerControllerB Player(Game game, int index)
        {
            Game.Current = game;
            return StartOfRound.Instance.allPlayerScripts[index];
        }

        // Moves a player in both games, as the game's position sync would.
        public void Walk(int index, Vector3 position) => Both(() => StartOfRound.Instance.allPlayerScripts[index].transform.position = position);

        // Holds interact on a trigger as the game does, once a frame, for at most that long: a full
        // hold interacts, a shorter one stops. Then waits 0.2 s for the host's answer.
        public void Hold(Game game, InteractTrigger trigger, float seconds)
        {
            for (float held = 0f; ; held += Frame)
            {
                Game.Current = game;
                if (held >= seconds)
                {
                    trigger.StopInteraction();
                    break;
                }
                if (!trigger.HoldInteractNotFilled())
                {
                    trigger.Interact(GameNetworkManager.Instance.localPlayerController.transform);
                    break;
                }
                Game.Step(Frame, Host, Client);
            }
            Run(0.2f);
        }

        // The ship takes off: both games see the landing end.
        public void Leave()
        {
            Both(() => StartOfRound.Instance.shipIsLeaving = true);
            Run(0.5f);
        }

        // The moon unloads, the ship is back in orbit, and Netcode shuts down in both games.
        public void End()
        {
            Both(() =>
            {
                SceneManager.UnloadSceneAsync(Moon);
                StartOfRound.Instance.shipHasLanded = false;
                StartOfRound.Instance.inShipPhase = true;
                NetworkManager.Singleton.Shutdown();
            });
            Run(0.5f);
        }

        public void Print(string trip)
        {
            Console.WriteLine(trip + ":");
            Both(() =>
            {
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                {
                    Console.WriteLine("  player " + player.actualClientId + " in the " + (Game.Current == Host ? "host's" : "client's") + " game: " + player.transform.position + ", isInsideFactory " + player.isInsideFactory);
                }
            });
        }
    }
}
