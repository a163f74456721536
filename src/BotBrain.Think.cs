using System;
using BepInEx.Logging;
using UnityEngine;

namespace EnhancedBots
{
    // One AI driving one bot body.
    internal partial class BotBrain : MonoBehaviour
    {
        private void Update()
        {
            if (dev == null) return;
            if (!dev.IsAttached)
            {
                // Release every button before going, or the detached body keeps whatever was held
                // last.
                dev.Neutral();
                // Clear the link only if it still points here, so a brain already attached to the
                // body is not unhooked.
                if (dev.Brain == this) dev.Brain = null;
                Destroy(this);
                return;
            }

            if (dev.Early && TasDriver.Active) return; // the driver owns this body's buttons
            Step();
        }

        // One think step for this body. Update runs it every frame; TasDriver runs it
        // in step with the ticks it replays.
        internal void Step()
        {
            // TasDriver can call Step outside Update, so the checks are repeated here. The cast to
            // UnityEngine.Object uses Unity's equality, which also catches a destroyed component
            // whose C# reference is still held.
            if (dev == null || !dev.IsAttached || (UnityEngine.Object)this == null) return;

            // In rounds, Hard becomes HardRounds; a null skill falls back to Hard.
            skill = dev.Rounds && dev.Skill == Skill.Hard ? Skill.HardRounds : dev.Skill ?? Skill.Hard;
            // Every intent is cleared before Think, so only what this frame decides reaches
            // Output. Nothing carries over from the last frame.
            wantMove = 0f;
            wantDuck = false;
            aimSet = false;
            fireHeld = false;
            blockHeld = false;
            hasGoal = false;
            goalIsPickup = false;
            pace = 1f;
            Showtime = false;
            guardBlock = guardRelease = guardDuck = guardHold = guardThreatAny = guardLift = false;

            try
            {
                me = World.Get(self);

                // A target whose controller, head or torso is destroyed is dropped before anything
                // reads it.
                if (Target != null && ((!Target.C || !Target.Head || !Target.Torso)))
                    Target = null;

                // ReportDeath runs before the alive check below, because that check would skip the
                // very frame the death shows up.
                ReportDeath();
                LogKills();
                Rally.Tick();
                // Think runs only while alive, unpaused, in a fight or the menu, and not lapsing.
                if (me != null && me.Alive && !PauseManager.isPaused && (GameManager.inFight || GameManager.stillInMenu) && !Lapsing())
                {
                    if (TasDriver.PerfOn)
                    {
                        ThinkProf.Begin();
                        try { Think(); }
                        finally { ThinkProf.Lap(7); }
                    }
                    else
                        Think();
                }
                else
                {
                    // Off-fight, dead, paused or lapsing frames drop any running sequence, so a
                    // combo never resumes halfway.
                    ResetSequences();
                    if (!GameManager.inFight && !GameManager.stillInMenu) chargeHold = false;
                }
            }
            catch (Exception e)
            {
                // Never let one bad frame kill the whole plugin.
                if (Time.unscaledTime > errorLogAt)
                {
                    // Unscaled time, so the five-second throttle holds while the game is paused or
                    // slowed.
                    errorLogAt = Time.unscaledTime + 5f;
                    Plugin.Log.LogError(dev.Name + " brain error: " + e);
                }
            }

            // Output, Trail and LogStatus sit outside the try, so even a frame whose Think threw
            // still writes its freshly reset intents to the controller.
            Output();
            Trail();
            LogStatus();
        }

        // Lapse for a beat every so often. It happens to anyone playing long, and a
        // zoned-out bot hands the match right back.
        private bool Lapsing()
        {
            // PauseEvery at zero or below turns lapses off.
            if (skill.PauseEvery <= 0f) return false;
            if (Time.time < pauseEnd) { Mode = "zoned out"; return true; }
            if (Time.time >= nextPause && me.Grounded)
            {
                // The lapse starts only on the ground, so a bot never freezes mid-jump.
                pauseEnd = Time.time + skill.PauseLength * UnityEngine.Random.Range(0.6f, 1.4f);
                // The next lapse counts from this one's end, spread 0.5 to 1.5 times PauseEvery.
                // Example: PauseEvery 20 gives 10 to 30 s.
                nextPause = pauseEnd + skill.PauseEvery * UnityEngine.Random.Range(0.5f, 1.5f);
                return true;
            }
            return false;
        }

