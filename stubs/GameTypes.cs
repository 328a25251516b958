// Stand-in for the game's own types and Unity's audio: the fields that src/ and example/ use and the
// calls they make. The audio device stand-in prints what played where.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Only the name is kept in this stub; the sample length, channel count, frequency and
        /// stream flag are ignored, unlike Unity, which builds a clip of that many samples.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    public sealed class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip) => PlayClipAtPoint(clip, transform.position);
        /// <summary>
        /// This stub only prints the clip's name and the point, unlike Unity, which creates a
        /// temporary object with an AudioSource there, plays the clip and then destroys that
        /// object.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => Console.WriteLine("[Audio  ] " + clip.name + " at " + position);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInElevator, isInHangarShipRoom, inSpecialInteractAnimation, isClimbingLadder, inTerminalMenu;
        public GrabbableObject[] ItemSlots;
        public GrabbableObject ItemOnlySlot;

        // The stand-in's players do not fall, so there is no fall speed to reset.
        public void ResetFallGravity() { }

        public void TeleportPlayer(Vector3 pos, bool withRotation, float rot, bool allowInteractTrigger, bool enableController)
        {
            transform.position = pos;
            if (withRotation) { transform.rotation = Quaternion.Euler(0f, rot, 0f); }
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance => FindObjectOfType<StartOfRound>();
    public int randomMapSeed, currentLevelID;
    public SelectableLevel currentLevel;
    public bool shipHasLanded, inShipPhase, shipIsLeaving;
    public PlayerControllerB[] allPlayerScripts;
    public BoxCollider shipInnerRoomBounds;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance => FindObjectOfType<RoundManager>();
    public GameObject[] outsideAINodes, insideAINodes;
    public bool dungeonCompletedGenerating, dungeonIsGenerating;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance => FindObjectOfType<GameNetworkManager>();
    public PlayerControllerB localPlayerController;
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
    public bool spawnEnemiesAndScrap;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isInFactory;
}

public class QuicksandTrigger : MonoBehaviour { }

public class KillLocalPlayer : MonoBehaviour { }

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip, holdTip;
    public bool holdInteraction;
    public float timeToHold;
    public InteractEventFloat holdingInteractEvent;
    public InteractEvent onInteract, onStopInteract;
    private float held;

    // Called each frame that the local player holds interact: raises the hold event with the part
    // filled, and stays true until the hold is full.
    public bool HoldInteractNotFilled()
    {
        held += Time.deltaTime;
        holdingInteractEvent?.Invoke(held / timeToHold);
        return held < timeToHold;
    }

    public void Interact(Transform playerTransform)
    {
        held = 0f;
        onInteract?.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }

    public void StopInteraction()
    {
        held = 0f;
        onStopInteract?.Invoke(GameNetworkManager.Instance.localPlayerController);
    }
}
