/*
 * Decides what a bot does with weapons: using a held kit item, keeping clear of blades, blocking
 * or parrying shots and swings, throwing for a kill, disposing of spent gear, and picking and
 * reaching pickups. ManageWeapon returns false at once in Rounds mode; otherwise it tries
 * ShowdownTrick, KitUse, ThrowForKill and SpecialUse in that order, then low ammo, then the best
 * pickup, and the first that returns true takes the step. The methods share brain fields such as
 * aim, wantMove, goal and hasGoal, Mode, and time stamps like kitPlacedAt, parryAt, blockUntil and
 * throwAimedAt, which carry pacing from one call to the next. Defend, the blade methods and Engage
 * are not reached through ManageWeapon.
 */
using UnityEngine;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        // --------------------------------------------------------------- weapon kit (Arsenals)

        bool KitUse()
        {
            // Returns true when a kit item claims this step. A steered rocket comes first, and
            // leaving an arsenal item or losing the weapon clears rocketLive.
            WeaponInfo wi = held;
            if (!wi.IsArsenal || me.Weapon == null) { rocketLive = false; return false; }
            if (SteerRocket()) return true;

            Fighter t = Target;
            // With no target, d is 99, so every range test below reads as far away, and dz is 0.
            float d = t != null ? Flat(t.Pos, me.Pos) : 99f;
            float dz = t != null ? t.Pos.y - me.Pos.y : 0f;
            switch (wi.Kit)
            {
                case ArsenalKit.Food:
                    // Eats when missing hp is at least 60% of the item's heal, when hurt at all
                    // with a target under 8 away, or whenever a target is within 4.5. With Heal
                    // 50, the first test fires at 70 hp or less. The aim is tilted up along the
                    // current facing.
                    if (me.Hp <= 100f - wi.Heal * 0.6f
                        || (me.Hp < 100f && d < 8f) || d < 4.5f)
                    { Aim(new Vector3(0, 0.3f, me.AimDir.z >= 0 ? 1 : -1)); FireOnce(); KitLog($"eats at {me.Hp:0} hp"); SetMode("eat ", wi.Name); return true; }
                    return false;

                case ArsenalKit.Pearl:
                    if (t == null) return false;
                    // A close pearl is just thrown. A warp needs the target over 9 away or
                    // unreachable, the cooldown done and safe ground near the target, then a
                    // solved arc whose path is clear.
                    if (d < 3.2f && World.LineClear(me.HeadPos, t.HeadPos)) { ThrowAt(t); Mode = "throw pearls"; return true; }
                    bool trapped = d > 9f || Unreachable(t);
                    if (trapped && me.Fight.counter > wi.Cd && World.SafeGround(t.Pos + Vector3.up * 0.5f, 6f))
                    {
                        Vector3 muzP = Muzzle();
                        if (KitSolve(wi, muzP, t.Pos, out Vector3 dirP, out float arcP, out float distP) && KitArcClear(wi, muzP, distP, t.Pos.z >= muzP.z ? 1 : -1, arcP))
                        {
                            Aim(dirP);
                            // Fires only within 3 degrees of the solved direction, but returns
                            // true either way so the aim keeps turning on later calls.
                            if (Vector3.Angle(me.AimDir, dirP) < 3f) { FireOnce(); KitLog($"warps to P{t.Slot + 1}"); }
                            Mode = "warp"; return true;
                        }
                    }
                    return false;

                case ArsenalKit.Turret:
                {
                    // The deploy spot sits 1.2 along z toward the target at height 0.88. It needs
                    // range, a height gap under 6, footing, a clear line from that spot and safe
                    // ground there.
                    if (t == null || me.Fight.counter < wi.Cd) return false;
                    float tside = Mathf.Sign(t.Pos.z - me.Pos.z);
                    Vector3 head = me.Pos + new Vector3(0, 0.88f, tside * 1.2f);
                    if (d < wi.MaxRange && Mathf.Abs(dz) < 6f && me.Grounded
                        && World.LineClear(head, t.Pos) && World.SafeGround(head, 3f))
                    {
                        Aim(new Vector3(0, 0, tside));
                        // Fires only once the aim's z sign matches the target side, which stops a
                        // placement behind the bot.
                        if (Mathf.Sign(me.AimDir.z) == tside) { FireOnce(); KitLog($"puts down {wi.Name}"); }
                        SetMode("deploy ", wi.Name); return true;
                    }
                    return false;
                }

                case ArsenalKit.Trap:
                {
                    // Placements are spaced at least 1.5 s apart through kitPlacedAt, and each
                    // refusal falls back to MeleeDump.
                    if (t == null || me.Fight.counter < wi.Cd || Time.time - kitPlacedAt < 1.5f) return MeleeDump(t, d);
                    float tside = Mathf.Sign(t.Pos.z - me.Pos.z);
                    // The target approaches when its z speed toward us is over 1, or it is within
                    // 4. Target at +z (tside 1) with Vel.z of -2 gives 2 > 1.
                    bool approaching = t.Vel.z * -tside > 1f || d < 4f;
                    if (d > 2.2f && d < 7f && Mathf.Abs(dz) < 1f && me.Grounded && t.Grounded && approaching
                        && World.SafeGround(me.Pos + new Vector3(0f, 0.5f, tside * 1.1f), 2f))
                    {
                        Aim(new Vector3(0, -0.2f, tside));
                        if (Mathf.Sign(me.AimDir.z) == tside) { FireOnce(); kitPlacedAt = Time.time; KitLog("sets a trap"); }
                        SetMode("trap ", wi.Name); return true;
                    }
                    return MeleeDump(t, d);
                }

                case ArsenalKit.Mine:
                {
                    if (t == null || me.Fight.counter < wi.Cd || Time.time - kitPlacedAt < 1f) return MeleeDump(t, d);
                    float tside = Mathf.Sign(t.Pos.z - me.Pos.z);
                    if (d > 2.5f && d < 7.5f && Mathf.Abs(dz) < 1.5f && me.Grounded
                        && World.SafeGround(me.Pos + new Vector3(0f, 0.5f, tside * 3f), 3f))
                    {
                        // Under 4 away the mine goes straight out. Farther, it is lobbed up (0.6)
                        // and forward (0.8) toward the spot 3 ahead that was checked for safe
                        // ground.
                        Vector3 aim = d < 4f ? new Vector3(0, 0, tside) : new Vector3(0, 0.6f, tside * 0.8f);
                        Aim(aim);
                        if (Vector3.Angle(me.AimDir, aim) < 10f) { FireOnce(); kitPlacedAt = Time.time; KitLog("lays a mine"); }
                        SetMode("mine ", wi.Name); return true;
                    }
                    return MeleeDump(t, d);
                }

                case ArsenalKit.Wall:
                {
                    // Keyed to the armed threat, not the target: it must be over 3 away flat,
                    // within 4 in height, with at least 3 s since the last placement.
                    Fighter threat = ArmedThreat();
                    if (threat != null && me.Fight.counter > wi.Cd && Time.time - kitPlacedAt > 3f
                        && me.Grounded && Flat(threat.Pos, me.Pos) > 3f
                        && Mathf.Abs(threat.Pos.y - me.Pos.y) < 4f)
                    {
                        float tside = Mathf.Sign(threat.Pos.z - me.Pos.z);
                        if (World.SafeGround(me.Pos + new Vector3(0f, 0.5f, tside * 1.3f), 2f))
                        {
                            Aim(new Vector3(0, 0, tside));
                            if (Mathf.Sign(me.AimDir.z) == tside)
                            { FireOnce(); kitPlacedAt = Time.time; KitLog($"builds a wall against P{threat.Slot + 1}"); }
                            SetMode("wall ", wi.Name); return true;
                        }
                    }
                    return MeleeDump(t, d);
                }

                case ArsenalKit.GravGun:
                    // Acts only from 0.25 to 0.95 s after gravGrabAt. The snatch test measures
                    // from a point 1.6 in front of the muzzle, and a target within 1.4 of it
                    // counts as held.
                    if (Time.time - gravGrabAt > 0.25f && Time.time - gravGrabAt < 0.95f
                        && gravTarget != null && gravTarget.Alive)
                    {
                        Vector3 muzG = Muzzle() + me.AimDir * 1.6f;
                        bool snatched = Flat(gravTarget.Pos, muzG) < 1.4f;
                        Vector3 dirG;
                        if (snatched)
                        {
                            float throwSide = Mathf.Sign(gravTarget.Pos.z - me.Pos.z);
                            // Throws low toward throwSide unless DangerBehind is false on
                            // throwSide and true on the other side; only then does it lob high
                            // (0.9 up, 0.4 along z).
                            dirG = DangerBehind(gravTarget.Pos, throwSide) || !DangerBehind(gravTarget.Pos, -throwSide)
                                ? new Vector3(0, 0.25f, throwSide) : new Vector3(0, 0.9f, throwSide * 0.4f);
                        }
                        else dirG = gravTarget.HeadPos - Muzzle();
                        Aim(dirG);
                        if (Time.time - gravGrabAt > 0.4f && Vector3.Angle(me.AimDir, dirG) < 12f
                            && me.Fight.counter > wi.Cd)
                        {
                            FireOnce();
                            // Setting gravGrabAt to -10 closes the window, so each grab fires
                            // once.
                            gravGrabAt = -10f;
                            KitLog(snatched ? $"flings P{gravTarget.Slot + 1}" : $"launches a crate at P{gravTarget.Slot + 1}");
                        }
                        Mode = snatched ? "fling" : "launch"; return true;
                    }
                    return false;

                case ArsenalKit.Stun:
                    // Only against a target whose sinceFallen is 0 or less, 1 to 6 away with a
                    // clear line. Only a taser id or a gun with one bullet or none is thrown.
                    if (t != null && t.Info.sinceFallen <= 0f && d < 6f && d > 1f
                        && World.LineClear(me.HeadPos, t.HeadPos)
                        && (wi.Id.EndsWith("taser") || me.Bullets <= 1))
                    {
                        ThrowAt(t); Mode = "throw at the stunned"; return true;
                    }
                    return false;
            }
            // Kit kinds with no case here never claim the step.
            return false;
        }

        bool MeleeDump(Fighter t, float d)
        {
            // Throws the held kit at a target within 2.2 with a clear head-to-head line, rather
            // than holding it in melee.
            if (t == null || d > 2.2f || !World.LineClear(me.HeadPos, t.HeadPos)) return false;
            ThrowAt(t); SetMode("throw ", held.Name); return true;
        }

        void KitLog(string what)
        {
            // Writes at most one line per 0.5 s, and only while TasHitLog.On is set.
            if (!TasHitLog.On || Time.time - kitLoggedAt < 0.5f) return;
            kitLoggedAt = Time.time;
            Plugin.Log.LogInfo($"{dev.Name} [{skill.Name}] {what} ({held.Name}).");
        }

        bool KitPickup(WeaponInfo wi, ref float val)
        {
            // Adjusts a kit pickup's value and returns false to skip it. Food is skipped unless
            // missing hp is at least 60% of its heal. At 70 hp with Heal 40, 30 is missing and 24
            // is needed, so 25 + 12 = 37 is added.
            if (wi.Kit == ArsenalKit.Food)
            {
                float missing = 100f - me.Hp;
                if (missing < wi.Heal * 0.6f) return false;
                val += 25f + missing * 0.4f;
            }
            else if (wi.Kit == ArsenalKit.Pearl)
            {
                Fighter t = Target;
                // A pearl is worth 20 more when the target is unreachable or over 14 away.
                if (t != null && (Unreachable(t) || Flat(t.Pos, me.Pos) > 14f)) val += 20f;
            }
            return true;
        }

        // ------------------------------------------------------------- advanced: blade space

        bool BladeDodge(Fighter from, float due)
        {
            if (from.Weapon == null) return false;
            // The blade tip is treated as 0.9 beyond its listed range, as in BladeSpacing.
            float tipReach = WeaponInfo.Of(from.Weapon).MaxRange + 0.9f;
            // With MaxRange 2, tipReach is 2.9; at d 1.1 the 1.8 step takes 0.2 s at 9 units/s, so
            // it is taken only if due is at least 0.2.
            float d = Flat(from.Pos, me.Pos);
            float away = Mathf.Sign(me.Pos.z - from.Pos.z);
            // Already past the tip: hold still rather than walk into the swing.
            if (d > tipReach) { guardHold = true; guardMode = "hold off the blade"; return true; }
            // A step back out of reach, when it can be made at 9 units per second before the swing
            // lands, and only onto safe ground.
            if ((tipReach - d) / 9f <= due && World.SafeGround(me.Pos + new Vector3(0f, .5f, away * 1.5f), 6f))
            { hasGoal = false; wantMove = away; guardMode = "step from the blade"; return true; }
            // No step in time: duck under the swing while standing.
            if (!me.Grounded) return false;
            guardDuck = true;
            guardMode = "duck the blade";
            return true;
        }

        bool BladeSpacing(Fighter t, float d, float reach, bool canSwing)
        {
            // Used only against unblockable melee weapons. It tries a disarm, then a punish while
            // the blade recovers, then backing off or jumping past.
            if (t.Weapon == null || t.HasGun || !Unblockable(t.Weapon)) return false;
            float tipReach = WeaponInfo.Of(t.Weapon).MaxRange + 0.9f;
            float recov = t.Weapon.cd - t.Fight.counter;
            // A swing under 0.22 s old is treated as still sweeping, and no punish starts then.
            bool sweeping = t.Fight.isSwinging && t.Fight.sincePunch < 0.22f;
            Rigidbody wrb = t.Weapon.GetComponent<Rigidbody>();
            Vector3 tipDir = ((wrb != null) ? wrb.worldCenterOfMass : t.Weapon.transform.position) - me.HeadPos;
            // Aim and distances here work in the y–z plane, so x is dropped before measuring.
            tipDir.x = 0f;

            // An unarmed bot grabs at the weapon when its centre of mass, or its transform
            // position without a rigidbody, is within DisarmReach + 0.7 of the head.
            if (tipDir.magnitude < DisarmReach + 0.7f && canSwing && me.Weapon == null)
            { Aim(tipDir); Swing(); lastActionAt = Time.time; Mode = "disarm"; return true; }
            // wait is the time to close the gap at 9 units/s plus 0.12. At d 3 with reach 1.5 it
            // is about 0.29 s, and the blade's remaining cooldown must exceed that.
            float wait = Mathf.Max(0f, d - reach) / 9f + 0.12f;
            if (!sweeping && recov > wait)
            {
                goal = t.Pos; hasGoal = true;
                Aim(t.HeadPos - me.Pos);
                if (d < reach && canSwing) { Swing(); lastActionAt = Time.time; }
                Mode = "punish the blade"; return true;
            }
            // Beyond tipReach + 0.6 there is nothing to space. Inside it, the bot backs away only
            // within tipReach + 0.3, else holds still.
            if (d > tipReach + 0.6f) return false;
            float away = Mathf.Sign(me.Pos.z - t.Pos.z);
            if (World.SafeGround(me.Pos + new Vector3(0, 0.5f, away * 1.2f), 6f))
            { hasGoal = false; wantMove = d < tipReach + 0.3f ? away : 0f; }
            else if (me.Grounded && World.SafeGround(new Vector3(0, t.Pos.y + 0.5f, t.Pos.z - away * 2f), 4f))
                StartBlockPunchJump(-away, false, t.Pos.z - away * 2f);
            AimAt(t.HeadPos);
            Mode = "space the blade"; return true;
        }

        // --------------------------------------------------------------- defence over offence

        bool Defend()
        {
            // While a parry hold runs, the block and its aim are reapplied on each call until
            // blockUntil.
            if (Time.time < blockUntil)
            { blockHeld = true; Aim(blockAim); return true; }

            foreach (Shot b in World.Shots)
            {
                // Skips our own team's unreflected shots, our own shots, shots ShotPassesUs
                // rejects, and shots younger than the skill's reaction time.
                if ((b.Team == me.Slot && !b.Reflected) || b.Shooter == self || ShotPassesUs(b)
                    || b.Age < skill.ShotReaction) continue;

                bool crossTrack = Incoming(b, me.Pos, 1.1f) || Incoming(b, me.HeadPos, 0.7f);
                if (crossTrack)
                {
                    // Parries are allowed outside a lobby, when no humans are alive, or when
                    // Holds(b.Shooter) is true.
                    if (!Lobby || World.NoHumansAlive || Holds(b.Shooter))
                    {
                        if (dev.Rounds)
                        {
                            // In Rounds, each shot id gets one cached roll. Otherwise a shared
                            // roll is used, and the block faces the shooter's head if the shooter
                            // is alive, else back along the shot.
                            if (this.CanParry() && RollRoundsParry(b.Id))
                            { StartParry(-b.Dir, Random.Range(0.3f, 0.4f)); Mode = "block shot"; return true; }
                        }
                        else if (this.CanParry() && RollBulletParry())
                        {
                            Fighter sh = b.Shooter != null ? World.Get(b.Shooter) : null;
                            StartParry(sh != null && sh.Alive ? sh.HeadPos - me.HeadPos : -b.Dir, 0.3f);
                            Mode = "parry shot"; return true;
                        }
                    }
                    if (b.Explosive)
                    {
                        // Moves away from a point 3 ahead of the explosive and jumps. These
                        // branches do not return, so later shots can still set wantMove or duck.
                        float far = Mathf.Sign(me.Pos.z - (b.Pos.z + b.Dir.z * 3f));
                        if (World.SafeGround(me.Pos + new Vector3(0, 0.5f, far * 1.5f), 6f))
                            wantMove = far;
                        if (me.Grounded) Jump();
                    }
                    else if (me.Grounded && Incoming(b, me.HeadPos, 0.7f)) wantDuck = true;
                }
            }

            if (Time.time < dodgeUntil)
            {
                hasGoal = false; wantMove = dodgeDir; Mode = "sidestep"; return true;
            }

            foreach (Fighter e in World.Fighters)
            {
                if (!IsEnemy(e)) continue;
                bool melee = e.Weapon == null || !e.Weapon.isGun;
                // A melee swing is caught in the 0.1 s window after its counter passes
                // skill.Reaction, and the same swinger is ignored for 0.25 s after a reaction.
                bool windup = e.Fight.counter >= skill.Reaction && e.Fight.counter < skill.Reaction + 0.1f;
                if (!melee || !windup) continue;
                if (e == lastSwinger && Time.time - lastSwingAt < 0.25f) continue;
                Vector3 to = me.Pos - e.Pos; to.x = 0f;
                // Reach is 1.9 unarmed or MaxRange + 0.3, plus 0.2 per unit of closing speed.
                // MaxRange 2 closing at 5 gives 2.3 + 1.0 = 3.3.
                float reach = (e.Weapon == null ? 1.9f : WeaponInfo.Of(e.Weapon).MaxRange + 0.3f)
                    + Mathf.Max(0f, Vector3.Dot(e.Vel, to.normalized)) * 0.2f;
                if (to.magnitude > reach) continue;
                if (Vector3.Angle(e.AimDir, to) > 55f) continue;
                lastSwinger = e; lastSwingAt = Time.time;
                bool room = World.SafeGround(me.Pos + new Vector3(0, 0.5f, Mathf.Sign(to.z) * 1.5f), 6f);
                // Parries on the skill roll, or always when there is no room to step. Otherwise it
                // sidesteps away for 0.3 s.
                if (this.CanParry() && (UnityEngine.Random.value < skill.ParryChance || !room))
                { StartParry(-to); Mode = "parry punch"; return true; }
                if (room)
                {
                    dodgeDir = Mathf.Sign(to.z); dodgeUntil = Time.time + 0.3f; hasGoal = false;
                    wantMove = dodgeDir; Mode = "sidestep"; return true;
                }
            }

            // Turns RoundsBlock, a chance per second, into a chance per frame: p 0.5 at 60 fps
            // gives about 0.0115, which over 60 frames makes 0.5 again.
            if (dev.Rounds && skill.RoundsBlock > 0f && this.CanParry()
                && UnityEngine.Random.value < 1f - Mathf.Pow(1f - skill.RoundsBlock, Time.deltaTime))
            {
                Fighter shooter = null; float dn = 5f;
                foreach (Fighter s in World.Fighters)
                {
                    if (!IsEnemy(s)) continue;
                    float d = Flat(s.Pos, me.Pos);
                    if (d < dn) { dn = d; shooter = s; }
                }
                if (shooter != null)
                {
                    // Blocks toward the nearest enemy within 5 without updating lastActionAt.
                    StartParry(shooter.HeadPos - me.HeadPos, Random.Range(0.3f, 0.4f), false);
                    Mode = "block"; return true;
                }
            }

            return false;
        }

        bool RollRoundsParry(int id)
        {
            // A shot id keeps its first roll. A new shot within 0.1 s of the last roll reuses that
            // outcome, so a burst shares one decision, and the cache is cleared past 64 entries.
            bool roll;
            if (shotRolls.TryGetValue(id, out roll)) return roll;
            if (Time.time - shotRollAt < 0.1f) roll = shotRollOk;
            else { roll = Random.value < skill.RoundsParry; shotRollAt = Time.time; shotRollOk = roll; }
            if (shotRolls.Count > 64) shotRolls.Clear();
            shotRolls[id] = roll;
            return roll;
        }

        bool RollBulletParry()
        {
            // One parry roll holds for 0.3 s at a time.
            if (Time.time - bulletRollAt > 0.3f)
            {
                bulletRollAt = Time.time;
                bulletRollOk = Random.value < skill.BulletParry;
            }
            return bulletRollOk;
        }

        float Judgement(int id)
        {
            // A fixed value in [-1, 1] for each id and bot number: h % 2001 is 0..2000, which
            // scales to 0..2 and shifts down by 1. The int product wraps in C#'s default unchecked
            // context before the cast.
            uint h = (uint)(id * 73856093 ^ dev.Number * 19349663);
            return (h % 2001) / 1000f - 1f;
        }

        static bool Incoming(Shot s, Vector3 point, float radius)
        {
            // Projects the point onto the shot's path in the y–z plane; the distance off that path
            // is the miss distance, and speed is floored at 1. With along 5 and speed 30 it
            // arrives in 0.17 s, so it counts.
            Vector3 rel = point - s.Pos; rel.x = 0f;
            float along = Vector3.Dot(rel, s.Dir);
            if (along <= 0f) return false;                 // already passed
            if ((rel - s.Dir * along).magnitude > radius) return false; // misses our body line
            return along / Mathf.Max(1f, s.Speed) < 0.25f; // arrives within the reaction window
        }

        bool CanParry()
        {
            // Outside Rounds an armed bot never parries. Otherwise it needs a non-negative
            // counter, 0.34 s since the last parry, 0.04 s since the last block ended, and a
            // positive sinceFallen.
            if (me.Weapon != null && !dev.Rounds) return false;
            return me.Fight.counter >= 0f && Time.time - parryAt > 0.34f
                && Time.time > blockUntil + 0.04f && me.Info.sinceFallen > 0f;
        }

        void StartParry(Vector3 dir, float hold = 0.3f, bool action = true)
        {
            // Setting blockUntil keeps Defend's first branch holding the block. action false
            // leaves lastActionAt unchanged.
            parryAt = Time.time; blockUntil = Time.time + hold; blockAim = dir;
            blockHeld = true; Aim(dir);
            if (action) lastActionAt = Time.time;
        }

        // ------------------------------------------------------------ combat thrown weapons

        bool ThrowForKill()
        {
            Fighter t = Target;
            if (me.Weapon == null || t == null || skill.ThrowChance <= 0f
                || held.Kit == ArsenalKit.Food) return false;

            float d = Flat(me.HeadPos, t.HeadPos);
            if (d < 1.2f || d > skill.ThrowRange || !World.LineClear(me.HeadPos, t.HeadPos)) return false;

            // Throw damage is taken as 55 on the body, scaled by 100 over the HP option and by
            // HitScale. With scale 1, a target at 80 hp with HeadMult 2 dies only to a headshot
            // (110), so finishing is true, the throw aims at the head and must be within 70% of
            // ThrowRange.
            float sHP = 100f / Mathf.Max(1, OptionsHolder.HP) * HitScale(t);
            float bodyDmg = 55f * sHP;
            bool finishing = bodyDmg < t.Hp;
            if (bodyDmg * t.HeadMult < t.Hp) return false;
            if (finishing && d > skill.ThrowRange * 0.7f) return false;

            bool pairing = me.HasGun && me.Bullets > 0;
            // With a loaded gun, head-only throws are dropped and the chance is halved later.
            if (pairing && finishing) return false;
            if (me.HasGun)
            {
                // The gun is kept when one non-explosive headshot kills, arrives within 0.28 s, is
                // ready within 0.3 s of cooldown, and the target isn't blocking.
                bool thisShoot = held.Damage * t.HeadMult * sHP >= t.Hp && !held.Explosive
                                 && d / Mathf.Max(1f, held.Speed) < 0.28f;
                bool ammoReady = me.Bullets > 0 && held.Cd - me.Fight.counter < 0.3f;
                bool goingToBlock = t.Block.isBlocking;
                if (thisShoot && ammoReady && !goingToBlock) return false;
            }

            int foesOut = 0; bool alliedGunner = false;
            foreach (Fighter f in World.Fighters)
            {
                if (!IsEnemy(f)) continue;
                foesOut++;
                if (f != t && f.HasGun && World.LineClear(f.HeadPos, me.HeadPos)) alliedGunner = true;
            }
            // The weapon is kept when more than one enemy is out and an enemy gunner other than
            // the target has a clear line to us.
            if (alliedGunner && foesOut > 1) return false;

            // Rolls once per target per second and reuses the result in between.
            if (throwRolledFor != t || Time.time - throwRolledAt > 1f)
            {
                throwRolledFor = t; throwRolledAt = Time.time;
                throwRollOk = UnityEngine.Random.value < skill.ThrowChance * (pairing ? 0.5f : 1f);
            }
            if (!throwRollOk) return false;
            // On a bots-only level, 60% of throws at bot targets are vetoed, and the roll stays
            // false for another second.
            if (BotsOnlyLevel > 0 && t.Brain != null && UnityEngine.Random.value < 0.6f)
            { throwRolledAt = Time.time; throwRollOk = false; return false; }
            if (ThrowAt(t, finishing) && Time.time - throwLoggedAt > 1f)
            {
                throwLoggedAt = Time.time;
                Plugin.Log.LogInfo($"{dev.Name} [{skill.Name}] throws {held.Name} at P{t.Slot + 1} ({t.Hp:0} hp, {(finishing ? "head" : "body")}, {d:0.0} away) for the kill.");
            }
            Mode = "throw for the kill"; return true;
        }

        // ------------------------------------------------------------------- top-level decision

        bool ManageWeapon()
        {
            if (dev.Rounds) return false;
            if (ShowdownTrick()) return true;
            if (KitUse()) return true;
            if (ThrowForKill()) return true;
            if (SpecialUse()) return true;

            if (me.HasGun && held.Ammo > 1)
            {
                int bulletsNow = me.Bullets;
                // The low-ammo mark is max(1, ceil(20% of Ammo)): Ammo 12 gives 3. At one bullet
                // or none, the gun is thrown at a target within 11.
                if (bulletsNow <= Mathf.Max(1, Mathf.CeilToInt(held.Ammo * 0.2f)))
                {
                    if (bulletsNow <= 1 && Target != null && Flat(Target.Pos, me.Pos) < 11f
                        && World.LineClear(me.HeadPos, Target.HeadPos))
                    { ThrowAt(Target); Mode = "throw empty gun"; return true; }
                    if (skill.ThrowReload && NearestEnemyDistance() > 5f
                        && ArmedThreat() == null)
                    { StartReload(); if (seq == Seq.Reload) return true; }
                }
            }

            // Skill with Tas set keeps an unarmed bot off pickups while an armed enemy is within
            // 5.
            if (skill.Tas && !dev.Rounds && me.Weapon == null && ArmedClose(5f) != null)
                return false;

            WeaponPickUp pick = BestPickup();
            if (pick == null) return false;

            goal = pick.transform.position; hasGoal = true; goalIsPickup = true;
            SetMode("get ", WeaponInfo.OfIndex(pick.id).Name);

            float pickD = Flat(goal, me.Pos);
            // A chase must cut its best distance by 0.5 within 2.5 s, or that pickup is banned for
            // 8 s and the goal dropped.
            if (pick != pickChasing) { pickChasing = pick; pickBestD = pickD; pickProgressAt = Time.time; }
            else if (pickD < pickBestD - 0.5f) { pickBestD = pickD; pickProgressAt = Time.time; }
            else if (Time.time - pickProgressAt > 2.5f)
            { pickBanned = pick; pickBannedUntil = Time.time + 8f; pickChasing = null; hasGoal = false; return false; }

            if (me.HasGun && me.Bullets > 1 && !held.Explosive && World.IceInTheWay(Muzzle(), goal, out Vector3 iceHit))
            {
                // Shoots ice blocking the way to the pickup when it is within 10, no more than 0.6
                // below the bot, and not under it. A full-auto gun holds the trigger.
                if (Flat(iceHit, me.Pos) < 10f && iceHit.y > me.Pos.y - 0.6f && !World.IceUnder(me.Pos, iceHit))
                {
                    Vector3 dirI = iceHit - Muzzle(); dirI.x = 0f;
                    Aim(dirI);
                    if (me.Fight.counter > held.Cd
                        && Vector3.Angle(me.Weapon.transform.forward, dirI) < 6f)
                    {
                        if (held.FullAuto) { fireHeld = true; } else FireOnce();
                    }
                    Mode = "shoot the ice"; return true;
                }
            }
            // Near the pickup, unless the pickup option is 1, the held item is used up first: food
            // is eaten, or the item is thrown at a target within 11, or tossed low away from the
            // pickup.
            if (me.Weapon != null && OptionsHolder.pickup != 1 && Flat(goal, me.Pos) < 3.5f)
            {
                if (held.Kit == ArsenalKit.Food) FireOnce();
                else if (Target != null && Flat(Target.Pos, me.Pos) < 11f) ThrowAt(Target);
                else { Aim(new Vector3(0f, -0.3f, me.Pos.z > goal.z ? 1 : -1)); Throw(); }
                return true;
            }

            float side = Mathf.Sign(goal.z - me.Pos.z);
            foreach (Fighter f in World.Fighters)
            {
                if (!IsEnemy(f)) continue;
                Vector3 rel = f.Pos - me.Pos;
                // An enemy right in the path, within 1.4 along z and 1.2 in height, is cleared
                // with a block-punch-jump.
                if (Mathf.Sign(rel.z) == side && Mathf.Abs(rel.z) < 1.4f && Mathf.Abs(rel.y) < 1.2f && me.Grounded)
                { StartBlockPunchJump(side, false, float.NaN); break; }
            }

            if (Target != null)
            {
                // While walking, a gun keeps shooting at the target. Unarmed within 3 of the goal,
                // the bot faces the target.
                if (me.HasGun) ShootAt(Target, false);
                else if (Flat(goal, me.Pos) < 3f) AimAt(Target.HeadPos);
            }
            return true;
        }
        // ----------------------------------------------------------------- special equipment

        bool SpecialUse()
        {
            // specialShots resets whenever the held weapon changes from the last one seen.
            if (me.Weapon != specialHeld) { specialHeld = me.Weapon; specialShots = 0; }
            if (me.Weapon == null) return false;

            // ThrowAway items go at once. ShootThenThrow items go after two shots or once an ammo
            // weapon is empty. A Ball goes when the target is in throw range, in sight, and
            // FanHelps is false.
            bool now = held.Use == WeaponInfo.Usage.ThrowAway
                       || (held.Use == WeaponInfo.Usage.ShootThenThrow
                           && (specialShots >= 2 || (held.Ammo > 0 && !(me.Bullets > 0))));
            if (held.Use == WeaponInfo.Usage.Ball && Target != null
                && Flat(Target.Pos, me.Pos) < skill.ThrowRange
                && World.LineClear(me.HeadPos, Target.HeadPos) && !FanHelps(Target)) now = true;
            if (!now) return false;

            // A target within 11 in sight is hit directly. Otherwise the item is tossed slightly
            // up toward the target's side, or +z with no target.
            if (Target != null && Flat(Target.Pos, me.Pos) < 11f && World.LineClear(me.HeadPos, Target.HeadPos)) ThrowAt(Target);
            else { Aim(new Vector3(0, 0.2f, Target != null ? Mathf.Sign(Target.Pos.z - me.Pos.z) : 1)); Throw(); }
            SetMode("throw ", held.Name); return true;
        }

        bool FanHelps(Fighter t)
        {
            // Probes 1.5, 3 and 4.5 beyond the target and returns true if any lacks safe ground
            // within 12 or scores under 0.8 on BodyHazard below. Otherwise it is true only within
            // 3 of a target without a gun.
            float d = Flat(t.Pos, me.Pos);
            if (d > 8f) return false;
            float side = Mathf.Sign(t.Pos.z - me.Pos.z);
            for (float x = 1.5f; x <= 4.5f; x += 1.5f)
            {
                Vector3 probe = t.Pos + new Vector3(0, 0.5f, side * x);
                if (!World.SafeGround(probe, 12f) || World.BodyHazard(probe + Vector3.down * 1.6f, 0.5f) < 0.8f)
                    return true;
            }
            return d < 3f && !t.HasGun;
        }

        // ------------------------------------------------------------------------------ pickups

        WeaponPickUp BestPickup()
        {
            float urgency = 1f;
            if (me.HasGun && held.Ammo > 1)
                urgency = Mathf.Clamp01(0.3f + 0.7f * me.Bullets / held.Ammo);
            // The bar a pickup must beat: current score times urgency, plus 25 with a loaded gun
            // or 10 otherwise. Ammo 10 with 2 bullets gives urgency 0.44, so Score 60 needs over
            // 51.4.
            float bestVal = held.Score * urgency + (me.HasGun && me.Bullets > 0 ? 25f : 10f);
            WeaponPickUp best = null;
            foreach (WeaponPickUp p in World.Pickups)
            {
                if (p == null || p.cantBePickledUpFor > 0.8f) continue;
                if (p == pickBanned && Time.time < pickBannedUntil) continue;
                Vector3 g = p.transform.position;
                Vector3 hit;
                // Without a gun, a pickup is skipped only when ice blocks both the head line and
                // the hip line.
                if (!me.HasGun && World.IceInTheWay(me.HeadPos, g, out hit)
                    && World.IceInTheWay(me.Pos + Vector3.up * 0.4f, g, out hit)) continue;
                if (!World.SafeGround(g + Vector3.up * 0.3f, 25f)) continue;
                WeaponInfo wi = WeaponInfo.OfIndex(p.id);
                float dist = Flat(g, me.Pos);
                // Value loses 0.8 per unit of distance and 2 per unit the pickup sits more than 6
                // above the bot.
                float val = wi.Score - dist * 0.8f - Mathf.Max(0f, g.y - me.Pos.y - 6f) * 2f;
                foreach (Fighter o in World.Fighters)
                {
                    if (!IsEnemy(o)) continue;
                    // The 12 penalty applies once, for the first enemy at least 2 closer to the
                    // pickup that is not engaged with this bot.
                    if (EngagedWith(o) != me && Flat(g, o.Pos) + 2f < dist)
                    { val -= 12f; break; }
                }
                if (MateCloserTo(g, dist)) val -= 14f;
                if (me.Weapon == null && wi.IsGun) val += 15f;
                if (World.IceMap && wi.IsGun && !me.HasGun) val += 10f;
                if (Showdown && skill.Tas && wi.IsGun && !me.HasGun) val += 12f;
                val += Judgement(p.GetInstanceID()) * skill.WeaponNoise;
                if (!HalloweenPickup(p, ref val)) continue;
                if (wi.IsArsenal && !KitPickup(wi, ref val)) continue;
                // The strict comparison means a tie keeps the earlier pickup or the current
                // weapon.
                if (val > bestVal) { bestVal = val; best = p; }
            }
            return best;
        }

        // --------------------------------------------------------------------------- throwing

        bool ThrowAt(Fighter t, bool head = false)
        {
            Vector3 launch = me.HeadPos;
            // Assumes a flight speed of 35, so 7 units takes 0.2 s. The lead uses the target's
            // velocity for at most 0.5 s, ignoring vertical speed when grounded.
            float time = Flat(launch, t.HeadPos) / 35f;
            Vector3 v = t.Vel;
            if (t.Grounded) v.y = 0f;
            Vector3 predicted = (head ? t.HeadPos : t.Pos) + v * Mathf.Min(time, 0.5f);
            // Raises the aim point by the gravity drop, 0.5·g·t²: 0.2 s under 9.81 adds about 0.2.
            predicted.y += 0.5f * -Physics.gravity.y * time * time;

            Vector3 dir = predicted - launch;
            Aim(dir);
            float push = Mathf.Abs(dir.z) > 0.5f ? Mathf.Sign(dir.z) : 0f;
            // An aim gap over 0.4 s restarts the prep clock. Advanced bots then wait 0.25 s before
            // throwing unless already rolling toward the throw at over 2.
            if (Time.time - throwAimedAt > 0.4f) throwPrepAt = Time.time;
            throwAimedAt = Time.time;
            if (push != 0f && me.Grounded)
            {
                hasGoal = false; wantMove = push;
                bool rolling = me.Vel.z * push > 2f;
                if (skill.Advanced && !rolling && Time.time - throwPrepAt < 0.25f) return false;
            }
            // Returns true only when a throw leaves within 5 degrees of the lead direction.
            if (Vector3.Angle(me.AimDir, new Vector3(0, dir.y, dir.z)) >= 5f) return false;
            Throw(); lastActionAt = Time.time; return true;
        }

        // --------------------------------------------------------------------- default behaviour

        void Engage()
        {
            // With no target the bot holds, walking back toward z 0 when more than 4 from it.
            if (Target == null) { Mode = "hold"; if (Mathf.Abs(me.Pos.z) > 4f) { goal = new Vector3(0, me.Pos.y, 0f); hasGoal = true; } return; }

            if (stance == Stance.Retreat) { Retreat(); return; }
            if (stance == Stance.Vulture) { Vulture(); return; }
            if (AnswerRead()) return;
            // Gun-style or special-use items go to Ranged; bare hands or plain melee go to Melee.
            if ((me.HasGun && !held.Melee) || (me.Weapon != null && (held.IsGun || held.Use != WeaponInfo.Usage.Normal))) Ranged();
            else Melee();
        }
    }

}
