/*
 * Each landing, the host may place one extra entrance pair and share it with every client over
 * named network messages. Update polls every tenth of a second, binds handlers for the current
 * NetworkManager, and once the round is Ready either starts the host's placement coroutine or has
 * a client request state. Each landing's state carries an epoch; when a landing is cleared, its
 * epoch becomes the minimum, so late state for it is dropped. A use has three actions: 0 starts a
 * hold, 1 completes it, and 2 cancels it. The host checks each use and then broadcasts the
 * resulting travel.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AnotherEntrance { [BepInPlugin(Id,"Another Entrance",Version)] public sealed class EntrancePlugin:BaseUnityPlugin {
    /// <summary>
    /// The host handles request and use messages, and clients handle state and travel messages.
    /// </summary>
    const string StateRequest="galtavo.anotherentrance/v1/request",StateMessage="galtavo.anotherentrance/v1/state",UseMessage="galtavo.anotherentrance/v1/use",TravelMessage="galtavo.anotherentrance/v1/travel";
    /// <summary>
    /// These tables are keyed by client id. Holds stores when a host-side hold began, lastUse
    /// enforces a 1.2 second gap between travels, and lastStateRequest throttles state replies.
    /// </summary>
    readonly Dictionary<ulong,Hold> holds=new Dictionary<ulong,Hold>(); readonly Dictionary<ulong,float> lastUse=new Dictionary<ulong,float>(),lastStateRequest=new Dictionary<ulong,float>();
    struct Hold { internal bool Entering; internal float Since; }
    /// <summary>
    /// The host increments useSequence for each accepted travel, and every peer drops travel whose
    /// sequence is not above lastAppliedUse.
    /// </summary>
    CustomMessagingManager messenger;ulong useSequence,lastAppliedUse;
    /// <summary>
    /// A non-null messenger means handlers are already bound, so the calls from Update after the
    /// first do nothing.
    /// </summary>
    void BindMessages(){ if(messenger!=null||network.CustomMessagingManager==null)return;messenger=network.CustomMessagingManager;
        if(network.IsServer){messenger.RegisterNamedMessageHandler(StateRequest,ReceiveStateRequest);messenger.RegisterNamedMessageHandler(UseMessage,ReceiveUse);network.OnClientDisconnectCallback+=ClientDisconnected;}
        else {messenger.RegisterNamedMessageHandler(StateMessage,ReceiveState);messenger.RegisterNamedMessageHandler(TravelMessage,ReceiveTravel);}
    }
    /// <summary>
    /// All four names are unregistered whatever the role, so no handler outlives the session.
    /// </summary>
    void UnbindMessages(){ if(messenger==null)return;messenger.UnregisterNamedMessageHandler(StateRequest);messenger.UnregisterNamedMessageHandler(StateMessage);messenger.UnregisterNamedMessageHandler(UseMessage);messenger.UnregisterNamedMessageHandler(TravelMessage);if(network)network.OnClientDisconnectCallback-=ClientDisconnected;messenger=null;lastStateRequest.Clear();}
    void ClientDisconnected(ulong id){holds.Remove(id);lastUse.Remove(id);lastStateRequest.Remove(id);}
    /// <summary>
    /// Eight bytes hold two ints. The host answers only if both match its own seed and level, so a
    /// client still on the previous moon gets no reply and retries every 2 seconds from Update.
    /// </summary>
    void RequestState(){ using(var w=new FastBufferWriter(8,Allocator.Temp)){w.WriteValueSafe(StartOfRound.Instance.randomMapSeed);w.WriteValueSafe(StartOfRound.Instance.currentLevelID);messenger.SendNamedMessage(StateRequest,NetworkManager.ServerClientId,w,NetworkDelivery.ReliableFragmentedSequenced);}}
    /// <summary>
    /// Requests are dropped unless the payload is exactly 8 bytes and the sender is connected. Each
    /// sender gets at most one reply per half second: requests at 10.0 and 10.6 are answered, but
    /// one at 10.3 is not.
    /// </summary>
    void ReceiveStateRequest(ulong sender,FastBufferReader reader){ if(!network.IsServer||!Ready||!stateKnown||reader.Length-reader.Position!=8||!network.ConnectedClients.ContainsKey(sender))return;reader.ReadValueSafe(out int seed);reader.ReadValueSafe(out int level);if(seed!=state.Seed||level!=state.Level||(lastStateRequest.TryGetValue(sender,out float last)&&Time.unscaledTime-last<.5f))return;lastStateRequest[sender]=Time.unscaledTime;SendState(sender);}
    void SendState(ulong client){ using(var w=new FastBufferWriter(EntranceState.Size,Allocator.Temp)){state.Write(w);messenger.SendNamedMessage(StateMessage,client,w,NetworkDelivery.ReliableFragmentedSequenced);}}
    /// <summary>
    /// The host's own client is skipped because it already holds the state.
    /// </summary>
    void BroadcastState(){ using(var w=new FastBufferWriter(EntranceState.Size,Allocator.Temp)){state.Write(w);foreach(ulong client in network.ConnectedClientsIds) if(client!=network.LocalClientId)messenger.SendNamedMessage(StateMessage,client,w,NetworkDelivery.ReliableFragmentedSequenced);}}
    /// <summary>
    /// State is rejected if its epoch belongs to a cleared landing, if its map does not match, or
    /// if it is no newer than the state already held. Setting landing stops Update treating this as
    /// a new landing. Because stateKnown follows BuildWorld, a failed build keeps requests going.
    /// </summary>
    void ReceiveState(ulong sender,FastBufferReader reader){ if(network.IsServer||sender!=NetworkManager.ServerClientId||!Ready||reader.Length-reader.Position!=EntranceState.Size)return;EntranceState received=EntranceState.Read(reader);var round=StartOfRound.Instance;if(!received.Valid||received.Epoch<=minimumEpoch||received.Seed!=round.randomMapSeed||received.Level!=round.currentLevelID||(stateKnown&&received.Epoch<=state.Epoch))return;state=received;landing=true;stateKnown=BuildWorld();Logger.LogInfo("Received extra entrance for landing "+state.Epoch+": "+state.Exists);}
    /// <summary>
    /// Ten bytes hold an 8-byte epoch, a bool and a byte.
    /// </summary>
    void SendUse(ulong epoch,bool entering,byte action){ using(var w=new FastBufferWriter(10,Allocator.Temp)){w.WriteValueSafe(epoch);w.WriteValueSafe(entering);w.WriteValueSafe(action);messenger.SendNamedMessage(UseMessage,NetworkManager.ServerClientId,w,NetworkDelivery.ReliableFragmentedSequenced);}}
    void ReceiveUse(ulong sender,FastBufferReader reader){ if(!network.IsServer||reader.Length-reader.Position!=10||!network.ConnectedClients.ContainsKey(sender))return;reader.ReadValueSafe(out ulong epoch);reader.ReadValueSafe(out bool entering);reader.ReadValueSafe(out byte action);HandleUse(sender,epoch,entering,action);}
    /// <summary>
    /// Returns null when no controlled player has that client id.
    /// </summary>
    PlayerControllerB Player(ulong client){var round=StartOfRound.Instance;if(round)foreach(var p in round.allPlayerScripts)if(p&&p.isPlayerControlled&&p.actualClientId==client)return p;return null;}
    /// <summary>
    /// A use aimed at an earlier landing's epoch, or an action above 2, is ignored.
    /// </summary>
    void HandleUse(ulong sender,ulong epoch,bool entering,byte action){ if(!Ready||world==null||!stateKnown||!state.Exists||epoch!=state.Epoch||action>2)return;
        // Entering is checked against the outside hatch, and leaving against a point one metre
        // above the inside landing spot.
        if(action==2){holds.Remove(sender);return;}var player=Player(sender);Vector3 target=entering?state.OutsideHatch:state.InsideFeet+Vector3.up;
        // The player must be alive and free, on the side being left, within 4.5 metres of the
        // target (compared squared, 20.25), and past the cooldown. Any failure drops the hold.
        if(!player||player.isPlayerDead||player.isInsideFactory==entering||player.inSpecialInteractAnimation||player.isClimbingLadder||player.inTerminalMenu||player.isInHangarShipRoom||(player.transform.position-target).sqrMagnitude>4.5f*4.5f ||(lastUse.TryGetValue(sender,out float used)&&Time.unscaledTime-used<1.2f)){holds.Remove(sender);return;}
        if(action==0){holds[sender]=new Hold{Entering=entering,Since=Time.unscaledTime};return;}
        // Completion needs a matching hold aged between HoldTime minus 0.2 seconds and 30 seconds.
        // With HoldTime 1.2, finishing 1.0 seconds after the start passes and 0.9 seconds fails.
        if(!holds.TryGetValue(sender,out Hold hold)||hold.Entering!=entering||Time.unscaledTime-hold.Since<state.HoldTime-.2f||Time.unscaledTime-hold.Since>30f)return;holds.Remove(sender);
        // The hold is already consumed, so a blocked destination costs a new hold but sets no
        // cooldown.
        if(!EntrancePlacement.ClearLanding(entering?state.InsideFeet:state.OutsideFeet))return;lastUse[sender]=Time.unscaledTime;ulong sequence=++useSequence;
        // The host moves the player first, then sends 25 bytes (epoch, client, bool, sequence) to
        // every other client.
        ApplyTravel(sender,entering,sequence);using(var w=new FastBufferWriter(25,Allocator.Temp)){w.WriteValueSafe(epoch);w.WriteValueSafe(sender);w.WriteValueSafe(entering);w.WriteValueSafe(sequence);foreach(ulong client in network.ConnectedClientsIds) if(client!=network.LocalClientId)messenger.SendNamedMessage(TravelMessage,client,w,NetworkDelivery.ReliableFragmentedSequenced);}
    }
    /// <summary>
    /// Travel for another epoch is ignored, so a move from an earlier landing cannot teleport
    /// anyone.
    /// </summary>
    void ReceiveTravel(ulong sender,FastBufferReader reader){ if(network.IsServer||sender!=NetworkManager.ServerClientId||!Ready||!stateKnown||!state.Exists||world==null||reader.Length-reader.Position!=25)return;reader.ReadValueSafe(out ulong epoch);reader.ReadValueSafe(out ulong client);reader.ReadValueSafe(out bool entering);reader.ReadValueSafe(out ulong sequence);if(epoch==state.Epoch)ApplyTravel(client,entering,sequence);}
    /// <summary>
    /// The sequence is recorded even when the player is not found, so a repeat of it is still
    /// dropped.
    /// </summary>
    void ApplyTravel(ulong client,bool entering,ulong sequence){if(sequence<=lastAppliedUse)return;lastAppliedUse=sequence;var player=Player(client);if(!player)return;
        Vector3 position=entering?state.InsideFeet:state.OutsideFeet;float yaw=entering?state.InsideYaw:state.OutsideYaw;
        // The side flags are set before teleporting, and the elevator and ship-room flags are
        // cleared.
        player.isInsideFactory=entering;player.isInElevator=false;player.isInHangarShipRoom=false;player.ResetFallGravity();player.TeleportPlayer(position,true,yaw,false,true);
        // Carried items take the player's new inside or outside flag.
        if(player.ItemSlots!=null) foreach(var item in player.ItemSlots)if(item)item.isInFactory=entering;if(player.ItemOnlySlot)player.ItemOnlySlot.isInFactory=entering;
        world.PlayTravel(entering,player);
    }
    internal static PlayerControllerB LocalPlayer{get{return GameNetworkManager.Instance?GameNetworkManager.Instance.localPlayerController:null;}}
  internal const string Id="galtavo.anotherentrance",Version="0.1.1";
  ConfigEntry<bool> enabledMod;ConfigEntry<int> chance;ConfigEntry<float> holdTime,minimumDistance;NetworkManager network;EntranceWorld world;EntranceState state;
  Coroutine placing;bool landing,stateKnown;ulong nextEpoch,minimumEpoch;float nextPoll,nextRequest,localCooldown;
  /// <summary>
  /// True only while a spawned round has landed and is not leaving, the level spawns enemies and
  /// scrap, and dungeon generation has finished.
  /// </summary>
  internal static bool Ready{get{var round=StartOfRound.Instance;var generator=RoundManager.Instance;return round&&round.IsSpawned&&round.shipHasLanded&&!round.inShipPhase&&!round.shipIsLeaving&&round.currentLevel&&round.currentLevel.spawnEnemiesAndScrap&&generator&&generator.dungeonCompletedGenerating&&!generator.dungeonIsGenerating;}}
    /// <summary>
    /// The object is hidden and kept across scene loads so the plugin survives moon changes.
    /// </summary>
    void Awake(){gameObject.hideFlags|=HideFlags.HideAndDontSave;DontDestroyOnLoad(gameObject);enabledMod=Config.Bind("Host","Enabled",true,"Generate an extra hatch and return rope. Host setting.");chance=Config.Bind("Host","SpawnChance",100,new ConfigDescription("Chance per landing, in percent. Host setting.",new AcceptableValueRange<int>(0,100)));holdTime=Config.Bind("Host","HoldTime",1.2f,new ConfigDescription("Seconds to hold the normal interact button. Synced by the host.",new AcceptableValueRange<float>(.5f,5f)));minimumDistance=Config.Bind("Host","MinimumEntranceDistance",10f,new ConfigDescription("Minimum distance from existing entrances, in metres. Host setting.",new AcceptableValueRange<float>(3f,50f)));SceneManager.sceneUnloaded+=SceneUnloaded;Logger.LogInfo("Another Entrance "+Version+" loaded. All players need this mod.");}
    /// <summary>
    /// A different NetworkManager starts a fresh session, and leaving the Ready state clears the
    /// current landing.
    /// </summary>
    void Update(){ if(Time.unscaledTime<nextPoll)return;nextPoll=Time.unscaledTime+.1f;var manager=NetworkManager.Singleton;if(!manager||!manager.IsListening){if(network!=null)ResetSession();return;}if(network!=manager){ResetSession();network=manager;}BindMessages();if(!Ready){if(landing)ClearLanding();return;}
        // The landing flag makes placement start once per landing.
        if(!landing){landing=true;if(network.IsServer)placing=StartCoroutine(PlaceEntrance());}if(!network.IsServer&&!stateKnown&&messenger!=null&&Time.unscaledTime>=nextRequest){nextRequest=Time.unscaledTime+2f;RequestState();}}
    /// <summary>
    /// The one-second wait lets the level settle. Seeding from the map seed makes the chance roll
    /// repeat for the same seed.
    /// </summary>
    IEnumerator PlaceEntrance(){yield return new WaitForSeconds(1f);var round=StartOfRound.Instance;state=new EntranceState{Epoch=++nextEpoch,Seed=round.randomMapSeed,Level=round.currentLevelID,HoldTime=holdTime.Value};var random=new System.Random(state.Seed^0x4A7E913B);
        // Next(100) returns 0 to 99, so a chance of 100 always places and 0 never does. Ready is
        // checked again because the search spans frames.
        if(enabledMod.Value&&random.Next(100)<chance.Value){var placement=new EntrancePlacement(random,minimumDistance.Value);yield return placement.Find();if(!Ready)yield break;if(placement.Found){state.Exists=true;state.OutsideHatch=placement.OutsideHatch;state.OutsideFeet=placement.OutsideFeet;state.OutsideYaw=placement.OutsideYaw;state.InsideFeet=placement.InsideFeet;state.InsideYaw=placement.InsideYaw;state.Ceiling=placement.Ceiling;Logger.LogInfo("Extra entrance placed: outside "+state.OutsideHatch.ToString("F2")+", inside "+state.InsideFeet.ToString("F2")+", ceiling "+state.Ceiling.ToString("F2"));}else Logger.LogWarning("No safe hatch/ceiling pair found on "+round.currentLevel.sceneName+". Skipping this landing. "+placement.Diagnostics);}
        // State is marked known even without an entrance, so clients receive Exists false and stop
        // asking.
        stateKnown=true;BuildWorld();BroadcastState();placing=null;}
    /// <summary>
    /// With no entrance this returns true without building anything. If the level scene is not
    /// loaded, the active scene is used. On a failed build the host clears Exists, so the state it
    /// broadcasts has no entrance.
    /// </summary>
    bool BuildWorld(){world?.Dispose();world=null;if(!state.Exists)return true;try{var scene=SceneManager.GetSceneByName(StartOfRound.Instance.currentLevel.sceneName);if(!scene.IsValid()||!scene.isLoaded)scene=SceneManager.GetActiveScene();world=new EntranceWorld(this,state,scene);return true;}catch(Exception e){Logger.LogError("Failed to construct the entrance: "+e);if(network.IsServer)state.Exists=false;return false;}}
    /// <summary>
    /// Only the scene holding the built entrance clears the landing.
    /// </summary>
    void SceneUnloaded(Scene scene){if(world!=null&&world.Scene==scene)ClearLanding();}
    /// <summary>
    /// Keeping the highest cleared epoch as the minimum makes late state for it fail the check in
    /// ReceiveState.
    /// </summary>
    void ClearLanding(){if(placing!=null)StopCoroutine(placing);placing=null;world?.Dispose();world=null;landing=false;stateKnown=false;minimumEpoch=Math.Max(minimumEpoch,state.Epoch);state=default(EntranceState);nextRequest=localCooldown=0;holds.Clear();lastUse.Clear();}
    /// <summary>
    /// Epochs and sequences restart from zero for the next session.
    /// </summary>
    void ResetSession(){UnbindMessages();ClearLanding();network=null;minimumEpoch=lastAppliedUse=useSequence=0;}
    void OnDestroy(){SceneManager.sceneUnloaded-=SceneUnloaded;ResetSession();}
    /// <summary>
    /// This local entry point sets a one-second local cooldown when a hold completes. The host
    /// calls HandleUse directly, and a client sends the use instead.
    /// </summary>
    internal void Use(bool entering,byte action){var local=LocalPlayer;if(!local||local.isPlayerDead||!Ready||world==null||!state.Exists||messenger==null||Time.unscaledTime<localCooldown)return;if(action==1)localCooldown=Time.unscaledTime+1f;if(network.IsServer)HandleUse(network.LocalClientId,state.Epoch,entering,action);else SendUse(state.Epoch,entering,action);}
}}
