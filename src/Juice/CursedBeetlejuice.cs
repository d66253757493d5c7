/*
 * Builds a client-side maze curse high above a position sent by the host, moves the local player
 * into it, and later removes it and moves the player back. StartNetworked and EndNetworked start
 * coroutines on CursedHostRunner.Instance. The start path builds the seeded maze, floor, roof,
 * exit trigger, portal effect, ambience cubes and red patrolling cubes, then waits a frame and a
 * physics step before teleporting the player onto the start cell. The static fields of
 * CurseManager hold the built objects and the saved map state that the end path destroys and
 * restores. Because every random choice in MazeGenerator comes from the passed seed, the same seed
 * and size settings give the same layout on every client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using Alranix.JuiceSynced;
using Photon.Pun;
using Photon.Realtime;

namespace Juice
{
    public static class CursedBeetlejuice
    {
        /// <summary>
        /// All curse state is static, so each client runs at most one curse at a time; active
        /// guards StartNetworked, and the GameObject fields are exactly what CleanupMaze destroys.
        /// </summary>
        internal static class CurseManager
        {
            /// <summary>
            /// Keep these odd: MazeGenerator rounds an even size up to the next odd one, but the
            /// floor, roof and ambience bounds are sized from these fields directly, so an even
            /// value would leave them one cell smaller than the walls.
            /// </summary>
            public static int mazeWidth = 13;
            public static int mazeHeight = 13;
            public static float cellSize = 3f;
            public static float wallHeight = 3f;
            public static float wallThickness = 0.25f;
            /// <summary>
            /// Chance from 0 to 1 that a carving step tries the direction of the previous step
            /// first; higher values give longer straight corridors.
            /// </summary>
            public static float corridorBias = 0.7f;
            /// <summary>
            /// Vertical distance of the maze above the host's center; the maze is built this far up
            /// rather than inside the existing map.
            /// </summary>
            public static float mazeYOffset = 1500f;
            /// <summary>
            /// When true, DisableMap runs after the teleport and RestoreMap undoes it at the end.
            /// </summary>
            public static bool hideRealMap = false;

            /// <summary>
            /// These four lists are parallel: index i of a state list holds the enabled flag that
            /// the object at index i of the matching object list had before DisableMap turned it
            /// off.
            /// </summary>
            private static readonly List<Renderer> disabledRenderers = new List<Renderer>();
            private static readonly List<Collider> disabledColliders = new List<Collider>();
            private static readonly List<bool> renderersEnabledState = new List<bool>();
            private static readonly List<bool> collidersEnabledState = new List<bool>();

            /// <summary>
            /// Set as the first step of StartCurseCoroutine and cleared as the last step of
            /// EndCurseCoroutine.
            /// </summary>
            private static bool active = false;
            /// <summary>
            /// Holds the host's center rather than this player's own position, so every client is
            /// returned to the same point.
            /// </summary>
            private static Vector3 savedPlayerPos = Vector3.zero;
            private static GameObject mazeParent = null;
            private static GameObject exitTriggerObj = null;
            private static GameObject exitFxObj = null;
            private static GameObject ambienceParent = null;

            /// <summary>
            /// Each client must receive the same seed and center for the mazes to match across
            /// clients.
            /// </summary>
            public static void StartNetworked(int seed, Vector3 centerFromHost)
            {
                if (active)
                {
                    BeetlejuiceSyncedPlugin.Log.LogWarning("[Cursed] Already active, ignoring start.");
                    return;
                }
                // StartCoroutine runs the coroutine at once up to its first yield, so active is
                // already true when this returns, and a second call in the same frame is ignored.
                CursedHostRunner.Instance.StartCoroutine(StartCurseCoroutine(seed, centerFromHost));
            }

            /// <summary>
            /// Even when no curse is active, the teardown runs directly, which makes repeated end
            /// requests harmless: cleanup skips destroyed objects and restore works on empty lists.
            /// </summary>
            public static void EndNetworked()
            {
                if (!active)
                {
                    CleanupMaze();
                    RestoreMap();
                    return;
                }
                CursedHostRunner.Instance.StartCoroutine(EndCurseCoroutine());
            }

            /// <summary>
            /// Returns the first shader name that Shader.Find resolves, trying them in order, and
            /// falls back to the built-in Standard shader when none resolve.
            /// </summary>
            private static Shader SafeFindShader(params string[] names)
            {
                foreach (var n in names)
                {
                    var s = Shader.Find(n);
                    if (s != null) return s;
                }
                return Shader.Find("Standard");
            }

            private static Material NewMat(params string[] preferred)
            {
                return new Material(SafeFindShader(preferred));
            }

            /// <summary>
            /// The order matters: build the geometry, yield so physics takes in the new colliders,
            /// place the player by raycast, and only then arm the exit trigger and spawn the moving
            /// objects.
            /// </summary>
            private static IEnumerator StartCurseCoroutine(int seed, Vector3 centerFromHost)
            {
                active = true;
                savedPlayerPos = centerFromHost;
                BeetlejuiceSyncedPlugin.Log.LogInfo("[Cursed] Triggered (synced).");

                // With the default offset, a host center of (10, 2, 5) gives a maze center of (10,
                // 1502, 5), which is the floor surface level.
                var mazeCenter = centerFromHost + Vector3.up * mazeYOffset;

                mazeParent = new GameObject("CursedMaze_ClientOnly");
                var gen = mazeParent.AddComponent<MazeGenerator>();
                gen.width = mazeWidth;
                gen.height = mazeHeight;
                gen.cellSize = cellSize;
                gen.wallHeight = wallHeight;
                gen.wallThickness = wallThickness;
                gen.corridorBias = corridorBias;
                // The seed must be set before GenerateMaze; without it the generator seeds itself
                // from UnityEngine.Random and clients would disagree.
                gen.SetDeterministicSeed(seed);
                gen.GenerateMaze(mazeCenter);

                var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                floor.name = "CursedMaze_Floor";
                floor.transform.SetParent(mazeParent.transform, true);
                // With 13 cells of size 3 this is 39 by 39 world units, the same span the
                // generator's walls cover.
                float mazeWidthWorld = mazeWidth * cellSize;
                float mazeHeightWorld = mazeHeight * cellSize;
                float floorThickness = 0.6f;
                // The cube is centered half its thickness below mazeCenter.y, so its top face is
                // flush with the level the walls stand on.
                floor.transform.position = new Vector3(mazeCenter.x, mazeCenter.y - floorThickness * 0.5f, mazeCenter.z);
                floor.transform.localScale = new Vector3(mazeWidthWorld, floorThickness, mazeHeightWorld);

                var fr = floor.GetComponent<Renderer>();
                if (fr != null) { fr.material = NewMat("Standard"); fr.material.color = Color.gray; fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; fr.receiveShadows = false; }

                var roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
                roof.name = "CursedMaze_Roof";
                roof.transform.SetParent(mazeParent.transform, true);
                float roofThick = 0.5f;
                // The roof's bottom face sits at wall height: with wallHeight 3 and thickness 0.5
                // its center is 3.25 above the floor and its top is 3.5 above it.
                float roofY = mazeCenter.y + wallHeight + roofThick * 0.5f;
                roof.transform.position = new Vector3(mazeCenter.x, roofY, mazeCenter.z);
                roof.transform.localScale = new Vector3(mazeWidthWorld, roofThick, mazeHeightWorld);

                var rr = roof.GetComponent<Renderer>();
                if (rr != null) { rr.material = NewMat("Unlit/Color", "Sprites/Default", "Standard"); rr.material.color = new Color(0.05f, 0.05f, 0.08f, 1f); rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rr.receiveShadows = false; }

                // One frame and one fixed step give the new floor and wall colliders time to enter
                // the physics scene before the raycast below relies on them.
                yield return null;
                yield return new WaitForFixedUpdate();

                var start = gen.GetStartPosition();
                var teleportFrom = start + Vector3.up * 3f;
                // The cast starts 3.5 above the floor (0.5 from GetStartPosition plus 3), reaches
                // 10 units down on all layers and ignores triggers; on a hit the player is placed
                // 0.2 above the surface, otherwise at the unadjusted point.
                if (Physics.Raycast(teleportFrom, Vector3.down, out RaycastHit hit, 10f, ~0, QueryTriggerInteraction.Ignore))
                    teleportFrom = hit.point + Vector3.up * 0.2f;
                SafeTeleportLocalPlayer(teleportFrom);

                if (hideRealMap) DisableMap();

                exitTriggerObj = new GameObject("CursedMazeExitTrigger");
                exitTriggerObj.transform.position = gen.GetExitPosition();
                var box = exitTriggerObj.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // For a cell size of 3 the box is 2.7 wide and deep, slightly smaller than the
                // cell, and 2.5 tall.
                box.size = new Vector3(cellSize * 0.9f, 2.5f, cellSize * 0.9f);
                var trigger = exitTriggerObj.AddComponent<ExitTrigger>();
                trigger.Setup(() =>
                {
                    BeetlejuiceSyncedPlugin.Log.LogInfo("[Cursed] Exit reached, asking host to end.");
                    // In a Photon room only the master client receives the escape event; offline
                    // the event goes to All, and the actor number falls back to -1 when there is
                    // no local player.
                    var recv = PhotonNetwork.InRoom ? ReceiverGroup.MasterClient : ReceiverGroup.All;
                    BeetleEventRouter.Raise(BeetleEventRouter.Ev.PlayerEscaped, PhotonNetwork.LocalPlayer?.ActorNumber ?? -1, recv);
                });

                // FX
                exitFxObj = BuildExitPortalFX(gen.GetExitPosition(), cellSize);
                exitFxObj.transform.SetParent(mazeParent.transform, true);

                // Ambience cubes
                ambienceParent = new GameObject("CursedMaze_Ambience");
                ambienceParent.transform.SetParent(mazeParent.transform, true);
                // The height passed is 0.35 above the roof center, and SpawnFloatingCubes adds 0.5
                // more, so with default sizes the cubes float 4.1 above the floor, over the roof.
                // The XOR gives this helper a random stream that differs from the maze's but is
                // still the same on every client.
                SpawnFloatingCubes(ambienceParent.transform, mazeCenter, mazeWidthWorld, mazeHeightWorld, roofY + 0.35f, 10, seed ^ 0x5EED);

                // --- Hazards ---
                var hazardParent = new GameObject("CursedMaze_Hazards");
                hazardParent.transform.SetParent(mazeParent.transform, true);
                // Hazards are parented under mazeParent, so CleanupMaze removes them when it
                // destroys that object.
                SpawnPatrollingHazards(hazardParent.transform, gen, seed, 2, 6);
            }

            // ----------------- HAZARD HELPERS -----------------
            private static void SpawnPatrollingHazards(Transform parent, MazeGenerator gen, int seed, int min, int max)
            {
                // Seeding from the shared seed makes the hazard count, start cells and speeds
                // match on every client.
                var rng = new System.Random(seed ^ 0xDEAD);
                // Random.Next excludes its upper bound, so max + 1 yields 2 to 6 inclusive for the
                // arguments used; the clamp keeps the count within 2 to 6 even for other
                // arguments.
                int count = Mathf.Clamp(rng.Next(min, max + 1), 2, 6);

                for (int i = 0; i < count; i++)
                {
                    // Pick a random open cell
                    Vector2Int cell;
                    int safety = 0;
                    // Draws cells until one is carved; the loop stops after 500 draws and then
                    // uses the last cell drawn.
                    do {
                        cell = new Vector2Int(rng.Next(gen.Width), rng.Next(gen.Height));
                        safety++;
                        if (safety > 500) break;
                    } while (!gen.IsOpen(cell.x, cell.y));

                    // Placed 1 unit above the cell center, roughly at player height, so the
                    // trigger can overlap a standing player.
                    Vector3 basePos = gen.GetCellCenter(cell.x, cell.y) + Vector3.up * 1.0f;

                    var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cube.name = $"CursedHazard_{i}";
                    cube.transform.SetParent(parent, true);
                    cube.transform.position = basePos;
                    cube.transform.localScale = Vector3.one * 0.8f;

                    var r = cube.GetComponent<Renderer>();
                    if (r != null) { r.material = NewMat("Unlit/Color", "Standard"); r.material.color = Color.red; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }

                    // A primitive cube always comes with a BoxCollider; making it a trigger lets
                    // the hazard pass through players and fire OnTriggerEnter instead of pushing
                    // them.
                    var col = cube.GetComponent<Collider>(); col.isTrigger = true;
                    cube.AddComponent<HazardKiller>();

                    var mover = cube.AddComponent<HazardMover>();
                    mover.gen = gen;
                    mover.startCell = cell;
                    // Speed falls between 1.5 and 2.0 units per second.
                    mover.speed = 1.5f + (float)rng.NextDouble() * 0.5f;
                }
            }

            /// <summary>
            /// Fires for a collider of the local player tagged Player or named with Avatar; the kill
            /// is done through ChatManager on this client.
            /// </summary>
            internal class HazardKiller : MonoBehaviour
            {
                /// <summary>
                /// Each client reacts only to its own player's collider, so every client applies
                /// the kill to its own player; any exception is logged rather than allowed to leave
                /// the physics callback.
                /// </summary>
                private void OnTriggerEnter(Collider other)
                {
                    try
                    {
                        if ((other.CompareTag("Player") || other.name.Contains("Avatar", StringComparison.OrdinalIgnoreCase)) && IsLocalPlayerObject(other.transform))
                        {
                            // Falls back to searching the scene, including inactive objects, when
                            // the static instance is not set.
                            var chat = ChatManager.instance ?? UnityEngine.Object.FindObjectOfType<ChatManager>(true);
                            if (chat != null)
                            {
                                chat.PossessSelfDestruction();
                                BeetlejuiceSyncedPlugin.Log.LogInfo("[CursedHazard] Player killed by cube.");
                            }
                            else
                            {
                                BeetlejuiceSyncedPlugin.Log.LogWarning("[CursedHazard] ChatManager instance missing; couldn’t kill player.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        BeetlejuiceSyncedPlugin.Log.LogError($"[CursedHazard] Kill trigger error: {e}");
                    }
                }
            }

            /// <summary>
            /// Walks a hazard from cell to open neighboring cell on a timer; one step lasts
            /// cellSize / speed seconds and the cell bookkeeping advances when a step is chosen,
            /// not when it finishes.
            /// </summary>
            internal class HazardMover : MonoBehaviour
            {
                public MazeGenerator gen;
                public Vector2Int startCell;
                public float speed = 2f;
                private Vector2Int currentCell;
                private Vector2Int previousCell;
                private float moveTimer;
                private Vector2Int targetDir;
                private System.Random rng;

                private void Start()
                {
                    currentCell = startCell;
                    previousCell = startCell;
                    // Seeded from time and position rather than the shared seed, so the walk is
                    // not reproduced across clients, and two hazards started in the same frame
                    // still get different streams.
                    rng = new System.Random((int)(Time.time * 1000 + transform.position.x + transform.position.z));
                    PickNewDirection();
                }

                private void Update()
                {
                    // When the timer runs out, the cube snaps to the center of currentCell, which
                    // PickNewDirection already advanced, and this removes any drift before the
                    // next step starts.
                    moveTimer -= Time.deltaTime;
                    if (moveTimer <= 0f)
                    {
                        transform.position = gen.GetCellCenter(currentCell.x, currentCell.y) + Vector3.up * 1.0f;
                        PickNewDirection();
                    }
                    else
                    {
                        Vector2Int target = currentCell + targetDir;
                        Vector3 targetPos = gen.GetCellCenter(target.x, target.y) + Vector3.up * 1.0f;
                        transform.position = Vector3.MoveTowards(transform.position, targetPos, speed * Time.deltaTime);
                    }
                }

                private void PickNewDirection()
                {
                    // Neighbors4 returns only carved cells, so hazards stay inside the corridors;
                    // a cell with no open neighbor leaves the direction and timer unchanged.
                    var neighbors = gen.Neighbors4(currentCell).ToList();
                    if (neighbors.Count == 0) return;

                    // Try not to backtrack instantly
                    if (neighbors.Count > 1)
                        neighbors.Remove(previousCell);

                    // Removing previousCell when another choice exists stops the cube from turning
                    // straight back except at dead ends; Remove does nothing if previousCell is
                    // not in the list.
                    Vector2Int next = neighbors[rng.Next(neighbors.Count)];
                    targetDir = next - currentCell;
                    // For example, a cell size of 3 and a speed of 1.5 give 2 seconds per step.
                    moveTimer = gen.CellSize / speed;
                    previousCell = currentCell;
                    currentCell = next;
                }
            }

            /// <summary>
            /// Runs as a coroutine only to mirror the start path; it finishes within the frame it
            /// starts.
            /// </summary>
            private static IEnumerator EndCurseCoroutine()
            {
                BeetlejuiceSyncedPlugin.Log.LogInfo("[Cursed] Restoring world (synced).");
                CleanupMaze();
                RestoreMap();
                SafeTeleportLocalPlayer(savedPlayerPos);
                active = false;
                yield break;
            }

            /// <summary>
            /// Destroy is deferred to the end of the frame, and each field is nulled so a later
            /// call skips it. Destroying mazeParent also takes its children: the floor, roof,
            /// walls, portal effect, ambience and hazards.
            /// </summary>
            private static void CleanupMaze()
            {
                if (exitTriggerObj) UnityEngine.Object.Destroy(exitTriggerObj);
                exitTriggerObj = null;
                if (exitFxObj) UnityEngine.Object.Destroy(exitFxObj);
                exitFxObj = null;
                if (ambienceParent) UnityEngine.Object.Destroy(ambienceParent);
                ambienceParent = null;
                if (mazeParent) UnityEngine.Object.Destroy(mazeParent);
                mazeParent = null;
            }

            /// <summary>
            /// When no Map root is found, every renderer and collider in the scene is disabled
            /// except the maze's own objects, matched by name, and the local player's.
            /// </summary>
            private static void DisableMap()
            {
                // Uses reflection to find a type named Map and reads its static Instance property,
                // which can be a component or a GameObject; if either lookup fails, the scene-wide
                // search below is used.
                GameObject root = null;
                var mapType = AccessTools.TypeByName("Map");
                if (mapType != null)
                {
                    var prop = AccessTools.Property(mapType, "Instance");
                    var obj = prop?.GetValue(null, null) as UnityEngine.Object;
                    if (obj is Component c) root = c.gameObject;
                    else if (obj is GameObject go) root = go;
                }

                IEnumerable<Renderer> renderers;
                IEnumerable<Collider> colliders;
                if (root != null)
                {
                    renderers = root.GetComponentsInChildren<Renderer>(true);
                    colliders = root.GetComponentsInChildren<Collider>(true);
                }
                else
                {
                    // The maze's own objects and the local player are filtered out so the player
                    // can still see, stand on and walk through the maze.
                    renderers = UnityEngine.Object.FindObjectsOfType<Renderer>(true).Where(r => !IsOurTempObject(r.gameObject) && !IsLocalPlayerObject(r.transform));
                    colliders = UnityEngine.Object.FindObjectsOfType<Collider>(true).Where(c => !IsOurTempObject(c.gameObject) && !IsLocalPlayerObject(c.transform));
                }

                // Clearing first means a second DisableMap call replaces the saved states with the
                // states at that time, which are already disabled for objects turned off by the
                // first call.
                disabledRenderers.Clear(); disabledColliders.Clear();
                renderersEnabledState.Clear(); collidersEnabledState.Clear();

                // Each state is saved before the object is switched off, so RestoreMap brings back
                // objects that were already off as off.
                foreach (var r in renderers) { disabledRenderers.Add(r); renderersEnabledState.Add(r.enabled); r.enabled = false; }
                foreach (var c in colliders) { disabledColliders.Add(c); collidersEnabledState.Add(c.enabled); c.enabled = false; }
            }

            private static void RestoreMap()
            {
                // Objects destroyed in the meantime test false under Unity's null check and are
                // skipped; the lists are cleared afterwards, so a second restore does nothing.
                for (int i = 0; i < disabledRenderers.Count; i++) if (disabledRenderers[i]) disabledRenderers[i].enabled = renderersEnabledState[i];
                for (int i = 0; i < disabledColliders.Count; i++) if (disabledColliders[i]) disabledColliders[i].enabled = collidersEnabledState[i];
                disabledRenderers.Clear(); disabledColliders.Clear();
                renderersEnabledState.Clear(); collidersEnabledState.Clear();
            }

            /// <summary>
            /// Name checks must match the names given in this file; ambience cubes and exit portal
            /// parts are caught through their parent.
            /// </summary>
            private static bool IsOurTempObject(GameObject go)
            {
                // A destroyed or null object is not counted as one of ours.
                if (!go) return false;
                if (go.name.StartsWith("CursedMaze_", StringComparison.Ordinal)) return true;
                if (go.name.StartsWith("CursedWall_", StringComparison.Ordinal)) return true;
                if (go.name == "CursedMaze_Floor") return true;
                if (go.name == "CursedMaze_Roof") return true;
                if (go.name == "CursedMazeExitTrigger") return true;
                if (go.name == "CursedPortalFX") return true;
                if (go.name == "CursedMaze_Ambience") return true;
                if (go.name.StartsWith("CursedHazard_", StringComparison.Ordinal)) return true;
                // Walks up the parent chain, so anything placed under a named maze object counts
                // as one of ours.
                return go.transform.parent != null && IsOurTempObject(go.transform.parent.gameObject);
            }

            /// <summary>
            /// True for the local player controller's object, its avatar and what lies under them.
            /// </summary>
            private static bool IsLocalPlayerObject(Transform t)
            {
                // When no player controller is found, nothing counts as the local player, which
                // also turns off the hazard's kill check.
                var pc = SafeGetLocalPlayerController();
                if (pc == null) return false;
                // The avatar is read by reflection from a field named playerAvatar, so it is
                // checked separately in case it is not under the controller's transform.
                var avatar = AccessTools.Field(pc.GetType(), "playerAvatar")?.GetValue(pc) as Component;
                return t.IsChildOf(pc.transform) || (avatar != null && t.IsChildOf(avatar.transform));
            }

            /// <summary>
            /// Tries a static field named instance or Instance, then a property with those names,
            /// and finally a scene search; returns null if the PlayerController type cannot be
            /// found.
            /// </summary>
            public static Component SafeGetLocalPlayerController()
            {
                var pcType = AccessTools.TypeByName("PlayerController");
                if (pcType == null) return null;
                var singletonField = AccessTools.Field(pcType, "instance") ?? AccessTools.Field(pcType, "Instance");
                var singleton = singletonField?.GetValue(null) as Component;
                if (singleton != null) return singleton;
                var singletonProp = AccessTools.Property(pcType, "instance") ?? AccessTools.Property(pcType, "Instance");
                var singleton2 = singletonProp?.GetValue(null, null) as Component;
                if (singleton2 != null) return singleton2;
                return UnityEngine.Object.FindObjectOfType(pcType) as Component;
            }

            /// <summary>
            /// Does nothing when no local controller is found, so the player stays put and the
            /// curse carries on.
            /// </summary>
            private static void SafeTeleportLocalPlayer(Vector3 pos)
            {
                var pc = SafeGetLocalPlayerController();
                if (pc == null) return;

                // An enabled CharacterController overrides direct changes to the transform
                // position, so it is turned off around the move and turned back on afterwards.
                var cc = pc.GetComponent<CharacterController>();
                if (cc) cc.enabled = false;

                pc.transform.position = pos;

                var avatarField = AccessTools.Field(pc.GetType(), "playerAvatar");
                var avatar = avatarField?.GetValue(pc) as Component;
                // The avatar is moved to the same point in case it is not a child of the
                // controller and would otherwise be left behind.
                if (avatar != null) avatar.transform.position = pos;

                if (cc) cc.enabled = true;
            }

            /// <summary>
            /// Returns a root placed at the exit. Every part is parented with local coordinates, so
            /// the bob and spin components on the root and ring carry the whole effect.
            /// </summary>
            private static GameObject BuildExitPortalFX(Vector3 position, float cell)
            {
                var root = new GameObject("CursedPortalFX");
                root.transform.position = position;

                // Gentle vertical bob for the whole FX
                var bob = root.AddComponent<Bobbing>();
                bob.amplitude = 0.10f;
                bob.frequency = 1.25f;

                // Ring
                var ringGO = new GameObject("CursedPortalRing");
                ringGO.transform.SetParent(root.transform, false);
                var lr = ringGO.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.loop = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.material = NewMat("Sprites/Default", "Unlit/Color", "Legacy Shaders/Particles/Alpha Blended", "Standard");
                var col = new Color(0.65f, 0.20f, 0.95f, 0.90f);
                lr.startColor = col;
                lr.endColor = col;
                lr.positionCount = 64;

                // The ring radius is 45% of the cell size, 1.35 for a cell of 3, so it fits inside
                // the 2.7-wide exit trigger.
                float r = cell * 0.45f;
                for (int i = 0; i < 64; i++)
                {
                    // The 64 points are evenly spaced by angle and lie flat in the XZ plane; loop
                    // joins the last point to the first.
                    float a = (i / 64f) * Mathf.PI * 2f;
                    lr.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                }
                var spin = ringGO.AddComponent<Spinner>();
                spin.axis = Vector3.up;
                spin.degPerSecond = 60f;

                // Pulsing ring width
                var pulse = ringGO.AddComponent<PulsingWidth>();
                pulse.lr = lr; pulse.baseWidth = 0.06f; pulse.amplitude = 0.03f; pulse.frequency = 2f;
                pulse.cellSize = cell;

                // Random sparks that move around only slightly
                var partsGO = new GameObject("CursedPortalParticles");
                partsGO.transform.SetParent(root.transform, false);
                var ps = partsGO.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.loop = true;
                main.duration = 2.5f;
                main.startLifetime = 1.5f;
                main.startSpeed = 0.2f;
                main.startSize = new ParticleSystem.MinMaxCurve(cell * 0.08f, cell * 0.16f);
                main.startColor = new Color(0.80f, 0.3f, 1f, 0.75f);
                // World simulation space leaves emitted sparks where they spawned instead of
                // having them follow the bobbing root.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emission = ps.emission;
                emission.rateOverTime = 80f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Donut;
                // With r = 1.35 the donut's ring radius is about 1.22 and its tube radius about
                // 0.20, so sparks appear close to the visible ring.
                shape.radius = r * 0.9f;
                shape.donutRadius = r * 0.15f;

                // Inner glowing disk
                var faceGO = GameObject.CreatePrimitive(PrimitiveType.Quad);
                faceGO.name = "CursedPortalFace";
                faceGO.transform.SetParent(root.transform, false);
                faceGO.transform.localPosition = Vector3.up * 0.02f;
                // A Quad faces along Z, so rotating it 90 degrees about X lays it flat over the
                // exit; its width of 1.6 r is 2.16 for a cell of 3.
                faceGO.transform.localRotation = Quaternion.Euler(90, 0, 0);
                faceGO.transform.localScale = new Vector3(r * 1.6f, r * 1.6f, 1f);
                var f = faceGO.GetComponent<Renderer>();
                // The quad's MeshCollider is removed at once so the disk does not block the player
                // or the trigger below it.
                GameObject.DestroyImmediate(faceGO.GetComponent<Collider>());
                if (f) { f.material = NewMat("Unlit/Color", "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Standard"); f.material.color = new Color(0.4f, 0f, 0.6f, 0.6f); f.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; f.receiveShadows = false; }
                var spinFace = faceGO.AddComponent<Spinner>();
                spinFace.axis = Vector3.forward;
                spinFace.degPerSecond = -30f;

                // Add a small light to make it feel mysterious
                var lightGO = new GameObject("CursedPortalLight");
                lightGO.transform.SetParent(root.transform, false);
                lightGO.transform.localPosition = Vector3.up * 0.6f;
                var lt = lightGO.AddComponent<Light>();
                lt.type = LightType.Point;
                // A range of twice the radius, 2.7 for a cell of 3, keeps the light mostly within
                // the exit cell and its walls.
                lt.range = r * 2f;
                lt.intensity = 1.2f;
                lt.color = new Color(0.8f, 0.4f, 1f);

                return root;
            }

            /// <summary>
            /// Positions, sizes and colors come from the passed seed and match on every client; the
            /// drift direction and speed come from UnityEngine.Random in SlowDrift and do not.
            /// </summary>
            private static void SpawnFloatingCubes(Transform parent, Vector3 center, float totalW, float totalH, float y, int count, int seed)
            {
                var rng = new System.Random(seed);
                for (int i = 0; i < count; i++)
                {
                    var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cube.name = $"CursedAmbienceCube_{i}";
                    cube.transform.SetParent(parent, true);

                    // random point inside maze bounds at a fixed height
                    float rx = center.x - totalW * 0.5f + (float)rng.NextDouble() * totalW;
                    // Each coordinate is uniform across the full maze span: for a center x of 0
                    // and a width of 39 the range is -19.5 up to 19.5.
                    float rz = center.z - totalH * 0.5f + (float)rng.NextDouble() * totalH;
                    cube.transform.position = new Vector3(rx, y + 0.5f, rz);
                    // Sizes run from 0.3 to 0.6.
                    cube.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 0.6f, (float)rng.NextDouble());

                    var r = cube.GetComponent<Renderer>();
                    if (r != null)
                    {
                        r.material = NewMat("Unlit/Color", "Sprites/Default", "Standard");
                        bool red = rng.NextDouble() > 0.5;
                        r.material.color = red ? new Color(0.95f, 0.10f, 0.10f, 1f) : new Color(0.10f, 0.95f, 0.10f, 1f);
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        r.receiveShadows = false;
                    }

                    // Remove collider to make them immaterial
                    var col = cube.GetComponent<Collider>();
                    // DestroyImmediate removes the collider in this same frame, so the cube never
                    // blocks anything, even for one physics step.
                    if (col) UnityEngine.Object.DestroyImmediate(col);

                    // Slow drift and a gentle bob
                    var drift = cube.AddComponent<SlowDrift>();
                    drift.boundsCenter = center;
                    // The Y size of 0 is not used by the wrapping, which works only on X and Z, so
                    // the cube's height is left to its own movement.
                    drift.boundsSize = new Vector3(totalW, 0f, totalH);
                }
            }

            // Each cube picks a random direction and wraps around the maze bounds
            private class SlowDrift : MonoBehaviour
            {
                public Vector3 boundsCenter;
                public Vector3 boundsSize;
                private Vector3 dir;
                private float speed;

                private void Start()
                {
                    var d = UnityEngine.Random.insideUnitSphere;
                    // The Y part is dropped before normalizing so the drift stays horizontal.
                    dir = new Vector3(d.x, 0f, d.z).normalized;
                    speed = UnityEngine.Random.Range(0.15f, 0.35f);
                    // Add a little spinner/bob for flavor
                    var spin = gameObject.AddComponent<Spinner>(); spin.degPerSecond = UnityEngine.Random.Range(10f, 30f);
                    var bob = gameObject.AddComponent<Bobbing>(); bob.amplitude = 0.08f; bob.frequency = UnityEngine.Random.Range(0.8f, 1.6f);
                }

                private void Update()
                {
                    transform.position += dir * speed * Time.deltaTime;

                    // Wrap horizontally inside bounds
                    Vector3 min = boundsCenter - boundsSize * 0.5f;
                    Vector3 max = boundsCenter + boundsSize * 0.5f;
                    Vector3 p = transform.position;
                    // Leaving one side moves the cube straight to the opposite edge: with a center
                    // of 0 and a width of 39, x = 19.6 becomes -19.5.
                    if (p.x < min.x) p.x = max.x; else if (p.x > max.x) p.x = min.x;
                    if (p.z < min.z) p.z = max.z; else if (p.z > max.z) p.z = min.z;
                    transform.position = p;
                }
            }

            /// <summary>
            /// The callback always runs exactly once with a clip or null (missing file, request
            /// error, or decode failure), unless the callback itself is null, in which case nothing
            /// is loaded.
            /// </summary>
            private static IEnumerator LoadOggClip(string fileName, Action<AudioClip?> onLoaded)
            {
                if (onLoaded == null) yield break;

                // The file is looked up next to the plugin assembly; when the assembly has no
                // location the directory falls back to an empty string.
                string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string oggPath = Path.Combine(dllDir, fileName);
                if (!File.Exists(oggPath))
                {
                    BeetlejuiceSyncedPlugin.Log.LogWarning($"[Cursed] OGG not found: {oggPath}");
                    onLoaded(null);
                    yield break;
                }

                string url = "file:///" + oggPath.Replace("\\", "/");
                using (var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS))
                {
                    yield return req.SendWebRequest();

                    if (req.isNetworkError || req.isHttpError)
                    {
                        BeetlejuiceSyncedPlugin.Log.LogWarning($"[Cursed] Failed loading clip '{fileName}': {req.error}");
                        onLoaded(null);
                        yield break;
                    }

                    AudioClip? clip = null;
                    try
                    {
                        // GetContent can throw on data it cannot decode; the error is logged and
                        // the callback receives null.
                        clip = DownloadHandlerAudioClip.GetContent(req);
                    }
                    catch (Exception e)
                    {
                        BeetlejuiceSyncedPlugin.Log.LogError($"[Cursed] GetContent error: {e}");
                    }

                    // The using block disposes the request after the callback has run.
                    if (clip != null) clip.name = "CursedClip_" + fileName;
                    onLoaded(clip);
                }
            }
        }

        /// <summary>
        /// Carves a perfect maze by depth-first backtracking on a grid where open cells sit at odd
        /// coordinates and the cells between them are opened as passages; every other cell becomes
        /// a wall cube under this object.
        /// </summary>
        internal class MazeGenerator : MonoBehaviour
        {
            public int width = 13;
            public int height = 13;
            public float cellSize = 3f;
            public float wallHeight = 3f;
            public float wallThickness = 0.25f;
            public float corridorBias = 0.7f;

            /// <summary>
            /// True means open floor; it stays null until GenerateMaze runs, and IsOpen reports
            /// false until then.
            /// </summary>
            private bool[,] carved = null;
            private Vector2Int startCell;
            private Vector2Int exitCell;
            /// <summary>
            /// Sign vector of the last successful carve, such as (1, 0); it persists across loop
            /// turns and biases the next step, and is zero after a dead end.
            /// </summary>
            private Vector2Int lastDir = Vector2Int.zero;
            private System.Random rng = null;

            public int Width => width;
            public int Height => height;
            public float CellSize => cellSize;

            public void SetDeterministicSeed(int seed) => rng = new System.Random(seed);

            public void GenerateMaze(Vector3 center)
            {
                // Odd sizes keep the outer row and column solid wall: for width 13, carved odd
                // cells run from 1 to 11 and cells 0 and 12 stay walls.
                if (width % 2 == 0) width++;
                if (height % 2 == 0) height++;

                carved = new bool[width, height];
                // With no seed set, the maze is random and will not match other clients.
                if (rng == null) rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));

                Stack<Vector2Int> stack = new Stack<Vector2Int>();
                // Carving starts at (1, 1), which later becomes the start cell.
                Vector2Int current = new Vector2Int(1, 1);
                carved[current.x, current.y] = true;
                stack.Push(current);

                var baseDirs = new Vector2Int[]
                {
                    new Vector2Int(2, 0), new Vector2Int(-2, 0),
                    new Vector2Int(0, 2), new Vector2Int(0, -2)
                };

                while (stack.Count > 0)
                {
                    current = stack.Pop();
                    var dirs = BuildBiasedDirs(baseDirs, lastDir, corridorBias);

                    bool carvedStep = false;
                    foreach (var d in dirs)
                    {
                        Vector2Int next = current + d;
                        // A target must lie between 1 and size minus 2, so the border ring is
                        // never carved.
                        if (next.x < 1 || next.x >= width - 1 || next.y < 1 || next.y >= height - 1) continue;
                        if (carved[next.x, next.y]) continue;

                        // Steps are two cells long, so the midpoint is the wall cell between them:
                        // from (1, 1) to (3, 1) it opens (2, 1).
                        Vector2Int between = new Vector2Int((current.x + next.x) / 2, (current.y + next.y) / 2);
                        carved[next.x, next.y] = true;
                        carved[between.x, between.y] = true;

                        // Pushing current and then next makes the walk continue from next, while
                        // current stays on the stack to try its other directions after
                        // backtracking.
                        stack.Push(current);
                        stack.Push(next);

                        lastDir = new Vector2Int(Math.Sign(d.x), Math.Sign(d.y));
                        carvedStep = true;
                        break;
                    }

                    // A dead end clears the bias so the next cell popped from the stack is not
                    // steered by a direction from another branch.
                    if (!carvedStep) lastDir = Vector2Int.zero;
                }

                startCell = new Vector2Int(1, 1);
                // With odd sizes (width - 2, height - 2) is an odd cell, and the backtracking
                // reaches every odd cell inside the border, so the exit is always carved and
                // connected: (11, 11) for a 13 by 13 maze.
                exitCell = new Vector2Int(width - 2, height - 2);
                transform.position = center;
                BuildWalls(center);
            }

            private Vector2Int[] BuildBiasedDirs(Vector2Int[] baseDirs, Vector2Int last, float bias)
            {
                var list = new List<Vector2Int>(baseDirs);
                for (int i = 0; i < list.Count; i++)
                {
                    // A Fisher-Yates shuffle drawn from the seeded rng, so the order is random but
                    // reproducible.
                    int j = rng.Next(i, list.Count);
                    (list[i], list[j]) = (list[j], list[i]);
                }

                // With probability bias, the direction matching last is moved ahead of the others;
                // otherwise the shuffled order is used unchanged.
                if (last != Vector2Int.zero && rng.NextDouble() < bias)
                {
                    list.Sort((a, b) =>
                    {
                        // A direction is aligned when its sign matches the nonzero part of last:
                        // for last (1, 0) only (2, 0) gets key -1, so it sorts first.
                        int aAligned = (Math.Sign(a.x) == last.x && last.x != 0) || (Math.Sign(a.y) == last.y && last.y != 0) ? -1 : 0;
                        int bAligned = (Math.Sign(b.x) == last.x && last.x != 0) || (Math.Sign(b.y) == last.y && last.y != 0) ? -1 : 0;
                        return aAligned.CompareTo(bAligned);
                    });
                }

                return list.ToArray();
            }

            private void BuildWalls(Vector3 center)
            {
                for (int x = 0; x < width; x++)
                    for (int y = 0; y < height; y++)
                    {
                        if (carved[x, y]) continue;
                        // Walls are placed one cube per uncarved cell, so a wall is a whole cell
                        // rather than a thin panel.
                        Vector3 pos = CellToWorld(x, y, center);
                        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        wall.name = $"CursedWall_{x}_{y}";
                        wall.transform.SetParent(transform, true);
                        wall.transform.position = pos + new Vector3(0, wallHeight / 2f, 0);
                        // Each cube is narrower than a cell by wallThickness, 2.75 for the
                        // defaults, which leaves 0.25-wide gaps between neighboring wall cubes.
                        wall.transform.localScale = new Vector3(cellSize - wallThickness, wallHeight, cellSize - wallThickness);
                        var rend = wall.GetComponent<Renderer>();
                        if (rend != null)
                        {
                            rend.material = new Material(Shader.Find("Standard"));
                            rend.material.color = Color.black;
                            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            rend.receiveShadows = false;
                        }
                    }
            }

            /// <summary>
            /// Maps cell (0, 0) to the corner cell at the minus-X, minus-Z side: for 13 cells of 3
            /// the origin is center minus 19.5, and cell (1, 1) lands at 15 units from the center
            /// on both axes.
            /// </summary>
            private Vector3 CellToWorld(int x, int y, Vector3 center)
            {
                float totalW = width * cellSize;
                float totalH = height * cellSize;
                Vector3 origin = center - new Vector3(totalW / 2f, 0f, totalH / 2f);
                float wx = origin.x + x * cellSize + cellSize / 2f;
                float wz = origin.z + y * cellSize + cellSize / 2f;
                return new Vector3(wx, center.y, wz);
            }

            /// <summary>
            /// Uses the object's position, which GenerateMaze sets to the center, so this is valid
            /// only after generation.
            /// </summary>
            public Vector3 GetCellCenter(int x, int y) => CellToWorld(x, y, transform.position);
            /// <summary>
            /// The 0.5 lift puts the start point just above the floor surface.
            /// </summary>
            public Vector3 GetStartPosition() => GetCellCenter(startCell.x, startCell.y) + Vector3.up * 0.5f;
            public Vector3 GetExitPosition() => GetCellCenter(exitCell.x, exitCell.y) + Vector3.up * 0.5f;

            public Vector2Int WorldToCell(Vector3 world)
            {
                float totalW = width * cellSize;
                float totalH = height * cellSize;
                Vector3 origin = transform.position - new Vector3(totalW / 2f, 0f, totalH / 2f);
                // The inverse of CellToWorld, with the result clamped into the grid: a point at
                // center.x minus 15 gives (-15 + 19.5) / 3 = 1.5, which floors to 1.
                int x = Mathf.Clamp(Mathf.FloorToInt((world.x - origin.x) / cellSize), 0, width - 1);
                int y = Mathf.Clamp(Mathf.FloorToInt((world.z - origin.z) / cellSize), 0, height - 1);
                return new Vector2Int(x, y);
            }

            /// <summary>
            /// Out-of-range coordinates return false before the array is read, so callers may pass
            /// neighbors of border cells.
            /// </summary>
            public bool IsOpen(int x, int y) => x >= 0 && x < width && y >= 0 && y < height && carved != null && carved[x, y];

            /// <summary>
            /// Steps of one cell, unlike the two-cell carving steps, so a walker moves through
            /// passage cells as well as room cells.
            /// </summary>
            public IEnumerable<Vector2Int> Neighbors4(Vector2Int c)
            {
                var dirs = new[] { new Vector2Int(1,0), new Vector2Int(-1,0), new Vector2Int(0,1), new Vector2Int(0,-1) };
                foreach (var d in dirs)
                {
                    var n = new Vector2Int(c.x + d.x, c.y + d.y);
                    if (IsOpen(n.x, n.y)) yield return n;
                }
            }
        }

        /// <summary>
        /// Runs its callback when the local player controller, or any collider under it, enters the
        /// trigger; it can fire again on each new entry.
        /// </summary>
        internal class ExitTrigger : MonoBehaviour
        {
            private Action onExit = null;
            public void Setup(Action callback) => onExit = callback;

            private void OnTriggerEnter(Collider other)
            {
                // Finds the local controller the same way as SafeGetLocalPlayerController: static
                // field, then property, then a scene search, and does nothing if none is found.
                var pcType = AccessTools.TypeByName("PlayerController");
                if (pcType == null) return;

                Component localController = null;
                var singletonField = AccessTools.Field(pcType, "instance") ?? AccessTools.Field(pcType, "Instance");
                var singleton = singletonField?.GetValue(null) as Component;
                if (singleton != null) localController = singleton;
                else
                {
                    var singletonProp = AccessTools.Property(pcType, "instance") ?? AccessTools.Property(pcType, "Instance");
                    var singleton2 = singletonProp?.GetValue(null, null) as Component;
                    if (singleton2 != null) localController = singleton2;
                }
                if (localController == null) localController = UnityEngine.Object.FindObjectOfType(pcType) as Component;
                if (localController == null) return;

                // Other players' colliders do not match, so each client reports only its own
                // escape.
                if (other.transform == localController.transform || other.transform.IsChildOf(localController.transform))
                    onExit?.Invoke();
            }
        }
    }
}