        // Logs a death once, with the most likely cause.
        private void ReportDeath()
        {
            if (me != null && me.Alive) { lastAlivePos = me.Pos; wasAlive = true; return; }
            // A death is logged once: wasAlive is set only by an alive frame and cleared here.
            if (!wasAlive || me == null || !me.C) return;
            wasAlive = false;

            string attacker;
            Vector3 foot = lastAlivePos + Vector3.down * 1.1f;
            // Hazards are probed at three heights above the last foot position; the first hit
            // names the cause.
            string pit = World.HazardKindNear(foot + Vector3.up * 0.25f, 0.8f)
                         ?? World.HazardKindNear(foot + Vector3.up * 1.1f, 0.8f)
                         ?? World.HazardKindNear(foot + Vector3.up * 1.9f, 0.8f);
            if (pit != null)
                attacker = pit + (me.C.damager && me.C.damager != self ? " after a hit from P" + (me.C.damager.playerID + 1) : "");
            else if (me.C.damager && me.C.damager != self)
                attacker = "P" + (me.C.damager.playerID + 1);
            else
                attacker = "a fall or the map";

            Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] died to " + attacker + " (" + Mode + ").");
            DumpTrail();
        }

        // A status line every five seconds while the bot is alive.
        // What it was doing is how we know what needs fixing.
        private void LogStatus()
        {
            if (me == null || !me.Alive || Time.unscaledTime < statusAt) return;
            statusAt = Time.unscaledTime + 5f;

            string tgt = Target != null
                ? "P" + (Target.Slot + 1) + (World.ShotClear(Muzzle(), Target.HeadPos) ? "" : " (unseen)")
                : "none";
            Plugin.Log.LogInfo(string.Format("{0}: {1}, hp {2:0}, {3}{4}, target {5}",
                dev.Name + " [" + skill.Name + "]", Mode, me.Hp, held.Name,
                me.HasGun ? " (" + me.Bullets + ")" : "",
                tgt + (route.Count > 0 ? ", route " + routeIdx + "/" + route.Count : "")
                    + (wallJumps > 0 ? ", walljumps " + wallJumps : "")
                    + (concedeDir != 0f ? ", conceding " + (concedeDir > 0 ? "+z" : "-z") : "")
                    + ((concedeDir != 0f || Mode == "reposition" || Mode.StartsWith("recover"))
                        ? " at (" + me.Pos.z.ToString("0.0") + "," + me.Pos.y.ToString("0.0") + ")"
                          + (Mode.StartsWith("recover")
                              ? " v (" + me.ComVel.z.ToString("0.0") + "," + me.ComVel.y.ToString("0.0") + ") recoverZ "
                                + (recoverZValid ? recoverZ.ToString("0.0") : "-")
                              : "")
                          + (hasSpot ? " spot (" + spot.z.ToString("0.0") + "," + spot.y.ToString("0.0") + ")" : "")
                          + (Target != null ? " target at (" + Target.Pos.z.ToString("0.0") + "," + Target.Pos.y.ToString("0.0") + ")" : "")
                        : "")));
        }

        private void Think()
        {
            held = LiveKit(RoundsBullets(WeaponInfo.Of(me.Weapon)));
            // drawStart resets only when the held kit is not charged, not when the weapon is
            // merely gone.
            if (!held.Charged || me.Weapon == null) { chargeHold = false; if (!held.Charged) drawStart = 0f; }
            TrackAttacks();
            ResetWallJumps();
            if (Lobby) TrackRoomSwitch();

            // Anything that costs us health is an action, not a lull for the
            // humans to mistake for a stalemate.
            if (me.Hp < lastHp - 0.5f) lastActionAt = Time.time;
            // lastHp is refreshed every frame, so each drop counts once.
            lastHp = me.Hp;
            TrackKills();

            PickTarget();
            if (TasDriver.PerfOn) ThinkProf.Lap(0);
            UpdateRead();
            ChooseStance();
            if (TasDriver.PerfOn) ThinkProf.Lap(1);

            TasGuard();
            if (TasDriver.PerfOn) ThinkProf.Lap(2);
            if (TasHitLog.On) DisarmReport();

            // Each of these returns true when it owns the frame, skipping everything after,
            // Navigate included.
            if (HalloweenFrame()) return;
            if (Conceding()) return;
            if (RallyHold()) return;
            if (RunSequences()) return;
            if (Recover()) return;
            if (TasDriver.PerfOn) ThinkProf.Lap(3);

            // When MapAwareness owns the frame, combat is skipped but Navigate still runs.
            if (!MapAwareness())
            {
            if (Juggling()) { Navigate(); return; }
            if (Lobby && LobbyThink()) { Navigate(); return; }
            if (Taunting()) return;
            // A swing carries its own momentum; arriving at the move point before it
            // lands is what makes a bot stop, punch where it was, and look twitchy.
            // Only a real threat (TasGuard) overrides that, not the generic defence
            // blend, which reads way better in rounds mode.
            bool busy = PumpkinJob() || ManageWeapon();
            // busy is computed first, so Defend runs even when the bot is busy.
            bool combat = (skill.Tas && !dev.Rounds ? guardHold : Defend()) || busy;
            if (!combat)
                Engage();

            AvoidBombs();
            }
            if (TasDriver.PerfOn) ThinkProf.Lap(4);

            Navigate();
            if (TasDriver.PerfOn) ThinkProf.Lap(5);
        }

