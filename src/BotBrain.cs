/*
 * Aims and fires a bot's held weapon in a flat world where every vector keeps x at 0, so all
 * aiming happens in the y-z plane. LiveKit keeps a one-slot cached copy of a weapon's info whose
 * Drop matches the current gravity. KitShoot handles each kit type in turn. For ballistic kits it
 * calls KitTarget, which leads the target and calls KitSolve; KitSolve sweeps launch angles
 * through KitLaunch, and KitArcClear then checks the stepped arc against walls. KitShoot sets the
 * shared input fields (aim, fireHeld, blockHeld, wantMove, hasGoal) rather than acting directly,
 * and launching a Steer kit fills the rocket fields that SteerRocket advances on later frames.
 */
using System;
using UnityEngine;
using WeaponFramework;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// One-slot cache for LiveKit: kitOf is the source info object, kitG the gravity strength
        /// the copy was built for, and kitInfo the adjusted copy.
        /// </summary>
        private WeaponInfo kitOf;
        private WeaponInfo kitInfo;
        private float kitG;

        /// <summary>
        /// Earliest time the GravGun case in KitShoot may fire again, and the fighter it last
        /// grabbed.
        /// </summary>
        private float gravNextAt;
        private Fighter gravTarget;
        private bool rocketLive;       // our in-flight shot is steered by hand
        /// <summary>
        /// Local simulation of our steered rocket, filled by KitShoot at launch and advanced by
        /// SteerRocket: start time, position, velocity, and the fighter it was fired at.
        /// </summary>
        private float rocketAt;
        private Vector3 rocketPos;
        private Vector3 rocketVel;
        private Fighter rocketTarget;
        private float blockUntil;
        private Vector3 blockAim;
        /// <summary>
        /// Time a charged draw began; 0 means no draw, and with chargeHold it decides whether
        /// KitShoot treats the draw as under way.
        /// </summary>
        private float drawStart;
        private bool shotRollOk;
        private bool bulletRollOk;

        private Fighter lastSwinger;
        private float lastSwingAt;
        private float dodgeUntil;
        private float dodgeDir;
        private Fighter throwRolledFor;
        private bool throwRollOk;
        private Weapon specialHeld;
        /// <summary>
        /// Counts distinct ShootThenThrow shots; KitShoot raises it only when the previous shot is
        /// older than the cooldown plus 0.1 s.
        /// </summary>
        private int specialShots;
        private WeaponPickUp pickChasing;
        private WeaponPickUp pickBanned;
        private float pickBestD;
        private float pickProgressAt;
        private float pickBannedUntil;
        private float throwPrepAt;
        private const float Hitscan = 1000f;
        private const float MaxLead = 1f;

        private Fighter fallOf;
        private float fallVy;
        private float fallAt;
        private float fallAcc;

        private const float DisarmReach = 1.4f;

        private WeaponInfo roundsOf;
        private WeaponInfo roundsInfo;
        private Fighter disarmTarget;
        private float disarmAt;
        private float disarmD;
        private float disarmY;
        private float lastSightAt;
        private float backOffSince;
        private float backOffFrom;
        private float noBackOffUntil;
        private float rangedAt;
        private Fighter sightOf;
        private int crateShots;
        private MeleeStyle style;
        private float styleUntil;
        private Fighter styleTarget;

        private BotDevice dev;
        private Controller self;
        private Fighter me;
        private float wantMove;
        private bool wantDuck;
        private Vector3 wantAim;
        private bool aimSet;
        private bool fireHeld;
        private bool blockHeld;
        private Vector3 goal;
        private bool hasGoal;
        private bool goalIsPickup;
        internal Fighter Target;
        private float retargetAt;
        /// <summary>
        /// Stamped whenever KitShoot, KitFire or SteerRocket's launch acts with the weapon.
        /// </summary>
        private float lastActionAt;
        private float errorLogAt;
        private string modeA;
        private string modeB;
        private float pauseEnd;
        private float nextPause;
        private Vector3 aimNow;
        private bool wasAlive = true;
        private Vector3 lastAlivePos;
        private float statusAt;
        private float jumpTapAt;
        private float fireTapAt;
        private float throwTapAt;
        private const float FlyTop = 6f;
        private const float FlyBottom = -9f;
        private float flyDetour;
        private bool flyConcede;
        private Ghosts.Plat hopTo;
        private bool hopStatic;
        private Vector3 hopStaticPos;
        private float hopAt;
        private float hopLogAt;
        private Controller grudgeFrom;
        private bool pumpkinWant;
        private float pumpkinDecideAt;
        private float pumpkinRollAt;
        private bool pumpkinRoll;
        private float pumpkinLogAt;
        private Fighter pumpkinRival;
        private float ghostHopAt;
        private float ghostDebugAt;
        private Vector3 bossSpot;
        private bool bossHasSpot;
        private float bossSpotAt;
        private float bossFireTapAt;
        private float bossSawAt;
        private float flyY;
        private bool flying;
        private float bossLogAt;
        private Vector3 jink;
        private float jinkAt;
        private static bool airLogged;
        private float dodgeLogAt;

        private Fighter jug;
        private bool jugOn;
        private bool jugCounted;
        private bool jugWasAir;
        private float jugUntil;
        private float jugWhyAt;
        private float jugStart;
        private float jugNextLook;
        private float jugCooldownUntil;
        private float jugLastHitAt;
        private float jugHp;
        private float jugAirSince;
        private float jugHomeZ;
        private float jugMinZ;
        private float jugMaxZ;
        private float jugFloorY;
        private float jugTopY;
        private float jugMyTopY;
        private int jugHits;
        private int jugStreaks;
        private int jugSessionHits;
        private int jugLaunchTry;
        private int jugPunches;
        private float jugHoldUntil;
        private float jugBrakeUntil;
        private float jugPressAt;
        private Vector3 jugHoldAim;
        private Vector3 jugPrevCv;
        private Vector3 jugPrevMv;
        private Vector3 jugLastAim;
        private Vector3 jugPreCv;
        private Vector3 jugPreMv;
        private int jugLogIn;
        private float jugLogAt;
        private Fighter jugLogBody;
        private bool jugLogLaunch;
        private string jugHitNote;
        private static int jugAllStreaks;
        private static int jugAllHits;
        private static int jugAllBest;
        private static int jugAllTries;
        private static int jugAllLaunches;
        private const float JuggleBerth = 10f;
        private const float JuggleReach = 1.9f;
        private const float JuggleBounce = 7f;
        private Fighter bodyKicked;
        private Fighter bodySaveFor;
        private float bodySaveFrom;

        private float labPeak;
        private float labKickAt;
        private float labJumpAt;
        private float labVy;
        private const float GrudgeSeconds = 8f;
        private const float DoorKeepAway = 6f;

        private bool hadGrudge;
        private float settleUntil;
        private float settleStart;

        private Act act;
        private float actStart;
        private float actUntil;
        private Fighter buddy;
        private Vector3 playGoal;
        private WeaponPickUp fetch;

        private float ringSeenAt;
        private Vector3 ringMid;
        private float copyJumpWas;
        private float copyPunchWas;
        private bool metInit;
        private float hazardLogAt;
        private const int NotPlayers = -270081;

        private int incomingId;

        private float incomingSince;
        private bool chargeHold;

        private Weapon trackWeapon;
        private int attacksWithHeld;

        private float lastCounter;
        private Vector3 lastPos;
        private Vector3 dashFrom;
        private Vector3 dashAim;
        private int dashIndex;
        /// <summary>
        /// Magnet block pulse: altUntil ends the current 0.12 s pulse, and altNextAt is the
        /// earliest start of the next one.
        /// </summary>
        private float altUntil;
        private float altNextAt;
        private Seq seq;
        private float seqStart;
        private float seqDir;
        private bool seqPunched;
        private float bpjQuietUntil;
        private Vector3 bpjAnchor;
        private int bpjCount;
        private float recLogAt;
        private float recoverSearchZ;
        private float recStallAt;
        private float recStallY;
        private Vector3 recoverSearchFrom;
        private bool recoverSearchFound;
        private float recoverBlockUntil;
        private float recoverThrowAt;
        private float recoverUnsafeAt;
        private float recoverZ;
        private bool tasRecovering;
        private bool recoverZValid;

        private Vector3 stuckFrom;
        private float stuckCheckAt;
        private float gapJumpZ;
        private float gapJumpDir;
        private float gapFailZ;
        private float gapFailDir;

        private int gapFails;
        private int stuckCount;
        private float giveUpUntil;
        private Vector3 stuckGoal;
        private float stuckGoalDist;
        private Fighter unreachable;
        private float unreachableUntil;
        private int routeIdx;
        private float planAt;
        private float legStart;
        private Vector3 plannedFor;
        private Vector3 legFrom;
        private bool dropping;

        private int wallJumps;
        private float wallJumpStartY;
        private float wallJumpAt;
        private float gambleUntil;
        private float gambleRollAt;
        private bool slipping;

        private int botsOnly;

        private int sdPhase;
        private float sdAt;
        private float sdNext;
        private bool sdTossUp;

        private bool rallyThrow;

        internal bool Showtime;

        private float showtimeOffUntil;
        private const float ShowtimeRange = 19.5f;
        private const float ShowtimeGiveUp = 7f;
        private const float ShowtimeSlip = 0.6f;
        private const float ShowtimeAfter = 6f;

        private bool rallyShowdown;

        private float concedeDir;
        private float concedeMovedAt;

        private Read read;

        private Fighter readOf;
        private Vector3 readAnchor;
        private float readAnchorAt;
        private float readSampleAt;
        private float readCloseAt;
        private float readCloseDist;
        private float readSeenAt;

        private float camperTauntAt;

        private bool reachAnswer;

        private float reachAt;
        private Stance stance;
        private float stanceAt;
        private Vector3 spot;
        private bool hasSpot;
        private float spotAt;
        private float spotProgressAt;
        private float spotProgressDist;

        private bool guardBlock;

        private bool guardRelease;
        private bool guardDuck;
        private bool guardHold;
        private bool guardImminent;
        private Vector3 guardAim;
        private Vector3 guardLastAim;
        private string guardMode;
        private float guardDue;

        private float guardThreatT;

        private bool guardThreatAny;
        private bool guardThreatMelee;

        private const float BlockWindow = 0.3f;
        private const float BlockCooldown = 0.3f;

        private float chainLogAt;

        private bool guardLift;
        private float lastThrowFromZ;
        private float throwLogAt;
        private const float ThrowDuckY = 1.75f;
        private const float ThrowHitRadius = 1.3f;

        private Fighter punchSeenFrom;

        private float punchSeenAt;
        private float punchSeenD;
        private float punchSeenHp;
        private float punchSeenClose;
        private float punchSeenAng;

        private string throwWhy;

        private const float PartRadius = 0.72f;

        private bool edgeBrake;

        private Taunt taunt;

        private int boxBeat;
        private float tauntStart;
        private float tauntUntil;
        private float nextTauntAt;
        private float tauntRollAt;
        private Vector3 corpse;
        private Fighter lastTarget;
        private static string[] tauntModes;

        private Trick trick;

        private float trickStart;

        private float trickDir;
        private int trickPhase;

        private int trailN;
        private float trailAt;

        private Vector3 spikeVel;

        private float spikeAt;

        private int guardN;

        // The weapon info with its drop set from the current gravity, cached per weapon.
        private WeaponInfo LiveKit(WeaponInfo w)
        {
            // Without a gravity multiplier the shared info is returned as is, and no copy is made.
            if (w.GravMul == 0f)
            {
                return w;
            }

            // Physics.gravity.y is negative for downward gravity, so swung is the positive fall
            // strength; at the default -9.81 it is 9.81.
            float swung = -Physics.gravity.y;
            // Rebuilds on a different info object or after gravity changes; only one weapon is
            // cached, so alternating between two infos copies again on each switch.
            if (!object.ReferenceEquals(kitOf, w) || kitG != swung)
            {
                kitOf = w;
                kitG = swung;
                kitInfo = w.Copy();
                // Example: GravMul 0.5 under gravity -20 gives Drop 10, the downward acceleration
                // KitSolve and KitArcClear use for the arc.
                kitInfo.Drop = w.GravMul * swung;
            }

            // Repeated calls for the same weapon and gravity return this same copy object.
            return kitInfo;
        }

        // The launch velocity for an aim angle; Mortar maps the angle onto its own
        // elevation and speed range.
        private static Vector3 KitLaunch(WeaponInfo w, float deg, float side)
        {
            // The mortar ignores Speed and lift: the angle only picks a point on a fixed curve
            // that runs from steep and slow to flatter and faster.
            if (w.Kit == ArsenalKit.Mortar)
            {
                // Example: deg 35 gives t 0.5, elevation 62 degrees and speed 18. deg 0 or below
                // gives 72 degrees at 13, and deg 70 or above gives 52 degrees at 23.
                float t = Mathf.Clamp01(deg / 70f);
                float e = Mathf.Lerp(72f, 52f, t) * Mathf.Deg2Rad;
                float chord = Mathf.Lerp(13f, 23f, t);
                return new Vector3(0f, Mathf.Sin(e), side * Mathf.Cos(e)) * chord;
            }

            // Unit direction in the y-z plane; side sets the sign of z.
            Vector3 u = new Vector3(0f, Mathf.Sin(deg * Mathf.Deg2Rad), side * Mathf.Cos(deg * Mathf.Deg2Rad));
            // LiftNorm tilts the direction upward before normalizing, so the launch speed stays
            // exactly Speed while the angle rises.
            if (w.LiftNorm != 0f)
            {
                return (u + Vector3.up * w.LiftNorm).normalized * w.Speed;
            }

            // LiftAbs adds a fixed upward velocity on top instead, which changes both angle and
            // speed; with both lifts at 0 this is plain u times Speed.
            return u * w.Speed + Vector3.up * w.LiftAbs;
        }

        /// <summary>
        /// The bare aim direction for an angle, without lift or mortar mapping; the solvers hand
        /// this to Aim, while KitLaunch gives the velocity that angle produces.
        /// </summary>
        private static Vector3 AimOf(float deg, float side)
        {
            return new Vector3(0f, Mathf.Sin(deg * Mathf.Deg2Rad), side * Mathf.Cos(deg * Mathf.Deg2Rad));
        }

        // sweep the launch angles and interpolate the first one that reaches the
        // target's height; otherwise take the closest miss
        private static bool KitSolve(WeaponInfo w, Vector3 muzzle, Vector3 target, out Vector3 aim, out float flight, out float deg)
        {
            Vector3 d = target - muzzle;
            d.x = 0f;
            // s is the firing side; a zero z offset counts as positive.
            float s = d.z >= 0f ? 1f : -1f;
            float dz = Mathf.Abs(d.z);
            float g = w.Drop;
            bool mortar = w.Kit == ArsenalKit.Mortar;

            // Non-mortar shots go in a straight line when the target is almost straight above or
            // below (under 0.3 along z), or when the weapon has no drop and no lift.
            if (!mortar && (dz < 0.3f || Mathf.Abs(g) < 0.01f && w.LiftNorm == 0f && w.LiftAbs == 0f))
            {
                aim = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
                // Speed is floored at 1 here, so a zero or tiny Speed cannot inflate the flight
                // time.
                flight = d.magnitude / Mathf.Max(1f, w.Speed);
                deg = Mathf.Atan2(aim.y, Mathf.Abs(aim.z)) * Mathf.Rad2Deg;
                return true;
            }

            // The mortar sweeps only its 0 to 70 mapping range; other weapons sweep from 80
            // degrees down to 80 degrees up.
            float lo = mortar ? 0f : -80f;
            float hi = mortar ? 70f : 80f;
            float prev = 0f;
            float prevDeg = 0f;
            float prevFl = 0f;
            float bestAbs = float.MaxValue;
            float bestDeg = 0f;
            float bestFl = 0f;
            bool havePrev = false;

            // 49 samples, about 3.33 degrees apart for the -80 to 80 sweep and about 1.46 apart
            // for the mortar.
            for (int i = 0; i <= 48; i++)
            {
                float deg2 = Mathf.Lerp(lo, hi, i / 48f);
                Vector3 u = KitLaunch(w, deg2, s);
                float vh = Mathf.Abs(u.z);
                // A near-vertical launch covers too little ground, so it is skipped and the
                // bracket is broken, which stops interpolation across the gap.
                if (vh < 0.5f)
                {
                    havePrev = false;
                    continue;
                }

                // fl is the time to cover the z distance; err is how far above (positive) or below
                // (negative) the target height the shot is at that moment.
                float fl = dz / vh;
                float err = u.y * fl - 0.5f * g * fl * fl - d.y;
                // Only a rise from below to at or above the target counts, so the first such
                // crossing in sweep order is taken and a later falling crossing never is.
                if (havePrev && prev < 0f && err >= 0f)
                {
                    // Linear root between the two samples: prev -2 and err 1 give f 2/3, so deg
                    // lands two thirds of the way from prevDeg to deg2, and flight is blended the
                    // same way.
                    float f = prev / (prev - err);
                    deg = Mathf.Lerp(prevDeg, deg2, f);
                    flight = Mathf.Lerp(prevFl, fl, f);
                    aim = AimOf(deg, s);
                    return true;
                }

                if (Mathf.Abs(err) < bestAbs)
                {
                    bestAbs = Mathf.Abs(err);
                    bestDeg = deg2;
                    bestFl = fl;
                }

                prev = err;
                prevDeg = deg2;
                prevFl = fl;
                havePrev = true;
            }

            // With no crossing, the closest sample is used, and the target counts as reachable
            // only if that sample missed its height by less than 0.6.
            deg = bestDeg;
            flight = bestFl;
            aim = AimOf(bestDeg, s);
            return bestAbs < 0.6f;
        }

        // step the actual launch arc against walls: the solve proved the plane, not the path
        private static bool KitArcClear(WeaponInfo w, Vector3 muzzle, float deg, float side, float flight)
        {
            // Rebuilds the same launch velocity the solve used, so the stepped points follow the
            // path KitSolve assumed, lift and mortar mapping included.
            Vector3 u = KitLaunch(w, deg, side);
            Vector3 prev = muzzle;
            // One segment per eighth of a second of flight, kept between 3 and 10: 0.5 s gives 4
            // segments, and 2 s would give 16 but is capped at 10.
            int steps = Mathf.Clamp(Mathf.CeilToInt(flight * 8f), 3, 10);

            for (int i = 1; i <= steps; i++)
            {
                // Sample times stop at 97 percent of the flight, so the last point falls just
                // short of the arrival point.
                float tf = flight * i / steps * 0.97f;
                // Position under constant downward acceleration Drop, the same term KitSolve uses
                // in its height error.
                Vector3 pt = muzzle + u * tf + Vector3.down * (0.5f * w.Drop * tf * tf);
                if (!World.ShotClear(prev, pt))
                {
                    return false;
                }

                prev = pt;
            }

            return true;
        }

        // where a kit launch must aim, leading the target over the flight time
        private Vector3 KitTarget(WeaponInfo w, Fighter t, Vector3 muzzle, out Vector3 aim, out float flight, out float deg, out bool reach)
        {
            // Aim point by weapon: explosives go 0.6 below a grounded target or at the body of an
            // airborne one, Stun and Pearl go at the body, and every other kit at the head.
            Vector3 goal = w.Explosive ? (t.Grounded ? t.Pos + Vector3.down * 0.6f : t.Pos) : w.Kit == ArsenalKit.Stun || w.Kit == ArsenalKit.Pearl ? t.Pos : t.HeadPos;
            Vector3 tv = t.Vel;
            tv.x = 0f;
            // A grounded target is led only along z; its vertical speed is zeroed.
            if (t.Grounded)
            {
                tv.y = 0f;
            }

            // LeadError scales the lead down; LeadError 0.2 applies 80 percent of the predicted
            // motion.
            float lead = 1f - skill.LeadError;
            Vector3 tgtUse = goal;
            // This first solve, at the unled point, only supplies a flight time. The two passes
            // below re-solve at the point led by the latest flight time, which refines the
            // estimate.
            reach = KitSolve(w, muzzle, tgtUse, out aim, out flight, out deg);
            for (int i = 0; i < 2; i++)
            {
                // Lead time is capped at MaxLead, 1 s, so long flights do not extrapolate
                // far.
                tgtUse = goal + tv * Mathf.Min(flight, MaxLead) * lead;
                if (!t.Grounded)
                {
                    // An airborne target is assumed to fall at 10 units per second squared for at
                    // most 1 s, and never more than 6 below the aim point. Example: flight 0.8
                    // drops it 3.2, and with tv.z 5 and lead 0.9 it also moves 3.6 along z.
                    tgtUse.y = Mathf.Max(tgtUse.y - 10f * Mathf.Min(flight, 1f) * Mathf.Min(flight, 1f) * 0.5f, goal.y - 6f);
                }

                reach = KitSolve(w, muzzle, tgtUse, out aim, out flight, out deg);
            }

            // The led point is returned; aim, flight, deg and reach all come from the last solve
            // at that point.
            return tgtUse;
        }

        // The whole aim pipeline for the held kit, returning true when it handled the weapon.
        private bool KitShoot(Fighter t, bool allowFire, out float dist)
        {
            // Returns false only when the held info is not an aim-is-shot kit or no weapon is in
            // hand; every case in the switch returns true, whether it fired or not.
            WeaponInfo w = held;
            dist = 0f;
            if (!w.AimIsShot || me.Weapon == null)
            {
                return false;
            }

            Vector3 muzzle = Muzzle();
            Vector3 dv = t.Pos - muzzle;
            dv.x = 0f;
            dist = dv.magnitude;
            // A shot is ready once the fight counter has passed the weapon's cooldown.
            bool shotReady = me.Fight.counter > w.Cd;

            switch (w.Kit)
            {
                // These kits are only aimed at the target here; nothing in this branch fires them.
                case ArsenalKit.Mine:
                case ArsenalKit.Turret:
                case ArsenalKit.Trap:
                case ArsenalKit.Wall:
                case ArsenalKit.Food:
                case ArsenalKit.Pearl:
                    Aim(dv);
                    return true;
                case ArsenalKit.Orbital:
                    Aim(dv);
                    float angO = Vector3.Angle(me.AimDir, dv);
                    // Orbital fires within 7 degrees, beyond 2.5 and inside range, and only at a
                    // target that is grounded or moving slower than 4 along z.
                    if (allowFire && shotReady && angO < 7f && dist < w.MaxRange && dist > 2.5f && FireAllowed() && (t.Grounded || Mathf.Abs(t.Vel.z) < 4f))
                    {
                        KitFire(w);
                    }

                    return true;
                case ArsenalKit.Meteor:
                    // Meteor skips the solver: it aims a fixed shallow direction toward the
                    // target's side, and dist becomes the plain z gap.
                    float mz = t.Pos.z - me.Pos.z;
                    float my = t.Pos.y - me.Pos.y;
                    Aim(new Vector3(0f, 0.15f, Mathf.Sign(mz)));
                    dist = Mathf.Abs(mz);
                    // Fires only when the target is 3 to 12.5 away along z, at most 2 above and 10
                    // below, and when the current aim already faces the target's side.
                    if (allowFire && shotReady && Mathf.Abs(mz) > 3f && Mathf.Abs(mz) < 12.5f && my < 2f && my > -10f && FireAllowed() && Mathf.Sign(me.AimDir.z) == Mathf.Sign(mz))
                    {
                        KitFire(w);
                    }

                    return true;
                case ArsenalKit.Thor:
                    Aim(dv);
                    float angT = Vector3.Angle(me.AimDir, dv);
                    // Thor allows a wide 25 degree error and does no line or arc check.
                    if (allowFire && shotReady && dist < w.MaxRange && angT < 25f && FireAllowed())
                    {
                        KitFire(w);
                    }

                    return true;
                case ArsenalKit.GravGun:
                    Aim(t.Pos - muzzle);
                    float angG = Vector3.Angle(me.AimDir, dv);
                    // GravGun fires only within 6.3, within 15 degrees and with a clear line, and
                    // it records when and whom it grabbed.
                    if (allowFire && shotReady && dist < 6.3f && angG < 15f && World.LineClear(muzzle, t.Pos) && FireAllowed() && Time.time > gravNextAt)
                    {
                        KitFire(w);
                        gravGrabAt = Time.time;
                        gravTarget = t;
                        // A cooldown of 0.6 seconds keeps the grab from being re-fired
                        // every frame.
                        gravNextAt = Time.time + 0.6f;
                    }

                    return true;
                case ArsenalKit.Magnet:
                case ArsenalKit.Push:
                    Aim(dv);
                    float angF = Vector3.Angle(me.AimDir, dv);
                    // Magnet and Push act only when FanHelps approves and the line is clear; only
                    // Push's single-shot path also waits for a ready shot.
                    if (allowFire && dist < w.MaxRange && angF < 12f && FanHelps(t) && World.LineClear(muzzle, t.Pos) && FireAllowed())
                    {
                        if (w.Kit == ArsenalKit.Magnet)
                        {
                            // Instead of firing, Magnet pulses block for 0.12 s, at most once
                            // every 1.2 s.
                            if (Time.time > altNextAt)
                            {
                                altUntil = Time.time + 0.12f;
                                altNextAt = Time.time + 1.2f;
                                blockHeld = true;
                            }
                        }
                        else if (w.FullAuto)
                        {
                            fireHeld = true;
                        }
                        else if (shotReady)
                        {
                            KitFire(w);
                        }

                        lastActionAt = Time.time;
                    }

                    // Block stays held until the pulse ends, even on frames where the fire
                    // conditions fail, so each pulse lasts its full 0.12 s.
                    if (w.Kit == ArsenalKit.Magnet && Time.time < altUntil)
                    {
                        blockHeld = true;
                    }

                    return true;
                default:
                    Vector3 g = KitTarget(w, t, muzzle, out Vector3 kAim, out float flight, out float deg, out bool reach);
                    Vector3 dv2 = g - muzzle;
                    dv2.x = 0f;
                    dist = dv2.magnitude;
                    // Records whether the solver reached the led point for this frame.
                    lastReachable = reach;
                    Aim(kAim);
                    // When firing is not allowed the weapon still tracks the led point, so the aim
                    // is already close when firing is allowed again.
                    if (!allowFire)
                    {
                        return true;
                    }

                    float ang = Vector3.Angle(me.AimDir, kAim);
                    // The tolerance is the angle a small radius subtends at the distance, at least
                    // 1 degree: 30 percent of the blast radius for explosives (at least 0.5), 0.6
                    // for Stun, and 0.25 otherwise. Example: 0.25 at dist 10 gives about 1.43
                    // degrees.
                    float tol = Mathf.Max(1f, Mathf.Atan2(w.Explosive ? Mathf.Max(0.5f, w.BlastRadius * 0.3f) : w.Kit == ArsenalKit.Stun ? 0.6f : 0.25f, Mathf.Max(dist, 0.5f)) * Mathf.Rad2Deg);
                    if (w.Spread > 0.05f)
                    {
                        tol *= 1.5f;
                    }

                    // After any widening for spread, the skill setting scales the tolerance.
                    tol *= skill.FireTolerance;

                    float zt = dv2.z >= 0f ? 1f : -1f;
                    // Any weapon with drop, lift or the mortar mapping has its stepped arc
                    // checked; a straight shot checks only the line to the led point.
                    bool clear = w.Drop != 0f || w.LiftNorm != 0f || w.LiftAbs != 0f || w.Kit == ArsenalKit.Mortar ? KitArcClear(w, muzzle, deg, zt, flight) : World.ShotClear(muzzle, g);
                    // Explosives need dist above blast radius plus 1, and the aim point more than
                    // blast plus 0.5 from us; with blast 3 those limits are 4 and 3.5.
                    bool safe = !w.Explosive || dist > w.BlastRadius + 1f && Flat(g, me.Pos) > w.BlastRadius + 0.5f;
                    bool inRange = dist < w.MaxRange && reach;

                    // A Tas bot without Rounds, not gambling, withholds a Shot kit whenever
                    // CanParry approves for this flight time, by treating the shot as not ready.
                    if (skill.Tas && !dev.Rounds && w.Kit == ArsenalKit.Shot && CanParry(t, flight) && !Gambling)
                    {
                        shotReady = false;
                    }

                    if (w.Kit == ArsenalKit.Steer)
                    {
                        // Steer fires once and starts the local rocket simulation from the muzzle
                        // along the current aim; no new launch happens while one is live, and
                        // SteerRocket steers it on later frames.
                        if (shotReady && safe && dist < w.MaxRange && ang < 6f && ClearFor(muzzle, kAim, 2.5f) && FireAllowed() && !rocketLive)
                        {
                            fireHeld = true;
                            rocketLive = true;
                            rocketAt = Time.time;
                            rocketPos = muzzle;
                            rocketVel = me.AimDir * w.Speed;
                            rocketTarget = t;
                            shotAt = Time.time;
                            lastActionAt = Time.time;
                        }

                        return true;
                    }

                    if (w.Kit == ArsenalKit.Marksman)
                    {
                        // Marksman holds block while the shot is clear, in range and loaded,
                        // stands still when grounded, and fires only after 1.3 s of unbroken hold;
                        // marksAimFrom below 0 means no hold is under way.
                        if (clear && inRange && me.Bullets > 0)
                        {
                            if (marksAimFrom < 0f)
                            {
                                marksAimFrom = Time.time;
                            }

                            blockHeld = true;
                            if (me.Grounded)
                            {
                                hasGoal = false;
                                wantMove = 0f;
                            }

                            if (Time.time - marksAimFrom > 1.3f && shotReady && ang < tol && FireAllowed())
                            {
                                KitFire(w);
                                marksAimFrom = -1f;
                            }
                        }
                        else
                        {
                            // Any break in those conditions restarts the 1.3 s wait.
                            marksAimFrom = -1f;
                        }

                        return true;
                    }

                    if (w.Charged)
                    {
                        // holding reflects the state before this frame, so a draw that starts now
                        // can be released on the next frame at the earliest.
                        bool holding = drawStart > 0f && chargeHold;
                        if (clear && inRange && shotReady)
                        {
                            if (!holding)
                            {
                                drawStart = Time.time;
                                chargeHold = true;
                            }
                        }
                        else if (!holding || Time.time - drawStart >= 3f)
                        {
                            // Runs when the shot is not available: an active draw younger than 3 s
                            // is kept through the gap, and anything else is cleared.
                            drawStart = 0f;
                            chargeHold = false;
                        }

                        if (holding && FullyDrawn() && clear && safe && ang < tol && FireAllowed())
                        {
                            ReleaseCharge();
                        }

                        return true;
                    }

                    // A ShootThenThrow weapon does nothing this frame unless it is clear, ready
                    // and in range.
                    if (w.Use == WeaponInfo.Usage.ShootThenThrow && !(clear && shotReady && inRange))
                    {
                        return true;
                    }

                    if (clear && shotReady && safe && inRange && ang < tol)
                    {
                        // A new shot is counted only when the last one is older than the cooldown
                        // plus 0.1 s; held full-auto frames stamp shotAt every frame, so they do
                        // not count again.
                        if (w.Use == WeaponInfo.Usage.ShootThenThrow && Time.time - shotAt > w.Cd + 0.1f)
                        {
                            specialShots++;
                        }

                        if (w.FullAuto)
                        {
                            fireHeld = true;
                        }
                        else
                        {
                            KitFire(w);
                        }

                        shotAt = Time.time;
                        lastActionAt = Time.time;
                    }
                    else if (w.FullAuto && clear && safe && inRange && ang < tol * 3f)
                    {
                        // held for the burst
                        fireHeld = true;
                    }

                    return true;
            }
        }

        // Fire a kit aim weapon (non-full-auto, non-charged).
        private void KitFire(WeaponInfo w)
        {
            FireOnce();
            // shotAt is the time KitShoot compares against for its ShootThenThrow shot count.
            shotAt = Time.time;
            lastActionAt = Time.time;
        }

        // Returns true while a live rocket of ours owns the aim (the homing loop).
        private bool SteerRocket()
        {
            if (!rocketLive)
            {
                return false;
            }

            float dt = Time.deltaTime;
            // The simulation ends when the held kit is no longer Steer, no weapon is held, or 5 s
            // have passed since launch.
            if (held.Kit != ArsenalKit.Steer || me.Weapon == null || Time.time - rocketAt > 5f)
            {
                rocketLive = false;
                return false;
            }

            Vector3 prev = rocketPos;
            // Only the direction of want matters: RotateTowards with a zero magnitude delta keeps
            // the launch speed and turns the rocket at most 230 degrees per second toward our aim.
            Vector3 want = me.AimDir * 17f;
            want.x = 0f;
            rocketVel = Vector3.RotateTowards(rocketVel, want, 230f * Mathf.Deg2Rad * dt, 0f);
            // The turn follows me.AimDir, so the Aim call at the end of this method is what bends
            // the rocket on later frames.
            rocketPos += rocketVel * dt;

            // hit test: the walls by ray, then fighters by bare distance
            bool burst = Time.time - rocketAt > 0.05f && World.Cast(prev, rocketVel, rocketVel.magnitude * dt + 0.15f, out RaycastHit _);
            foreach (Fighter f in World.Fighters)
            {
                // Any living fighter other than us within 0.9 in the y-z plane ends the flight,
                // whoever it is.
                if (f != null && f.Alive && !object.ReferenceEquals(f, me) && Flat(f.Pos, rocketPos) < 0.9f)
                {
                    burst = true;
                }
            }

            // A burst ends the simulation at once and hands aiming back to the caller on this same
            // frame.
            if (burst)
            {
                rocketLive = false;
                return false;
            }

            // If the fighter it was fired at is gone or dead, the rocket homes on the current
            // Target instead.
            Fighter tgt = rocketTarget != null && rocketTarget.Alive ? rocketTarget : Target;
            if (tgt == null)
            {
                rocketLive = false;
                return false;
            }

            // never steer the rocket back into ourselves
            Vector3 steer = tgt.Pos + tgt.Vel * Mathf.Min(0.4f, Flat(rocketPos, tgt.Pos) / 17f) - rocketPos;
            steer.x = 0f;
            Vector3 away = me.Pos - rocketPos;
            away.x = 0f;
            // Within 5 of us and pointing within 35 degrees of us, the steer flips to point
            // straight away from us.
            if (away.magnitude < 5f && Vector3.Angle(steer, away) < 35f)
            {
                steer = -away;
            }

            Aim(steer);
            // Fire stays held for the whole flight, and a grounded bot stops moving and drops its
            // goal while steering.
            fireHeld = true;
            hasGoal = false;
            if (me.Grounded)
            {
                wantMove = 0f;
            }

            Mode = "steer rocket";
            return true;
        }
    }
}
