/*
 * Holds a bot's per-instance state and the routines for play outside a fight: lobby tricks,
 * emotes, the checks that gate a taunt, team-aware fire and target scoring, and debug logging.
 * DoTrick and DoTaunt run once per frame while active and only set intent (Mode, wantMove,
 * wantDuck, blockHeld, aim); DoTrick finishes itself through EndPlay once a time or landing
 * condition holds. Trail, WatchSpikes and TraceGuard record into fixed-size ring buffers only
 * while TasHitLog.On, and DumpTrail and GuardHistory read those rings back oldest first. The
 * static fields, including the environment switches and the collider buffers, are shared by every
 * bot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        // How a bot's melee committed.
        private enum MeleeStyle { Rush, JumpIn, Feint, Bait }
        // What a bot believes an enemy is doing right now.
        private enum Read { None, Camping, Running, Stalling }

        private enum SpotTest { OtherBombSide, SolidAwayFrom, LaserCover, LobbyAllowed }

        // Where a bot stands in the fight as the showdown closes.
        private enum Stance { Fight, Vulture, Retreat }

        // Short acts for a small TAS on the lobby floor.
        private enum Act { None, Idle, Stroll, Taunt, Trick, Copycat, Ringside, Invite, Fetch }

        // Emotes a bot can pull. The floss is the hips-forward-back swing.
        private enum Taunt { None, Floss, Spin, ButtSlide, Teabag, Wave, JumpingJacks,
                             PointAndLaugh, Dab, Headbang, Moonwalk, Shadowbox }

        /// <summary>
        /// The plays DoTrick runs; None has no case there, so it reaches the default branch and
        /// ends at once.
        /// </summary>
        private enum Trick { None, BunnyHops, Rocket, WallClimb, ThrowHop }

        private enum Seq { None, BlockPunchJump, Reload, ThrowHop }

        // One tick of guard evidence, for the guard history.
        private struct GuardTick
        {
            /// <summary>
            /// Filled by TraceGuard: T is Time.time of the tick, Threat, ThreatT and Melee are its
            /// arguments, Guard, Release and Held copy guardBlock, guardRelease and blockHeld, Up,
            /// Sbs and Clock copy the block handler state, and Mode is guardMode, or Mode when that
            /// is null.
            /// </summary>
            public float T;
            public float ThreatT;
            public bool Threat;
            public bool Melee;
            public bool Guard;
            public bool Release;
            public bool Held;
            public bool Up;
            public float Sbs;
            public float Clock;
            public string Mode;
        }

        private struct Threat
        {
            public bool Any;
            public float T;
            public Vector3 Dir;
            public Fighter From;
            public bool Melee;
            public bool Unblockable;
            public bool Thrown;
            public bool Reflected;
            public Vector3 At;
            public float HitY;
            public float Damage;
            public float Speed;
            public float GravF;
            public float GravA;
        }

        // One walk leg of a planned route.
        private struct Waypoint
        {
            public Vector3 Pos;
            public Move Kind;
        }

        private static readonly string[] SlotNames = { "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8" };
        /// <summary>
        /// On only when the variable is exactly "1"; unset or any other text leaves it off.
        /// </summary>
        internal static readonly bool GangUp = Environment.GetEnvironmentVariable("ENHANCEDBOTS_GANGUP") == "1";
        private static readonly float BossRange = ParseRange(Environment.GetEnvironmentVariable("ENHANCEDBOTS_BOSSRANGE"));
        /// <summary>
        /// Static, so one buffer is shared by every bot instance rather than allocated per bot.
        /// </summary>
        private static readonly Collider[] airHits = new Collider[16];
        /// <summary>
        /// Three parallel tables of seven entries, read at one index: 0–2 stay on the ground with a
        /// z velocity of 0, -7 and 7, 3–5 add a jump to the same three values, and 6 ducks in
        /// place.
        /// </summary>
        private static readonly float[] DodgeVz = { 0f, -7f, 7f, 0f, -7f, 7f, 0f };
        private static readonly bool[] DodgeJump = { false, false, false, true, true, true, false };
        private static readonly bool[] DodgeDuck = { false, false, false, false, false, false, true };
        private static readonly string JuggleEnv = Environment.GetEnvironmentVariable("ENHANCEDBOTS_JUGGLE");
        /// <summary>
        /// Inverted switch: braking stays on unless the variable is exactly "1"; JuggleRecover
        /// below reads its variable the same way.
        /// </summary>
        private static readonly bool JuggleBrake = Environment.GetEnvironmentVariable("ENHANCEDBOTS_JUGGLE_NOBRAKE") != "1";
        private static readonly string ModeLaunch = "juggle: launch";
        private static readonly string ModeUnder = "juggle";
        private static readonly string ModeSurf = "juggle: surf";
        private static float jugKick = 19.5f;
        private static readonly float JuggleCone = EnvFloat("ENHANCEDBOTS_JUGGLE_CONE", 35f);
        private static readonly bool JuggleRecover = Environment.GetEnvironmentVariable("ENHANCEDBOTS_NO_BODYKICK") != "1";
        private static readonly bool JuggleTrace = Environment.GetEnvironmentVariable("ENHANCEDBOTS_JUGGLE_TRACE") == "1";
        private static readonly float JuggleLead = EnvFloat("ENHANCEDBOTS_JUGGLE_LEAD", 0.15f);

        private static readonly Taunt[] Cheers   = { Taunt.Wave, Taunt.JumpingJacks, Taunt.Spin, Taunt.Headbang, Taunt.Dab };
        private static readonly Taunt[] Invites  = { Taunt.Wave, Taunt.Dab, Taunt.Floss, Taunt.JumpingJacks,
                                                     Taunt.Headbang, Taunt.Spin };

        private static readonly Collider[] nearby = new Collider[48];
        /// <summary>
        /// An environment value of "1" makes the chance certain; otherwise it is 0.35.
        /// </summary>
        private static readonly float RallyChance = Environment.GetEnvironmentVariable("ENHANCEDBOTS_RALLY") == "1" ? 1f : 0.35f;
        private static float extLoggedFor = -1f;
        private static readonly HashSet<int> throwLogged = new HashSet<int>();
        private static readonly Dictionary<Weapon, Transform> muzzleOf = new Dictionary<Weapon, Transform>();
        private static readonly Dictionary<Weapon, bool> unblockableOf = new Dictionary<Weapon, bool>();
        private static readonly Taunt[] IdleTaunts = { Taunt.Floss, Taunt.Spin, Taunt.ButtSlide, Taunt.Wave, Taunt.JumpingJacks };
        /// <summary>
        /// The same idle pool plus Teabag and PointAndLaugh, the two DoTaunt cases that aim at or
        /// walk to the corpse position.
        /// </summary>
        private static readonly Taunt[] IdleTauntsWithBody = { Taunt.Floss, Taunt.Spin, Taunt.ButtSlide, Taunt.Wave,
                                                               Taunt.JumpingJacks, Taunt.Teabag, Taunt.PointAndLaugh };

        private float marksAimFrom = -1f;
        private float gravGrabAt = -10f;
        private float kitPlacedAt = -10f;
        private float kitLoggedAt = -10f;
        private float parryAt = -10f;
        private float shotAt = -10f;
        private readonly Dictionary<Weapon, Transform> muzzles = new Dictionary<Weapon, Transform>();
        private readonly Dictionary<int, bool> shotRolls = new Dictionary<int, bool>();
        private float shotRollAt = -10f;
        private float bulletRollAt = -10f;
        private float throwRolledAt = -10f;
        private float throwLoggedAt = -10f;
        private float throwAimedAt = -10f;
        private bool lastReachable = true;
        private float backOffLast = -10f;
        private float feintStart = -10f;
        /// <summary>
        /// Starts as bare fists, which TeamFireOk also assumes whenever me.Weapon is null.
        /// </summary>
        private WeaponInfo held = WeaponInfo.Fists;
        private float lastHp = 100f;
        /// <summary>
        /// The label shown for the current action; every trick and taunt case sets it, and Trail,
        /// DebugLine and TraceGuard (when guardMode is null) copy it into logs.
        /// </summary>
        public string Mode = "";
        private string modeAB = "";
        internal Skill skill = Skill.Hard;
        private float flyBlockedSince = -1f;
        private float flyStuckSince = -1f;
        private int hopPiece = -1;
        private float grudgeAt = -10f;
        private float hallowHp = 100f;
        private string pumpkinWhy = "";
        private float jugLastSp = 9f;
        private string jugMiss = "";
        private string jugReject = "none";
        private float bodyKickAt = -10f;
        private float labKickY = float.NaN;
        private readonly Dictionary<Controller, float> grudges = new Dictionary<Controller, float>();
        private int seenSwitches = -1;
        private float pace = 1f;
        private readonly HashSet<Controller> aliveSeen = new HashSet<Controller>();
        private readonly HashSet<Controller> metSeen = new HashSet<Controller>();
        private float dashCheckAt = -1f;
        private string lastAttackName = "Fists";
        private float lastAttackAt = -10f;
        private readonly HashSet<Controller> deadSeen = new HashSet<Controller>();
        private float bpjAnchorAt = -10f;
        private float seqLandZ = float.NaN;
        private float lastBpjAt = -10f;
        private string landWhy = "";
        private float recoverSearchAt = -1f;
        private float recStallUntil = -10f;
        private float recStallLogAt = -100f;
        private int recoverFrame = -1;
        private float gapJumpAt = -10f;
        private float gapFailAt = -100f;
        private readonly List<Waypoint> route = new List<Waypoint>();
        private readonly Dictionary<long, float> badLinks = new Dictionary<long, float>();
        private float[] planG = new float[0];
        private int[] planCame = new int[0];
        private Move[] planKind = new Move[0];
        private bool[] planClosed = new bool[0];
        private readonly List<int> planOpen = new List<int>();
        private readonly List<Waypoint> planRev = new List<Waypoint>();
        private float patienceMul = 1f;
        private float risk = 0.5f;
        private float pride = 0.5f;
        private float showdownSince = -1f;
        private float slipRolledAt = -10f;
        private int botsOnlyFrame = -1;
        private float sdAimFrom = -10f;
        private float showtimeFrom = -1f;
        private float rallyRolledFor = -1f;
        private float concedeLookAt = -10f;
        private float concedeRound = -1f;
        private int[] reachQueue = new int[0];
        private bool[] reachSeen = new bool[0];
        private int reachFor = -1;
        private int reachFrom = -1;
        private float atSpotSince = -1f;
        private readonly Dictionary<int, float> badSpots = new Dictionary<int, float>();
        private float[] spotKeys = new float[0];
        private int[] spotOrder = new int[0];
        /// <summary>
        /// Sign of the side Dab, Headbang and Shadowbox face; Dab flips it after 0.8 s.
        /// </summary>
        private float tauntFacing = 1f;
        /// <summary>
        /// Moonwalk walks along this sign while aiming the opposite way.
        /// </summary>
        private float moonDir = 1f;
        private float killAt = -10f;
        private readonly List<Taunt> tauntPool = new List<Taunt>();
        private readonly List<Trick> trickPool = new List<Trick>();
        /// <summary>
        /// Four parallel rings of 60, written by Trail at trailN % 60; one sample every 0.02 s
        /// keeps about 1.2 s of history.
        /// </summary>
        private readonly Vector3[] trailPos = new Vector3[60];
        private readonly Vector3[] trailVel = new Vector3[60];
        private readonly string[] trailMode = new string[60];
        private readonly float[] trailT = new float[60];
        /// <summary>
        /// Ring of 256 guard ticks, written by TraceGuard at guardN % 256 on every call, with no
        /// time throttle.
        /// </summary>
        private readonly GuardTick[] guardTrail = new GuardTick[256];

        // A side with four steps of safe ground to hop along, or 0 when neither has them.
        private float BunnyHopDir()
        {
            // Tries a random side first and the other side second, returning the first that
            // passes.
            float dir = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            for (int side = 0; side < 2; side++)
            {
                bool clear = true;
                // Probes 1, 2, 3 and 4 units along z at hip height; one failed probe stops the
                // loop and rejects that side.
                for (float step = 1f; step <= 4f && clear; step++)
                {
                    Vector3 p = me.Pos + new Vector3(0f, 0.5f, dir * step);
                    // The spot needs safe ground within 3 below it, and the point 1.6 lower must
                    // pass Allowed.
                    clear = World.SafeGround(p, 3f) && Allowed(p + Vector3.down * 1.6f);
                }
                if (clear) return dir;
                dir = -dir;
            }
            return 0f;
        }

        // A side with a harmless wall tall enough to climb, or 0.
        private float ClimbableWall()
        {
            // Tests -z before +z, so when both walls qualify -1 is returned.
            for (int side = -1; side <= 1; side += 2)
            {
                var dir = new Vector3(0f, 0f, side);
                RaycastHit low, high;
                // A low ray from the body must hit a non-hazard collider within 6 units.
                if (!World.Cast(me.Pos, dir, 6f, out low) || World.IsHazard(low.collider)) continue;
                // A second ray 2.5 higher must also hit a non-hazard within 6.5, so the wall is at
                // least that tall.
                if (!World.Cast(me.Pos + Vector3.up * 2.5f, dir, 6.5f, out high) || World.IsHazard(high.collider)) continue;
                // Walls within 7 flat units of a known lobby door are skipped.
                if (World.LobbyKnown && Flat(low.point, World.Door) < 7f) continue;
                // A BodyHazard reading below 2 at either hit point rules that wall out.
                if (World.BodyHazard(low.point, 0.5f) < 2f || World.BodyHazard(high.point, 0.5f) < 2f) continue;
                return side;
            }
            return 0f;
        }

        /// <summary>
        /// Runs one frame of the chosen trick; trickPhase steps through multi-stage tricks and
        /// every path ends with EndPlay.
        /// </summary>
        private void DoTrick()
        {
            float t = Time.time - trickStart;
            // pace is reset to normal on each frame of a trick.
            pace = 1f;
            switch (trick)
            {
                case Trick.BunnyHops:
                {
                    Mode = "bunny hops";
                    wantMove = trickDir * 0.75f;
                    // isGrounded together with the 0.05 s wait stops a jump on the very first
                    // frame of the trick.
                    if (me.Info.isGrounded && t > 0.05f) Jump();
                    // Aims mostly up while rising and down-forward while falling.
                    Aim(me.Vel.y > 0f ? new Vector3(0f, 1f, trickDir * 0.3f) : new Vector3(0f, -0.4f, trickDir));
                    Vector3 ahead = me.Pos + new Vector3(0f, 0.5f, trickDir * 1.6f);
                    // Stops after 2.6 s or once the ground 1.6 ahead fails the same checks as
                    // BunnyHopDir, but only on landing, so a hop is never cut mid-air.
                    if ((t > 2.6f || !World.SafeGround(ahead, 4f) || !Allowed(ahead + Vector3.down * 1.6f))
                        && me.Grounded)
                        EndPlay();
                    break;
                }
                case Trick.Rocket:
                    if (trickPhase == 0)
                    {
                        Mode = "rocket jump";
                        // Phase 0 waits to be grounded before starting the block-punch-jump; if
                        // still airborne after 1 s the trick is dropped.
                        if (me.Grounded)
                        {
                            StartBlockPunchJump(0f, false, float.NaN);
                            trickPhase = 1;
                        }
                        else if (t > 1f) EndPlay();
                    }
                    else
                    {
                        Mode = "punch-glide";
                        Aim(new Vector3(0f, 1f, trickDir * 0.25f));
                        // Phase 1 fires aimed nearly straight up on every airborne frame and ends
                        // on landing after 0.6 s.
                        if (!me.Grounded) FireOnce();
                        if (me.Info.isGrounded && t > 0.6f) EndPlay();
                    }
                    break;
                case Trick.WallClimb:
                    Mode = "wall climb";
                    wantMove = trickDir;
                    if (me.Grounded)
                    {
                        RaycastHit hit;
                        // A wall within 1.2 units on the ground starts the climb with a jump.
                        if (World.Cast(me.Pos, new Vector3(0f, 0f, trickDir), 1.2f, out hit)) Jump();
                        // The climb counts as done when back on the ground after 1.5 s with at
                        // least one wall jump made.
                        if (t > 1.5f && wallJumps > 0)
                        {
                            EndPlay();
                            break;
                        }
                    }
                    else if (me.Info.sinceWall < 0.12f)
                        WallJump(false);
                    Aim(new Vector3(0f, 1f, -trickDir * 0.3f));
                    // Hard stop once grounded after 4 s, whether or not any wall was found.
                    if (t > 4f && me.Grounded) EndPlay();
                    break;
                case Trick.ThrowHop:
                    Mode = "throw-hop";
                    if (trickPhase == 0)
                    {
                        if (me.Grounded) Jump();
                        // Phase 0 jumps and moves on after 0.1 s, airborne or not.
                        if (t > 0.1f) trickPhase = 1;
                    }
                    else if (trickPhase == 1)
                    {
                        // The throw-hop starts near the top of the jump, once upward speed falls
                        // below 1.5; landing first after 0.5 s abandons it.
                        if (!me.Grounded && me.Vel.y < 1.5f)
                        {
                            StartThrowHop(trickDir);
                            trickPhase = 2;
                        }
                        else if (me.Grounded && t > 0.5f) EndPlay();
                    }
                    else if (me.Grounded && t > 0.8f) EndPlay();
                    break;
                default:
                    EndPlay();
                    break;
            }
            // Backstop for every trick: past 6 s, the next grounded frame ends it.
            if (t > 6f && me.Grounded) EndPlay();
        }

        /// <summary>
        /// Decides whether an emote may start or continue: on the ground, at least 25 hp, no enemy
        /// or shot close enough to punish it, and safe footing.
        /// </summary>
        private bool SafeToTaunt()
        {
            if (!me.Grounded || me.Hp < 25f) return false;
            bool tas = skill.Tas && !dev.Rounds && !Lobby;
            // A TAS outside rounds and the lobby waits for block force of at least 0.95 before
            // starting a taunt; one already running is not held to this.
            if (tas && taunt == Taunt.None && me.Block.blockForce < 0.95f) return false;
            // TAS keeps 15 flat units from every enemy, others 9.
            float room = tas ? 15f : 9f;
            foreach (Fighter f in World.Fighters)
            {
                if (!IsEnemy(f)) continue;
                float d = Flat(f.Pos, me.Pos);
                if (d < room) return false;
                // An enemy engaged with us rules out a taunt within 14 units even when TAS room is
                // smaller.
                if (ReferenceEquals(EngagedWith(f), me) && d < 14f) return false;
                // A gun holder with a clear line whose weapon points within 30° of us also blocks
                // it.
                if (f.HasGun && World.LineClear(f.HeadPos, me.HeadPos)
                    && Vector3.Angle(f.Weapon.transform.forward, me.Pos - f.Pos) < 30f) return false;
            }
            // Any enemy shot within 8 counts unless its mask skips our layer.
            foreach (Shot s in World.Shots)
                if (s.Team != me.Slot && !ShotPassesUs(s) && Flat(s.Pos, me.Pos) < 8f) return false;
            Vector3 feet = me.Pos + Vector3.down * 1.1f;
            // The check is made at the feet, 1.1 below the body, with a BodyHazard reading below 2
            // meaning too close.
            if (World.BodyHazard(feet, 0.6f) < 2f) return false;
            if (World.AnyMovingLaser && !World.CoveredFromLasers(feet)) return false;
            // Ground 1.2 ahead and behind along z must both be safe, since several taunts shuffle
            // or slide.
            return World.SafeGround(me.Pos + new Vector3(0f, 0.3f, 1.2f), 4f)
                && World.SafeGround(me.Pos + new Vector3(0f, 0.3f, -1.2f), 4f);
        }

        /// <summary>
        /// Animates the current emote from t, its elapsed time; each case only sets intents and
        /// returns.
        /// </summary>
        private void DoTaunt(float t)
        {
            Mode = TauntMode(taunt);
            // One full turn in radians, so Sin(t * turn * f) completes f cycles per second.
            float turn = Mathf.PI * 2f;
            // The block key is held only when empty-handed.
            bool block = me.Weapon == null;
            switch (taunt)
            {
                case Taunt.Floss:
                    blockHeld = block;
                    // Floss: at 3 Hz the aim sways ±35° around straight down while the body slides
                    // ±0.2 against it.
                    Aim(Rotate(Vector3.down, Mathf.Sin(t * turn * 3f) * 35f));
                    wantMove = -Mathf.Sin(t * turn * 3f) * 0.2f;
                    return;
                case Taunt.Spin:
                    blockHeld = block;
                    // 720° per second is two full turns each second.
                    Aim(Rotate(Vector3.up, t * 720f));
                    return;
                case Taunt.ButtSlide:
                    wantDuck = true;
                    // ButtSlide: a ducked slide of ±0.35 at 0.8 Hz, with aim flipping to follow
                    // the slide's sign.
                    wantMove = Mathf.Sin(t * turn * 0.8f) * 0.35f;
                    Aim(new Vector3(0f, -0.3f, Mathf.Sign(Mathf.Sin(t * turn * 0.8f) + 0.001f)));
                    return;
                case Taunt.Teabag:
                    MoveToward(corpse.z, 0.3f);
                    // Teabag: 4 Hz, ducked for the first half of every 0.25 s cycle.
                    wantDuck = t * 4f % 1f < 0.5f;
                    AimAt(corpse);
                    return;
                case Taunt.Wave:
                    blockHeld = block;
                    Aim(Rotate(Vector3.up, Mathf.Sin(t * turn * 2.5f) * 40f));
                    return;
                case Taunt.JumpingJacks:
                    blockHeld = block;
                    // JumpingJacks: 0.7 s cycle, jumping in its first 0.1 s and aiming up for its
                    // first 0.35 s.
                    if (me.Grounded && t % 0.7f < 0.1f) Jump();
                    Aim(t % 0.7f < 0.35f ? Vector3.up : Vector3.down);
                    return;
                case Taunt.PointAndLaugh:
                    blockHeld = block;
                    AimAt(corpse);
                    // At 3 Hz, ducked for the first 40% of each 0.33 s cycle.
                    wantDuck = t * 3f % 1f < 0.4f;
                    return;
                case Taunt.Dab:
                {
                    // Faces tauntFacing for the first 0.8 s and the other side after that.
                    float side = t < 0.8f ? tauntFacing : -tauntFacing;
                    float beat = t % 0.8f;
                    blockHeld = block;
                    Aim(new Vector3(0f, 0.75f, side));
                    // Within each 0.8 s beat, ducked between 0.12 s and 0.6 s.
                    wantDuck = beat > 0.12f && beat < 0.6f;
                    return;
                }
                case Taunt.Headbang:
                {
                    // 2.2 nods a second; ducked on each down half.
                    bool up = t * 2.2f % 1f < 0.5f;
                    blockHeld = block;
                    Aim(up ? new Vector3(0f, 1f, tauntFacing * 0.6f) : new Vector3(0f, -0.35f, tauntFacing));
                    wantDuck = !up;
                    return;
                }
                case Taunt.Moonwalk:
                    wantMove = moonDir * 0.45f;
                    Aim(new Vector3(0f, -0.25f, -moonDir));
                    // Ducked for the first quarter of each half second.
                    wantDuck = t * 2f % 1f < 0.25f;
                    return;
                case Taunt.Shadowbox:
                {
                    // 4.5 beats a second; e.g. beats 0 and 1 face tauntFacing, 2 and 3 face away,
                    // and beats 0, 3 and 6 aim higher.
                    int beat = (int)(t * 4.5f);
                    Aim(new Vector3(0f, beat % 3 == 0 ? 0.5f : 0.05f, beat % 4 < 2 ? tauntFacing : -tauntFacing));
                    // boxBeat makes FireOnce run once per new beat rather than on every frame.
                    if (beat != boxBeat)
                    {
                        boxBeat = beat;
                        FireOnce();
                    }
                    wantMove = Mathf.Sin(t * turn * 1.5f) * 0.12f;
                    return;
                }
                default:
                    return;
            }
        }

        // False while firing now would hit a teammate.
        private bool TeamFireOk()
        {
            // Outside team play, or during dev rounds, fire is never held back.
            if (!TeamPlay.Active || dev.Rounds) return true;
            // Uses the aim asked for this frame if one was set, else the current aim, flattened to
            // the y–z plane.
            Vector3 aim = aimSet ? wantAim : me.AimDir;
            aim.x = 0f;
            // With no target the distance is infinite, so only weapon reach limits the melee
            // check.
            float targetD = Target != null ? Flat(Target.Pos, me.Pos) : float.MaxValue;
            // Treated as melee when empty-handed or holding a weapon that is not a gun.
            bool melee = me.Weapon == null || !me.HasGun;
            // Reach is 2.4 with fists, otherwise the weapon's MaxRange plus 0.8.
            float reach = me.Weapon == null ? 2.4f : held.MaxRange + 0.8f;
            foreach (Fighter f in World.Fighters)
            {
                if (!f.Alive || !TeamPlay.Mates(me, f)) continue;
                if (melee)
                {
                    float d = Flat(f.Pos, me.Pos);
                    // Only a mate nearer than both the reach and the target can be struck first.
                    if (d >= reach || d >= targetD) continue;
                    Vector3 toMate = f.Pos - me.Pos;
                    toMate.x = 0f;
                    // With a near-zero aim the angle test is skipped, so any mate in reach blocks
                    // the swing.
                    if (aim.sqrMagnitude > 0.0001f && Vector3.Angle(aim, toMate) > 60f) continue;
                    return false;
                }
                if (held.Explosive && Target != null)
                {
                    // Blast is at least 3; e.g. BlastRadius 4 gives 5, blocking fire with a mate
                    // within 5 of the target or 3 of us.
                    float blast = Mathf.Max(3f, held.BlastRadius + 1f);
                    if (Flat(f.Pos, Target.Pos) < blast || Flat(f.Pos, me.Pos) < blast * 0.6f) return false;
                }
            }
            return true;
        }

        // True when the shot's mask skips our own layer, so it cannot hit us.
        private bool ShotPassesUs(Shot s)
        {
            // Always false outside team play or with no character.
            if (!TeamPlay.Active || me.C == null) return false;
            // Our layer is 8 plus the slot, e.g. slot 2 tests bit 10; a clear bit means the shot
            // cannot touch us.
            return (s.Mask & (1 << (8 + me.Slot))) == 0;
        }

        /// <summary>
        /// Extra score for picking f: 5 for each fallen mate whose last hitter within 10 was f, and
        /// 2.5 for each living mate f is engaged with while f is within 12 of us; two such fallen
        /// mates add 10.
        /// </summary>
        private float TeamTargetBonus(Fighter f)
        {
            if (!TeamPlay.Active) return 0f;
            float bonus = 0f;
            foreach (Fighter mate in World.Fighters)
            {
                if (!TeamPlay.Mates(me, mate)) continue;
                if (!mate.Alive)
                {
                    if (TeamPlay.LastHitter(mate.C, 10f) == f.C) bonus += 5f;
                }
                else if (ReferenceEquals(EngagedWith(f), mate) && Flat(f.Pos, me.Pos) < 12f)
                    bonus += 2.5f;
            }
            return bonus;
        }

        /// <summary>
        /// True when a living mate without a gun is more than one unit closer to p than myD.
        /// </summary>
        private bool MateCloserTo(Vector3 p, float myD)
        {
            if (!TeamPlay.Active) return false;
            foreach (Fighter f in World.Fighters)
                if (f.Alive && !f.HasGun && TeamPlay.Mates(me, f) && Flat(p, f.Pos) + 1f < myD) return true;
            return false;
        }

        // Logs sudden velocity jumps, with the nearest fighter's state beside ours.
        private void WatchSpikes()
        {
            // spikeVel is stored on every call before the threshold, so dv is the change since the
            // previous call, in y and z only.
            if (!TasHitLog.On || me == null || !me.Alive) return;
            Vector3 vel = me.Vel;
            Vector3 dv = vel - spikeVel;
            dv.x = 0f;
            spikeVel = vel;
            // Logs changes of 15 or more, at most once every 0.1 s.
            if (dv.magnitude < 15f || Time.time - spikeAt < 0.1f) return;
            spikeAt = Time.time;
            Fighter nearest = null;
            // Only fighters within 99 flat units are considered; the log shows P0 when none is
            // found.
            float nearD = 99f;
            foreach (Fighter f in World.Fighters)
            {
                if (!ReferenceEquals(f, me) && f.Alive && Flat(f.Pos, me.Pos) < nearD)
                {
                    nearD = Flat(f.Pos, me.Pos);
                    nearest = f;
                }
            }
            Plugin.Log.LogInfo(string.Format(
                "[kick] {0} dv ({1:0},{2:0}) mode '{3}' my counter {4:0.00} sincePunch {5:0.00} block {6} sbs {7:0.00} aim ({8:0.00},{9:0.00}) grounded {10} | nearest P{11} at {12:0.0}: counter {13:0.00} sincePunch {14:0.00} weapon {15} aim ({16:0.00},{17:0.00})",
                dev.Name, dv.z, dv.y, Mode, me.Fight.counter, me.Fight.sincePunch, me.Block.isBlocking,
                me.Block.sinceBlockStart, me.AimDir.z, me.AimDir.y, me.Grounded,
                nearest != null ? nearest.Slot + 1 : 0, nearD,
                nearest != null ? nearest.Fight.counter : 0f,
                nearest != null ? nearest.Fight.sincePunch : 0f,
                nearest != null && nearest.Weapon != null ? nearest.Weapon.name : "-",
                nearest != null ? nearest.AimDir.z : 0f,
                nearest != null ? nearest.AimDir.y : 0f));
        }

        /// <summary>
        /// Records one trail sample every 0.02 s while logging; WatchSpikes runs first on every
        /// call regardless of that throttle.
        /// </summary>
        private void Trail()
        {
            WatchSpikes();
            if (!TasHitLog.On || me == null || !me.Alive || Time.time < trailAt) return;
            trailAt = Time.time + 0.02f;
            // trailN keeps counting past 60; the modulo turns it into a ring index.
            int i = trailN++ % 60;
            trailPos[i] = me.Pos;
            trailVel[i] = me.Vel;
            trailT[i] = Time.time;
            trailMode[i] = Mode + " | mx " + dev.MoveX.ToString("0.0")
                + (dev.MoveY < -0.5f ? " duck" : "")
                + (dev.FireHeld ? " FIRE" : "")
                + (dev.BlockHeld ? " BLOCK" : "")
                + dev.DebugTaps()
                + " aim " + dev.AimStick.x.ToString("0.0") + "," + dev.AimStick.y.ToString("0.0")
                + (me.Grounded ? " gnd" : "")
                + (me.Info.sinceWall < 0.1f ? " wall" : "");
        }

        /// <summary>
        /// Logs up to the last 60 samples oldest first, with times as negative seconds before now,
        /// then resets trailN so the next dump starts empty.
        /// </summary>
        private void DumpTrail()
        {
            if (!TasHitLog.On || trailN == 0) return;
            var sb = new System.Text.StringBuilder(dev.Name + " last moments:");
            for (int n = Mathf.Max(0, trailN - 60); n < trailN; n++)
            {
                int i = n % 60;
                sb.Append("\n  ").Append((trailT[i] - Time.time).ToString("0.00"))
                  .Append(" z ").Append(trailPos[i].z.ToString("0.0"))
                  .Append(" y ").Append(trailPos[i].y.ToString("0.0"))
                  .Append(" v ").Append(trailVel[i].z.ToString("0")).Append(",").Append(trailVel[i].y.ToString("0"))
                  .Append(" ").Append(trailMode[i]);
            }
            Plugin.Log.LogInfo(sb.ToString());
            trailN = 0;
        }

        /// <summary>
        /// Records one guard tick on every call while logging is on.
        /// </summary>
        private void TraceGuard(bool threat, float threatT, bool melee)
        {
            if (!TasHitLog.On || me == null) return;
            guardTrail[guardN++ % 256] = new GuardTick
            {
                T = Time.time,
                Threat = threat,
                ThreatT = threatT,
                Melee = melee,
                Guard = guardBlock,
                Release = guardRelease,
                Held = blockHeld,
                Up = me.Block.isBlocking,
                Sbs = me.Block.sinceBlockStart,
                Clock = me.BlockClock,
                Mode = guardMode ?? Mode
            };
        }

        // The guard ticks of the last 0.45s, repeats folded.
        internal string GuardHistory()
        {
            var sb = new System.Text.StringBuilder();
            string last = null;
            for (int n = Mathf.Max(0, guardN - 256); n < guardN; n++)
            {
                GuardTick g = guardTrail[n % 256];
                // Ticks older than 0.45 s are skipped, though the ring may hold older ones.
                if (Time.time - g.T > 0.45f) continue;
                string line = (g.Threat ? (g.Melee ? "swing@" : "shot@") + g.ThreatT.ToString("0.000") : "-")
                    + (g.Guard ? " GUARD" : "")
                    + (g.Release ? " release" : "")
                    + (g.Held ? " held" : "")
                    + (g.Up ? " UP" : "")
                    + " " + g.Mode;
                // Consecutive identical lines fold into the first one, which keeps its own time.
                if (line == last) continue;
                last = line;
                sb.Append("\n    ").Append((g.T - Time.time).ToString("0.000"))
                  .Append(" sbs ").Append(g.Sbs.ToString("0.00"))
                  .Append(" clk ").Append(g.Clock.ToString("0.00"))
                  .Append(" ").Append(line);
            }
            return sb.ToString();
        }

        internal Vector3 AimForDebug => wantAim;

        /// <summary>
        /// One status line for logs; with no character only the device name is returned.
        /// </summary>
        internal string DebugLine()
        {
            if (me == null) return dev.Name;
            BlockHandler b = me.Block;
            return string.Format(
                "{0} [{1}] mode '{2}', guard {3}{4} t={5:0.000}, weapon {6}, block {7} since {8:0.000} clock {9:0.000} power {10:0.00}, counter {11:0.00}, fallen {12:0.00}",
                dev.Name, skill.Name, Mode, guardMode ?? "-", guardBlock ? " (blocking)" : "", guardThreatT,
                held.Name, b.isBlocking ? "UP" : "down", b.sinceBlockStart, me.BlockClock, b.blockForce,
                me.Fight.counter, me.Info.sinceFallen);
        }
    }
}