        // ----- Output helpers -------------------------------------------------------

        private void Aim(Vector3 worldDir)
        {
            // Aim lives in the z,y plane. A near-zero direction is ignored and aimSet stays false.
            worldDir.x = 0f;
            if (worldDir.sqrMagnitude < 1e-6f) return;
            wantAim = worldDir.normalized;
            aimSet = true;
        }

        private void AimAt(Vector3 point) => Aim(point - me.HeadPos);

        // Move along z toward a target position, slowing as it nears so it doesn't jitter.
        private void MoveToward(float z, float stopWithin = 0.3f)
        {
            float dz = z - me.Pos.z;
            // Inside stopWithin wantMove is left as set earlier this frame, normally 0 from the
            // reset.
            if (Mathf.Abs(dz) <= stopWithin) return;
            // Speed ramps with distance. Example: dz 0.4 gives 0.4/0.8 + 0.35 = 0.85, and from
            // about 0.52 m on it is full speed.
            wantMove = Mathf.Sign(dz) * Mathf.Clamp01(Mathf.Abs(dz) / 0.8f + 0.35f);
        }

        // Translate our intent into controller writes.
        private void Output()
        {
            if (me == null || !me.Alive) { chargeHold = false; dev.Neutral(); return; }
            World.RoundsMoves = dev.Rounds;
            TasApply();
            FenceRoomLine();

            float move = skill.MoveScale;
            if (pace < 1f && me.Grounded && seq == Seq.None)
                move = Mathf.Max(move * pace, Mathf.Min(move, 0.5f));
            // The controller's X runs opposite world z, hence the sign flip; AimStick flips z the
            // same way.
            dev.MoveX = -Mathf.Clamp(wantMove, -1f, 1f) * move;
            // The engine reads Y only on a flying body; on anyone else it asks "jump",
            // so holding it would make the bot stand still and hop. While airborne the
            // jump belongs to Jump(), so a movement jump can't cancel itself out.
            dev.MoveY = flying ? Mathf.Clamp(flyY, -1f, 1f) * move : wantDuck ? -1f : 0f;
            // flying lasts one frame; FlightThink sets it again each frame it runs.
            flying = false;

            Vector3 dir = aimSet ? wantAim : Target != null ? Target.HeadPos - me.HeadPos : me.AimDir;
            dir.x = 0f;
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
            if (skill.AimSpeed > 0f)
            {
                // aimNow is re-seeded while it is not yet a unit vector, such as before the first
                // aimed frame.
                if (aimNow.sqrMagnitude < 0.5f) aimNow = dir.normalized;
                // AimSpeed is degrees per second. Example: 360 at 60 fps turns about 6 degrees a
                // frame.
                aimNow = Vector3.RotateTowards(aimNow, dir.normalized, skill.AimSpeed * Mathf.Deg2Rad * Time.deltaTime, 1f);
                aimNow.x = 0f;
                dir = aimNow;
            }
            if (skill.AimNoise > 0f)
                dir = Rotate(dir, (Mathf.PerlinNoise(Time.time * 1.7f, dev.Number * 13.1f) - 0.5f) * 2f * skill.AimNoise);
            dev.AimStick = new Vector2(-dir.z, dir.y);

            // A charge hold bypasses FireAllowed.
            dev.FireHeld = chargeHold || (fireHeld && FireAllowed());
            // This runs before BlockHeld is written, so it logs only on the frame the block
            // starts.
            if (TasHitLog.On && skill.Tas && blockHeld && !dev.BlockHeld && !me.Weapon)
                Plugin.Log.LogInfo("[blk] " + dev.Name + " block for '" + Mode + "' power " + me.Block.blockForce.ToString("0.00") + " seq " + seq);
            dev.BlockHeld = blockHeld;

            if (skill.Tas)
                TraceGuard(guardThreatAny, guardThreatT, guardThreatMelee);
        }

