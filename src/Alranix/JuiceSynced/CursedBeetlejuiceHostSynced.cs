/*
 * Sets up a BepInEx plugin that carries a curse feature over Photon events. Awake binds a portal
 * spawn chance kept within 0..1. It also creates a persistent GameObject holding both event
 * routers and makes sure a single CursedHostRunner exists. BeetleEventRouter registers itself as a
 * Photon callback target when a room is joined or a scene loads inside a room, and unregisters on
 * leaving or disabling. Raise and SendToActor send reliable events when online and run StartCurse
 * or EndCurse locally otherwise. OnEvent accepts StartCurse and EndCurse only from the master
 * client, and the master turns PlayerEscaped or ForceRestore into an EndCurse broadcast.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

namespace Alranix.JuiceSynced
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class BeetlejuiceSyncedPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "alranix.repo.juice.cursed.synced";
        public const string PluginName = "Alranix Beetlejuice (Host-Synced)";
        public const string PluginVersion = "1.1.3";

        /// <summary>
        /// Static so other classes can log through BeetlejuiceSyncedPlugin.Log; it stays null until
        /// Awake runs, so logging from OnEvent or LocalKillUtil before then would throw.
        /// </summary>
        internal static new ManualLogSource Log;

        /// <summary>
        /// Bound in Awake with an AcceptableValueRange, so BepInEx clamps values written outside
        /// 0..1 in the config file.
        /// </summary>
        internal static ConfigEntry<float> PortalSpawnChanceCfg;

        void Awake()
        {
            Log = Logger;

            // Config: portal spawn chance
            PortalSpawnChanceCfg = Config.Bind(
                "Portal",
                "SpawnChance",
                0.5f, // default 50%
                new ConfigDescription(
                    "Chance that a cursed portal spawns when a level loads (0..1).",
                    new AcceptableValueRange<float>(0f, 1f)
                )
            );

            // A host-persistent event router object
            var go = new GameObject("Alranix_Beetlejuice_Host");
            // Keeps the routers alive across scene loads, so their Photon registration does not
            // vanish when the level changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.DontSave;

            // Add routers
            go.AddComponent<BeetleEventRouter>();
            go.AddComponent<PortalEventRouter>();
            

            // CursedHostRunner.Boot checks the same Instance field, so whichever runs first
            // creates the runner and the other does nothing.
            if (Juice.CursedHostRunner.Instance == null)
            {
                var runnerGo = new GameObject("CursedHostRunner");
                UnityEngine.Object.DontDestroyOnLoad(runnerGo);
                Juice.CursedHostRunner.Instance = runnerGo.AddComponent<Juice.CursedHostRunner>();
                // This hides the GameObject; the runner's own Awake sets the flags on the
                // component.
                runnerGo.hideFlags = HideFlags.HideAndDontSave;
            }

            Log.LogInfo($"[{PluginName}] loaded.");
        }
    }

    // Simple router to transmit curse events
    public sealed class BeetleEventRouter : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        /// <summary>
        /// Sent as the raw byte codes 91 to 94, which stay below the event codes Photon reserves
        /// for itself.
        /// </summary>
        public enum Ev : byte { StartCurse = 91, EndCurse = 92, PlayerEscaped = 93, ForceRestore = 94 } // Custom event codes


        /// <summary>
        /// Tracks whether this router is registered with Photon, so repeated Hook or Unhook calls
        /// do not add or remove it twice.
        /// </summary>
        bool _hooked = false;

        void OnEnable()
        {
            
            // Re-hook per scene in case the object persists differently
            SceneManager.sceneLoaded += OnSceneLoaded;

        }
        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Unhook();
        }
        /// <summary>
        /// Reregisters after a scene load while in a room; Hook returns early if the router is
        /// already registered.
        /// </summary>
        void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
           
            if (PhotonNetwork.InRoom) Hook();
        }


        // Photon lifecycle — use PunCallbacks overrides (MonoBehaviourPunCallbacks)
        public override void OnJoinedRoom()
        {
            Hook();
            BeetlejuiceSyncedPlugin.Log.LogInfo("[BeetleRouter] Joined room, callbacks hooked.");
            
        }

        public override void OnLeftRoom()
        {
            Unhook();
            BeetlejuiceSyncedPlugin.Log.LogInfo("[BeetleRouter] Left room, callbacks unhooked.");
        }
        /// <summary>
        /// If NetworkingClient is null, _hooked stays false, so a later join or scene load retries
        /// the registration.
        /// </summary>
        void Hook()
        {
            if (_hooked) return;
            if (PhotonNetwork.NetworkingClient == null) return;

            PhotonNetwork.AddCallbackTarget(this);
            _hooked = true;
           
        }

        void Unhook()
        {
            if (!_hooked) return;
            PhotonNetwork.RemoveCallbackTarget(this);
            _hooked = false;
        }

        // ---------------- Public API ----------------

        public static void Raise(Ev code, object payload, ReceiverGroup receivers)
        {
            // Both checks must pass; while joining or disconnecting, the event runs through the
            // local fallback instead of the network.
            bool online = PhotonNetwork.InRoom && PhotonNetwork.IsConnectedAndReady;

            if (online)
            {
                PhotonNetwork.RaiseEvent(
                    (byte)code,
                    payload,
                    new RaiseEventOptions { Receivers = receivers },
                    SendOptions.SendReliable
                );
            }
            else
            {
                // single-player: execute locally
                try
                {
                    // Offline, only StartCurse and EndCurse do anything; PlayerEscaped and
                    // ForceRestore are dropped because no master exists to relay them.
                    switch (code)
                    {
                        case Ev.StartCurse:
                            var args = payload as object[];
                            // The payload must be object[] { int seed, Vector3 position }; a wrong
                            // element type throws InvalidCastException, which the empty catch
                            // swallows.
                            if (args is { Length: >= 2 })
                            {
                                int seed = (int)args[0];
                                Vector3 targetPos = (Vector3)args[1];
                                Juice.CursedBeetlejuice.CurseManager.StartNetworked(seed, targetPos);
                            }
                            break;
                        case Ev.EndCurse:
                            Juice.CursedBeetlejuice.CurseManager.EndNetworked();
                            break;
                    }
                }
                catch { }
            }
        }
        
        // Send an event to a single actor
        public static void SendToActor(Ev code, object payload, int actorNumber)
        {
            // An actorNumber of 0 or below counts as offline, so the event runs locally even while
            // in a room.
            bool online = PhotonNetwork.InRoom && PhotonNetwork.IsConnectedAndReady && actorNumber > 0;

            if (online)
            {
                PhotonNetwork.RaiseEvent(
                    (byte)code,
                    payload,
                    new RaiseEventOptions { TargetActors = new[] { actorNumber } },
                    SendOptions.SendReliable
                );
            }
            else
            {
                // single-player: execute locally
                try
                {
                    // Only StartCurse has a local fallback here; other codes are ignored offline.
                    if (code == Ev.StartCurse)
                    {
                        var args = payload as object[];
                        if (args is { Length: >= 2 })
                        {
                            int seed = (int)args[0];
                            Vector3 portalPos = (Vector3)args[1];
                            Juice.CursedBeetlejuice.CurseManager.StartNetworked(seed, portalPos);
                        }
                    }
                }
                catch { }
            }
        }

        // ---------------- Receive ----------------

        public void OnEvent(EventData photonEvent)
        {
            try
            {
                // Photon passes every event, including the game's own, to callback targets; any
                // byte casts to Ev, and codes without a case fall through the switch.
                Ev code = (Ev)photonEvent.Code;

                switch (code)
                {
                    case Ev.StartCurse:
                        // Ignores StartCurse from any non-master client, so only the host can
                        // start a curse for everyone.
                        if (!IsFromMaster(photonEvent)) return;
                        if (photonEvent.CustomData is not object[] args || args.Length < 2)
                            return;

                        int seed = (int)args[0];
                        Vector3 targetPos = (Vector3)args[1];

                        BeetlejuiceSyncedPlugin.Log.LogInfo($"[BeetleRouter] Received StartCurse event (seed: {seed})");

                        Juice.CursedBeetlejuice.CurseManager.StartNetworked(seed, targetPos);
                        break;

                    case Ev.PlayerEscaped:
                        // Only the master relays the escape, so the end is broadcast once even
                        // though every client receives the report.
                        if (!PhotonNetwork.IsMasterClient) return;

                        BeetlejuiceSyncedPlugin.Log.LogInfo("[BeetleRouter] Player escaped, broadcasting end curse");
                        // Someone reported escape → master broadcasts to all
                        Raise(Ev.EndCurse, null, ReceiverGroup.All);
                        break;

                    case Ev.EndCurse:
                        if (!IsFromMaster(photonEvent)) return;
                        BeetlejuiceSyncedPlugin.Log.LogInfo("[BeetleRouter] Received EndCurse event");
                        Juice.CursedBeetlejuice.CurseManager.EndNetworked();
                        break;

                    // Handled like PlayerEscaped: non-masters ignore it and the master broadcasts
                    // EndCurse to all.
                    case Ev.ForceRestore:
                        if (!PhotonNetwork.IsMasterClient) return;
                        Raise(Ev.EndCurse, null, ReceiverGroup.All);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors such as bad payload casts are logged and not rethrown, so one bad event
                // does not break Photon's dispatch loop.
                BeetlejuiceSyncedPlugin.Log.LogError($"[BeetleRouter] OnEvent error: {ex}");
            }
        }

        private static bool IsFromMaster(EventData photonEvent)
        {
            var master = PhotonNetwork.MasterClient;
            // Returns false when there is no master client, as happens outside a room.
            return master != null && photonEvent.Sender == master.ActorNumber;
        }
    }
}
