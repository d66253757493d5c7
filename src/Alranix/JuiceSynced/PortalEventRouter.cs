/*
 * Spawns at most one portal per loaded level and decides, on the master client or when not in a
 * room, which players may enter it, mirroring every step to other clients through Photon custom
 * events. A scene load clears the shared static state, and a coroutine waits for level generation
 * before the host rolls the spawn chance, builds the portal locally and broadcasts its id and
 * pose. When the local player touches a portal trigger, RequestEnter reaches HostResolveEnter. The
 * first request opens a short window in which each distinct actor gets a curse start with a shared
 * seed, after which the portal is destroyed everywhere. When not online, Raise runs the matching
 * local effects in place of sending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;

namespace Alranix.JuiceSynced
{
    /// <summary>
    /// Synchronized Portal protocol (host authoritative for portal entries/expiry):
    /// 120: host->all: Portal create (Id, Position, Rotation)
    /// 121: anyone->host: Enter request (Id, Position, ActorNumber)
    /// 122: host->all: Destroy (Id)
    /// 123: host->all: Play enter sound (Id, Position)
    /// </summary>
    public sealed class PortalEventRouter : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        // spawn coroutine re-entrancy guard
        private static bool _spawnRoutineRunning = false;
        /// <summary>
        /// Set once the spawn attempt for the current scene has finished, whether or not a portal
        /// was placed; reset on scene load, room leave and disable so the next scene gets its own
        /// attempt.
        /// </summary>
        private static bool _spawnedThisScene = false;
        private static string _loadedSceneName = null;

        // Keep the option to skip spawning in named start rooms, if desired.
        private const bool SkipStartRoom = true;

        // seconds window that defines "simultaneous" entries
        private const float RushWindowSeconds = 0.35f;

        // registered callback hookup guard
        private bool _callbackHooked = false;

        /// <summary>
        /// Paired with OnDisable so the sceneLoaded handler is registered only while this component
        /// is enabled and never twice.
        /// </summary>
        private void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            // Removes the Photon callback target only if EnsureCallbackHooked added it, then
            // resets the statics shared by all instances.
            if (_callbackHooked) PhotonNetwork.RemoveCallbackTarget(this);
            _callbackHooked = false;
            _spawnRoutineRunning = false;
            _spawnedThisScene = false;
            // Only forgets the tracked portals and host windows; the portal GameObjects themselves
            // are not destroyed here.
            Active.Clear();
            HostStates.Clear();
        }

        public override void OnJoinedRoom()
        {
            // Hooking on room join lets OnEvent receive portal events even before the next scene
            // load.
            EnsureCallbackHooked();
        }

        public override void OnLeftRoom()
        {
            if (_callbackHooked)
            {
                PhotonNetwork.RemoveCallbackTarget(this);
                _callbackHooked = false;
            }
            _spawnRoutineRunning = false;
            _spawnedThisScene = false;
            Active.Clear();
            HostStates.Clear();
        }

        private void EnsureCallbackHooked()
        {
            if (!_callbackHooked)
            {
                PhotonNetwork.AddCallbackTarget(this);
                _callbackHooked = true;
            }
        }

        // =======================
        // SPAWN ONLY IN REAL LEVELS
        // =======================
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, LoadSceneMode m)
        {
            // The raw scene name is kept, with null replaced by an empty string.
            _loadedSceneName = s.name ?? string.Empty;
            // Both guards are cleared so TrySpawnIfRealLevel can start a fresh wait-and-spawn for
            // this scene.
            _spawnRoutineRunning = false;
            _spawnedThisScene = false;

            // Clear tracked portals from previous scene(s)
            Active.Clear();
            // Host windows belong to portal ids from the old scene; dropping them means no earlier
            // Closing state carries over.
            HostStates.Clear();

            // Make sure the event callback is hooked
            EnsureCallbackHooked();

            // In a room, or offline with no connection at all, try spawn
            if (PhotonNetwork.InRoom || !PhotonNetwork.IsConnected)
                TrySpawnIfRealLevel();
        }

        /// <summary>
        /// True when not in a room (fully offline or merely connected) or when this client is the
        /// master, so host-side logic also runs in single player.
        /// </summary>
        private static bool IsHostOrOffline()
        {
            return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
        }

        private static bool IsHost()
        {
            // Stricter than IsHostOrOffline: only the master client inside a room counts, which is
            // what OnEvent uses to ignore its own create broadcast.
            return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
        }

        private static bool IsOffline()
        {
            return !PhotonNetwork.InRoom;
        }

        private void TrySpawnIfRealLevel()
        {
            var active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            var name = active.name ?? "";
            // Any scene whose name contains "Lobby" in any letter case, such as "MainLobby", gets
            // no portal.
            if (name.IndexOf("Lobby", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // Connected to Photon but outside a room counts as in between, so nothing spawns; not
            // connected at all is treated as single player and may spawn.
            if (!PhotonNetwork.InRoom && PhotonNetwork.IsConnected) return;
            // Prevents a second coroutine while one is waiting and a second portal after this
            // scene's attempt.
            if (_spawnRoutineRunning || _spawnedThisScene) return;

            StartCoroutine(WaitLevelThenSpawn());
        }

        private IEnumerator WaitLevelThenSpawn()
        {
            // Raised before the first yield so calls made during the wait are rejected by
            // TrySpawnIfRealLevel.
            _spawnRoutineRunning = true;
            float t = 0f;
            // Polls each frame until the generator exists and reports Generated, giving up after
            // 20 seconds of scaled time; with a time scale of zero deltaTime is 0 and the timeout
            // never advances.
            while ((LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) && t < 20f)
            {
                t += UnityEngine.Time.deltaTime;
                yield return null;
            }

            // Clients skip spawning and only clear the running flag; they get the portal through
            // the create event.
            if (IsHostOrOffline() && !_spawnedThisScene)
            {
                HostSpawnPortal();
                // Set even when HostSpawnPortal returned early on a failed roll or missing points,
                // so each scene gets a single attempt.
                _spawnedThisScene = true;
            }
            _spawnRoutineRunning = false;
        }

        private void HostSpawnPortal()
        {
            try
            {
                // Maze portal spawn chance check
                float chance = Mathf.Clamp01(BeetlejuiceSyncedPlugin.PortalSpawnChanceCfg?.Value ?? 0.5f);
                // Random.value lies in 0..1 inclusive and the portal spawns when roll <= chance;
                // with chance 0.5, a roll of 0.62 skips the level and 0.31 spawns, and a chance of
                // 1 always spawns.
                float roll = UnityEngine.Random.value;
                if (roll > chance)
                {
                    BeetlejuiceSyncedPlugin.Log.LogInfo($"[Portal] Skipping spawn this level (roll {roll:F2} > chance {chance:F2}).");
                    return;
                }

                var generator = LevelGenerator.Instance;
                // Checked again because WaitLevelThenSpawn also arrives here after its 20-second
                // timeout with the level not generated.
                if (generator == null || !generator.Generated) return;

                // Null path points are dropped so the distance sort and transform reads below
                // cannot hit a missing point.
                var points = generator.LevelPathPoints != null
                    ? generator.LevelPathPoints.Where(p => p != null).ToList()
                    : new List<LevelPoint>();
                if (points.Count == 0) return;

                // Skip the points closest to the truck if present.
                if (generator.LevelPathTruck != null)
                {
                    // Points are sorted by distance to the truck and the nearest min(3, count - 1)
                    // are skipped, which always leaves at least one: 5 points keep the 2 farthest,
                    // 2 points keep the farther one.
                    var truckPos = generator.LevelPathTruck.transform.position;
                    points = points
                        .OrderBy(p => Vector3.Distance(truckPos, p.transform.position))
                        .Skip(Mathf.Min(3, points.Count - 1))
                        .ToList();
                    if (points.Count == 0) points = generator.LevelPathPoints.Where(p => p != null).ToList();
                }

                // Seeded from the current tick count masked to a non-negative int, independent of
                // UnityEngine.Random used for the roll.
                var rng = new System.Random(unchecked((int)(DateTime.UtcNow.Ticks & 0x7FFFFFF)));
                var point = points[rng.Next(points.Count)];

                // Raised slightly off the point; CreateLocalPortal casts downward from above this
                // height to settle it on the ground.
                Vector3 pos = point.transform.position + Vector3.up * 0.25f;
                Quaternion rot = point.transform.rotation;

                // The "N" format gives 32 hex digits without hyphens; this string is the key for
                // Active, HostStates and every event that follows.
                var id = Guid.NewGuid().ToString("N");
                // The host builds its own copy first and sends only to Others; when not online,
                // Raise calls CreateLocalPortal again, and the duplicate check there makes that a
                // no-op.
                CreateLocalPortal(id, pos, rot);
                Raise(Ev.PortalCreate, new object[] { id, pos, rot }, ReceiverGroup.Others);
                BeetlejuiceSyncedPlugin.Log.LogInfo($"[Portal] Spawned portal {id} at {pos}");
            }
            catch (Exception e)
            {
                // Any failure abandons the spawn for this scene; the spawned flag is still set by
                // the caller.
                BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] HostSpawnPortal error: {e}");
            }
        }

        // =======================
        // NET HELPERS
        // =======================
        public static void Raise(Ev code, object payload, ReceiverGroup receivers)
        {
            // Sending needs both a room and a ready connection; otherwise the switch below applies
            // the event's effect on this machine only.
            bool online = PhotonNetwork.InRoom && PhotonNetwork.IsConnectedAndReady;
            if (online)
            {
                PhotonNetwork.RaiseEvent(
                    (byte)code,
                    payload,
                    new RaiseEventOptions { Receivers = receivers },
                    SendOptions.SendReliable);
            }
            else
            {
                // OFFLINE: execute appropriate local effects directly
                try
                {
                    // Mirrors OnEvent's handling, but a wrong payload type or failed cast is
                    // swallowed silently here instead of being logged.
                    switch (code)
                    {
                        case Ev.PortalCreate:
                            {
                                if (payload is object[] data && data.Length >= 3)
                                {
                                    string id = data[0] as string;
                                    Vector3 pos = (Vector3)data[1];
                                    Quaternion rot = (Quaternion)data[2];
                                    CreateLocalPortal(id, pos, rot);
                                }
                            }
                            break;

                        case Ev.PortalDestroy:
                            {
                                // Destroy carries the bare id string, not an array.
                                string id = payload as string;
                                LocalPlayCloseAndDestroyOffline(id);
                            }
                            break;

                        case Ev.PortalEnter:
                            {
                                // offline: no need to remote-request; resolve locally
                                var data = payload as object[];
                                if (data != null && data.Length >= 3)
                                {
                                    string id = data[0] as string;
                                    Vector3 at = (Vector3)data[1];
                                    // With no network sender, the actor number comes from the
                                    // payload; OnEvent instead takes it from ev.Sender.
                                    int actor = (int)data[2];
                                    HostResolveEnter(id, at, actor);
                                }
                            }
                            break;

                        case Ev.PortalEnterSound:
                            {
                                var data = payload as object[];
                                if (data != null && data.Length >= 2)
                                {
                                    string id = data[0] as string;
                                    Vector3 at = (Vector3)data[1];
                                    PlayEnterSoundLocal(id, at);
                                }
                            }
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Photon delivers every custom event here while hooked; codes outside Ev match no case and
        /// are ignored.
        /// </summary>
        public void OnEvent(EventData ev)
        {
            try
            {
                switch ((Ev)ev.Code)
                {
                    case Ev.PortalCreate:
                        {
                            var data = ev.CustomData as object[];
                            if (data == null || data.Length < 3) break;
                            string id = data[0] as string;
                            Vector3 pos = (Vector3)data[1];
                            Quaternion rot = (Quaternion)data[2];

                            // The master already created its portal before raising, so it skips
                            // its own broadcast; CreateLocalPortal would also drop the duplicate
                            // id.
                            if (IsHost()) break;
                            CreateLocalPortal(id, pos, rot);
                        }
                        break;

                    case Ev.PortalEnter:
                        {
                            // Only the master (or a client outside a room) resolves entries, so a
                            // stray request reaching a non-host is dropped.
                            if (!IsHostOrOffline()) break;
                            var data = ev.CustomData as object[];
                            if (data == null || data.Length < 3) break;

                            string id = data[0] as string;
                            Vector3 at = (Vector3)data[1];
                            // The actor comes from Photon's sender number, so the third payload
                            // element is not used online.
                            int actor = ev.Sender;

                            HostResolveEnter(id, at, actor);
                        }
                        break;

                    case Ev.PortalDestroy:
                        {
                            string id = ev.CustomData as string;
                            // With the coroutine runner present, the close clip plays before
                            // removal; without it the portal vanishes at once.
                            if (Juice.CursedHostRunner.Instance != null)
                                Juice.CursedHostRunner.Instance.StartCoroutine(PlayCloseAndDestroy(id));
                            else
                                LocalDestroy(id);
                        }
                        break;

                    case Ev.PortalEnterSound:
                        {
                            var data = ev.CustomData as object[];
                            if (data == null || data.Length < 2) break;
                            string id = data[0] as string;
                            Vector3 at = (Vector3)data[1];
                            PlayEnterSoundLocal(id, at);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] OnEvent error: {e}");
            }
        }

        // =======================
        // SPAWN & VISUALS
        // =======================
        private static void CreateLocalPortal(string id, Vector3 pos, Quaternion rot)
        {
            try
            {
                // Repeated creates for one id, from the host path and the offline fallback, return
                // here and leave the first portal in place.
                if (Active.ContainsKey(id)) return;

                // Snap onto the ground below the point, aligned to its surface
                Vector3 spawnPos = pos + Vector3.up * 0.8f;
                // The ray starts 0.8 above the given position (1.05 above the path point) and
                // reaches 10 down on all layers, ignoring triggers; on a hit the portal sits 0.05
                // above the surface and is tilted so its up axis follows the surface normal,
                // otherwise it stays 0.8 up.
                if (Physics.Raycast(spawnPos, Vector3.down, out RaycastHit hit, 10f, -1, QueryTriggerInteraction.Ignore))
                {
                    spawnPos = hit.point + Vector3.up * 0.05f;
                    rot = Quaternion.FromToRotation(Vector3.up, hit.normal) * rot;
                }

                var go = new GameObject("AlranixPortal_" + id);
                go.transform.position = spawnPos;
                go.transform.rotation = rot;

                // Root rigidbody (kinematic, no gravity)
                var rb = go.AddComponent<Rigidbody>();
                // A kinematic root rigidbody makes the child capsule part of its compound
                // collider, so trigger messages from that child reach MazePortal on the root
                // without physics moving the portal.
                rb.useGravity = false;
                rb.isKinematic = true;
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                rb.interpolation = RigidbodyInterpolation.None;

                // Awake of the binder runs during AddComponent, before Id is assigned, so it
                // cannot rely on Id.
                var vb = go.AddComponent<PortalVisualBinder>();
                vb.Id = id;

                var trigGo = new GameObject("EnterTrigger");
                trigGo.transform.SetParent(go.transform, false);

                var cap = trigGo.AddComponent<CapsuleCollider>();
                // Direction 1 is the Y axis; a height of 2.3 centred at 1.15 puts the capsule's
                // bottom at the portal's origin and its top 2.3 above.
                cap.direction = 1;
                cap.radius = 0.7f;
                cap.height = 2.3f;
                cap.center = new Vector3(0f, 1.15f, 0f);
                cap.isTrigger = true;

                var portal = go.AddComponent<MazePortal>();
                portal.Id = id;

                // Registered only after every component is attached, so a throw above leaves no
                // entry and a later create for this id can retry.
                Active[id] = go;

                if (Juice.CursedHostRunner.Instance != null)
                    Juice.CursedHostRunner.Instance.StartCoroutine(PortalAudioLoader.EnsureLoadedCoroutine());
            }
            catch (Exception e)
            {
                BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] CreateLocalPortal error: {e}");
            }
        }

        internal static void LocalDestroy(string id)
        {
            try
            {
                // Null or empty ids are ignored; otherwise the entry is removed even if its
                // GameObject is already gone.
                if (string.IsNullOrEmpty(id)) return;
                if (Active.TryGetValue(id, out var go) && go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
                Active.Remove(id);
            }
            catch { }
        }

        private static void LocalPlayCloseAndDestroyOffline(string id)
        {
            try
            {
                // Unknown ids do nothing; the close clip plays on the portal's own source, and
                // destruction waits for it only when the coroutine runner exists.
                if (Active.TryGetValue(id, out var go) && go != null)
                {
                    var src = FindOrCreateAudioSource(go);
                    if (PortalAudioLoader.CloseClip != null)
                    {
                        src.PlayOneShot(PortalAudioLoader.CloseClip);
                        if (Juice.CursedHostRunner.Instance != null)
                            Juice.CursedHostRunner.Instance.StartCoroutine(DelayedDestroy(id, PortalAudioLoader.CloseClip.length + 0.05f));
                        else
                            UnityEngine.Object.Destroy(go);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
            }
            catch { }
        }

        private static IEnumerator DelayedDestroy(string id, float delay)
        {
            // Scaled time, so a zero time scale holds the portal until time resumes.
            yield return new WaitForSeconds(delay);
            LocalDestroy(id);
        }

        internal static void RequestEnter(string id, Vector3 at)
        {
            // -1 stands in when there is no local Photon player.
            int actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            // Host or offline resolves at once; a client asks the master, which reads the actor
            // from the sender.
            if (IsHostOrOffline())
            {
                HostResolveEnter(id, at, actor);
            }
            else
            {
                Raise(Ev.PortalEnter, new object[] { id, at, actor }, ReceiverGroup.MasterClient);
            }
        }

        // =======================
        // HOST LOGIC: short rush window, approve all, then close
        // =======================

        private static readonly Dictionary<string, GameObject> Active = new Dictionary<string, GameObject>();

        // Host-only per-portal tracking
        private class PortalState
        {
            /// <summary>
            /// Set by the first request; from then on requests only compete for the window and no
            /// second close is scheduled.
            /// </summary>
            public bool Closing = false;
            public float CloseAt = 0f;
            /// <summary>
            /// The same seed goes to every approved entrant of this portal, so their curses share
            /// it.
            /// </summary>
            public int Seed = 0;
            /// <summary>
            /// Actor numbers already approved; a repeat request from the same actor is ignored.
            /// </summary>
            public HashSet<int> Entrants = new HashSet<int>();
        }
        /// <summary>
        /// Keyed by portal id and filled only where HostResolveEnter runs; CloseAfterDelay removes
        /// the entry when the portal closes.
        /// </summary>
        private static readonly Dictionary<string, PortalState> HostStates = new Dictionary<string, PortalState>();

        public enum Ev : byte
        {
            /// <summary>
            /// These byte codes must match on every client, and they lie below the range Photon
            /// reserves for its own events.
            /// </summary>
            PortalCreate = 120,
            PortalEnter = 121,
            PortalDestroy = 122,
            PortalEnterSound = 123,
        }

        private static void HostResolveEnter(string id, Vector3 at, int actor)
        {
            try
            {
                // A request for a portal that is no longer tracked, for example one arriving after
                // CloseAfterDelay removed it, creates no state and is ignored.
                if (!HostStates.TryGetValue(id, out var st))
                {
                    // A portal that is closed or no longer tracked opens no new window.
                    if (!Active.ContainsKey(id)) return;
                    // Drawn once per portal window from a tick-seeded generator; Next() returns a
                    // non-negative int.
                    st = new PortalState { Closing = false, CloseAt = 0f, Seed = new System.Random(unchecked((int)(DateTime.UtcNow.Ticks & 0x7fffffff))).Next() };
                    HostStates[id] = st;
                }

                // Unscaled time keeps the window the same length when the game's time scale
                // changes.
                float now = Time.unscaledTime;

                // The first request starts the window: arriving at now = 10.00 it sets CloseAt =
                // 10.35 and schedules the close; without a runner nothing closes the portal.
                if (!st.Closing)
                {
                    st.Closing = true;
                    st.CloseAt = now + RushWindowSeconds;
                    if (Juice.CursedHostRunner.Instance != null)
                        Juice.CursedHostRunner.Instance.StartCoroutine(CloseAfterDelay(id, st.CloseAt));
                }

                // With CloseAt = 10.35, actor 1 at 10.00 and actor 2 at 10.20 are approved, actor
                // 1 again at 10.30 is a duplicate, and a request at 10.40 is rejected, or finds no
                // state if the close already ran.
                if (now <= st.CloseAt && !st.Entrants.Contains(actor))
                {
                    st.Entrants.Add(actor);

                    // Only the approved actor receives the curse start, with the shared seed and
                    // the portal's position.
                    BeetleEventRouter.SendToActor(BeetleEventRouter.Ev.StartCurse, new object[] { st.Seed, at }, actor);
                    BeetlejuiceSyncedPlugin.Log.LogInfo($"[Portal] Approved entry for actor {actor} (portal {id}).");

                    // Sent to All, so the host hears it too; when not online the fallback plays it
                    // locally.
                    Raise(Ev.PortalEnterSound, new object[] { id, at }, ReceiverGroup.All);
                }
            }
            catch (Exception e)
            {
                BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] HostResolveEnter error: {e}");
            }
        }

        /// <summary>
        /// Polls each frame on unscaled time, matching the clock HostResolveEnter used for CloseAt.
        /// </summary>
        private static IEnumerator CloseAfterDelay(string id, float closeAt)
        {
            while (Time.unscaledTime < closeAt) yield return null;

            // The host removes its own copy without the close clip; others receive PortalDestroy
            // and play it first, while offline the fallback then finds no tracked entry and does
            // nothing.
            LocalDestroy(id);
            Raise(Ev.PortalDestroy, id, ReceiverGroup.Others);

            // Dropping the state after Active is cleared means later requests for this id stop at
            // the Active check.
            HostStates.Remove(id);
            BeetlejuiceSyncedPlugin.Log.LogInfo($"[Portal] Closed {id}");
        }

        private static void PlayEnterSoundLocal(string id, Vector3 at)
        {
            try
            {
                // Prefers the portal's own 3D source; if the portal is gone it falls back to a
                // one-shot at the given position, and it plays nothing while the clip is unloaded.
                if (Active.TryGetValue(id, out var go) && go != null)
                {
                    var src = FindOrCreateAudioSource(go);
                    if (PortalAudioLoader.EnterClip != null)
                    {
                        src.PlayOneShot(PortalAudioLoader.EnterClip);
                        return;
                    }
                }
                if (PortalAudioLoader.EnterClip != null)
                    AudioSource.PlayClipAtPoint(PortalAudioLoader.EnterClip, at, 1f);
            }
            catch (Exception e)
            {
                BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] PlayEnterSoundLocal error: {e}");
            }
        }

        /// <summary>
        /// Reuses any AudioSource already on the root, including the binder's ambient source with
        /// its 10 metre range, so one-shots take that source's settings whichever was created
        /// first.
        /// </summary>
        private static AudioSource FindOrCreateAudioSource(GameObject parent)
        {
            try
            {
                var src = parent.GetComponent<AudioSource>();
                if (src != null) return src;
                src = parent.AddComponent<AudioSource>();
                // Fully 3D with linear falloff, silent beyond 20 metres.
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 0.5f;
                src.maxDistance = 20f;
                src.playOnAwake = false;
                return src;
            }
            catch { return null; }
        }

        /// <summary>
        /// Started on the shared runner from OnEvent; it waits the clip length plus 0.02 scaled
        /// seconds before removing, and removes at once if the portal, source or clip is missing.
        /// </summary>
        private IEnumerator PlayCloseAndDestroy(string id)
        {
            if (Active.TryGetValue(id, out var go) && go != null)
            {
                var src = FindOrCreateAudioSource(go);
                if (PortalAudioLoader.CloseClip != null && src != null)
                {
                    try { src.PlayOneShot(PortalAudioLoader.CloseClip); }
                    catch (Exception ex) { BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] PlayOneShot error: {ex}"); }
                    yield return new WaitForSeconds(PortalAudioLoader.CloseClip.length + 0.02f);
                    LocalDestroy(id);
                    yield break;
                }
            }
            LocalDestroy(id);
        }
    }

    // Trigger script on the portal root; works with child trigger colliders.
    public class MazePortal : MonoBehaviour
    {
        /// <summary>
        /// Portal id set by CreateLocalPortal after the component is added; an empty id blocks all
        /// triggering.
        /// </summary>
        public string Id;
        private bool _armed = false;

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so arming happens one frame after
        /// creation.
        /// </summary>
        private IEnumerator Start()
        {
            // grace 1 frame helps avoid immediate retrigger on instantiate
            yield return null;
            _armed = true;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!_armed || string.IsNullOrEmpty(Id)) return;

            // We need reference to the *local* player to match (TriggerComponent may be on a child collider)
            Type pcType = AccessTools.TypeByName("PlayerController");
            if (pcType == null) return;

            Component pc = null;

            // Robust property/field resolution
            FieldInfo fInstance = AccessTools.Field(pcType, "instance") ?? AccessTools.Field(pcType, "Instance");
            Component cf = fInstance?.GetValue(null) as Component;
            if (cf != null) pc = cf;
            else
            {
                PropertyInfo pInstance = AccessTools.Property(pcType, "instance") ?? AccessTools.Property(pcType, "Instance");
                Component cp = pInstance?.GetValue(null, null) as Component;
                if (cp != null) pc = cp;
            }

            if (pc == null)
                pc = UnityEngine.Object.FindObjectOfType(pcType) as Component;

            if (pc == null) return;

            // Only react if the collider that entered IS the local player's transform OR is its child
            bool isLocal = other.transform == pc.transform || other.transform.IsChildOf(pc.transform);
            if (!isLocal) return;

            PortalEventRouter.RequestEnter(Id, transform.position);
            // Disarming after one request means this client sends at most one request per portal.
            _armed = false;
        }
    }

    // Visual bits
    public class PortalVisualBinder : MonoBehaviour
    {
        public string Id;
        private AudioSource _ambientSource;

        private void Awake()
        {
            try
            {
                // The prefab is cached by PortalAssetLoader; if it is missing the portal still has
                // its trigger and sound but no visual.
                var prefab = PortalAssetLoader.LoadPortalPrefab();
                if (prefab != null)
                {
                    var go = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
                    // Keeping world position means the visual stays at the root's pose while
                    // following it.
                    go.transform.SetParent(transform, true);
                    var spin = go.AddComponent<Juice.Spinner>();
                    spin.axis = Vector3.up;
                    spin.degPerSecond = 25f;
                    var bob = go.AddComponent<Juice.Bobbing>();
                    bob.amplitude = 0.1f;
                    bob.frequency = 1.1f;
                }
            }
            catch (Exception e)
            {
                BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] Visual bind failed: {e}");
            }
            // The shared runner is preferred and this object's own coroutine is the fallback.
            if (Juice.CursedHostRunner.Instance != null)
                Juice.CursedHostRunner.Instance.StartCoroutine(AttachAmbientSound());
            else
                StartCoroutine(AttachAmbientSound());
        }

        private IEnumerator AttachAmbientSound()
        {
            // Ensure audio clips are loaded once
            yield return PortalAudioLoader.EnsureLoadedCoroutine();

            try
            {
                // Without the ambient clip nothing is added and this portal stays silent between
                // events.
                if (PortalAudioLoader.AmbientClip != null)
                {
                    // An AudioSource already placed by FindOrCreateAudioSource is reused and
                    // overwritten with the looping ambient settings.
                    _ambientSource = gameObject.GetComponent<AudioSource>();
                    if (_ambientSource == null)
                        _ambientSource = gameObject.AddComponent<AudioSource>();
                    _ambientSource.clip = PortalAudioLoader.AmbientClip;
                    _ambientSource.loop = true;
                    _ambientSource.spatialBlend = 1f;
                    _ambientSource.rolloffMode = AudioRolloffMode.Linear;
                    _ambientSource.minDistance = 0.5f;
                    _ambientSource.maxDistance = 10f;
                    _ambientSource.playOnAwake = false;
                    _ambientSource.volume = 0.3f;
                    try { _ambientSource.Play(); } catch { }
                }
            }
            catch (Exception e)
            {
                BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] AttachAmbientSound error: {e}");
            }
        }

        /// <summary>
        /// Stops the loop explicitly when the portal is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (_ambientSource != null)
            {
                try { _ambientSource.Stop(); } catch { }
            }
        }
    }

    // Loads the portalbundle file next to the DLL and caches the prefab.
    internal static class PortalAssetLoader
    {
        private static AssetBundle _bundle;
        private static GameObject _cachedPortal;

        public static GameObject LoadPortalPrefab()
        {
            try
            {
                // After one success, the prefab is returned from cache with no further file or
                // bundle access.
                if (_cachedPortal != null) return _cachedPortal;
                if (_bundle == null)
                {
                    var dllDir = Path.GetDirectoryName(typeof(BeetlejuiceSyncedPlugin).Assembly.Location);
                    var flat = Path.Combine(dllDir, "portalbundle");
                    var nested = Path.Combine(dllDir, "Alranix", "portalbundle");
                    // The file next to the plugin DLL wins; the Alranix subfolder is the fallback,
                    // and a missing bundle is retried on every call.
                    var bundlePath = File.Exists(flat) ? flat : nested;

                    if (!File.Exists(bundlePath))
                    {
                        BeetlejuiceSyncedPlugin.Log.LogWarning($"[Portal] AssetBundle not found at {flat} or {nested}");
                        return null;
                    }

                    _bundle = AssetBundle.LoadFromFile(bundlePath);
                    if (_bundle == null)
                    {
                        BeetlejuiceSyncedPlugin.Log.LogWarning($"[Portal] Failed to load AssetBundle.");
                        return null;
                    }
                }

                // If the asset is missing the cache stays null, so the next call retries LoadAsset
                // from the already loaded bundle.
                _cachedPortal = _bundle.LoadAsset<GameObject>("portal"); // assetName: portal
                if (_cachedPortal == null)
                    BeetlejuiceSyncedPlugin.Log.LogWarning("[Portal] Prefab 'portal' not found in bundle.");

                return _cachedPortal;
            }
            catch (Exception e)
            {
                BeetlejuiceSyncedPlugin.Log.LogError($"[Portal] LoadPortalPrefab error: {e}");
                return null;
            }
        }
    }

    // Audio loader
    internal static class PortalAudioLoader
    {
        public static AudioClip AmbientClip;
        public static AudioClip EnterClip;
        /// <summary>
        /// Assigned the same clip as EnterClip by the loader below.
        /// </summary>
        public static AudioClip CloseClip;

        private static bool _loaded;
        private const string AmbientFile = "portal sound.ogg";
        private const string EnterFile = "inside.ogg";

        public static IEnumerator EnsureLoadedCoroutine()
        {
            if (_loaded) yield break;
            // Set before any file is read, so callers started while the first load is still
            // running return at once and see null clips until it completes.
            _loaded = true;

            // Falls back to an empty directory string, making the paths relative.
            var dllDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            var ambPath = Path.Combine(dllDir, AmbientFile);
            if (File.Exists(ambPath))
            {
                yield return LoadClipCoroutine(ambPath, clip => { AmbientClip = clip; });
            }
            else BeetlejuiceSyncedPlugin.Log.LogWarning($"[PortalAudio] Ambient file not found: {ambPath}");

            var inPath = Path.Combine(dllDir, EnterFile);
            if (File.Exists(inPath))
            {
                yield return LoadClipCoroutine(inPath, clip =>
                {
                    EnterClip = clip;
                    // One file serves as both the enter and the close sound.
                    CloseClip = clip;
                });
            }
            else BeetlejuiceSyncedPlugin.Log.LogWarning($"[PortalAudio] Enter/Close file not found: {inPath}");
        }

        private static IEnumerator LoadClipCoroutine(string fullPath, Action<AudioClip> onLoaded)
        {
            // Backslashes become forward slashes and a file scheme prefix is added so
            // UnityWebRequest can read the local file.
            string url = "file:///" + fullPath.Replace("\\", "/");
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();

                // On a transport or HTTP error the callback gets null, leaving the clip
                // unassigned.
                if (req.isNetworkError || req.isHttpError)
                {
                    BeetlejuiceSyncedPlugin.Log.LogWarning($"[PortalAudio] Failed loading '{fullPath}': {req.error}");
                    onLoaded?.Invoke(null);
                    yield break;
                }

                AudioClip clip = null;
                try
                {
                    clip = DownloadHandlerAudioClip.GetContent(req);
                }
                catch (Exception ex)
                {
                    BeetlejuiceSyncedPlugin.Log.LogError($"[PortalAudio] GetContent error: {ex}");
                }

                // The name is set only to label the clip; a null from GetContent is passed on
                // unchanged.
                if (clip != null) clip.name = "PortalAudio_" + Path.GetFileName(fullPath);
                onLoaded?.Invoke(clip);
            }
        }
    }
}