        // Buttons register as state per frame. One rising edge every minGap seconds keeps
        // the game's edge-triggered reads (Bomb.Update, jump, throw) from double-firing.
        private static bool Gap(ref float lastTap, float minGap)
        {
            // Inside the window nothing is recorded, so the next allowed tap still counts from the
            // last real one.
            if (Time.time - lastTap < minGap) return false;
            lastTap = Time.time;
            return true;
        }

        // A hazard right above us beats any jump we decided to make. The threat query
        // sees a coin from across the arena; standing under it is the case it exists
        // for, so deliberate jumps ask the deadly ones, not all of them.
        private void Jump()
        {
            if (guardBlock && seq == Seq.None) return; // no hop before a throw: it is the same four frames
            if (skill.Tactics && me.Grounded && World.HazardOverhead(me.HeadPos, me.Vel.z)) return;
            if (Gap(ref jumpTapAt, 0.12f)) dev.TapJump();
        }

        // Firing is a press, not a stick: held, the game reads it as a charge.
        private void FireOnce()
        {
            if (guardBlock || !FireAllowed()) return; // off-hand AND guarding: a punch here is a cancelled shield
            if (skill.Tas && !dev.Rounds && !me.Weapon && seq == Seq.None && NearestEnemyDistance() < 2.8f && !PunchRoom())
                return; // a recorded link owns unarmed contact
            if (Gap(ref fireTapAt, 0.05f))
                dev.TapFire();
        }

        // ----- Small helpers --------------------------------------------------------

        private void Throw()
        {
            // In a lobby with humans still alive and no target, a throw could hit an
            // innocent on the path; hold it instead.
            if (Lobby && Target == null && !World.NoHumansAlive)
            {
                // Wider than a normal throw computes, and it looks ahead: 4 m is about one
                // second of a 3.9 m/s walk.
                if (InnocentWithin(4f))
                {
                    return;
                }
            }
            if (Gap(ref throwTapAt, 0.4f))
            {
                // The throw is credited only if a weapon was held at the tap.
                dev.TapThrow();
                if (me.Weapon != null)
                {
                    // A throw spends the blade; say what left it.
                    lastAttackName = held.Name + " (thrown)";
                    lastAttackAt = Time.time;
                }
            }
        }

