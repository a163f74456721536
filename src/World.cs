/*
 * Builds the bots' picture of the arena in the z–y plane, with x zeroed in every cast. Each call
 * to Refresh rebuilds the fighter and bullet lists, updates lobby state, and in local games
 * advances map work through RefreshMap. Map work has three parts: hazards refresh every 0.1 s;
 * standing-spot scans and route-graph builds are sliced across frames under a millisecond budget.
 * Scans and builds fill scratch collections and publish Spots, NavSpots and NavEdges only once
 * they finish. Hash signatures of the spots and hazards decide when the graph is rebuilt.
 * RefreshLobby forces a fresh scan and build by zeroing spotsAt and graphAt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EnhancedBots {
    // Everything the bots believe about the room, measured from the game: who is
    // where, which bullets are in the air, and whether the floor under a bot will
    // hold it up.
    internal static class World {
        /// <summary>
        /// Rebuilt on every Refresh from the controller handler's players. It stays empty when
        /// there is no handler or the match is networked.
        /// </summary>
        public static readonly List<Fighter> Fighters = new List<Fighter>();
        /// <summary>
        /// Refilled at most every 0.15 s of unscaled time, with only pickups whose game objects are
        /// active in the hierarchy.
        /// </summary>
        public static readonly List<WeaponPickUp> Pickups = new List<WeaponPickUp>();
        /// <summary>
        /// Cleared and refilled on every Refresh from the bullet registry. Disabled bullets,
        /// bullets that ignore players and bullets that only hit bosses are left out.
        /// </summary>
        public static readonly List<Shot> Shots = new List<Shot>();
        /// <summary>
        /// Reads the projectile's private ricochet causer. When it is set, it replaces the damager
        /// as the shot's shooter and marks the shot as reflected.
        /// </summary>
        private static readonly AccessTools.FieldRef<ProjectileCollision, Controller> Ricochet = AccessTools.FieldRefAccess<ProjectileCollision, Controller>("ricochetCauser");
        /// <summary>
        /// Fighter objects are reused between frames, keyed by controller. The whole map is dropped
        /// once it holds more than 16, and each fighter is then made afresh on the next refresh.
        /// </summary>
        private static readonly Dictionary<Controller, Fighter> byController = new Dictionary<Controller, Fighter>();
        /// <summary>
        /// Layer mask shared by Cast, ShotClear and the column scan in RefreshSpots.
        /// </summary>
        public static readonly int TerrainMask = -538189605;
        /// <summary>
        /// Shared buffer for RaycastNonAlloc in Cast and ShotClear. A cast meeting more than 24
        /// colliders reports only 24 of them. Results must be read before the next cast reuses the
        /// buffer.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[24];
        /// <summary>
        /// Two maps of bullet id to first-seen time, swapped on every Refresh. Each refresh reads
        /// the previous refresh's map and writes a cleared one. A bullet skipped for one refresh
        /// loses its record, and its age starts again from zero.
        /// </summary>
        private static Dictionary<int, float> shotSeenA = new Dictionary<int, float>();
        private static Dictionary<int, float> shotSeenB = new Dictionary<int, float>();
        // Each collider is classified once, by instance id, so repeated casts do not
        // look up its components again.
        private static readonly Dictionary<int, ColliderInfo> colliders = new Dictionary<int, ColliderInfo>();
        /// <summary>
        /// Frame number of the last Refresh made through RefreshOncePerFrame; -1 so the first call
        /// always runs.
        /// </summary>
        private static int refreshedFrame = -1;
        private static readonly Stopwatch perfRefresh = new Stopwatch();
        /// <summary>
        /// Classifies a collider once and caches the result by instance id until the cache is
        /// cleared, so later changes to its parents or renderer are not seen. Ignore marks
        /// colliders under a root that has a Controller, or under a WeaponPickUp or RayCastForward.
        /// Destructible needs a DestructiblePiece parent whose first child renderer is enabled and
        /// active in the hierarchy. Ghost, Pillar, Belt and Rock hold the nearest parent component
        /// of each kind, or null.
        /// </summary>
        public static ColliderInfo InfoOf(Collider c) {
            int id = c.GetInstanceID();
            if (colliders.TryGetValue(id, out ColliderInfo info)) return info;
            // Past 4096 entries the whole cache is dropped rather than trimmed, and every collider
            // is then classified again as it is met.
            if (colliders.Count > 4096) colliders.Clear();
            info = new ColliderInfo();
            info.Ignore = c.transform.root.GetComponent<Controller>() != null || c.GetComponentInParent<WeaponPickUp>() != null || c.GetComponentInParent<RayCastForward>() != null;
            var piece = c.GetComponentInParent<DestructiblePiece>();
            var look = piece != null ? piece.GetComponentInChildren<Renderer>() : null;
            info.Destructible = piece != null && look != null && look.enabled && look.gameObject.activeInHierarchy;
            // Meeting a breakable piece here, or through Counts, keeps IceMap true for ten
            // seconds.
            if (info.Destructible) IceSeenAt = UnityEngine.Time.time;
            info.Ghost = c.GetComponentInParent<GhostPlatform>();
            info.Pillar = c.GetComponentInParent<PillarHandler>();
            info.Belt = c.GetComponentInParent<TreadMill>();
            info.Rock = c.GetComponentInParent<FallingRock>();
            colliders[id] = info;
            return info;
        }
        /// <summary>
        /// Lets several callers ask for a refresh in the same frame while the work runs only once
        /// per frame number.
        /// </summary>
        public static void RefreshOncePerFrame() {
            if (UnityEngine.Time.frameCount == refreshedFrame) return;
            refreshedFrame = UnityEngine.Time.frameCount;
            Refresh();
        }
        // When the current fight began.
        public static float FightStartAt;
        /// <summary>
        /// Previous refresh's fight state. Comparing with it catches the moment a fight begins.
        /// </summary>
        private static bool wasInFight;
        /// <summary>
        /// The steps run in this order: fighters, lobby (which needs the new fighter list),
        /// bullets, the map in local games, then the slower pickup and bomb lists. With perf on,
        /// each timestamp is cumulative, and the log line reports the differences between them.
        /// </summary>
        public static void Refresh() {
            bool perf = TasDriver.PerfOn;
            if (perf) { perfRefresh.Reset(); perfRefresh.Start(); }
            double tFight = 0, tLobby = 0, tShots = 0, tMap = 0;
            // A fight counts only while the game reports one and is no longer in the menu.
            bool fight = GameManager.inFight && !GameManager.stillInMenu;
            // On the first refresh of a fight, the fight start and the last-damage time are both
            // set to now.
            if (fight && !wasInFight) {
                FightStartAt = UnityEngine.Time.time;
                LastDamageAt = UnityEngine.Time.time;
            }
            wasInFight = fight;
            Fighters.Clear();
            var ch = ControllerHandler.Instance;
            // In a networked match no fighters are listed, so everything that reads Fighters sees
            // an empty field.
            if (ch != null && !MatchmakingHandler.IsNetworkMatch)
                foreach (var p in ch.players) {
                    if (p == null) continue;
                    // A fighter is remade when it is unknown or its Torso has become null, and the
                    // new one replaces the stale entry.
                    if (!byController.TryGetValue(p, out Fighter f) || f.Torso == null) { f = Fighter.Make(p); byController[p] = f; }
                    // The brain lookup is retried until one is found. Fighters without a BotBrain
                    // are counted as humans by RefreshLobby.
                    if (f.Brain == null) f.Brain = p.GetComponent<BotBrain>();
                    f.NoteHead();
                    Fighters.Add(f);
                }
            // Same cap as above: past 16 controllers the map is emptied after this frame's list
            // has been built.
            if (byController.Count > 16) byController.Clear();
            if (perf) tFight = perfRefresh.Elapsed.TotalMilliseconds;
            RefreshLobby();
            if (perf) tLobby = perfRefresh.Elapsed.TotalMilliseconds;
            Shots.Clear();
            // After the swap, seenOld holds the ids written on the previous refresh and seenNew is
            // the cleared map that this refresh fills.
            var seenNew = shotSeenA; var seenOld = shotSeenB;
            shotSeenA = seenOld; shotSeenB = seenNew; seenNew.Clear();
            var live = BulletRegistry.Live;
            // The loop walks backwards so that removing destroyed entries from the live registry
            // does not skip the next one.
            for (int i = live.Count - 1; i >= 0; i--) {
                var r = live[i];
                if (r == null) { live.RemoveAt(i); continue; }
                // Inactive or non-player bullets keep no seen-time entry, so if they come back
                // their age starts over.
                if (!r.enabled || r.ignorePlayers || r.onlyBosses || !r.gameObject.activeInHierarchy) continue;
                var pc = r.GetComponent<ProjectileCollision>(); var th = r.GetComponent<TeamHolder>(); var grav = r.GetComponent<Gravity>();
                int id = r.GetInstanceID();
                // A bullet not seen on the previous refresh gets the current time, so its Age is
                // 0.
                float seen = seenOld.TryGetValue(id, out float s) ? s : UnityEngine.Time.time;
                seenNew[id] = seen;
                // Speed rescales the component's speed by 0.0166 over the fixed step, with the
                // step floored at 0.005. At a 0.02 s step, a speed of 100 becomes 100 × 0.0166 /
                // 0.02 = 83. Team is -1 without a TeamHolder, and Damage is 0 without a
                // ProjectileCollision. Explosive looks for an Explosion in the spawned object's
                // children, inactive ones included.
                Shots.Add(new Shot {
                    Id = id, Age = UnityEngine.Time.time - seen,
                    Pos = r.transform.position, Dir = r.transform.forward,
                    Speed = r.speed * 0.0166f / UnityEngine.Mathf.Max(0.005f, UnityEngine.Time.fixedDeltaTime),
                    Damage = pc != null ? pc.damage : 0f, Team = th != null ? th.team : -1,
                    Shooter = pc != null ? (Ricochet(pc) ?? pc.damager) : null,
                    Reflected = pc != null && Ricochet(pc) != null,
                    Explosive = pc != null && pc.spawnObject != null && pc.spawnObject.GetComponentInChildren<Explosion>(true) != null,
                    Mask = r.mask.value,
                    GravForce = grav != null && grav.enabled ? grav.force : 0,
                    GravAmount = grav != null && grav.enabled ? grav.amount : 0
                });
            }
            if (perf) tShots = perfRefresh.Elapsed.TotalMilliseconds;
            // Map work needs the same local-game condition as the fighter list, so hazards, spots
            // and the graph are not refreshed in networked matches.
            if (ch != null && !MatchmakingHandler.IsNetworkMatch) RefreshMap();
            if (perf) tMap = perfRefresh.Elapsed.TotalMilliseconds;
            // Pickups and bombs run on unscaled time, so they keep refreshing every 0.15 s even
            // when the game's time scale is changed.
            if (UnityEngine.Time.unscaledTime >= slowRefreshAt) {
                slowRefreshAt = UnityEngine.Time.unscaledTime + 0.15f;
                Pickups.Clear();
                var pl = PickupRegistry.Live;
                for (int i = pl.Count - 1; i >= 0; i--) {
                    var w = pl[i];
                    if (w == null) { pl.RemoveAt(i); continue; }
                    if (w.gameObject.activeInHierarchy) Pickups.Add(w);
                }
                Bombs.Clear();
                var dl = DelayedSpawnRegistry.Live;
                for (int i = dl.Count - 1; i >= 0; i--) {
                    var s = dl[i];
                    if (s == null) { dl.RemoveAt(i); continue; }
                    // A delayed spawn counts as a bomb only if it is enabled, counting, under five
                    // seconds from spawning, and judged explosive by the registry.
                    if (s.isActiveAndEnabled && !s.dontStartCounting && s.secondsBeforeSpawn < 5 && DelayedSpawnRegistry.Explodes(s)) Bombs.Add(s.transform.position);
                }
            }
            // The breakdown is logged only for refreshes slower than 4 ms. The pickup-and-bomb
            // part is whatever time is left after the map step.
            if (perf && perfRefresh.Elapsed.TotalMilliseconds > 4)
                Plugin.Log.LogInfo($"Perf: world refresh {perfRefresh.Elapsed.TotalMilliseconds:0.00} ms (fighters {tFight:0.00}, lobby {tLobby - tFight:0.00}, shots {tShots - tLobby:0.00} ({Shots.Count}), map {tMap - tShots:0.00}, slow {perfRefresh.Elapsed.TotalMilliseconds - tMap:0.00})");
        }
        /// <summary>
        /// Unscaled time at which pickups and bombs may next be gathered.
        /// </summary>
        private static float slowRefreshAt;
        /// <summary>
        /// True while any listed fighter is alive and has a brain whose skill has Tas set.
        /// </summary>
        public static bool AnyTasAlive {
            get {
                foreach (var f in Fighters)
                    if (f.Brain != null && f.Brain.skill.Tas && f.Alive) return true;
                return false;
            }
        }
        /// <summary>
        /// Linear search of this frame's fighters. Returns null for a controller not listed,
        /// including every controller in a networked match.
        /// </summary>
        public static Fighter Get(Controller c) { foreach (var f in Fighters) if (f.C == c) return f; return null; }
        /// <summary>
        /// Only the "Kill" and "Lava" tags count. Damage triggers, lasers and moving bodies are
        /// treated as hazards elsewhere.
        /// </summary>
        public static bool IsHazard(Collider c) { return c.CompareTag("Kill") || c.CompareTag("Lava"); }
        // A collider worth standing on and looking past.
        private static bool Counts(Collider c) {
            // Triggers never block. Each non-trigger collider is classified through the InfoOf
            // cache.
            if (c == null || c.isTrigger) return false;
            var i = InfoOf(c);
            // This runs on every counted hit, so a breakable piece in view keeps IceSeenAt current
            // even after it is cached.
            if (i.Destructible) IceSeenAt = UnityEngine.Time.time;
            return !i.Ignore;
        }
        /// <summary>
        /// Casts in the z–y plane and returns the nearest collider that Counts accepts. Bodies,
        /// pickups, forward raycasters and triggers are passed through. Returns false with a
        /// default hit when nothing counts, or when the direction has no z–y length.
        /// </summary>
        public static bool Cast(Vector3 from, Vector3 dir, float dist, out RaycastHit hit) {
            from.x = 0; dir.x = 0; hit = default;
            // A purely sideways direction becomes zero once x is dropped, and normalising it would
            // give no usable ray.
            if (dir.sqrMagnitude < 1e-6f) return false;
            int n = UnityEngine.Physics.RaycastNonAlloc(from, dir.normalized, hits, dist, TerrainMask, QueryTriggerInteraction.Ignore);
            float min = float.MaxValue; bool found = false;
            for (int i = 0; i < n; i++)
                if (hits[i].distance < min && Counts(hits[i].collider)) { min = hits[i].distance; hit = hits[i]; found = true; }
            return found;
        }
        /// <summary>
        /// Looks for a loaded scene whose name starts with "Xmas". The answer is cached for one
        /// second of unscaled time.
        /// </summary>
        public static bool XmasMap {
            get {
                if (UnityEngine.Time.unscaledTime - xmasAt < 1) return xmas;
                xmasAt = UnityEngine.Time.unscaledTime; xmas = false;
                // The check time has already been updated, so a query made in the menu keeps
                // returning false for the next second even if the menu is left.
                if (GameManager.stillInMenu) return false;
                for (int i = 0; i < SceneManager.sceneCount; i++)
                    if (SceneManager.GetSceneAt(i).name.StartsWith("Xmas")) { xmas = true; break; }
                return xmas;
            }
        }
        /// <summary>
        /// Starts well in the past, so the first XmasMap read runs the scene check.
        /// </summary>
        private static float xmasAt = -10;
        /// <summary>
        /// Starts far in the past, so IceMap is false until a breakable piece is seen.
        /// </summary>
        public static float IceSeenAt = -100;
        /// <summary>
        /// Stays true for ten seconds after a breakable piece was last classified or counted by a
        /// cast.
        /// </summary>
        public static bool IceMap { get { return UnityEngine.Time.time - IceSeenAt < 10; } }
        /// <summary>
        /// True only when the first counting surface between the two points is breakable. A solid
        /// wall in front of a breakable piece gives false. The point of contact is returned in at.
        /// </summary>
        public static bool IceInTheWay(Vector3 a, Vector3 b, out Vector3 at) {
            at = Vector3.zero;
            Vector3 d = b - a; d.x = 0;
            if (!Cast(a, d, d.magnitude, out RaycastHit h) || !InfoOf(h.collider).Destructible) return false;
            at = h.point; return true;
        }
        /// <summary>
        /// Needs a breakable floor within three units below the flattened position. A 0.6-long ray
        /// must then meet the same DestructiblePiece. That ray runs toward the target from 0.3
        /// short of it and 0.05 above its height, ending 0.3 past it.
        /// </summary>
        public static bool IceUnder(Vector3 pos, Vector3 at) {
            pos.x = 0;
            if (!Cast(pos, Vector3.down, 3, out RaycastHit floor) || !InfoOf(floor.collider).Destructible) return false;
            // The ray towards the target, just above its deck, has to meet the same
            // breakable piece that is under our feet.
            Vector3 reach = at; reach.x = 0;
            // For a bot at z=0 and a target at z=4, the ray starts at z=3.7 and ends at z=4.3.
            if (!Cast(reach + Vector3.up * 0.05f + (pos - at).normalized * 0.3f, (at - pos).normalized, 0.6f, out RaycastHit deck)) return false;
            return deck.collider.GetComponentInParent<DestructiblePiece>() == floor.collider.GetComponentInParent<DestructiblePiece>();
        }
        /// <summary>
        /// True when no counting surface lies between the points in the z–y plane. Coincident
        /// points count as clear, because Cast rejects a zero direction.
        /// </summary>
        public static bool LineClear(Vector3 a, Vector3 b) { Vector3 d = b - a; d.x = 0; return !Cast(a, d, d.magnitude, out _); }
        // A clear sight to fire along: crates in the way can be shot through.
        public static bool ShotClear(Vector3 a, Vector3 b) {
            // The direction is taken before the origin's x is zeroed, but its own x is also
            // zeroed, so the ray stays in the z–y plane.
            Vector3 d = b - a; a.x = 0; d.x = 0;
            if (d.sqrMagnitude < 1e-6f) return true;
            int n = UnityEngine.Physics.RaycastNonAlloc(a, d.normalized, hits, d.magnitude, TerrainMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (Counts(hits[i].collider)) {
                    // A crate further off is shot through; one close by and below is the floor.
                    if (InfoOf(hits[i].collider).Destructible && !(hits[i].point.y < a.y - 0.8f && hits[i].distance < 3f)) continue;
                    return false;
                }
            return true;
        }
        /// <summary>
        /// Drop is the distance to the surface, or maxDown when nothing is found. safe needs the
        /// probe's Safe flag and no sinking as well.
        /// </summary>
        public static bool Ground(Vector3 p, float maxDown, out float drop, out bool safe) {
            var g = Probe(p, maxDown);
            drop = g.Drop; safe = g.Found && g.Safe && !g.Sinking;
            return g.Found;
        }
        // A spot to send a bot to: solid, and clear of hazards and the kill floor.
        public static bool SafeGround(Vector3 p, float maxDown) {
            return Ground(p, maxDown, out _, out bool safe) && safe;
        }
        // The top of the rising kill floor, or negative infinity without one.
        public static float KillFloorY = float.NegativeInfinity;
        /// <summary>
        /// These field accessors are null when the private field cannot be bound. Probe checks for
        /// null before using them.
        /// </summary>
        private static readonly AccessTools.FieldRef<GhostPlatform, bool> ghostOn = Ref<GhostPlatform, bool>("isOn");
        private static readonly AccessTools.FieldRef<GhostPlatform, float> ghostCounter = Ref<GhostPlatform, float>("counter");
        private static readonly AccessTools.FieldRef<FallingRock, bool> rockGoing = Ref<FallingRock, bool>("done");
        /// <summary>
        /// 99 means no bomb. RefreshHazards resets it to 99 every pass and lowers it only for an
        /// active bomb.
        /// </summary>
        public static float BombSeconds = 99;
        private static readonly Stopwatch perfMap = new Stopwatch();
        /// <summary>
        /// Previous position of each laser's start, and of each tagged collider's box centre, keyed
        /// by instance id. Velocities come from the change since the last hazard pass. When the map
        /// passes 400 entries, all three history maps are emptied, and the next pass has no motion
        /// data.
        /// </summary>
        private static readonly Dictionary<int, Vector3> lastPos = new Dictionary<int, Vector3>();
        /// <summary>
        /// Previous position of each laser's far end, used for the VelB of laser segments.
        /// </summary>
        private static readonly Dictionary<int, Vector3> lastPosB = new Dictionary<int, Vector3>();
        /// <summary>
        /// Previous beam angle of each laser, used to derive its angular speed.
        /// </summary>
        private static readonly Dictionary<int, float> lastAngle = new Dictionary<int, float>();
        /// <summary>
        /// Heavy loose bodies found by the last FindHeavyBodies search. Destroyed ones are removed
        /// as RefreshHazards meets them.
        /// </summary>
        private static readonly List<Rigidbody> heavyBodies = new List<Rigidbody>();
        /// <summary>
        /// Overlap buffer. A search that fills it doubles it for the next search.
        /// </summary>
        private static Collider[] heavyHits = new Collider[1024];
        private static readonly HashSet<Rigidbody> heavySeen = new HashSet<Rigidbody>();
        /// <summary>
        /// Rotation each heavy body had when first examined. Turning more than 75 degrees from it
        /// while spinning marks the body as a spinner in heavyTurned.
        /// </summary>
        private static readonly Dictionary<int, Quaternion> heavyStartRot = new Dictionary<int, Quaternion>();
        private static readonly HashSet<int> heavyTurned = new HashSet<int>();
        /// <summary>
        /// Ids already written to the hit log, so each heavy body is logged once.
        /// </summary>
        private static readonly HashSet<int> heavyLogged = new HashSet<int>();
        /// <summary>
        /// Cached size of each spinner's bounds: the length of the extents, taken the first time
        /// the spinner is handled.
        /// </summary>
        private static readonly Dictionary<int, float> heavyReach = new Dictionary<int, float>();
        /// <summary>
        /// Scratch list that the spot scan fills across frames before copying it into Spots.
        /// </summary>
        private static readonly List<Spot> scanSpots = new List<Spot>();
        /// <summary>
        /// Next column to scan; -1 when no scan is in progress.
        /// </summary>
        private static int scanCol = -1;
        private static readonly Stopwatch scanWatch = new Stopwatch();
        /// <summary>
        /// Published graph. NavEdges[i] lists the edges out of NavSpots[i], and each edge's To
        /// indexes NavSpots. Both arrays are replaced together when a build finishes.
        /// </summary>
        public static Spot[] NavSpots = new Spot[0];
        public static List<NavEdge>[] NavEdges = new List<NavEdge>[0];
        // A build runs over several frames and is published only once it is finished.
        private static float graphBuiltAt = -99;
        /// <summary>
        /// Signature of the spots, hazards and move set used for the last build; starts at a value
        /// a real signature is unlikely to match.
        /// </summary>
        private static int graphSignature = int.MinValue;
        /// <summary>
        /// Row being built, or -1 when no build is in progress.
        /// </summary>
        private static int buildRow = -1;
        private static readonly Stopwatch buildWatch = new Stopwatch();
        /// <summary>
        /// Scratch list of the hazards whose reach overlaps the leg being tested, refilled by each
        /// LegClear call.
        /// </summary>
        private static readonly List<Hazard> legHazards = new List<Hazard>();
        public const float MaxBigJump = 4.2f;
        public const float TasBigJump = 5.5f;
        public const float TasBigGap = 8f;
        /// <summary>
        /// Switches the jump and gap limits below between two tables.
        /// </summary>
        public static bool RoundsMoves;
        /// <summary>
        /// Highest rise an up-edge may have. With RoundsMoves on, a rise between 4.2 and 4.4 is
        /// above MaxBigJump, so it still becomes a TasJump.
        /// </summary>
        private static float UpLimit { get { return RoundsMoves ? 4.4f : TasBigJump; } }
        /// <summary>
        /// Widest crossing any edge may have. With RoundsMoves on it equals MaxBigGap (6.3), so a
        /// gap edge can never be a TasJump. With it off, gaps between 6 and 8 are TasJumps.
        /// </summary>
        private static float GapLimit { get { return RoundsMoves ? MaxBigGap : TasBigGap; } }
        /// <summary>
        /// Rise above which an up-edge is a BigJump rather than a Jump.
        /// </summary>
        public static float MaxJump { get { return RoundsMoves ? 3.8f : 2.3f; } }
        /// <summary>
        /// Crossing above which a gap edge is a BigJump rather than a Jump.
        /// </summary>
        public static float MaxGap { get { return RoundsMoves ? 5.0f : 3.2f; } }
        public static float MaxBigGap { get { return RoundsMoves ? 6.3f : 6f; } }
        /// <summary>
        /// Earliest time for the next graph check. Zeroing it also abandons a build in progress.
        /// </summary>
        private static float graphAt;
        /// <summary>
        /// The first finished graph is always logged; later ones are logged only with perf on.
        /// </summary>
        private static bool loggedGraph;
        /// <summary>
        /// Refreshes hazards every 0.1 s. In a call that did that, the spot scan waits. The graph
        /// advances only in a call that did neither, or on every call while no graph has been
        /// published yet. This keeps most frames to one kind of heavy work.
        /// </summary>
        public static void RefreshMap() {
            bool perf = TasDriver.PerfOn;
            if (perf) { perfMap.Reset(); perfMap.Start(); }
            bool busy = false;
            if (UnityEngine.Time.time >= hazardsAt) {
                hazardsAt = UnityEngine.Time.time + 0.1f;
                RefreshHazards();
                busy = true;
            }
            double tHazards = perf ? perfMap.Elapsed.TotalMilliseconds : 0;
            // A scan already in progress continues on every call that is free, regardless of
            // spotsAt.
            if (!busy && (scanCol >= 0 || UnityEngine.Time.time >= spotsAt)) {
                RefreshSpots();
                busy = true;
            }
            double tSpots = perf ? perfMap.Elapsed.TotalMilliseconds : 0;
            // Until a first graph exists, the build also runs in frames that refreshed hazards or
            // spots.
            if (!busy || NavSpots.Length == 0) RefreshGraph();
            if (!perf) return;
            double total = perfMap.Elapsed.TotalMilliseconds;
            if (total > 2)
                Plugin.Log.LogInfo($"Perf: map refresh {total:0.00} ms (hazards {tHazards:0.00}, spots {tSpots - tHazards:0.00}, graph {total - tSpots:0.00})");
        }
        /// <summary>
        /// Starts or continues the build that turns Spots into NavSpots and NavEdges.
        /// </summary>
        private static void RefreshGraph() {
            // A build in progress goes on before any of the early-outs below, unless
            // a room switch asked for a fresh one.
            if (buildRow >= 0 && graphAt <= 0) buildRow = -1;
            // A continuing build gets a 1 ms slice each frame, and none of the checks below apply
            // to it.
            if (buildRow >= 0) { ContinueBuild(1); return; }
            // When no build is running, a new one is considered at most once a second.
            if (UnityEngine.Time.time < graphAt) return;
            graphAt = UnityEngine.Time.time + 1;
            // The graph is rebuilt only when the spots, the hazards or the move set
            // changed, and not more often than every three seconds.
            int sig = spotsSignature * 17 + hazardsSignature + (RoundsMoves ? 1 : 0);
            // Same signature and same spot count: nothing to rebuild.
            if (sig == graphSignature && NavSpots.Length == Spots.Count) return;
            // A changed signature with an unchanged count still waits three seconds from the last
            // build. A change in spot count rebuilds at the next check.
            if (NavSpots.Length == Spots.Count && UnityEngine.Time.time - graphBuiltAt < 3) return;
            graphBuiltAt = UnityEngine.Time.time;
            graphSignature = sig;
            // The build works on a copy, so republishing Spots during the build cannot shift the
            // indices that the edges refer to.
            buildSpots = Spots.ToArray();
            buildEdges = new List<NavEdge>[buildSpots.Length];
            for (int i = 0; i < buildSpots.Length; i++) buildEdges[i] = new List<NavEdge>();
            buildRow = 0; buildCol = 0; buildMs = 0; buildFrames = 0;
            // With no graph yet, the first build gets a larger budget per frame.
            ContinueBuild(NavSpots.Length == 0 ? 3 : BuildBudgetMs);
        }
        // The graph is built a slice per frame: every pair of spots is looked at,
        // and the work can stop in the middle of a row and resume next frame.
        private static Spot[] buildSpots;
        /// <summary>
        /// Edge lists being filled for buildSpots, one per spot, published as NavEdges on
        /// completion.
        /// </summary>
        private static List<NavEdge>[] buildEdges;
        /// <summary>
        /// Column within the current row at which the build resumes.
        /// </summary>
        private static int buildCol;
        /// <summary>
        /// Pairs visited in the current slice; the clock is read only on every eighth.
        /// </summary>
        private static int buildDone;
        /// <summary>
        /// Total build time over all slices, for the log line.
        /// </summary>
        private static double buildMs;
        private static int buildFrames;
        private const double BuildBudgetMs = 1.0;
        /// <summary>
        /// Recomputes hazard reach at the start of every slice, so rows built in different frames
        /// are tested against the hazards of their own frame. Rows finish in order, and a slice
        /// that runs out of time leaves buildRow and buildCol where it stopped.
        /// </summary>
        private static void ContinueBuild(double budgetMs) {
            buildWatch.Reset(); buildWatch.Start(); buildDone = 0;
            ComputeHazardReach();
            var spots = buildSpots;
            while (buildRow < spots.Length) {
                if (!BuildRow(spots, buildEdges, buildRow, budgetMs)) break;
                buildRow++; buildCol = 0;
            }
            buildMs += buildWatch.Elapsed.TotalMilliseconds; buildFrames++;
            // Unfinished: the scratch arrays stay in place for the next frame.
            if (buildRow < spots.Length) return;
            buildRow = -1;
            // Only now do readers see the new graph; the spots and edges arrive as one matching
            // pair.
            NavSpots = spots; NavEdges = buildEdges;
            if (!loggedGraph || TasDriver.PerfOn) {
                loggedGraph = true;
                int links = 0;
                foreach (var l in buildEdges) links += l.Count;
                Plugin.Log.LogInfo($"Route graph: {spots.Length} spots, {links} links, built in {buildMs:0.0} ms over {buildFrames} frames.");
            }
            // Releases the scratch arrays once they have been published.
            buildSpots = null; buildEdges = null;
        }
        /// <summary>
        /// Adds the edges out of spot i, starting at buildCol. Returns false when the budget runs
        /// out mid-row; buildCol then holds the next column to look at. A spot that is not Safe
        /// gets no edges out and is skipped as a target, so it is cut off from the graph. The four
        /// shapes below are exclusive: a pair that fits one shape but fails its clearance checks is
        /// not tried as another shape.
        /// </summary>
        private static bool BuildRow(Spot[] spots, List<NavEdge>[] edges, int i, double budgetMs) {
            var up = Vector3.up;
            if (!spots[i].Safe) return true;
            var p = spots[i].Pos;
            while (buildCol < spots.Length) {
                // The clock is read on the 8th, 16th, 24th pair and so on, to keep the cost of
                // timing low.
                if (((++buildDone) & 7) == 0 && buildWatch.Elapsed.TotalMilliseconds > budgetMs) return false;
                int j = buildCol;
                if (i != j && spots[j].Safe) {
                    var q = spots[j].Pos;
                    // across is the distance along z and rise is the height change toward the
                    // target, positive upward.
                    float across = Mathf.Abs(q.z - p.z), rise = q.y - p.y;
                    if (across <= GapLimit) {
                        if (across < 0.85f && Mathf.Abs(rise) < 0.6f) {
                            if (LineClear(p + up * 0.6f, q + up * 0.6f))
                                edges[i].Add(new NavEdge { To = j, Kind = Move.Walk, Cost = across + 0.1f });
                        } else if (rise <= -0.6f && rise > -14 && across <= 3.2f) {
                            // Off an edge and down: across first, then down.
                            var corner = new Vector3(0, p.y + 0.8f, q.z);
                            // Drop: both legs of the across-then-down path must be clear of walls
                            // and hazards. Cost grows with the fall: 2 across and 4 down costs 2 +
                            // 0.5 + 0.6 = 3.1.
                            if (LineClear(p + up * 0.8f, corner) && LineClear(corner, q + up * 0.8f)
                                && LegClear(p + up * 0.8f, corner) && LegClear(corner, q + up * 0.8f))
                                edges[i].Add(new NavEdge { To = j, Kind = Move.Drop, Cost = across + 0.5f - rise * 0.15f });
                        } else if (rise >= 0.6f && rise <= UpLimit && across <= 3.6f) {
                            // Up: rise above the higher deck, then across and down onto it.
                            float h = q.y + 1.7f;
                            // The path rises to 1.7 above the higher deck before crossing, so each
                            // of its three legs is checked for walls and hazards.
                            Vector3 from = new Vector3(0, h, p.z), to = new Vector3(0, h, q.z);
                            if (LineClear(p + up * 0.8f, from) && LineClear(from, to) && LineClear(to, q + up * 0.8f)
                                && LegClear(p + up * 0.8f, from) && LegClear(from, to) && LegClear(to, q + up * 0.8f)) {
                                // With RoundsMoves off, a rise of 3 over 1 across is above MaxJump
                                // 2.3 but not MaxBigJump 4.2. It becomes a BigJump costing 1 + 4.5
                                // + 3 = 8.5; a rise of 5 would be a TasJump with +5.
                                bool big = rise > MaxJump;
                                var strat = rise > MaxBigJump ? Move.TasJump : big ? Move.BigJump : Move.Jump;
                                edges[i].Add(new NavEdge { To = j, Kind = strat, Cost = across + rise * 1.5f + (strat == Move.BigJump ? 3 : strat == Move.Jump ? 1 : 5) });
                            }
                        } else if (Mathf.Abs(rise) < 1.5f && across >= 0.85f && across <= GapLimit && !SafeGround(new Vector3(0, Mathf.Max(p.y, q.y) + 1.4f, (p.z + q.z) * 0.5f), 3)) {
                            // Across a gap with no ground under its middle.
                            float h = Mathf.Max(p.y, q.y) + 1.4f;
                            // Gap: taken only when no safe ground lies within 3 below a point 1.4
                            // above the midpoint. The take-off rise and the level crossing are
                            // checked for walls; all three legs are checked for hazards.
                            var a = new Vector3(0, h, p.z); var b = new Vector3(0, h, q.z);
                            if (LineClear(new Vector3(0, h, p.z), new Vector3(0, h, q.z))
                                && LineClear(p + up * 0.8f, a) && LegClear(p + up * 0.8f, a) && LegClear(a, b) && LegClear(b, q + up * 0.8f)) {
                                // With RoundsMoves off, a 4-unit gap exceeds MaxGap 3.2 but not
                                // MaxBigGap 6. It is a BigJump costing 4 × 1.3 + 3 = 8.2.
                                bool big = across > MaxGap;
                                var strat = across > MaxBigGap ? Move.TasJump : big ? Move.BigJump : Move.Jump;
                                edges[i].Add(new NavEdge { To = j, Kind = strat, Cost = across * 1.3f + (strat == Move.BigJump ? 3 : strat == Move.Jump ? 1 : 5) });
                            }
                        }
                    }
                }
                // Advancing the column before the next budget check means a resumed row starts at
                // the first pair not yet tested.
                buildCol++;
            }
            return true;
        }
        // A leg is clear when five samples along it, and the same samples a body's
        // height lower, keep off every hazard. Only the hazards whose reach overlaps
        // the leg's bounding box are asked.
        private static bool LegClear(Vector3 from, Vector3 to) {
            // With no hazards and no kill floor every leg passes, and the bomb side is not
            // consulted either.
            if (Hazards.Count == 0 && float.IsNegativeInfinity(KillFloorY)) return true;
            // The box spans the leg plus the lower samples 0.7 down, padded by 0.9 on every side.
            // Only hazards whose precomputed reach touches it are kept for sampling. The reach
            // rectangles hold z in x and y in y.
            float lo = Mathf.Min(from.y, to.y) - 0.7f - 0.9f, hi = Mathf.Max(from.y, to.y) + 0.9f;
            float loz = Mathf.Min(from.z, to.z) - 0.9f, hiz = Mathf.Max(from.z, to.z) + 0.9f;
            legHazards.Clear();
            for (int i = 0; i < Hazards.Count; i++) {
                var r = hazardReach[i];
                if (r.xMax >= loz && r.xMin <= hiz && r.yMax >= lo && r.yMin <= hi) legHazards.Add(Hazards[i]);
            }
            // Samples at 0, ¼, ½, ¾ and the whole of the leg, each also tested 0.7 lower. Any
            // sample within 0.9 of a hazard fails the leg.
            for (int s = 0; s <= 4; s++) {
                var p = Vector3.Lerp(from, to, s / 4f);
                if (LegHazard(p) < 0.9f || LegHazard(p + Vector3.down * 0.7f) < 0.9f) return false;
            }
            return true;
        }
        /// <summary>
        /// Like HazardDistance, but over the filtered leg hazards with a 0.6 look-ahead. The best
        /// distance so far is passed along to each hazard's check.
        /// </summary>
        private static float LegHazard(Vector3 p) {
            // Within 0.5 of the kill floor's top counts as touching a hazard.
            if (p.y < KillFloorY + 0.5f) return 0;
            // Half of the arena, split at z=0, is ruled out while a bomb on that side has under
            // four seconds left.
            if (BombSide != 0 && BombSeconds < 4 && (p.z > 0 ? 1 : -1) == BombSide) return 0;
            float at = float.MaxValue;
            for (int i = 0; i < legHazards.Count; i++) at = Mathf.Min(at, legHazards[i].Distance(p, 0.6f, at));
            return at;
        }
        // Where each hazard can be (both ends of a sweep, grown by how far it moves
        // in a moment), in the plane the graph is built in.
        private static Rect[] hazardReach = new Rect[0];
        /// <summary>
        /// When the array is too small it is replaced with one of twice the hazard count. Entries
        /// beyond Hazards.Count are stale, and LegClear reads only the first Count. Only hazards
        /// moving faster than 0.1 get grown, by 0.6 times their velocity. A segment end at z=2
        /// moving at 5 along z spans z 2 to 5, and with radius 0.65 the reach runs from 1.35 to
        /// 5.65.
        /// </summary>
        private static void ComputeHazardReach() {
            if (hazardReach.Length < Hazards.Count) hazardReach = new Rect[Hazards.Count * 2];
            for (int i = 0; i < Hazards.Count; i++) {
                var h = Hazards[i];
                float grow = h.Speed > 0.1f ? 0.6f : 0f;
                Vector2 lo, hi;
                if (h.IsSegment) {
                    var a = new Vector2(h.A.z, h.A.y); var b = new Vector2(h.B.z, h.B.y);
                    var av = a + new Vector2(h.Vel.z, h.Vel.y) * grow;
                    var bv = b + new Vector2(h.VelB.z, h.VelB.y) * grow;
                    lo = Vector2.Min(Vector2.Min(a, b), Vector2.Min(av, bv)) - Vector2.one * h.Radius;
                    hi = Vector2.Max(Vector2.Max(a, b), Vector2.Max(av, bv)) + Vector2.one * h.Radius;
                } else {
                    // A box is grown only by its centre's velocity, then padded by its z and y
                    // extents.
                    var c = new Vector2(h.Box.center.z, h.Box.center.y);
                    var ex = new Vector2(h.Box.extents.z, h.Box.extents.y);
                    var cv = c + new Vector2(h.Vel.z, h.Vel.y) * grow;
                    lo = Vector2.Min(c, cv) - ex;
                    hi = Vector2.Max(c, cv) + ex;
                }
                hazardReach[i] = Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
            }
        }
        // The spot a body is standing on: the nearest surface below its feet.
        public static int SpotAt(Vector3 feet, float below = 2.5f) {
            int best = -1; float bestScore = float.MaxValue;
            for (int i = 0; i < NavSpots.Length; i++) {
                // Unsafe spots are candidates too; only the height window and the sideways limit
                // filter them.
                var p = NavSpots[i].Pos;
                float down = feet.y - p.y;
                // Candidates run from 0.6 above the feet down to below (2.5 by default).
                if (down < -0.6f || down > below) continue;
                // Height weighs less than sideways offset. A spot directly under the feet and 2.2
                // down scores 0.66, beating one 0.5 to the side and 2 down, which scores 0.5 + 0.6
                // = 1.1. Returns -1 when no spot is within 1.2 along z.
                float score = Mathf.Abs(p.z - feet.z) + down * 0.3f;
                if (score < bestScore && Mathf.Abs(p.z - feet.z) < 1.2f) { bestScore = score; best = i; }
            }
            return best;
        }
        // The safe spot nearest a point about a metre above it, within a distance.
        public static int SpotNear(Vector3 p, float within) {
            int best = -1; float dist = within;
            for (int i = 0; i < NavSpots.Length; i++) {
                if (!NavSpots[i].Safe) continue;
                var q = NavSpots[i].Pos;
                // Compares with the point lowered by one: for a point at y=3, a safe spot at y=2
                // one unit along z scores exactly 1. It must score strictly below within; -1 when
                // none does.
                float d = Mathf.Abs(q.z - p.z) + Mathf.Abs(q.y - (p.y - 1f)) * 0.7f;
                if (d < dist) { dist = d; best = i; }
            }
            return best;
        }
        private static bool xmas;
        public const float RoomLine = -18.5f;
        /// <summary>
        /// True only in the menu of a local game whose OnlineRoom is enabled, not yet started,
        /// readable and has a non-zero door.
        /// </summary>
        public static bool LobbyKnown;
        /// <summary>
        /// Door start position read from the room; Vector3.zero is treated as unknown.
        /// </summary>
        public static Vector3 Door;
        public static bool InRoom;
        /// <summary>
        /// Counts every change of InRoom.
        /// </summary>
        public static int RoomSwitches;
        /// <summary>
        /// True once every living human has stood at the door for DoorWait seconds, and only after
        /// a room switch has been followed by at least one of them leaving.
        /// </summary>
        public static bool DoorCall;
        public static float LastDamageAt;
        public static bool NoHumansAlive;
        public static int HumansTotal;
        public static int HumansAlive;
        public const float DoorReach = 3;
        public const float DoorWait = 1.5f;
        /// <summary>
        /// Set on a room switch and cleared only when not every living human is at the door. Humans
        /// still gathered at the door from before the switch cannot raise a call.
        /// </summary>
        private static bool callStale;
        /// <summary>
        /// Positions of active OnlineBox objects, gathered every 0.5 s of unscaled time while the
        /// lobby is known, and cleared when it is not.
        /// </summary>
        public static readonly List<Vector3> OnlineBoxes = new List<Vector3>();
        private static float boxesAt;
        /// <summary>
        /// These accessors are null when the room's field cannot be bound, which keeps LobbyKnown
        /// false.
        /// </summary>
        private static readonly AccessTools.FieldRef<OnlineRoom, Vector3> doorStart = Field<Vector3>("doorStart");
        private static readonly AccessTools.FieldRef<OnlineRoom, bool> playersInRoom = Field<bool>("playersInOnlineRoom");
        /// <summary>
        /// Time since which every living human has been at the door; -1 when they are not all
        /// there.
        /// </summary>
        private static float allNearSince = -1;
        // Who hit whom recently, kept for four seconds; past the cap the oldest goes.
        private static readonly List<Hit> recentHits = new List<Hit>();
        /// <summary>
        /// One recorded hit: who dealt it, who took it, and when.
        /// </summary>
        private struct Hit { public Controller By, Victim; public float At; }
        /// <summary>
        /// Expired hits and any older hit by the same attacker on the same victim are removed
        /// first, so a repeat hit moves to the end with a new time. The list never holds more than
        /// 17 entries: at 17 after pruning, the oldest is dropped before the new hit is added.
        /// </summary>
        public static void NoteHit(Controller victim, Controller by) {
            for (int i = recentHits.Count - 1; i >= 0; i--)
                if (UnityEngine.Time.time - recentHits[i].At > 4 || (recentHits[i].By == by && recentHits[i].Victim == victim)) recentHits.RemoveAt(i);
            if (recentHits.Count > 16) recentHits.RemoveAt(0);
            recentHits.Add(new Hit { By = by, Victim = victim, At = UnityEngine.Time.time });
        }
        // A fresh hit between two other living fighters, near enough: the middle
        // of their scrap.
        public static bool FightNear(Fighter me, float within, out Vector3 mid) {
            mid = Vector3.zero;
            for (int i = recentHits.Count - 1; i >= 0; i--) {
                var a = recentHits[i];
                if (UnityEngine.Time.time - a.At > 3 || a.By == null || a.Victim == null || a.By == me.C || a.Victim == me.C) continue;
                var fa = Get(a.By); var fv = Get(a.Victim);
                if (fa == null || fv == null || !fa.Alive || !fv.Alive) continue;
                var at = (fa.Pos + fv.Pos) * 0.5f; at.x = 0;
                var mp = me.Pos; mp.x = 0;
                if (Vector3.Distance(at, mp) > within) continue;
                mid = at;
                return true;
            }
            return false;
        }
        // Field access takes the private field's own type, exactly.
        private static AccessTools.FieldRef<TObj, TField> Ref<TObj, TField>(string name) {
            // A failed lookup gives null instead of an exception; each caller checks for null
            // before reading.
            try { return AccessTools.FieldRefAccess<TObj, TField>(name); } catch { return null; }
        }
        /// <summary>
        /// Same as Ref but fixed to OnlineRoom, used for the lobby's door and room fields.
        /// </summary>
        private static AccessTools.FieldRef<OnlineRoom, T> Field<T>(string name) {
            try { return AccessTools.FieldRefAccess<OnlineRoom, T>(name); } catch { return null; }
        }
        /// <summary>
        /// Humans are the fighters with no BotBrain.
        /// </summary>
        private static void RefreshLobby() {
            HumansTotal = HumansAlive = 0;
            // With no humans, four bots set NoHumansAlive and three do not. With two humans, both
            // must be dead for it to be set.
            foreach (var f in Fighters) if (f.Brain == null) { HumansTotal++; if (f.Alive) HumansAlive++; }
            // No human left alive; with no humans at all, a field of four or more
            // fighters counts the same.
            NoHumansAlive = HumansTotal > 0 && HumansAlive == 0
                || HumansTotal == 0 && Fighters.Count >= 4;
            var gm = GameManager.Instance;
            // The room is read only in the menu of a local game.
            var room = gm != null && GameManager.stillInMenu && !MatchmakingHandler.IsNetworkMatch ? gm.GetComponent<OnlineRoom>() : null;
            LobbyKnown = room != null && room.enabled && !room.hasStarted && doorStart != null && playersInRoom != null;
            if (LobbyKnown) { Door = doorStart(room); if (Door == Vector3.zero) LobbyKnown = false; }
            // Without a known lobby, the door call and its timer are reset before any room-switch
            // tracking. A switch made while the lobby is unknown is seen at the next known read.
            if (!LobbyKnown) { DoorCall = false; allNearSince = -1; OnlineBoxes.Clear(); return; }
            // Players moving between the rooms, and the boxes that divide them.
            bool now = playersInRoom(room);
            // A switch zeroes spotsAt and graphAt. RefreshSpots and RefreshGraph read that as a
            // request to drop any scan or build in progress and start fresh on the new room.
            if (now != InRoom) {
                InRoom = now; RoomSwitches++; spotsAt = 0; graphAt = 0; callStale = true;
                allNearSince = -1;
            }
            if (UnityEngine.Time.unscaledTime >= boxesAt) {
                boxesAt = UnityEngine.Time.unscaledTime + 0.5f;
                OnlineBoxes.Clear();
                // A scene-wide search, which is why it runs only twice a second.
                foreach (var b in UnityEngine.Object.FindObjectsOfType<OnlineBox>())
                    if (b.isActiveAndEnabled) OnlineBoxes.Add(b.transform.position);
            }
            // Every living human at the door.
            int near = 0;
            // Only living humans are counted, and NearDoor includes x in its distance.
            foreach (var f in Fighters) if (f.Brain == null && f.Alive && NearDoor(f.Pos)) near++;
            // With no living human, all is false and no call can be raised.
            bool all = HumansAlive > 0 && near == HumansAlive;
            if (!all) { allNearSince = -1; callStale = false; }
            else if (allNearSince < 0) allNearSince = UnityEngine.Time.time;
            // Humans who all reach the door at t=10 raise a call from t=11.5, provided no room
            // switch is pending.
            DoorCall = all && !callStale && UnityEngine.Time.time - allNearSince >= DoorWait;
        }
        /// <summary>
        /// Full 3D distance under DoorReach, and only while the lobby is known.
        /// </summary>
        public static bool NearDoor(Vector3 torso) { return LobbyKnown && Vector3.Distance(torso, Door) < DoorReach; }
        /// <summary>
        /// While any living fighter holds a gun, Probe marks breakable floors as unstable.
        /// </summary>
        private static bool AnyGunHeld() {
            foreach (var f in Fighters) if (f.Alive && f.HasGun) return true;
            return false;
        }
        /// <summary>
        /// dt is clamped to 0.02–0.5. After a 2-second pause, position changes are divided by 0.5,
        /// not by 2, when turned into velocities. Hazards are cleared first, and NewHazard then
        /// hands back pooled objects in the same order each pass.
        /// </summary>
        private static void RefreshHazards() {
            float dt = Mathf.Clamp(UnityEngine.Time.time - lastHazardRefresh, 0.02f, 0.5f);
            lastHazardRefresh = UnityEngine.Time.time;
            AnyMovingLaser = false;
            Hazards.Clear();
            AddTagged("Kill", dt);
            AddTagged("Lava", dt);
            var triggers = TriggerDamageRegistry.Live;
            for (int i = triggers.Count - 1; i >= 0; i--) {
                var td = triggers[i];
                if (td == null) { triggers.RemoveAt(i); continue; }
                // Only triggers that deal damage over time and do not belong to a fighter become
                // hazards.
                if (td.damagePerSecond <= 0 || !td.isActiveAndEnabled || td.GetComponentInParent<Controller>() != null) continue;
                var ray = td.GetComponentInParent<RayCast>();
                var col = td.GetComponent<Collider>();
                if (ray != null) {
                    // A laser is the segment from its raycaster along its forward direction, out
                    // to the current hit distance, with a radius of 0.65.
                    Vector3 a = ray.transform.position, b = a + ray.transform.forward * ray.distanceToHit;
                    int id = td.GetInstanceID();
                    var h = NewHazard();
                    h.IsSegment = true; h.A = a; h.B = b; h.Radius = 0.65f; h.Kind = "laser";
                    // Each end's velocity comes from where it was on the previous pass. The first
                    // time a laser is seen, no velocity is taken from history.
                    if (lastPos.TryGetValue(id, out Vector3 wasA)) h.Vel = (a - wasA) / dt;
                    if (lastPosB.TryGetValue(id, out Vector3 wasB)) h.VelB = (b - wasB) / dt;
                    lastPos[id] = a; lastPosB[id] = b;
                    var fwd = ray.transform.forward;
                    h.Angle = Mathf.Atan2(fwd.y, fwd.z) * Mathf.Rad2Deg;
                    // DeltaAngle takes the short way round: a change from 170 to -170 degrees is
                    // +20, not -340.
                    if (lastAngle.TryGetValue(id, out float wasAngle)) h.AngVel = Mathf.DeltaAngle(wasAngle, h.Angle) / dt;
                    lastAngle[id] = h.Angle;
                    // A laser counts as moving above 8 degrees a second of turn or 0.4 units a
                    // second of travel at its start.
                    h.Moving = Mathf.Abs(h.AngVel) > 8 || h.Vel.magnitude > 0.4f;
                    h.Speed = Mathf.Max(h.Vel.magnitude, h.VelB.magnitude);
                    if (h.Moving) AnyMovingLaser = true;
                } else if (col != null && col.enabled) {
                    var box = col.bounds; box.Expand(0.4f);
                    var h = NewHazard();
                    h.Box = box; h.Kind = "laser";
                }
            }
            var holes = BlackHoleRegistry.Live;
            for (int i = holes.Count - 1; i >= 0; i--) {
                var hole = holes[i];
                if (hole == null) { holes.RemoveAt(i); continue; }
                if (!hole.isActiveAndEnabled) continue;
                // A parented black hole is placed at its parent's position.
                var t = hole.transform.parent != null ? hole.transform.parent : hole.transform;
                var h = NewHazard();
                h.IsSegment = true;
                h.A = h.B = t.position;
                // A hole of scale 1 has a radius of 1 × 3.2 + 1 = 4.2; the scale is floored at
                // 0.3, giving at least 1.96.
                h.Radius = Mathf.Max(0.3f, hole.transform.localScale.x) * 3.2f + 1;
                h.Kind = "black hole";
            }
            bool fight = GameManager.inFight && !GameManager.stillInMenu;
            long t0 = TasDriver.PerfOn ? Stopwatch.GetTimestamp() : 0;
            // Only this branch assigns the flag, so the scene-wide search for kill floors and bomb
            // spawns runs on the first hazard pass only. After that the registries are relied on.
            if (!mapObjectsFight) {
                mapObjectsFight = true;
                foreach (var k in UnityEngine.Object.FindObjectsOfType<KillingFloor>()) KillFloorRegistry.Add(k);
                foreach (var b in UnityEngine.Object.FindObjectsOfType<BombSpawn>()) BombRegistry.Add(b);
            }
            var floors = KillFloorRegistry.Live;
            var bombs = BombRegistry.Live;
            floors.RemoveAll(k => k == null);
            bombs.RemoveAll(b => b == null);
            long t1 = TasDriver.PerfOn ? Stopwatch.GetTimestamp() : 0;
            // At the start of a fight the heavy-body search runs at once; after that it repeats
            // every eight seconds.
            if (fight && !heavyFight) heavyAt = 0;
            heavyFight = fight;
            if (fight && UnityEngine.Time.time >= heavyAt) {
                heavyAt = UnityEngine.Time.time + 8;
                FindHeavyBodies();
            }
            if (TasDriver.PerfOn) {
                double ticksPerMs = Stopwatch.Frequency / 1000d;
                double objectsMs = (t1 - t0) / ticksPerMs;
                double heavyMs = (Stopwatch.GetTimestamp() - t1) / ticksPerMs;
                if (objectsMs + heavyMs > 2) Plugin.Log.LogInfo($"Perf: map objects {objectsMs:0.00} ms, heavy bodies {heavyMs:0.00} ms");
            }
            // Outside a fight this is pinned to now, so heavy bodies are ignored until a fight has
            // run for 1.5 seconds.
            if (!GameManager.inFight || GameManager.stillInMenu) fightSince = UnityEngine.Time.time;
            // A heavy body that has turned far while spinning is a spinner, and its
            // sweep is a hazard; one moving fast is a hazard where it is.
            for (int i = heavyBodies.Count - 1; i >= 0 && UnityEngine.Time.time - fightSince > 1.5f; i--) {
                var rb = heavyBodies[i];
                if (rb == null) { heavyBodies.RemoveAt(i); continue; }
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                var col = rb.GetComponent<Collider>();
                if (col == null || !col.enabled) continue;
                // Spin is the angular speed about x, the axis perpendicular to the z–y plane.
                float spin = Mathf.Abs(rb.angularVelocity.x);
                int id = rb.GetInstanceID();
                if (!heavyStartRot.TryGetValue(id, out Quaternion start)) { start = rb.rotation; heavyStartRot[id] = start; }
                // A body becomes a spinner only after it has turned more than 75 degrees from its
                // first-seen rotation while spinning faster than 1 rad/s. It stays one until the
                // rotation records are cleared past 200 entries.
                if (spin > 1 && !heavyTurned.Contains(id) && Quaternion.Angle(start, rb.rotation) > 75) {
                    heavyTurned.Add(id);
                    if (TasHitLog.On) Plugin.Log.LogInfo("  heavy body " + rb.name + " turned " + Quaternion.Angle(start, rb.rotation).ToString("0") + " degrees: a spinner");
                }
                if (spin > 1 && heavyTurned.Contains(id)) {
                    if (!heavyReach.TryGetValue(id, out float reach)) { reach = col.bounds.extents.magnitude; heavyReach[id] = reach; }
                    var h = NewHazard();
                    h.IsSegment = true;
                    h.Kind = "a spinner";
                    var box = col as BoxCollider;
                    var centre = rb.worldCenterOfMass;
                    // A box collider spinning slowly relative to its size is a bar through its
                    // centre of mass, along its longer half-axis in z or y, and its end velocities
                    // come from the spin. Otherwise it is a disc with the cached reach plus 0.4 as
                    // radius. With a reach of 3, a spin of 2 gives 6 and a bar; a spin of 4 gives
                    // 12 and a disc.
                    if (box != null && spin * reach < 9) {
                        var half = Vector3.Scale(box.size, rb.transform.lossyScale) * 0.5f;
                        var arm = half.z >= half.y ? rb.transform.forward * half.z : rb.transform.up * half.y;
                        arm.x = 0;
                        h.A = centre + arm;
                        h.B = centre - arm;
                        var w = rb.angularVelocity;
                        h.Vel = Vector3.Cross(w, h.A - centre);
                        h.VelB = Vector3.Cross(w, h.B - centre);
                        h.Speed = Mathf.Max(h.Vel.magnitude, h.VelB.magnitude);
                        h.Radius = Mathf.Min(half.y, half.z) + 0.3f;
                    } else {
                        h.A = h.B = centre;
                        h.Radius = reach + 0.4f;
                    }
                } else if (rb.velocity.sqrMagnitude > 16) {
                    // Any other heavy body faster than 4 units a second is a box hazard at its
                    // grown bounds.
                    var box = col.bounds; box.Expand(0.5f);
                    var h = NewHazard();
                    h.Box = box;
                    h.Vel = rb.velocity;
                    h.Speed = rb.velocity.magnitude;
                    h.Kind = "a heavy block";
                }
            }
            // With several kill floors, the highest active one sets the limit.
            KillFloorY = float.NegativeInfinity;
            foreach (var k in floors)
                if (k != null && k.gameObject.activeInHierarchy) KillFloorY = Mathf.Max(KillFloorY, k.transform.position.y);
            // Each active bomb overwrites the side and the time, so the last one in the registry
            // decides both. A bomb without a delayed-spawn child is given five seconds.
            BombSide = 0;
            BombSeconds = 99;
            foreach (var b in bombs) {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                var timer = b.GetComponentInChildren<SpawnObjectAfterDelay>();
                BombSide = b.transform.position.z > 0 ? 1 : -1;
                BombSeconds = timer != null ? timer.secondsBeforeSpawn : 5;
            }
            if (lastPos.Count > 400) { lastPos.Clear(); lastPosB.Clear(); lastAngle.Clear(); }
            // The signature mixes the hazard count with each centre rounded to half a unit. A move
            // under a quarter unit, or a change of speed alone, may leave it unchanged, and then
            // the graph is not rebuilt.
            int sig = Hazards.Count;
            MaxHazardSpeed = 0;
            foreach (var h in Hazards) {
                var c = h.IsSegment ? (h.A + h.B) * 0.5f : h.Box.center;
                sig = sig * 31 + Mathf.RoundToInt(c.z * 2) * 7919 + Mathf.RoundToInt(c.y * 2);
                MaxHazardSpeed = Mathf.Max(MaxHazardSpeed, h.Speed);
            }
            hazardsSignature = sig;
        }
        // Heavy loose bodies anywhere in the arena's box.
        private static void FindHeavyBodies() {
            heavyBodies.Clear();
            if (heavyReach.Count > 200) heavyReach.Clear();
            if (heavyStartRot.Count > 200) { heavyStartRot.Clear(); heavyTurned.Clear(); }
            var found = heavyHits;
            // Searches a box centred at (0,5,0) that spans x ±6, y -40 to 50 and z ±60, on all
            // layers, ignoring triggers.
            int n = UnityEngine.Physics.OverlapBoxNonAlloc(new Vector3(0, 5, 0), new Vector3(6, 45, 60), found, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            // A full buffer may have cut the search short. Only the next search gets the doubled
            // buffer; this one works with what it found.
            if (n == heavyHits.Length) heavyHits = new Collider[heavyHits.Length * 2];
            heavySeen.Clear();
            for (int i = 0; i < n; i++) {
                var rb = found[i].attachedRigidbody;
                // Bodies under 500 mass are skipped. The set drops bodies already met through
                // another collider.
                if (rb == null || rb.mass < 500 || !heavySeen.Add(rb)) continue;
                if (rb.transform.root.GetComponent<Controller>() != null || rb.GetComponent<WeaponPickUp>() != null) continue;
                heavyBodies.Add(rb);
                if (TasHitLog.On && heavyLogged.Add(rb.GetInstanceID()))
                    Plugin.Log.LogInfo("  heavy body " + rb.name + " (root " + rb.transform.root.name + ") mass " + rb.mass + " at " + rb.position + " v " + rb.velocity.magnitude.ToString("0.0"));
            }
        }
        /// <summary>
        /// A tag the project does not define throws, and that tag is then skipped. Each enabled
        /// collider on a tagged object, outside fighters, becomes a box grown by 0.35. Its kind is
        /// "lava" by tag, "void" for an object named Death, otherwise "spikes".
        /// </summary>
        private static void AddTagged(string tag, float dt) {
            GameObject[] tagged;
            try { tagged = GameObject.FindGameObjectsWithTag(tag); } catch { return; }
            foreach (var go in tagged) {
                if (go.transform.root.GetComponent<Controller>() != null) continue;
                // GetComponents refills the shared list for this object, replacing the previous
                // object's colliders.
                go.GetComponents(taggedColliders);
                foreach (var c in taggedColliders) {
                    if (!c.enabled) continue;
                    var box = c.bounds; box.Expand(0.35f);
                    var h = NewHazard();
                    h.Box = box;
                    h.Kind = tag == "Lava" ? "lava" : go.name == "Death" ? "void" : "spikes";
                    var rb = c.attachedRigidbody;
                    // A moving physics body gives its own velocity. Otherwise velocity comes from
                    // the box centre's change since the previous pass, kept in lastPos.
                    if (rb != null && !rb.isKinematic) h.Vel = rb.velocity;
                    else {
                        int id = c.GetInstanceID();
                        if (lastPos.TryGetValue(id, out Vector3 was)) h.Vel = (box.center - was) / dt;
                        lastPos[id] = box.center;
                    }
                    h.Speed = h.Vel.magnitude;
                }
            }
            // The list is emptied so it holds no collider references between passes.
            taggedColliders.Clear();
        }
        // A hazard above the head, along where a jump at this speed would carry it.
        public static bool HazardOverhead(Vector3 head, float vz) {
            // Samples rise from 0.6 above the head in steps of 0.7, each shifted forward by vz ×
            // height × 0.08. At vz = 10, the sample 2 up sits 1.6 ahead.
            for (float up = 0.6f; up <= 3.4f; up += 0.7f) {
                var p = head + new Vector3(0, up, vz * up * 0.08f);
                for (int i = 0; i < Hazards.Count; i++)
                    if (Hazards[i].Distance(p, 0.1f) < 0.7f) return true;
            }
            return false;
        }
        /// <summary>
        /// float.MaxValue means no hazard. Zero means the point is at the kill floor or on a bomb's
        /// side.
        /// </summary>
        public static float HazardDistance(Vector3 p, float lookAhead) {
            if (p.y < KillFloorY + 0.5f) return 0;
            float d = float.MaxValue;
            for (int i = 0; i < Hazards.Count; i++) d = Mathf.Min(d, Hazards[i].Distance(p, lookAhead, d));
            // A bomb about to go off rules out its whole side.
            if (BombSide != 0 && BombSeconds < 4 && (p.z > 0 ? 1 : -1) == BombSide) d = 0;
            return d;
        }
        // What is directly below a point, if anything.  A standing spot is a
        // horizontal surface, so a hit straight down is the deck under it.
        public static GroundInfo Probe(Vector3 p, float maxDown) {
            GroundInfo g = default;
            // When nothing counts below, only Drop is filled, with maxDown, and Found stays false.
            if (!Cast(p, Vector3.down, maxDown, out RaycastHit h)) { g.Drop = maxDown; return g; }
            g.Found = true; g.Drop = h.distance; g.Point = h.point;
            var col = h.collider;
            var ci = InfoOf(col);
            var rb = col.attachedRigidbody;
            // A body 2500 in mass moving at 0.5 a second counts as stable; a 1500-mass body counts
            // only if it is kinematic.
            g.Stable = rb == null || rb.isKinematic || (rb.mass > 2000 && rb.velocity.sqrMagnitude < 1);
            // Falling, or leaning at a speed: something has decided that this body
            // should not be left under anyone's feet.
            if (rb != null && !rb.isKinematic && (rb.velocity.y < -1.5f || rb.angularVelocity.magnitude > 2)) g.Stable = false;
            g.Breakable = ci.Destructible;
            // A breakable deck is unstable while any living fighter holds a gun.
            if (g.Breakable && AnyGunHeld()) g.Stable = false;
            bool going = false;
            var ghost = ci.Ghost;
            bool inTas = false;
            if (ghost != null) going = Ghosts.FadingSoon(ghost, out inTas);
            // When FadingSoon reports no TAS handling, its answer is replaced by the platform's
            // own state. The platform is going if its animation is not in state1, if it is off, or
            // if its counter is within one second of its on time.
            if (ghost != null && !inTas) {
                var cs = ghost.GetComponent<CodeStateAnimation>();
                going = cs != null && !cs.state1;
                if (ghostOn != null && ghostCounter != null && (!ghostOn(ghost) || ghostCounter(ghost) > ghost.onTime - 1f)) going = true;
            }
            bool rock = false;
            // A falling rock is never stable. It counts as sinking once it is marked done or its
            // body is not kinematic.
            if (ci.Rock != null) { g.Stable = false; rock = (rockGoing != null && rockGoing(ci.Rock)) || (rb != null && !rb.isKinematic); }
            var pill = ci.Pillar;
            // With a kill floor at 10, a deck at 12.5 is sinking (under 13) but Safe (above 11).
            // SafeGround and spot safety reject it, since they require no sinking.
            g.Sinking = (pill != null && pill.value < -1.5f) || h.point.y < KillFloorY + 3 || rock;
            var belt = ci.Belt;
            // Belt holds the treadmill's forward direction flattened to the z–y plane.
            if (belt != null) { var f = belt.transform.forward; f.x = 0; g.Belt = f.normalized; }
            g.Hazard = BodyHazard(h.point, 0.6f);
            // Safe ground must be at least 1 above the kill floor and further than 0.8 from any
            // hazard at shin, torso and head.
            g.Safe = !IsHazard(col) && !going && h.point.y > KillFloorY + 1f && g.Hazard > 0.8f;
            return g;
        }
        // Whether no moving laser has a clear line to any of three heights above
        // the feet.
        public static bool CoveredFromLasers(Vector3 feet) {
            // Only moving segment hazards count. The line is taken from their start point, within
            // 50 units, to the shins, waist and head. With no moving lasers the feet count as
            // covered.
            foreach (var h in Hazards) {
                if (!h.IsSegment || !h.Moving) continue;
                for (int level = 0; level < 3; level++) {
                    var p = feet + Vector3.up * (0.25f + level * 0.8f);
                    if (Vector3.Distance(h.A, p) < 50 && LineClear(h.A, p)) return false;
                }
            }
            return true;
        }
        // How soon a moving laser can reach a body standing at the feet, within
        // the horizon in seconds.
        public static float LaserHitTime(Vector3 feet, float horizon) {
            float earliest = float.MaxValue;
            foreach (var h in Hazards) {
                if (!h.IsSegment || !h.Moving) continue;
                for (int level = 0; level < 3; level++) {
                    var p = feet + Vector3.up * (0.25f + level * 0.8f);
                    if (!LineClear(h.A, p)) continue;
                    if (Mathf.Abs(h.AngVel) > 8) {
                        // An arc: in degrees about the horizontal, against a line of its
                        // current sweep with half of that sweep's width allowed for.
                        var d = p - h.A; d.x = 0;
                        float bearing = Mathf.Atan2(d.y, d.z) * Mathf.Rad2Deg;
                        float off = Mathf.DeltaAngle(h.Angle, bearing);
                        // A beam of radius 0.65 seen from 5 away allows atan(0.95 / 5), about 10.8
                        // degrees. At 30 degrees off and turning toward the body at 40 degrees a
                        // second, it arrives in (30 − 10.8) / 40, about 0.48 s.
                        float halfturn = Mathf.Atan2(h.Radius + 0.3f, Mathf.Max(0.5f, d.magnitude)) * Mathf.Rad2Deg;
                        if (Mathf.Abs(off) <= halfturn) { earliest = 0; continue; }
                        // A beam turning away from the body is skipped.
                        if (Mathf.Sign(off) != Mathf.Sign(h.AngVel)) continue;
                        float when = (Mathf.Abs(off) - halfturn) / Mathf.Abs(h.AngVel);
                        if (when < horizon) earliest = Mathf.Min(earliest, when);
                    } else {
                        // A slowly turning laser is tested against its predicted distance every
                        // 0.15 s up to the horizon; the first time within 0.3 is taken.
                        for (float t = 0; t <= horizon; t += 0.15f)
                            if (h.DistanceAtTime(p, t) < 0.3f) { earliest = Mathf.Min(earliest, t); break; }
                    }
                }
            }
            return earliest;
        }
        public static string HazardKindNear(Vector3 p, float within) {
            // Kind of the nearest hazard strictly within the given distance; null when there is
            // none.
            if (p.y < KillFloorY + 0.5f) return "the kill floor";
            string kind = null; float d = within;
            foreach (var h in Hazards) { float hd = h.Distance(p, 0); if (hd < d) { d = hd; kind = h.Kind; } }
            return kind;
        }
        // The nearest hazard to a body standing at the feet: shins, torso and head.
        public static float BodyHazard(Vector3 feet, float lookAhead) {
            // Samples at 0.25, 1.1 and 1.9 above the feet, standing for shins, torso and head.
            return Mathf.Min(HazardDistance(feet + Vector3.up * 0.25f, lookAhead),
                Mathf.Min(HazardDistance(feet + Vector3.up * 1.1f, lookAhead), HazardDistance(feet + Vector3.up * 1.9f, lookAhead)));
        }
        // Scans the map's columns for standing spots over several frames; the new
        // set replaces the old one only once the scan is complete.
        private static void RefreshSpots() {
            // A zeroed spotsAt, set by a room switch, drops a scan in progress so it can restart
            // with the new bounds.
            if (scanCol >= 0 && spotsAt <= 0) scanCol = -1;
            if (scanCol < 0) {
                spotsAt = UnityEngine.Time.time + 0.5f;
                // The range scales with the game's last applied scale, floored at 0.5. At scale 1,
                // z runs from -24 to 24 in 0.8 steps: 48 / 0.8 + 1 = 61 columns. The lobby's other
                // room, -58.5 to -16.5, gives 52 + 1 = 53. The 0.001 keeps a whole count from
                // rounding down.
                float sc = GameManager.Instance != null ? Mathf.Max(0.5f, GameManager.Instance.LastAppliedScale) : 1f;
                float reach = 24 * sc, topH = 28 * sc;
                float z0 = -reach, z1 = reach;
                if (GameManager.stillInMenu && LobbyKnown && InRoom) { z0 = -58.5f; z1 = -16.5f; }
                scanTop = topH; scanZMin = z0;
                scanCols = Mathf.FloorToInt((z1 - z0) / ScanStep + 0.001f) + 1;
                scanCol = 0; ledgeIdx = 0; scanSpots.Clear();
            }
            // 3 ms per frame while no spots have been published yet, otherwise 1 ms.
            double budget = Spots.Count == 0 ? 3 : ScanBudgetMs;
            scanWatch.Reset(); scanWatch.Start();
            float top = scanTop;
            while (scanCol < scanCols) {
                int c = scanCol++;
                // One ray per column, from the top down to 40 below y=0 at scale 1. It reports at
                // most 32 surfaces, in no particular order.
                int n = UnityEngine.Physics.RaycastNonAlloc(new Vector3(0, top, scanZMin + c * ScanStep), Vector3.down, columnHits, top + 40, TerrainMask, QueryTriggerInteraction.Ignore);
                for (int r = 0; r < n; r++) {
                    var h = columnHits[r];
                    // Only surfaces facing mostly upward (normal y of at least 0.6) qualify.
                    // Bodies, guns, triggers and Kill or Lava colliders do not.
                    if (h.normal.y < 0.6f || !CountsForSpots(h.collider)) continue;
                    // A spot needs 1.6 of headroom above the surface.
                    if (Cast(h.point + Vector3.up * 0.05f, Vector3.up, 1.6f, out _)) continue;
                    // The probe starts 0.5 above the surface and reaches 1 down, so it normally
                    // finds the same deck.
                    var g = Probe(h.point + Vector3.up * 0.5f, 1f);
                    if (!g.Found) continue;
                    scanSpots.Add(new Spot { Pos = h.point, Stable = g.Stable, Safe = g.Safe && !g.Sinking, Col = c,
                        LaserSafe = !AnyMovingLaser || CoveredFromLasers(h.point), Hazard = g.Hazard });
                }
                // The time is checked after each whole column, so one column may run past the
                // budget.
                if (scanWatch.Elapsed.TotalMilliseconds > budget) return; // continue next frame
            }
            // The edge pass is sliced the same way, one spot at a time, with ledgeIdx as its
            // cursor.
            while (ledgeIdx < scanSpots.Count) {
                int i = ledgeIdx++;
                var s0 = scanSpots[i];
                // EdgeL and EdgeR mark a side with no safe ground to step onto.
                s0.EdgeL = !GroundBeside(scanSpots, i, -1);
                s0.EdgeR = !GroundBeside(scanSpots, i, 1);
                scanSpots[i] = s0;
                if (scanWatch.Elapsed.TotalMilliseconds > budget) return;
            }
            scanCol = -1;
            // Publish from the scratch list so anything already handed the old one keeps it.
            Spots.Clear(); Spots.AddRange(scanSpots);
            int count = Spots.Count;
            // The signature folds in each position at quarter-unit rounding, and the Safe and
            // Stable flags. RefreshGraph compares it to decide whether to rebuild.
            foreach (var s in Spots) { var v = s; count = count * 31 + Mathf.RoundToInt(v.Pos.z * 4) * 7919 + Mathf.RoundToInt(v.Pos.y * 4) * 13 + (v.Safe ? 1 : 0) + (v.Stable ? 2 : 0); }
            spotsSignature = count;
            // The scan is logged only when the spot count changes by more than the larger of 6 and
            // a quarter of the last logged count. From 40 it takes a change of more than 10.
            if (Mathf.Abs(Spots.Count - loggedSpots) > Mathf.Max(6, loggedSpots / 4)) {
                loggedSpots = Spots.Count;
                int safe = 0, stable = 0;
                foreach (var s in Spots) { if (s.Safe) safe++; if (s.Stable) stable++; }
                Plugin.Log.LogInfo($"Map scan: {Spots.Count} standing spots ({safe} safe, {stable} stable), {Hazards.Count} hazards{(float.IsNegativeInfinity(KillFloorY) ? "" : ", kill floor at " + KillFloorY.ToString("0.0"))}{(BombSide != 0 ? ", bomb" : "")}.");
                if (TasHitLog.On) foreach (var h in Hazards) Plugin.Log.LogInfo($"  hazard {h.Kind}{(h.IsSegment ? " segment " + h.A + "-" + h.B + " r " + h.Radius : " box " + h.Box.center + " size " + h.Box.size)}{(h.Speed > 0 ? " speed " + h.Speed.ToString("0.0") : "")}");
            }
        }
        private static int spotsSignature;
        private static int loggedSpots;
        // Whether there is safe ground in the next column on one side: the highest
        // spot there that is at most half a metre up and no more than a big jump
        // down, or else safe ground just beside the spot.
        private static bool GroundBeside(List<Spot> spots, int i, int side) {
            var sp = spots[i];
            float ground = float.NegativeInfinity; bool safeAbove = false;
            // Spots are listed in ascending column order, so walking toward the side skips the
            // spot's own column and stops past the neighbouring one.
            for (int j = i + side; j >= 0 && j < spots.Count; j += side) {
                var s = spots[j];
                if (s.Col == sp.Col) continue;
                if (s.Col != sp.Col + side) break;
                // Takes the highest neighbour at most 0.5 above and no more than TasBigJump (5.5)
                // below. That neighbour's Safe flag decides whether ground counts as found.
                if (s.Pos.y <= sp.Pos.y + 0.5f && s.Pos.y >= sp.Pos.y - TasBigJump && s.Pos.y > ground) { ground = s.Pos.y; safeAbove = s.Safe; }
            }
            if (safeAbove) return true;
            // Failing that, probes from 0.5 up and 0.9 to the side, down to 6, for safe ground.
            return SafeGround(sp.Pos + new Vector3(0, 0.5f, side * 0.9f), 6);
        }
        /// <summary>
        /// Like Counts, but also excludes Kill and Lava surfaces, and it does not refresh IceSeenAt
        /// on cached colliders.
        /// </summary>
        private static bool CountsForSpots(Collider c) {
            if (c == null || c.isTrigger) return false;
            if (InfoOf(c).Ignore) return false; // bodies/guns: not standing spots
            if (IsHazard(c)) return false;
            return true;
        }
        /// <summary>
        /// Per-column hit buffer for the spot scan, larger than the shared cast buffer.
        /// </summary>
        private static readonly RaycastHit[] columnHits = new RaycastHit[32];
        /// <summary>
        /// Rebuilt in place by RefreshHazards. The Hazard objects in it are pooled and reused.
        /// </summary>
        public static readonly List<Hazard> Hazards = new List<Hazard>();
        /// <summary>
        /// Published standing spots, replaced in one step when a scan completes.
        /// </summary>
        public static readonly List<Spot> Spots = new List<Spot>();
        // Hazard objects are reused from frame to frame rather than reallocated.
        private static readonly List<Hazard> hazardPool = new List<Hazard>();
        /// <summary>
        /// The pool index equals the current hazard count, so after Hazards is cleared the same
        /// objects come back in the same order and are reset. A Hazard reference kept past the next
        /// hazard pass may then describe a different hazard.
        /// </summary>
        private static Hazard NewHazard() {
            Hazard h;
            if (Hazards.Count < hazardPool.Count) h = hazardPool[Hazards.Count];
            else { h = new Hazard(); hazardPool.Add(h); }
            h.Reset(); Hazards.Add(h);
            return h;
        }
        private static readonly List<Collider> taggedColliders = new List<Collider>();
        /// <summary>
        /// Time of the next hazard pass, every 0.1 s of game time.
        /// </summary>
        private static float hazardsAt;
        // Whether any laser is moving; spots are then checked for cover from lasers.
        public static bool AnyMovingLaser;
        /// <summary>
        /// Fastest hazard speed in the last pass, 0 when nothing moves.
        /// </summary>
        public static float MaxHazardSpeed;
        /// <summary>
        /// Game time of the previous hazard pass, used for dt.
        /// </summary>
        private static float lastHazardRefresh;
        /// <summary>
        /// Time of the next spot scan. Zero both requests a scan and cancels one in progress.
        /// </summary>
        private static float spotsAt;
        private static int hazardsSignature;
        // The side a bomb is on: -1, 1, or 0 without one.
        public static int BombSide;
        /// <summary>
        /// Positions of delayed spawns due to explode within five seconds, refreshed with the
        /// pickups.
        /// </summary>
        public static readonly List<Vector3> Bombs = new List<Vector3>();
        private static bool heavyFight;
        private static float heavyAt;
        /// <summary>
        /// Set by the first hazard pass and not cleared afterwards.
        /// </summary>
        private static bool mapObjectsFight;
        /// <summary>
        /// Time since which a fight has been running, held at now outside fights.
        /// </summary>
        private static float fightSince;
        /// <summary>
        /// Spacing along z between scanned columns.
        /// </summary>
        private const float ScanStep = 0.8f;
        private static int scanCols;
        private static int ledgeIdx;
        /// <summary>
        /// z of column 0 and height of the ray origins for the scan in progress, fixed when the
        /// scan starts.
        /// </summary>
        private static float scanZMin;
        private static float scanTop;
        private const double ScanBudgetMs = 1.0;
    }
}
