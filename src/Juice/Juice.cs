/*
 * Provides small visual components, a helper that ends the local player through the game's chat
 * code, and a plugin that applies Harmony patches. Spinner, Bobbing and PulsingWidth recompute
 * rotation, position or line width every frame from Unity's time values. LocalKillUtil finds
 * ChatManager by reflection and invokes PossessSelfDestruction on its static instance, logging a
 * warning on failure. The Juice plugin stores itself as Instance, detaches its GameObject and
 * patches the assembly on Awake.
 */
using System;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Logging;
using Alranix.JuiceSynced;


namespace Juice
{
    internal class Spinner : MonoBehaviour
    {
        public Vector3 axis = Vector3.up;
        public float degPerSecond = 60f;
        void Update() => transform.Rotate(axis, degPerSecond * Time.deltaTime, Space.Self);
    }

    internal class Bobbing : MonoBehaviour
    {
        public float amplitude = 0.15f;
        public float frequency = 1.2f;
        Vector3 baseLocal;
        /// <summary>
        /// Captured once at Start, so the bob oscillates around the starting position and
        /// overwrites any other change to localPosition. With the defaults, the offset ranges from
        /// -0.15 to 0.15 with a period of about 5.24 seconds (2π/1.2).
        /// </summary>
        void Start() => baseLocal = transform.localPosition;
        void Update() => transform.localPosition = baseLocal + Vector3.up * (Mathf.Sin(Time.time * frequency) * amplitude);
    }

    internal class PulsingWidth : MonoBehaviour
    {
        public LineRenderer lr;
        public float baseWidth = 0.06f;
        public float amplitude = 0.03f;
        public float frequency = 2f;
        public float cellSize = 1f;
        void Update()
        {
            if (!lr) return;
            // With the defaults, the width swings between 0.03 and 0.09 and is then scaled by
            // cellSize; with cellSize 2, that is 0.06 to 0.18.
            lr.widthMultiplier = (baseWidth + Mathf.Sin(Time.time * frequency) * amplitude) * cellSize;
        }
    }

    internal static class LocalKillUtil
    {
        public static void TryKillLocal()
        {
            try
            {
                // Resolved by name at runtime; if the type, its static instance property or the
                // method is missing, the call quietly does nothing.
                var ct = AccessTools.TypeByName("ChatManager");
                if (ct == null) return;
                var inst = AccessTools.Property(ct, "instance")?.GetValue(null);
                if (inst == null) return;
                var m = AccessTools.Method(ct, "PossessSelfDestruction", null, null);
                if (m != null) m.Invoke(inst, null);
            }
            catch (Exception ex)
            {
                BeetlejuiceSyncedPlugin.Log.LogWarning($"[Cursed] Local kill failed: {ex}");
            }
        }
    }

    [BepInPlugin("Belririx.Juice", "Juice", "1.0")]
    public class Juice : BaseUnityPlugin
    {
        internal static Juice Instance { get; private set; }
        /// <summary>
        /// Reads through Instance, so using Logger before Awake assigns it throws a
        /// NullReferenceException.
        /// </summary>
        internal new static ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;
        internal Harmony? Harmony { get; set; }

        private void Awake()
        {
            Instance = this;
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            Patch();

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
        }

        internal void Patch()
        {
            // The ??= reuses the existing Harmony object on repeated calls, and Unpatch removes
            // only patches registered under this GUID.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchSelf();
        }

        private void Update()
        {
            
        }
    }
}
