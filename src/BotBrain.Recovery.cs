/*
 * Runs the bot's scripted action sequences (block-punch jump, throw-hop, reload) and its airborne
 * recovery. The Start methods check guards and fill the shared seq, seqStart, seqDir, seqPunched
 * and seqLandZ fields, and RunSequences then advances the active sequence one frame per call until
 * it clears seq. Recover decides each frame whether the bot is airborne over an unsafe landing,
 * using PredictLanding and DriftZ. It then picks a spot to steer toward and hands off to
 * TasRecover, a recoil shot, a throw-hop or an upward punch. Bots with skill.Tas and not
 * dev.Rounds follow separate paths throughout, and they keep extra latches (tasRecovering, the
 * recStall fields, recoverZ) across frames.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// dir gives the side along z. fromWall skips the grounded, goal-heading and edge checks. A
        /// NaN landZ means no explicit landing spot. The method may start the sequence, fall back
        /// to a plain Jump, or do nothing.
        /// </summary>
        void StartBlockPunchJump(float dir, bool fromWall = false, float landZ = float.NaN)
        {
            // Only one sequence runs at a time, and an active one is never interrupted from here.
            if (seq != Seq.None)
                return;
            // A ground start is required unless the jump comes off a wall.
            if (!fromWall && !me.Grounded)
                return;
            // Tactics bots refuse when World.HazardOverhead reports something for the head
            // position and an offset of dir * 4.
            if (skill.Tactics && !fromWall && World.HazardOverhead(me.HeadPos, dir * 4f))
                return;
            // More than 0.6 from the goal, a jump pointing away from it is refused. Wall jumps and
            // calls with an explicit landing spot skip this check.
            if (!fromWall && float.IsNaN(landZ) && hasGoal
                && Mathf.Abs(goal.z - me.Pos.z) > 0.6f && Mathf.Sign(goal.z - me.Pos.z) != Mathf.Sign(dir))
                return;
            // bpjQuietUntil is the cool-down set by the loop detector just below.
            if (Time.time < bpjQuietUntil)
                return;
            // The anchor window restarts 4 s after it was set, taking the current position and a
            // zero count.
            if (Time.time - bpjAnchorAt > 4f) { bpjAnchorAt = Time.time; bpjAnchor = me.Pos; bpjCount = 0; }
            // The counter rises on every call that gets this far, including calls later refused by
            // the edge checks. Example: attempts at t = 0, 1, 2 and 3 within 2.5 flat and 1.5
            // vertical of the anchor reach a count of 4 at t = 3, which silences block-punch jumps
            // until t = 6.
            if (++bpjCount >= 4 && Flat(bpjAnchor, me.Pos) < 2.5f
                && Mathf.Abs(bpjAnchor.y - me.Pos.y) < 1.5f)
            {
                bpjQuietUntil = Time.time + 3f;
                bpjCount = 0;
                // A BPJ loop reads to anyone watching as the bot being afraid of
                // an item it keeps running at. Give the pickup up for a while.
                if (hasGoal && goalIsPickup) { pickBanned = pickChasing; pickBannedUntil = Time.time + 8f; }
                return;
            }
            // StackFrame(1) names the calling method in the log line, so the log shows which
            // decision asked for the jump.
            if (TasHitLog.On && skill.Tas) Plugin.Log.LogInfo("[bpj] " + dev.Name + " from " + new System.Diagnostics.StackFrame(1).GetMethod().Name + " mode '" + Mode + "' enemy at " + NearestEnemyDistance().ToString("0.0"));
            // Moving fast with no ground ahead: do not jump off the edge.
            if (skill.Tas && !dev.Rounds && !fromWall && Mathf.Abs(me.Vel.z) > 7f)
            {
                // The probe length scales with speed, at 0.8 of |vz|. At vz = 10 the bot looks 8
                // ahead, and it refuses the jump when ground runs out before that and SafeGround
                // finds nothing within 8 below a point 1.5 above the probe end.
                float side = Mathf.Sign(me.Vel.z);
                float probe = Mathf.Abs(me.Vel.z) * 0.80f;
                if (GroundAhead(side, probe) < probe
                    && !World.SafeGround(me.Pos + new Vector3(0, 1.5f, side * probe), 8f))
                    return;
            }
            // The target is the explicit landZ, else goal.z when a goal exists, else NaN.
            float jumpLandZ = float.IsNaN(landZ) && hasGoal ? goal.z : landZ;
            // There is never a reason to aim a block-punch jump at a landing with no
            // safe ground under it.
            if (skill.Tas && !dev.Rounds && !fromWall && dir != 0)
            {
                // With no target, the landing is assumed 3 along dir. It is tested from 1.5 above
                // the higher of the bot's height and the goal's height.
                float applZ = float.IsNaN(jumpLandZ) ? me.Pos.z + dir * 3f : jumpLandZ;
                if (!World.SafeGround(new Vector3(0, Mathf.Max(me.Pos.y, hasGoal ? goal.y : me.Pos.y)
                        + 1.5f, applZ), 8f))
                {
                    // On an unsafe landing no sequence starts. A plain jump is still made if
                    // GroundAhead reports at least 2 of ground ahead.
                    if (GroundAhead(dir, 2f) >= 2f)
                        Jump();
                    return;
                }
                // The assumed landing is kept so the sequence steers to it instead of just pushing
                // along dir.
                if (float.IsNaN(jumpLandZ))
                    jumpLandZ = applZ;
            }
            // A bot holding a weapon, or without Advanced skill, only jumps. TAS ground jumps
            // without TakeChance fall back to a plain jump while ParryBudgetLow holds, and do
            // nothing at all while an armed enemy has a line within 8.
            if (me.Weapon != null || !skill.Advanced)
                Jump();
            else if (skill.Tas && !dev.Rounds && !fromWall && !TakeChance && ParryBudgetLow())
                Jump();
            else if (skill.Tas && !dev.Rounds && !fromWall && !TakeChance && ArmedWithLine(8f))
                return;
            else
            {
                // RunSequences times everything from seqStart. A false seqPunched lets the punch
                // fire once.
                seq = Seq.BlockPunchJump;
                seqStart = Time.time;
                seqDir = dir;
                seqPunched = false;
                seqLandZ = jumpLandZ;
                Jump();
            }
        }

        /// <summary>
        /// Returns true for the first enemy holding a weapon whose Fight.counter is not below -0.5,
        /// within range on the flat, and with a clear line from its head to the bot's head.
        /// </summary>
        bool ArmedWithLine(float range)
        {
            foreach (var f in World.Fighters)
            {
                if (!IsEnemy(f) || f.Weapon == null || f.Fight.counter < -0.5f)
                    continue;
                if (Flat(f.Pos, me.Pos) >= range || !World.LineClear(f.HeadPos, me.HeadPos))
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A block force of 0.95 or more counts as enough budget. Otherwise the method returns true
        /// when any enemy without a gun, with counter not below -0.8 and not holding an Unblockable
        /// weapon, stands within 8 on the flat.
        /// </summary>
        bool ParryBudgetLow()
        {
            if (me.Block.blockForce >= 0.95f)
                return false;
            foreach (var f in World.Fighters)
            {
                if (!IsEnemy(f) || f.HasGun || f.Fight.counter < -0.8f)
                    continue;
                if (f.Weapon != null && Unblockable(f.Weapon))
                    continue;
                if (Flat(f.Pos, me.Pos) < 8f)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This only arms the sequence, with no grounded check. RunSequences throws the weapon
        /// downward and then jumps.
        /// </summary>
        void StartThrowHop(float dir)
        {
            if (seq != Seq.None || me.Weapon == null)
                return;
            seq = Seq.ThrowHop;
            seqStart = Time.time;
            seqDir = dir;
            seqPunched = false;
        }

        // Throw the gun in hand away and pick up a nearby weapon.
        void StartReload()
        {
            // The bot must be grounded. seqDir is left as it was because the Reload branch never
            // reads it.
            if (seq != Seq.None || !me.Grounded)
                return;
            seq = Seq.Reload;
            seqStart = Time.time;
            seqPunched = false;
        }

        // Drives a chained sequence one frame at a time. Returns false if there is no
        // sequence active, in which case the caller runs its own logic.
        bool RunSequences()
        {
            // t is seconds since seqStart. The throw-hop and reload phases reset seqStart, so t
            // restarts at each phase change.
            float t = Time.time - seqStart;

            switch (seq)
            {
                case Seq.BlockPunchJump:
                {
                    Mode = "block-punch jump";
                    // TAS: after 0.1 s airborne with an unsafe-looking fall, the sequence is
                    // dropped. Returning false lets the caller's own logic, such as recovery, act
                    // this same frame.
                    if (skill.Tas && !dev.Rounds && t > 0.1f && !me.Grounded && !FallLooksSafe())
                    {
                        seq = Seq.None;
                        return false;
                    }
                    // Without a landing spot the bot just pushes along seqDir. Otherwise it steers
                    // to seqLandZ.
                    if (float.IsNaN(seqLandZ))
                        wantMove = seqDir;
                    else
                        MoveToward(seqLandZ, 0.2f);
                    if (skill.Tas && !dev.Rounds)
                    {
                        // airborne is true only when the last jump happened after the sequence
                        // began, since sinceJumped must be under t.
                        float since = me.Info.sinceJumped;
                        bool airborne = since < t + 0.001f;
                        // The bot aims almost straight up with a slight lean (z = 0.18 · seqDir).
                        Aim(new Vector3(0, 1, seqDir * 0.18f));
                        // The punch is one tap inside the first 0.1 s after the jump, gated by
                        // guardBlock, FireAllowed and a 0.05 s gap on fireTapAt.
                        if (airborne && !seqPunched && since > 0 && since < 0.100f
                            && !guardBlock && FireAllowed() && Gap(ref fireTapAt, 0.05f))
                        {
                            dev.TapFire();
                            seqPunched = true;
                        }
                        // Block is held from the punch until 0.19 s after the jump.
                        if (seqPunched && airborne && since < 0.19f)
                            blockHeld = true;
                        // The sequence ends 0.42 s after its start whether or not the punch
                        // landed.
                        if (t > 0.42f)
                            seq = Seq.None;
                        return seq != Seq.None;
                    }
                    // Non-TAS timing runs on t alone: a steeper lean of 0.7, one punch after 0.09
                    // s, block between 0.22 and 0.36 s, and the end at 0.42 s.
                    Aim(new Vector3(0, 1, seqDir * 0.7f));
                    if (t > 0.09f && !seqPunched)
                    {
                        FireOnce();
                        seqPunched = true;
                    }

                    if (t > 0.22f && t < 0.36f)
                        blockHeld = true;
                    if (t > 0.42f)
                        seq = Seq.None;
                    return seq != Seq.None;
                }

                case Seq.ThrowHop:
                    Mode = "throw-hop";
                    // The bot moves along seqDir in both phases.
                    wantMove = seqDir;
                    // Phase one holds the throw until the aim has caught up.
                    if (!seqPunched)
                    {
                        Aim(Vector3.down);
                        // The throw-hop is abandoned if the weapon is gone, or if 0.30 s pass
                        // without the aim reaching down.
                        if (me.Weapon == null || t > 0.30f)
                        {
                            seq = Seq.None;
                            return false;
                        }

                        // Once the aim is within 10° of down the bot throws. seqPunched marks
                        // phase two, and seqStart is reset so t times the hop.
                        if (Vector3.Angle(me.AimDir, Vector3.down) < 10f)
                        {
                            Throw();
                            seqPunched = true;
                            seqStart = Time.time;
                        }

                        return true;
                    }

                    // Phase two calls Jump every frame until a jump registers.
                    Jump();
                    // A jump registered within the last 0.08 s becomes a block-punch jump. seqDir
                    // carries over into it, with no landing spot.
                    if (me.Info.sinceJumped < 0.08f && t > 0.02f)
                    {
                        // Chain into the block + punch + jump combo.
                        seq = Seq.BlockPunchJump;
                        // seqDir is left unchanged, and seqPunched is cleared so the block-punch
                        // jump gets its own punch.
                        seqStart = Time.time;
                        seqPunched = false;
                        seqLandZ = float.NaN;
                        return true;
                    }

                    // If no jump registers within 0.30 s of the throw, the sequence ends.
                    if (t > 0.30f)
                        seq = Seq.None;
                    return seq != Seq.None;

                case Seq.Reload:
                    Mode = "reload";
                    // Phase one needs a gun in hand and throws it once the aim is within 8° of
                    // down.
                    if (!seqPunched)
                    {
                        if (!me.HasGun)
                        {
                            seq = Seq.None;
                            return false;
                        }
                        Aim(Vector3.down);
                        if (Vector3.Angle(me.AimDir, Vector3.down) < 8f)
                        {
                            Throw();
                            seqPunched = true;
                            seqStart = Time.time;
                        }
                        return true;
                    }
                    // Reload only while it is safe: finish as soon as a weapon is in
                    // hand or an enemy is close.
                    if (me.Weapon != null && t > 0.25f)
                    {
                        // Once 0.25 s have passed since the throw, any weapon in hand ends the
                        // reload.
                        seq = Seq.None;
                        return false;
                    }
                    // The reload has a hard limit of 2.5 s.
                    if (t > 2.5f || NearestEnemyDistance() < 3.5f)
                    {
                        seq = Seq.None;
                        return false;
                    }
                    // The bot walks to the nearest pickup within 3.5 and ducks within 1.4 of it.
                    // The reload is dropped if there is no safe ground 0.9 ahead in the move
                    // direction within 6 below.
                    WeaponPickUp pk = NearestPickup(3.5f);
                    if (pk != null)
                    {
                        MoveToward(pk.transform.position.z, 0.1f);
                        if (Flat(pk.transform.position, me.Pos) < 1.4f)
                            wantDuck = true;
                        if (Mathf.Abs(wantMove) > 0.05f
                            && !World.SafeGround(me.Pos + new Vector3(0, 0.5f, Mathf.Sign(wantMove) * 0.9f), 6f))
                        { seq = Seq.None; return false; }
                    }
                    // While reloading, the aim stays on the current target's head.
                    if (Target != null)
                        AimAt(Target.HeadPos);
                    return true;
            }

            // With Seq.None, or any value not handled above, the caller runs its own logic.
            return false;
        }

        // ----- recovery: land on something, and before landing, throw the gun ----

        bool Recover()
        {
            // Returning false leaves the frame to normal logic, and true means recovery took
            // control. TAS bots test me.Info.isGrounded and the others test me.Grounded.
            if (skill.Tas && !dev.Rounds ? me.Info.isGrounded : me.Grounded)
            {
                tasRecovering = false;
                return false;
            }

            // Right after a stall, let the bot land on whatever is below it.
            bool StallGuard = skill.Tas && !dev.Rounds;
            // recStallUntil is set 1 s ahead when a stall gives up, further down.
            if (StallGuard && Time.time < recStallUntil)
            {
                tasRecovering = false;
                return false;
            }

            // Already on a floor: land on it, not whatever the prediction traced from
            // last frame's air position.
            Vector3 p0 = me.Pos; p0.x = 0;
            // This allows only a non-hazard floor sloped under 60° within 1.9, and only
            // while upward speed is below 4. A bot still rising fast keeps recovering.
            if (me.ComVel.y < 4f && World.Cast(p0, Vector3.down, 1.9f, out RaycastHit g0)
                && g0.normal.y > 0.5f && !World.IsHazard(g0.collider))
            {
                tasRecovering = false;
                return false;
            }

            // p is the position for all the tests and searches below. Its x is not zeroed here.
            Vector3 p = me.Pos;
            // safeLand is 1 for safe, -1 for deadly and 0 for unknown. Only the unknown case tries
            // drift samples.
            int safeLand = PredictLanding();
            bool safe = safeLand > 0;
            if (safeLand == 0)
            {
                for (float v = 0f; v <= 1f && !safe; v += 0.25f)
                {
                    // The bot samples drift at t = 0, 0.25, … 1 s. Non-TAS with vz = 4 tests z
                    // offsets 0, 1, 2, 3 and 4, each from 0.5 above with 40 of depth.
                    Vector3 vp = new Vector3(0, p.y + 0.5f, p.z + DriftZ(v));
                    if (World.SafeGround(vp, 40f))
                        safe = true;
                }
            }
            // A platform jump that came back onto nothing is counted per spot, so a gap
            // that keeps failing from the same place can be avoided.
            if (!safe && Time.time - gapJumpAt < 2f)
            {
                // Setting gapJumpAt far in the past counts a failed gap jump once. A failure
                // within 1.5 of the last one, in the same direction and within 20 s, adds to
                // gapFails. Anything else restarts it at 1.
                gapJumpAt = -10f;
                if (Mathf.Abs(gapFailZ - gapJumpZ) < 1.5f && gapFailDir == gapJumpDir
                    && Time.time - gapFailAt < 20f)
                    gapFails++;
                else
                    gapFails = 1;
                gapFailZ = gapJumpZ;
                gapFailDir = gapJumpDir;
                gapFailAt = Time.time;
            }

            // On a safe verdict recovery stops, except that TAS keeps it within 0.15 s of the last
            // unsafe verdict (recoverUnsafeAt).
            if (safe)
            {
                // TAS only: once committed to recovering, honour it for a beat while
                // the predictor's verdict catches up, instead of flipping back and
                // freezing.
                if (!(skill.Tas && !dev.Rounds && tasRecovering
                      && Time.time - recoverUnsafeAt <= 0.15f))
                {
                    tasRecovering = false;
                    return false;
                }
            }
            else
                recoverUnsafeAt = Time.time;

            // What the trace thinks is below us, logged at most twice a second.
            if (TasHitLog.On && Time.time - recLogAt > 0.5f)
            {
                // The log shows the first hit below within 40 and the World.Ground result.
                recLogAt = Time.time;
                string below = World.Cast(p, Vector3.down, 40f, out RaycastHit g1)
                    ? g1.collider.name + " y" + g1.point.y.ToString("0.0") + " haz" + World.BodyHazard(g1.point, 0.3f).ToString("0.0")
                    : "nothing";
                World.Ground(p + Vector3.up * 0.5f, 40f, out float gz, out bool gok);
                Plugin.Log.LogInfo("[rec] " + dev.Name + " landing " + safeLand + " safe " + safe
                    + " p " + p.ToString("0.0") + " v " + me.ComVel.ToString("0.0") + " below " + below
                    + " groundSafe " + gok + " kill " + World.KillFloorY.ToString("0.0") + " hit " + landWhy);
            }

            // On entering recovery the TAS path drops the cached spot and starts the stall clock
            // at the current height.
            if (StallGuard && !tasRecovering)
            {
                recoverZValid = false;
                recStallAt = Time.time;
                recStallY = p.y;
            }

            if (StallGuard)
                tasRecovering = true;
            // Stalling means more than 3 s on the current stall clock. The bot then lands anyway
            // for 1 s if there is a non-hazard floor within 12 below, over 0.5 above the kill
            // floor, and its height moved under 1.5 since the clock started.
            bool stalling = StallGuard && Time.time - recStallAt > 3f;
            if (stalling && World.Cast(p, Vector3.down, 12f, out RaycastHit gp)
                && gp.normal.y > 0.5f && !World.IsHazard(gp.collider)
                && gp.point.y > World.KillFloorY + 0.5f && Mathf.Abs(p.y - recStallY) < 1.5f)
            {
                recStallUntil = Time.time + 1f;
                tasRecovering = false;
                // The stall message is logged at most once per 10 s.
                if (Time.time - recStallLogAt > 10f)
                {
                    recStallLogAt = Time.time;
                    string ws = World.Cast(p, Vector3.down, 40f, out RaycastHit gh)
                        ? gh.collider.name + " at y " + gh.point.y.ToString("0.0") + (World.IsHazard(gh.collider) ? " (hazard)" : "")
                        : "nothing";
                    Plugin.Log.LogInfo(string.Format("{0} [{1}] recovery stall at ({2:0.0},{3:0.0}) on {4}: landing {5}, below {6}, kill floor {7:0.0}; landing anyway.",
                        dev.Name, skill.Name, p.z, p.y, SceneManager.GetActiveScene().name, safeLand, ws, World.KillFloorY));
                }

                return false;
            }
            if (stalling)
            {
                // When a stall cannot land, the clock restarts at the new height, so the next test
                // comes 3 s later.
                recStallAt = Time.time;
                recStallY = p.y;
            }

            Mode = "recover";

            // Spot choice order: the cached TAS recoverZ if it still shows safe ground from 1.5
            // above; else the last search result if it is under 0.06 s old and the bot moved under
            // 1 unit; else a fresh search.
            bool found = false;
            bool cached = false;
            float spotZ = p.z;
            if (StallGuard && recoverZValid && World.SafeGround(new Vector3(0, p.y + 1.5f, recoverZ), 40f))
            {
                spotZ = recoverZ;
                found = true;
            }
            if (!found && Time.time - recoverSearchAt < 0.06f && (p - recoverSearchFrom).sqrMagnitude < 1f)
            {
                // A cached miss also counts, so no new search runs this frame.
                cached = true;
                found = recoverSearchFound;
                if (found)
                    spotZ = recoverSearchZ;
            }
            if (!found && !cached)
            {
                // The search works outward in 0.8 steps to 12.8 each side, nearer distances first
                // and -z before +z. At each point it tests from 1.5 and then 4.5 above, so step 1
                // tries z − 0.8 (both heights) and then z + 0.8.
                for (int step = 1; step <= 16 && !found; step++)
                    for (int sign = -1; sign <= 1 && !found; sign += 2)
                        for (float h = 1.5f; h <= 4.51f && !found; h += 3f)
                        {
                            Vector3 s = p + new Vector3(0, h, sign * step * 0.8f);
                            if (World.SafeGround(s, 40f))
                            {
                                spotZ = s.z;
                                found = true;
                            }
                        }
                // The result, hit or miss, is stored with its time and origin for the reuse check
                // above.
                recoverSearchAt = Time.time;
                recoverSearchFrom = p;
                recoverSearchFound = found;
                recoverSearchZ = spotZ;
            }
            // A short ceiling over the bot covering the spot: aim past its nearer end.
            Vector3 head = me.HeadPos; head.x = 0;
            // Example for a ceiling spanning z 2..6 with the bot at 3 and the spot at 4: left =
            // 1.2 and right = 6.8, and 1.2 is nearer, so the spot becomes 1.2. Ceilings 12 or
            // longer, or spots more than 0.3 outside the bounds, are left alone.
            if (found && World.Cast(head, Vector3.up, 3.5f, out RaycastHit wallUp) && !World.IsHazard(wallUp.collider))
            {
                Bounds wb = wallUp.collider.bounds;
                if (spotZ > wb.min.z - 0.3f && spotZ < wb.max.z + 0.3f && wb.size.z < 12f)
                {
                    float left = wb.min.z - 0.8f, right = wb.max.z + 0.8f;
                    spotZ = Mathf.Abs(p.z - left) < Mathf.Abs(p.z - right) ? left : right;
                }
            }
            // The cache stores the spot after any ceiling shift.
            if (StallGuard && found) { recoverZ = spotZ; recoverZValid = true; }
            // side is the sign toward the spot and 0 when there is none. The fallbacks, the wall
            // kick and the recovery actions below all use it.
            float side = found ? Mathf.Sign(spotZ - p.z) : 0f;
            if (found)
                MoveToward(spotZ, 0.05f);
            else
            {
                // An index outside NavSpots counts as no spot. NearestWallSide is only cast when
                // no nav spot is near.
                int k = World.SpotNear(p, 10f);
                // With no spot found, the order of fallbacks is: a nav spot within 10,
                // then the nearest wall within 8, then any nav spot within 40. Spots within 0.3
                // are left alone.
                float wside = k >= 0 && k < World.NavSpots.Length ? 0f : NearestWallSide(p, 8f);
                if (k >= 0 && k < World.NavSpots.Length)
                {
                    float oz = World.NavSpots[k].Pos.z;
                    if (Mathf.Abs(oz - p.z) > 0.3f) { side = Mathf.Sign(oz - p.z); wantMove = side; }
                }
                else if (wside != 0f)
                {
                    wantMove = wside;
                    side = wside;
                }
                else
                {
                    int near = World.SpotNear(p, 40f);
                    if (near >= 0 && near < World.NavSpots.Length)
                    {
                        float oz = World.NavSpots[near].Pos.z;
                        if (Mathf.Abs(oz - p.z) > 0.3f) { side = Mathf.Sign(oz - p.z); wantMove = side; }
                    }
                }
            }

            // TAS, unarmed, touching a wall that faces away from the landing spot:
            // kick off it toward the spot.
            if (StallGuard && found && seq == Seq.None && me.Info.sinceWall < 0.12f && me.Weapon == null)
            {
                // Normals with |z| of 0.1 or less count as no wall. Comparing wallJumps before and
                // after shows whether WallJump actually kicked. If it did not, recovery goes on
                // below.
                float wallSide = Mathf.Abs(me.Info.wallNormal.z) > 0.1f ? Mathf.Sign(me.Info.wallNormal.z) : 0f;
                if (wallSide != 0f && Mathf.Sign(spotZ - p.z) == -wallSide)
                {
                    int before = wallJumps;
                    WallJump(false);
                    if (wallJumps != before)
                    {
                        Mode = "recover: wall climb";
                        return true;
                    }
                }
            }

            // TAS hands off to TasRecover unless it holds a gun with recoil of at least 1.5 and
            // more than one bullet. That case falls through to the recoil shot.
            if (skill.Tas && !dev.Rounds)
            {
                if (!me.HasGun || held.Recoil < 1.5f || me.Bullets <= 1)
                {
                    TasRecover(side);
                    return true;
                }
            }

            // WallJump gets !found, so it knows whether a landing spot exists.
            if (me.Info.sinceWall < 0.12f)
                WallJump(!found);

            // A heavy-recoil gun with ammo to spare: fire it down and away from the
            // side to push the bot back up.
            if (skill.Advanced && me.HasGun && held.Recoil >= 1.5f && me.Bullets > 1)
            {
                // Example with side = +1: the aim is (0, -1, -0.45), down and away. The bot fires
                // only once the weapon points within 30° of that, holding the trigger on full-auto
                // guns.
                Vector3 aim = new Vector3(0, -1, -side * 0.45f);
                Aim(aim);

                if (Vector3.Angle(me.Weapon.transform.forward, aim) < 30f)
                {
                    if (held.FullAuto)
                        fireHeld = true;
                    else
                        FireOnce();
                }
            }
            else if (me.Weapon != null && skill.Expert && me.Vel.y < 0f)
                StartThrowHop(side);
            else if (me.Weapon == null && skill.Advanced)
            {
                // An unarmed punch goes up and toward the side. TAS aims straight up instead when
                // a wall lies within 1.4 on that side.
                bool wall = side != 0f && World.Cast(me.Pos, new Vector3(0, 0, side), 1.4f, out _);
                Aim(skill.Tas && wall ? Vector3.up : new Vector3(0, 1f, side * 0.8f));
                FireOnce();
            }

            return true;
        }

        // TAS recovery: throw the gun first, then use corpses, weapons, jumps and
        // kick-blocks to get back to the landing side.
        void TasRecover(float side)
        {
            // Each step that acts returns at once, so order sets priority: throw the weapon,
            // CorpseRefresh, WeaponStep, then brake, jump or kick-block. recoverFrame records the
            // frame this ran.
            CharacterInformation info = me.Info;
            recoverFrame = Time.frameCount;
            if (me.Weapon != null)
            {
                // Throws are at most once per 0.3 s, aimed at a living target's head, else down
                // and away from side.
                if (Time.time - recoverThrowAt > 0.3f)
                {
                    Fighter at = Target != null && Target.Alive ? Target : null;
                    Aim(at != null ? at.HeadPos - me.HeadPos : new Vector3(0, -1, -side));
                    dev.TapThrow();
                    recoverThrowAt = Time.time;
                }
                wantMove = side;
                return;
            }
            if (CorpseRefresh(side))
            {
                wantMove = side;
                return;
            }
            if (WeaponStep(side))
                return;
            // AroundCeiling may turn side to the nearest opening above.
            side = AroundCeiling(side);
            // falling means over 0.3 s since the jump with sinceFallen positive. touched means
            // ground contact within 0.2 s. blocking is an active block, or a block cooldown that
            // has elapsed with Fight.counter not negative.
            bool falling = info.sinceJumped > 0.3f && info.sinceFallen > 0f;
            bool touched = info.sinceGrounded < 0.2f;
            bool blocking = me.Block.isBlocking || me.BlockClock >= BlockCooldown && me.Fight.counter >= 0f;
            wantMove = side;
            // Within 0.14 s of touching ground while falling, the bot holds a downward block.
            if (touched && falling && info.sinceGrounded < 0.14f && blocking && info.sinceFallen > 0f)
            {
                blockHeld = true;
                Aim(Vector3.down);
                Mode = "recover: brake";
                return;
            }
            // A fresh ground or wall touch triggers a jump, except in the first 0.17 s after a
            // ground touch while rising faster than 20.
            if (falling && (touched || info.sinceWall < 0.2f)
                && !(touched && me.ComVel.y > 20f && info.sinceGrounded < 0.17f))
            {
                dev.TapJump();
                blockHeld = false;
                Mode = "recover: jump";
                return;
            }
            // The aim is a unit vector tilted about 40° from straight up toward side.
            Aim(side != 0f ? new Vector3(0, 0.766f, side * 0.643f) : Vector3.up);
            // The punch needs counter above 0.3 and a running PunchCd, with a 0.05 s gap. Each
            // punch keeps block held for 0.1 s.
            if (info.sinceFallen > 0f && me.Fight.counter > 0.3f && me.PunchCd > 0f && Gap(ref fireTapAt, 0.05f))
            {
                dev.TapFire();
                recoverBlockUntil = Time.time + 0.1f;
            }
            blockHeld = Time.time < recoverBlockUntil;
            Mode = "recover: kick-block";
        }

        // Falling past a weapon pickup: steer onto the nearest one below and jump
        // off it when touching it.
        bool WeaponStep(float side)
        {
            // This runs only while falling, by the same test TasRecover uses. Pickup positions are
            // extrapolated 0.08 s by their rigidbody velocity.
            CharacterInformation info = me.Info;
            if (info.sinceJumped <= 0.3f || info.sinceFallen <= 0f)
                return false;
            Vector3 feet = me.Pos + Vector3.down * 0.8f;
            float best = float.MaxValue;
            float bestDz = 0f;
            float bestDy = 0f;
            foreach (WeaponPickUp pk in World.Pickups)
            {
                if (pk == null)
                    continue;
                Vector3 at = pk.transform.position;
                Rigidbody rb = pk.GetComponent<Rigidbody>();
                if (rb != null)
                    at += rb.velocity * 0.08f;
                float dy = at.y - feet.y;
                float dz = at.z - feet.z;
                // Allowed |dz| widens with depth as 1.2 - 0.7 * dy, so 1.2 level with the feet and
                // 4.0 at dy = -4. Pickups above 0.6 or more than 6 below are ignored.
                if (dy > 0.6f || dy < -6f || Mathf.Abs(dz) > 1.2f - dy * 0.7f)
                    continue;
                // Off-side pickups more than 1.5 away are skipped.
                if (side != 0f && Mathf.Abs(dz) > 1.5f && Mathf.Sign(dz) != side)
                    continue;
                // Lower scores win and depth adds a penalty. dz 0.5, dy -1 scores 0.8 and beats dz
                // 0.2, dy -3 at 1.1.
                float score = Mathf.Abs(dz) - dy * 0.3f;
                if (score < best)
                {
                    best = score;
                    bestDz = dz;
                    bestDy = dy;
                }
            }
            // If nothing qualified, TasRecover goes on to its other options.
            if (best == float.MaxValue)
                return false;
            // The bot jumps off the pickup when within 1 in z, no more than 1.2 below the feet,
            // and touching ground within 0.2 s. Otherwise it steers toward it and stops inside
            // 0.25.
            if (Mathf.Abs(bestDz) < 1f && bestDy > -1.2f && info.sinceGrounded < 0.2f)
            {
                dev.TapJump();
                blockHeld = false;
                wantMove = side;
                if (TasHitLog.On && Mode != "recover: weapon jump")
                    Plugin.Log.LogInfo("WJ jump P" + (me.C.playerID + 1) + " y " + me.Pos.y.ToString("0.0") + " vy " + me.ComVel.y.ToString("0.0"));
                Mode = "recover: weapon jump";
                return true;
            }
            wantMove = Mathf.Abs(bestDz) > 0.25f ? Mathf.Sign(bestDz) : 0f;
            blockHeld = false;
            if (TasHitLog.On && Mode != "recover: to weapon" && Mode != "recover: weapon jump")
                Plugin.Log.LogInfo("WJ seek P" + (me.C.playerID + 1) + " dz " + bestDz.ToString("0.0") + " dy " + bestDy.ToString("0.0"));
            Mode = "recover: to weapon";
            return true;
        }

        // With a ceiling overhead, pick the nearest side that has open air above.
        float AroundCeiling(float side)
        {
            // side is returned unchanged when nothing is within 3.5 above the head, or when the
            // point 1.5 toward side is open.
            Vector3 head = me.HeadPos;
            if (!World.Cast(head, Vector3.up, 3.5f, out RaycastHit hit))
                return side;
            if (side != 0f && !World.Cast(head + new Vector3(0, 0, side * 1.5f), Vector3.up, 3.5f, out hit))
                return side;
            // The scan runs distances 1 to 10. With a side it tries side and then -side at each
            // distance. With side 0 it tries -1 and then +1. The first open direction wins, else
            // side stays.
            for (float dist = 1f; dist <= 10f; dist++)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    float dir = side != 0f && s == -1 ? side : side != 0f ? -side : s;
                    if (!World.Cast(head + new Vector3(0, 0, dir * dist), Vector3.up, 3.5f, out hit))
                        return dir;
                }
            }
            return side;
        }

        bool FallLooksSafe()
        {
            // This uses the same verdict as the start of Recover: the prediction when known,
            // otherwise drift samples at 0.25 s steps.
            int landing = PredictLanding();
            if (landing != 0)
                return landing > 0;
            Vector3 p = me.Pos;
            for (float t = 0f; t <= 1f; t += 0.25f)
            {
                if (World.SafeGround(new Vector3(0, p.y + 0.5f, p.z + DriftZ(t)), 40f))
                    return true;
            }
            return false;
        }

        // 1: lands on safe ground, -1: lands somewhere deadly, 0: unknown.
        int PredictLanding()
        {
            // The non-TAS path takes 8 parabola samples at 0.15 s (1.2 s in all) with 1.25 ×
            // Physics.gravity, starting 0.8 below the position, and casts between consecutive
            // samples.
            if (skill.Tas && !dev.Rounds)
                return PredictLandingStepped();
            Vector3 from = me.Pos + Vector3.down * 0.8f;
            Vector3 vel = me.Vel;
            from.x = 0;
            vel.x = 0;
            float gravity = Physics.gravity.y * 1.25f;
            Vector3 prev = from;
            for (int i = 1; i <= 8; i++)
            {
                float t = i * 0.15f;
                Vector3 next = new Vector3(0, from.y + vel.y * t + 0.5f * gravity * t * t, from.z + vel.z * t);
                Vector3 step = next - prev;
                if (step.sqrMagnitude > 1e-6f && World.Cast(prev, step, step.magnitude, out RaycastHit hit))
                {
                    // A first hit with normal.y under 0.5 (steeper than 60°) gives an unknown
                    // result, not a verdict.
                    if (hit.normal.y < 0.5f)
                        return 0;
                    bool ok = !World.IsHazard(hit.collider) && hit.point.y > World.KillFloorY + 1f
                        && World.BodyHazard(hit.point, 0.3f) > 0.6f;
                    return ok ? 1 : -1;
                }
                if (next.y < World.KillFloorY)
                    return -1;
                prev = next;
            }
            return 0;
        }

        // Frame-by-frame landing prediction for the TAS, using the character's own
        // air gravity and drag.
        int PredictLandingStepped()
        {
            // 72 steps at 60 Hz cover 1.2 s, cast every 4th step, so 18 casts. Each step drops
            // vel.y by (15.1 · scale + 83.3 · airGravity) · dt, grows airGravity by dt, and damps
            // velocity by 0.917.
            const float dt = 1f / 60f;
            Vector3 pos = me.Pos + Vector3.down * 0.8f;
            Vector3 vel = me.ComVel;
            pos.x = 0;
            vel.x = 0;
            float airGravity = me.AirGravity;
            // With Physics.gravity.y = -20 the scale is 1.
            float gravityScale = -Physics.gravity.y / 20f;
            Vector3 prev = pos;
            for (int i = 1; i <= 72; i++)
            {
                vel.y -= (15.1f * gravityScale + 83.3f * airGravity) * dt;
                airGravity += dt;
                vel *= 0.917f;
                pos += vel * dt;
                if (i % 4 != 0)
                    continue;
                Vector3 step = pos - prev;
                if (step.sqrMagnitude > 1e-6f && World.Cast(prev, step, step.magnitude, out RaycastHit hit))
                {
                    if (hit.normal.y < 0.5f)
                        return 0;
                    bool ok = !World.IsHazard(hit.collider) && hit.point.y > World.KillFloorY + 1f
                        && World.BodyHazard(hit.point, 0.3f) > 0.6f;
                    // landWhy is only filled while logging, and Recover prints it.
                    if (TasHitLog.On)
                        landWhy = hit.collider.name + (World.IsHazard(hit.collider) ? " (hazard tag)" : "") + " at " + hit.point.ToString("0.0")
                            + " haz " + World.BodyHazard(hit.point, 0.3f).ToString("0.0");
                    return ok ? 1 : -1;
                }
                if (pos.y < World.KillFloorY)
                    return -1;
                prev = pos;
            }
            return 0;
        }

        /// <summary>
        /// Returns the z drift after t seconds. Non-TAS drift is linear. TAS drift is drag-limited,
        /// approaching vz / 5: vz = 10 at t = 1 gives about 1.99.
        /// </summary>
        float DriftZ(float t)
        {
            float vz = skill.Tas && !dev.Rounds ? me.ComVel.z : me.Vel.z;
            if (!skill.Tas || dev.Rounds)
                return vz * t;
            return vz * (1f - Mathf.Exp(-5f * t)) / 5f;
        }

        /// <summary>
        /// It casts both directions at heights -1, 0.25 and 1.5. Each non-hazard hit shrinks the
        /// range, so the result is the side of the closest one, -1 winning ties, and 0 when nothing
        /// is hit.
        /// </summary>
        float NearestWallSide(Vector3 p, float range)
        {
            float nearest = range;
            float side = 0f;
            for (int dir = -1; dir <= 1; dir += 2)
            {
                for (float up = -1f; up <= 1.5f; up += 1.25f)
                {
                    if (World.Cast(p + Vector3.up * up, new Vector3(0, 0, dir), nearest, out RaycastHit hit)
                        && !World.IsHazard(hit.collider) && hit.distance < nearest)
                    {
                        nearest = hit.distance;
                        side = dir;
                    }
                }
            }
            return side;
        }

        void Navigate()
        {
            // PumpkinKeepOff and TasEdgeGuard run after NavigateInner on every call, in this
            // order.
            NavigateInner();
            PumpkinKeepOff();
            TasEdgeGuard();
        }
    }
}