        // Horizontal (z,y) distance. The world is a 2.5D plane; treat fighters as points.
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.x = 0f; b.x = 0f;
            return Vector3.Distance(a, b);
        }

        // Signed angle in the (z,y) plane from a to b, in degrees.
        private static float SignedAngle(Vector3 a, Vector3 b)
        {
            // Angles run from +z toward +y; the result is in -180 to 180.
            float aAng = Mathf.Atan2(a.y, a.z);
            float bAng = Mathf.Atan2(b.y, b.z);
            return Mathf.DeltaAngle(aAng * Mathf.Rad2Deg, bAng * Mathf.Rad2Deg);
        }

        // Rotate a (z,y) direction by degrees, same plane as above.
        private static Vector3 Rotate(Vector3 dir, float degrees)
        {
            float a = Mathf.Atan2(dir.y, dir.z) + degrees * Mathf.Deg2Rad;
            // The result is always unit length with x zero, whatever the input length.
            return new Vector3(0f, Mathf.Sin(a), Mathf.Cos(a));
        }

        private bool IsEnemy(Fighter f)
        {
            if (f == null || f == me || !f.Alive) return false;
            if (TeamPlay.Mates(me, f)) return false;
            if (Lobby) return World.NoHumansAlive || Holds(f.C);
            // Halloween, on a bot map only: the boss is an enemy to everyone, and a
            // bot strikes back only at whoever just hit it.
            {
                bool e;
                if (HalloweenEnemy(f, out e))
                    return e;
            }
            // Gang up on the human, leave the recorded bot to the recording.
            return !GangUp || skill.Tas || !World.AnyTasAlive
                || f.Brain == null;
        }

        // A bots-only stalemate with a flying body: unless another bot already concedes
        // or is weaker, this one gives the round away by diving off the bottom of the map.
        private bool FlyConceding()
        {
            int lvl = BotsOnlyLevel;
            // Off outside bots-only play, without Tactics, or in rounds, and the flag is cleared.
            if (lvl == 0 || !skill.Tactics || dev.Rounds) { flyConcede = false; return false; }
            // The flag belongs to one fight; a new FightStartAt clears it.
            if (flyConcede && concedeRound != World.FightStartAt) flyConcede = false;
            if (!flyConcede)
            {
                if (!StaleShowdown(lvl)) return false;
                foreach (Fighter o in World.Fighters)
                {
                    if (o == null || !o.Alive || o == me) continue;
                    // A human (no brain) or a bot already conceding keeps this one fighting.
                    if (o.Brain == null || o.Brain.flyConcede) return false;
                    // The weakest bot concedes. Within 0.5 hp it is a tie, and the bot with the
                    // higher slot gives way.
                    if (o.Hp < me.Hp - 0.5f || (Mathf.Abs(me.Hp - o.Hp) <= 0.5f && o.Slot > me.Slot)) return false;
                }
                flyConcede = true;
                concedeRound = World.FightStartAt;
                Stalemate.Note(me.C);
                Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] concedes the stalemate (flying).");
            }
            // Clamp is left out on purpose: the goal has to lie below the -9 floor that Clamp
            // enforces.
            FlyTo(new Vector3(0f, me.Pos.y - 20f, me.Pos.z));
            Mode = "concede the stalemate";
            return true;
        }

        // Flight: grab a gun on the way if one is near, then keep a berth and shoot,
        // or fly at the target (around whatever blocks the line) and punch.
        private void FlightThink()
        {
            flying = true;
            ResetSequences();
            guardRelease = guardDuck = guardHold = guardLift = false;
            edgeBrake = false;
            hasGoal = false;
            if (FlyConceding()) return;

            Fighter want = Target != null && Target.Alive && Target != me && !TeamPlay.Mates(me, Target) ? Target : null;
            if (want == null)
            {
                float best = float.MaxValue;
                foreach (Fighter o in World.Fighters)
                    if (o != me && o.Alive && !TeamPlay.Mates(me, o) && Flat(o.Pos, me.Pos) < best)
                    { best = Flat(o.Pos, me.Pos); want = o; }
                // Falls back to the nearest non-mate by Flat; with none alive, Target becomes
                // null.
                Target = want;
            }

            bool armed = me.Weapon != null && me.HasGun;
            if (!armed && me.Weapon == null)
            {
                WeaponPickUp gun = null;
                float gd = 14f;
                foreach (WeaponPickUp p in World.Pickups)
                {
                    if (p == null) continue;
                    float d = Flat(p.transform.position, me.Pos);
                    // Pickups at 8 m or higher are ignored.
                    if (d < gd && p.transform.position.y < 8f) { gd = d; gun = p; }
                }
                // Go for the gun only if it is no more than 3 m farther than the target.
                if (gun != null && (want == null || gd < Flat(want.Pos, me.Pos) + 3f))
                {
                    FlyTo(Clamp(gun.transform.position));
                    if (want != null) AimAt(want.HeadPos);
                    Mode = "fly: weapon";
                    return;
                }
            }

            if (want == null) { FlyTo(Clamp(me.Pos)); Mode = "fly: idle"; return; }

            if (armed)
            {
                // Keep a berth and answer his gun.
                Vector3 away = me.Pos - want.Pos; away.x = 0f;
                if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                // Hold 7 m off on the side we already are on, 1.5 m up.
                Vector3 berth = want.Pos + away.normalized * 7f + Vector3.up * 1.5f;
                FlyTo(Clamp(Jink(berth)));
                BossShoot(want);
                Mode = "fly: shoot P" + (want.Slot + 1);
                return;
            }

            Vector3 to = want.HeadPos - me.HeadPos; to.x = 0f;
            // Stuck means farther than 1.9 yet moving under 1.5 m/s.
            bool stuck = to.magnitude > 1.9f && me.ComVel.magnitude < 1.5f;
            if (!stuck) flyStuckSince = -1f;
            else if (flyStuckSince < 0f) flyStuckSince = Time.time;
            // Direct beats detour whenever the straight line is what we already
            // know: a stale blocked stamp must not send a clear bot the long way.
            if (World.ShotClear(me.HeadPos, want.HeadPos) && (flyStuckSince < 0f || Time.time - flyStuckSince < 1f)
                && !(flyBlockedSince >= 0f && Time.time - flyBlockedSince <= 1.7f))
                flyBlockedSince = -1f;
            else if (flyBlockedSince < 0f)
            { flyBlockedSince = Time.time; flyDetour = (me.C.playerID % 2 == 0) ? 1f : -1f; }
            if (flyBlockedSince >= 0f && Time.time - flyBlockedSince > 0.5f)
            {
                // Try the other way round after a while.
                if (Time.time - flyBlockedSince > 3.5f) { flyDetour = -flyDetour; flyBlockedSince = Time.time - 0.5f; }
                FlyTo(Clamp(new Vector3(0f, me.Pos.y, me.Pos.z + flyDetour * 4f)));
                AimAt(want.HeadPos);
                Mode = "fly: around to P" + (want.Slot + 1);
                return;
            }

            // Strike from just short of his head, not from inside him.
            Vector3 lat = want.HeadPos - me.HeadPos; lat.x = 0f;
            FlyTo(Clamp(want.HeadPos - lat.normalized * 1.2f));
            AimAt(want.HeadPos);
            // Punch only within 2.6 m, no faster than every 0.12 s or the weapon's cooldown,
            // whichever is longer.
            if (lat.magnitude < 2.6f && Gap(ref fireTapAt, Mathf.Max(0.12f, held.Cd)))
                dev.TapFire();
            // Flying punches count as action, so they do not read as a stalemate.
            lastActionAt = Time.time;
            Mode = "fly: punch P" + (want.Slot + 1);
        }

        private static Vector3 Clamp(Vector3 p)
        {
            p.x = 0f;
            // Flight goals stay between -9 and 6 in height.
            p.y = Mathf.Clamp(p.y, FlyBottom, FlyTop);
            return p;
        }

        // The ghost platform under this bot is about to vanish: go stand on solid
        // ground or on a ghost platform that will be there.
        // Returns true when it owns the frame; maps without one are untouched.
        private bool GhostHop()
        {
            if (dev.Rounds || Lobby) return false;
            Ghosts.Refresh();
            if (!Ghosts.Any) { hopTo = null; hopStatic = false; return false; }
            if (!me.Grounded) return false;
            // Only ground within 3 m below counts as standing on something.
            if (!World.Probe(me.Pos + Vector3.up * 0.2f, 3f).Found) return false;
            RaycastHit h;
            if (!World.Cast(me.Pos + Vector3.up * 0.2f, Vector3.down, 3f, out h)) return false;
            GhostPlatform g = World.InfoOf(h.collider).Ghost;
            Ghosts.Plat cur = g != null ? Ghosts.Of(g) : null;
            if (cur == null) { hopTo = null; hopStatic = false; return false; }

            float vanish = Ghosts.VanishIn(cur);
            // The deciding modes look further ahead than the reflex.
            float threat = skill.Tas ? 5.0f : skill.Advanced ? 4.0f : 2.6f;
            // Not urgent yet: the hop state is dropped, so a later threat picks afresh.
            if (vanish > threat) { hopTo = null; hopStatic = false; return false; }
            // Re-pick a refuge at most every 0.2 s, not every frame.
            if (Time.time >= hopAt)
            {
                hopAt = Time.time + 0.2f;
                PickRefuge(cur, vanish);
            }
            if (hopTo == null && !hopStatic) return false;
            if (hopStatic)
            {
                goal = hopStaticPos + Vector3.up * 0.5f;
                Mode = "ghost hop: solid ground";
            }
            else
            {
                Vector2 r = hopTo.Spans[hopPiece];
                float top = hopTo.Tops[hopPiece].y;
                bool solid = Ghosts.Solid(hopTo);
                float stand = Mathf.Clamp(me.Pos.z, r.x + 1f, r.y - 1f);
                if (solid) goal = new Vector3(0f, top + 0.5f, stand);
                else
                {
                    // Stand on our own slab, short of the edge in the pick's direction.
                    Vector2 own = NearestSpan(cur, me.Pos.z);
                    float edge = stand < me.Pos.z ? own.x + 0.7f : own.y - 0.7f;
                    goal = new Vector3(0f, me.Pos.y, Mathf.Clamp(stand, own.x + 0.7f, own.y - 0.7f));
                    if (Mathf.Abs(stand - me.Pos.z) > 0.5f) goal.z = edge;
                }
                Mode = solid ? "ghost hop" : "ghost hop: wait at the edge";
            }
            hasGoal = true;
            goalIsPickup = false;
            if (TasHitLog.On && Time.time >= hopLogAt)
            {
                hopLogAt = Time.time + 1f;
                Plugin.Log.LogInfo(string.Format("[ghost] {0} [{1}] on {2} (gone in {3:0.0}) -> {4} goal ({5:0.0},{6:0.0})",
                    dev.Name, skill.Name, cur.P.name, vanish,
                    hopStatic ? "solid ground" : hopTo.P.name + (Ghosts.Solid(hopTo) ? " (solid " + Ghosts.VanishIn(hopTo).ToString("0.0") + ")" : " (in " + Ghosts.AppearIn(hopTo).ToString("0.0") + ")"),
                    goal.z, goal.y));
            }
            return true;
        }

        // The span of this platform nearest to z.
        private static Vector2 NearestSpan(Ghosts.Plat p, float z)
        {
            // With no spans this 2 m band around z is returned.
            Vector2 best = new Vector2(z - 1f, z + 1f);
            float bestGap = float.MaxValue;
            for (int i = 0; i < p.Spans.Count; i++)
            {
                Vector2 s = p.Spans[i];
                float g = z < s.x ? s.x - z : (z > s.y ? z - s.y : 0f);
                if (g < bestGap) { bestGap = g; best = s; }
            }
            return best;
        }

        // The safest place to live while @on disappears. Judged by time to get
        // there and what is left when it is, not by level distance, and a solid
        // phase of a ghost platform counts as ground only while it is lasting.
        private void PickRefuge(Ghosts.Plat on, float vanish)
        {
            float best = float.MinValue;
            Ghosts.Plat bestP = null;
            int bestPiece = -1;
            bool bestStatic = false;
            Vector3 bestAt = Vector3.zero;
            float speed = 7f * skill.MoveScale;
            bool hopper = skill.Advanced && me.Weapon == null; // only a hopper can take a slab much higher than him
            float upReach = hopper ? 9f : 5f;
            float stepUp = hopper ? 5.2f : 2.6f;
            Vector3 foot = me.Pos + Vector3.down * 1.1f;
            Vector2 curSpan = NearestSpan(on, me.Pos.z);

            // Permanent ground within reach and in time, away from hazards and edges.
            foreach (Spot q in World.Spots)
            {
                Spot s = q;
                if (!s.Safe || !s.Stable) continue;
                float horiz = Mathf.Abs(s.Pos.z - me.Pos.z);
                float vert = s.Pos.y - foot.y;
                if (horiz > 16f || vert > stepUp || vert < -14f) continue;
                RaycastHit floor;
                if (!World.Cast(s.Pos + Vector3.up * 0.5f, Vector3.down, 1f, out floor)) continue;
                if (World.InfoOf(floor.collider).Ghost) continue; // a spot over a ghost slab is not one
                // Too far across, unless it is well below us.
                float gap = s.Pos.z < curSpan.x ? curSpan.x - s.Pos.z : (s.Pos.z > curSpan.y ? s.Pos.z - curSpan.y : 0f);
                if (gap > upReach && vert > -2f) continue;
                // Travel time example: 7 m across and 2 m up at MoveScale 1 is 7/7 + 2*0.25 = 1.5
                // s.
                float time = horiz / speed + Mathf.Max(0f, vert) * 0.25f;
                // It must be reached at least 0.3 s before the current slab goes.
                if (time > vanish - 0.3f) continue;
                // Static ground starts at 50, while a ghost slab tops out at 24 (12 s of fit times
                // 2) plus the 2-point stickiness. So usable permanent ground beats a ghost slab
                // unless its penalties are large.
                float score = 50f - time * 3f;
                if (s.Hazard < 1.5f) score -= 10f;
                if (s.EdgeL || s.EdgeR) score -= 3f;
                if (score <= best) continue;
                best = score;
                bestStatic = true;
                bestAt = s.Pos;
                bestP = null;
            }

            foreach (Ghosts.Plat p in Ghosts.Plats)
            {
                // Both loops share best, so a ghost slab must outscore any static spot already
                // found.
                if (p == on || !p.Known || !p.P) continue;
                for (int i = 0; i < p.Spans.Count; i++)
                {
                    Vector2 s = p.Spans[i];
                    float yDiff = p.Tops[i].y - foot.y;
                    float gap = s.y < curSpan.x ? curSpan.x - s.y : (s.x > curSpan.y ? s.x - curSpan.y : 0f);
                    if (yDiff > stepUp || yDiff < -14f) continue;
                    // Too far across, unless it is well below us.
                    if (gap > upReach && yDiff > -2f) continue;
                    // Time to the nearest standable point, 1 m in from the span's ends, plus 0.25
                    // s per metre of rise and 0.4 s for the jump.
                    float reach = Mathf.Abs(Mathf.Clamp(me.Pos.z, s.x + 1f, s.y - 1f) - me.Pos.z) / speed
                                  + Mathf.Max(0f, yDiff) * 0.25f + 0.4f; // the rise costs a jump
                    float arrive = Ghosts.AppearIn(p);
                    // Nobody can land before the slab appears, plus 0.15 s. Example: vanish 3,
                    // reach 1.2, appears in 2 gives at = 2.15, under 2.75, so it is kept.
                    float at = Mathf.Max(reach, arrive + 0.15f);
                    if (at > vanish - 0.25f) continue;
                    // How long we would actually be standing there, not how long it stays.
                    float fit = Ghosts.SolidUntil(p) - at;
                    if (fit < 2f) continue; // too short a stay to be worth the hop
                    if (Ghosts.SolidUntil(p) < vanish + 1.5f) continue; // and it must outlast the one we stand on

                    float score = Mathf.Min(fit, 12f) * 2.0f - reach * 3f;
                    if (p == hopTo && i == hopPiece) score += 2f; // keep the choice once made
                    if (score <= best) continue;
                    best = score;
                    bestP = p;
                    bestPiece = i;
                    bestStatic = false;
                }
            }

            // These are written even when nothing qualified. hopTo null with hopStatic false makes
            // GhostHop let go of the frame.
            hopTo = bestP;
            hopPiece = bestPiece;
            hopStatic = bestStatic;
            hopStaticPos = bestAt;
        }

        // Halloween and flight: grudges, flying bodies, and the boss setting the agenda.
        private bool HalloweenFrame()
        {
            Spooky.Refresh();
            // A grudge needs a drop of over 0.5 hp dealt by someone else.
            if (me.Hp < hallowHp - 0.5f && me.C.damager != null && me.C.damager != self)
            { grudgeFrom = me.C.damager; grudgeAt = Time.time; }
            hallowHp = me.Hp;
            // Outside the lobby, any flying body flies when AllFly is on, rounds included.
            if (!Lobby && self.canFly && AllFly.On) { FlightThink(); return true; }
            if (dev.Rounds || Lobby) return false;
            // Outside AllFly, a flying body here takes the boss role.
            if (self.canFly) { BossThink(); return true; }
            // A boss on the map sets the agenda: fight it, unless the target is
            // someone who just hit us.
            if (Spooky.Boss != null && !TeamPlay.Mates(me, Spooky.Boss))
            {
                // Keep a target who hit us within the last 4 s; otherwise the boss comes first.
                if (Target == null || !Target.Alive || (Target != Spooky.Boss && !Grudge(Target)))
                    Target = Spooky.Boss;
                stance = Stance.Fight;
            }
            if (Spooky.Boss != null || Spooky.PumpkinRef != null)
            {
                // No taunting while a boss or a pumpkin is about.
                taunt = Taunt.None;
                // Re-applied every frame, so taunts stay at least 1 s away while either is
                // present.
                nextTauntAt = Mathf.Max(nextTauntAt, Time.time + 1.0f);
            }
            return false;
        }

        // Still angry about the last hit for four seconds; fresh hits restart it. One-
        // sided by design: I am angry with them, they are not with me.
        private bool Grudge(Fighter f)
            => f != null && f.C == grudgeFrom && Time.time - grudgeAt < 4f;

        // With an enemy Halloween boss on the map, the boss and whoever just hit us are
        // the enemies; returns false when that rule does not apply.
        private bool HalloweenEnemy(Fighter f, out bool enemy)
        {
            enemy = true;
            Fighter boss = Spooky.Boss;
            if (boss == null || me == null || me == boss || Lobby || dev.Rounds || TeamPlay.Mates(me, boss))
                return false;
            // Knock-on is one-sided: I remember who hit ME; the rest of the
            // bots stay with the pack instead of joining a duel that is not theirs.
            enemy = f == boss || Grudge(f);
            return true;
        }

        // False for pickups that carry a movement ability, and for a ghost pickup while
        // holding a boss-only weapon. A ghost pickup scores higher while an enemy boss is about.
        private bool HalloweenPickup(WeaponPickUp wp, ref float val)
        {
            if (wp.sendTheMovementAbility >= 0) return false;
            if (Spooky.IsGhost(wp))
            {
                if (me.Weapon != null && me.Weapon.isBossOnly) return false;
                if (Spooky.Boss != null && Spooky.Boss != me && !TeamPlay.Mates(me, Spooky.Boss))
                    val += 60f;
            }
            return true;
        }

        // What a connected hit is worth against f: 100 over its boss health,
        // or 1 when it has no health component.
        private static float HitScale(Fighter f)
            => f == null || f.Health == null ? 1f : 100f / Mathf.Max(1f, f.Health.bossHealthZ);
    }
}
