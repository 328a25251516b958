using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AnotherEntrance
{
    /// <summary>
    /// The hatch on the surface and the rope inside for one landing, as placeholder cubes with hold
    /// triggers, in the moon's scene so they go when it unloads.
    /// </summary>
    internal sealed class EntranceWorld : IDisposable
    {
        /// <summary>
        /// A blank placeholder: 4410 samples of silence, 0.1 s at 44.1 kHz.
        /// </summary>
        private static AudioClip travelSound;
        internal readonly Scene Scene;
        private readonly GameObject hatch;
        private readonly GameObject rope;

        internal EntranceWorld(EntrancePlugin plugin, EntranceState state, Scene scene)
        {
            Scene = scene;
            if (!travelSound) { travelSound = AudioClip.Create("Another Entrance travel", 4410, 1, 44100, false); }
            // A 2 m square, 0.1 m thick, over the 2.02 m square that EntrancePlacement.Outside keeps clear.
            hatch = Build(plugin, true, state, state.OutsideHatch, state.OutsideYaw, new Vector3(2f, 0.1f, 2f), "Open hatch", "Opening hatch...");
            // 0.1 m thick, from the landing up to the ceiling, inside the 0.16 m radius column that FindCeiling keeps clear.
            float height = state.Ceiling - state.InsideFeet.y;
            rope = Build(plugin, false, state, state.InsideFeet + Vector3.up * (height / 2f), 0f, new Vector3(0.1f, height, 0.1f), "Climb rope", "Climbing...");
        }

        private GameObject Build(EntrancePlugin plugin, bool entering, EntranceState state, Vector3 position, float yaw, Vector3 size, string hoverTip, string holdTip)
        {
            GameObject built = GameObject.CreatePrimitive(PrimitiveType.Cube);
            built.name = entering ? "Another Entrance hatch" : "Another Entrance rope";
            built.tag = "InteractTrigger";
            // Outside EntrancePlacement.GeometryMask, so it never blocks a placement or landing check.
            built.layer = LayerMask.NameToLayer("InteractableObject");
            built.transform.position = position;
            built.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            built.transform.localScale = size;
            built.GetComponent<Collider>().isTrigger = true;
            built.AddComponent<AudioSource>();
            InteractTrigger trigger = built.AddComponent<InteractTrigger>();
            trigger.hoverTip = hoverTip;
            trigger.holdTip = holdTip;
            trigger.holdInteraction = true;
            trigger.timeToHold = state.HoldTime;
            trigger.holdingInteractEvent = new InteractEventFloat();
            trigger.onInteract = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            // Action 0 starts a hold on its first frame, 1 completes it and 2 cancels it.
            bool holding = false;
            trigger.holdingInteractEvent.AddListener(filled =>
            {
                if (!holding) { plugin.Use(entering, 0); }
                holding = true;
            });
            trigger.onInteract.AddListener(player =>
            {
                holding = false;
                plugin.Use(entering, 1);
            });
            trigger.onStopInteract.AddListener(player =>
            {
                holding = false;
                plugin.Use(entering, 2);
            });
            SceneManager.MoveGameObjectToScene(built, Scene);
            return built;
        }

        /// <summary>
        /// Plays at the end the player left and where the player now stands.
        /// </summary>
        internal void PlayTravel(bool entering, PlayerControllerB player)
        {
            (entering ? hatch : rope).GetComponent<AudioSource>().PlayOneShot(travelSound);
            AudioSource.PlayClipAtPoint(travelSound, player.transform.position);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(hatch);
            UnityEngine.Object.Destroy(rope);
        }
    }
}
