/*
 * Finds attacks coming at this bot and answers them: bullets in flight, enemy triggers about to
 * fire, melee swings and thrown weapons. Each scan predicts whether and when an attack would reach
 * one of the bot's body parts, and passes every hit to Consider. Consider keeps the earliest
 * blockable threat in best and the earliest unblockable one in worst. BlockAimFor,
 * WorthFreeingHands and Dodge turn a chosen threat into guard fields (guardBlock, guardDuck,
 * guardHold, guardLift, guardMode), which TasApply reads to set held buttons and aim. The rest
 * covers braking at ledges, room checks for punches, static parry and clash tests, kill tracking,
 * and choosing taunts and tricks.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        // The direction to guard against a threat: straight back along its line, flat, and for
        // a shot turned toward the shooter's head as far as the block's power allows.
        private Vector3 BlockAimFor(Threat t)
        {
            // Facing back along the threat's path points the guard toward where it came from. The
            // x part is dropped because every scan here flattens positions and directions onto the
            // y–z plane.
            Vector3 aim = -t.Dir;
            aim.x = 0f;
            // A threat moving only along x leaves a zero vector, so forward is used instead of
            // normalising nothing.
            if (aim.sqrMagnitude < 1e-6f) aim = Vector3.forward;
            aim.Normalize();
            // Melee threats, threats with no source and threats from a dead source keep the plain
            // reverse direction. Only a living shooter has a head to turn toward.
            if (t.Melee || t.From == null || !t.From.Alive) return aim;
            Vector3 toShot = t.From.HeadPos - me.HeadPos;
            toShot.x = 0f;
            // The turn allowed is at least 12 degrees, otherwise 40 per unit of block force; a
            // block force of 0.5 gives 20 degrees before the 0.6 scale.
            float power = Mathf.Max(12f, me.Block.blockForce * 40f) * 0.6f;
            // A falling shot is aimed at where it will be once it has crossed the distance.
            if (RallyShowdown && t.Speed > 1f)
            {
                // The flight time is distance over speed. For example, 10 units at 50 per second
                // gives 0.2 s. With GravF 2 and GravA 10, the target rises by 2·0.2 + 0.5·10·0.04
                // = 0.6.
                float tt = toShot.magnitude / t.Speed;
                toShot.y += t.GravF * tt + 0.5f * t.GravA * tt * tt;
                // This branch replaces that 0.6 scale with a fixed 0.85.
                power = Mathf.Max(12f, me.Block.blockForce * 40f) * 0.85f;
            }
            // The turn toward the shooter is clamped to power either way. A block force of 0.5
            // gives power 12, so a shooter 30 degrees off gets a 12-degree turn.
            float have = SignedAngle(aim, toShot);
            return Rotate(aim, Mathf.Clamp(have, -power, power));
        }

        /// <summary>
        /// Decides whether a threat costs enough health to be worth answering. Damage is rescaled
        /// to a 100-point bar, and the Max(1, …) guards against a zero HP option.
        /// </summary>
        private bool WorthFreeingHands(Threat t)
        {
            if (t.Reflected && Showdown && skill.Tactics) return true;
            // With an HP option of 200, per100 is 0.5, so 30 damage to the head (HitY above 1.5,
            // doubled) costs 30 points.
            float per100 = 100f / Mathf.Max(1, OptionsHolder.HP);
            float loss = t.Damage * per100 * (t.HitY > 1.5f ? 2f : 1f);
            // A bot with a loaded gun only answers hits that would kill it, or any hit once it is
            // below 40. An unarmed or empty bot also answers any loss of 20 or more, or any hit
            // below 60.
            if (me.HasGun && me.Bullets > 0) return loss >= me.Hp || me.Hp < 40f;
            return loss >= me.Hp || loss >= 20f || me.Hp < 60f;
        }

        /// <summary>
        /// Picks a single answer to a threat. The branches are tried in order and the first that
        /// applies returns.
        /// </summary>
        private void Dodge(Threat t)
        {
            // A thrown weapon has its own answer.
            if (t.Thrown)
            {
                ThrowDodge(t);
                return;
            }
            // An unarmed punch met by a punch of our own, when there is room behind us or a wall.
            if (t.Melee && !t.Unblockable && t.From != null && me.Weapon == null && me.Fight.counter > 0.3f
                && me.PunchCd > 0f && !me.Block.isBlocking && ClashRoom(t.From.HeadPos - me.HeadPos))
            {
                // The bot is aimed before PunchRoom is checked, because PunchRoom reads the
                // requested aim. If there is no room, control falls through to the melee dodge
                // below.
                Aim(t.From.HeadPos - me.HeadPos);
                if (PunchRoom())
                {
                    if (Gap(ref fireTapAt, 0.05f)) dev.TapFire();
                    guardHold = true;
                    guardMode = "punch armour";
                    return;
                }
            }
            // BladeDodge owns the whole choice for an unblockable swing: step, duck or hold.
            if (t.Melee && t.Unblockable && t.From != null && BladeDodge(t.From, t.T))
                return;
            // The melee fallback. Unity's Mathf.Sign returns 1 for zero, so an attacker at the
            // same z sends the bot toward +z. The mode is still set when the ground check fails
            // and no step is taken.
            if (t.Melee && t.From != null)
            {
                // Straight away from the attacker on safe ground.
                float dir = Mathf.Sign(me.Pos.z - t.From.Pos.z);
                if (World.SafeGround(me.Pos + new Vector3(0f, .5f, dir * 1.5f), 6f))
                {
                    hasGoal = false; wantMove = dir;
                }
                guardMode = "dodge swing";
                return;
            }
            // A shot: duck what is high, jump what is low.
            if (!me.Grounded) return;
            if (t.HitY > 1.25f) guardDuck = true;
            else if (t.HitY < 1f) Jump();
            guardMode = "dodge shot";
        }

        // A thrown weapon is ducked when it comes high, otherwise jumped when standing; an
        // unarmed fighter also lifts the block toward it.
        private void ThrowDodge(Threat t)
        {
            // busy is captured before this answer sets anything.
            bool busy = guardBlock;
            // When a block is already chosen, its mode is left alone, so the log can show which
            // answer was already running.
            if (!busy) { guardMode = "dodge throw"; guardHold = true; }
            // TasApply reads this to tilt the lifted block. Without a thrower, the source is
            // placed one step back along the throw's direction from our position.
            lastThrowFromZ = t.From != null ? t.From.Pos.z : me.Pos.z - t.Dir.z;
            // The answer given is the answer logged.
            string how;
            // Standing means grounded or grounded within the last 0.2 s, not jumped in the last
            // 0.3 s, and not down from a fall.
            bool standing = (me.Grounded || me.Info.sinceGrounded < 0.2f) && me.Info.sinceJumped > 0.3f && me.Info.sinceFallen > 0f;
            // A high throw is only ducked when actually grounded. An airborne bot takes the jump
            // path and logs "no jump".
            if (t.HitY > ThrowDuckY && me.Grounded)
            {
                guardDuck = true;
                how = "duck";
            }
            else
            {
                how = standing ? "jump" : "no jump";
                if (standing) dev.TapJump();
                if (me.Weapon == null && me.Fight.counter >= 0f && me.Info.sinceFallen > 0f)
                {
                    // The lift is only added when the block is already up or its cooldown has run
                    // out.
                    if (me.Block.isBlocking || me.BlockClock >= BlockCooldown) { guardLift = true; how += "+lift"; }
                }
            }
            if (TasHitLog.On && Time.time > throwLogAt)
            {
                // Limits this log line to once every quarter second across all throws.
                throwLogAt = Time.time + 0.25f;
                Plugin.Log.LogInfo($"[throw] {dev.Name} sees a throw: t={t.T:0.000} hitY={t.HitY:0.00} vy={t.Dir.y:0.0} grounded={me.Grounded} busy={(busy ? guardMode : "-")} -> {how}");
            }
        }

        private void Consider(ref Threat best, ref Threat worst, Threat t)
        {
            // Any marks a real threat, so a default Threat with Any false means none has been
            // found yet. Among equal times, the first one considered is kept.
            t.Any = true;
            // The earliest landing of each kind is the one kept.
            if (t.Unblockable)
            {
                if (!worst.Any || t.T < worst.T) worst = t;
            }
            else if (!best.Any || t.T < best.T) best = t;
        }

        private void ScanBullets(ref Threat best, ref Threat worst)
        {
            foreach (Shot sh in World.Shots)
            {
                // Shots from our own team slot are ignored unless they have been reflected back.
                if (sh.Team == me.Slot && !sh.Reflected) continue; // teammates' bullets keep flying
                if (sh.Shooter == self) continue;                  // our own
                if (ShotPassesUs(sh)) continue;
                // Only shots whose layer mask includes the torso's layer can hit us.
                if ((sh.Mask & (1 << me.Torso.gameObject.layer)) == 0) continue;
                // In the lobby, while any human is alive, only shots whose shooter passes Holds
                // are considered.
                if (Lobby && !World.NoHumansAlive && !Holds(sh.Shooter)) continue;
                float t; Vector3 hd; float hy;
                // Shots are followed 0.45 s ahead with a 0.45 s horizon. A shot that misses within
                // that time is dropped.
                if (!BulletHits(sh.Pos, sh.Dir, sh.Speed, sh.GravForce, sh.GravAmount, 0.45f, out t, out hd, out hy)) continue;
                Fighter from = sh.Shooter != null ? World.Get(sh.Shooter) : null;
                // GravF is advanced to the hit time as GravForce + GravAmount·t, so BlockAimFor's
                // lead starts from the drop rate at impact.
                Consider(ref best, ref worst, new Threat
                {
                    T = t, Dir = hd, From = from, HitY = hy, Damage = sh.Damage, Reflected = sh.Reflected,
                    Speed = sh.Speed, GravF = sh.GravForce + sh.GravAmount * t, GravA = sh.GravAmount
                });
            }
        }

        /// <summary>
        /// Predicts a shot before its bullet exists, from a fire press on an enemy's controller.
        /// </summary>
        private void ScanPads(ref Threat best, ref Threat worst)
        {
            float dt = Time.deltaTime;
            foreach (Fighter f in World.Fighters)
            {
                if (f == me || !IsEnemy(f) || !f.HasGun) continue;
                PadState p = Pads.Of(f.C);
                bool pulling = p.FirePressed || (p.Fire && f.Fight.fullAuto);
                // counter + dt past the weapon's cd means it will be ready by the next frame.
                // Blocking shooters and empty guns are skipped.
                if (!pulling || f.Block.isBlocking || f.Fight.counter + dt <= f.Weapon.cd || f.Bullets <= 0) continue;
                WeaponInfo wi = WeaponInfo.Of(f.Weapon);
                // Weapons slower than 1 and charged weapons are not predicted this way.
                if (wi.Speed < 1f || wi.Charged) continue;
                Transform muzzle = MuzzleOf(f.Weapon);
                // The aim comes from the weapon's forward direction. One pointing almost purely
                // along x has nothing left after flattening.
                Vector3 aim = f.Weapon.transform.forward; aim.x = 0f;
                if (aim.sqrMagnitude < 1e-4f) continue;
                aim.Normalize();
                float t; Vector3 hd; float hy;
                if (!BulletHits(muzzle.position, aim, wi.Speed, 0f, wi.Drop, 0.45f, out t, out hd, out hy)) continue;
                // Speed is left at zero, so BlockAimFor never adds the falling-shot lead for these
                // predicted shots.
                Consider(ref best, ref worst, new Threat { T = t, Dir = hd, From = f, HitY = hy, Damage = wi.Damage });
            }
        }

        // Reports how a punch pressed at this bot turned out, once it has had time to land.
        private void PunchReport()
        {
            // Waits 0.35 s after the press so the punch has had time to land.
            if (punchSeenFrom == null || Time.time < punchSeenAt + 0.35f) return;
            // A health drop of more than 1 is a HIT. Otherwise an attacker whose counter fell
            // below -0.5 counts as parried, and anything else is a whiff.
            string verdict = me.Hp < punchSeenHp - 1f ? "HIT" : punchSeenFrom.Fight.counter < -0.5f ? "parried" : "whiff";
            Plugin.Log.LogInfo($"[punch] {dev.Name}: pressed at d={punchSeenD:0.00} closing {punchSeenClose:0.0} aim off {punchSeenAng:0} -> {verdict} (block power {me.Block.blockForce:0.00})");
            // Clearing the source lets ScanSwings capture the next press.
            punchSeenFrom = null;
        }

        private void ScanSwings(ref Threat best, ref Threat worst)
        {
            // The pending report is settled before this frame's scan can capture a new press.
            if (TasHitLog.On) PunchReport();
            float dt = Time.deltaTime;
            foreach (Fighter f in World.Fighters)
            {
                // Only unarmed or melee-armed enemies that are not down are checked.
                if (f == me || !IsEnemy(f) || f.HasGun || f.Info.sinceFallen <= 0f) continue;
                Vector3 to = me.Pos - f.Pos; to.x = 0f;
                float d = to.magnitude;
                // Reach counts how fast the attacker is closing on us.
                float reach = (f.Weapon == null ? 2.4f : WeaponInfo.Of(f.Weapon).MaxRange + 1.1f)
                    + Mathf.Max(0f, Vector3.Dot(f.Vel - me.Vel, to.normalized)) * .25f;
                if (d > reach) continue;
                PadState p = Pads.Of(f.C);
                // An unarmed swing is ready once counter + dt passes 0.3 and the punch cooldown
                // will have cleared. An armed swing is ready once counter + dt passes the weapon's
                // cd.
                bool swing = f.Weapon == null
                    ? f.Fight.counter + dt > 0.3f && f.PunchCd + dt > 0f
                    : f.Fight.counter + dt > f.Weapon.cd;
                bool pressed = (p.FirePressed || (p.Fire && f.Fight.fullAuto)) && swing && !f.Block.isBlocking;
                // A swing that has only just started.
                bool justSwung = f.Fight.counter >= 0f && f.Fight.counter < 0.12f && f.Fight.sincePunch > f.Fight.counter + 0.001f;
                bool landed = (f.Fight.isSwinging && f.Fight.sincePunch < 0.2f) || justSwung;
                if (!(pressed || landed)) continue;
                // An attacker facing more than 80 degrees away is only ignored beyond 1.2 units.
                bool away = Vector3.Angle(f.AimDir, to) > 80f;
                if (away && d > 1.2f) continue;
                // The press is captured once, and reported by PunchReport after it has landed or not.
                if (TasHitLog.On && pressed && f.Weapon == null && punchSeenFrom == null)
                {
                    punchSeenFrom = f; punchSeenAt = Time.time;
                    punchSeenD = d; punchSeenHp = me.Hp;
                    punchSeenClose = Vector3.Dot(f.Vel - me.Vel, to.normalized);
                    punchSeenAng = Vector3.Angle(f.AimDir, to);
                }
                // Contact is set nearer the later the swing is: 0.08 for a press, 0.05 for a swing
                // just started, and 0.02 for one in progress. Height and damage are fixed.
                Consider(ref best, ref worst, new Threat
                {
                    T = pressed ? 0.08f : (justSwung ? 0.05f : 0.02f),
                    Dir = f.AimDir, From = f, Melee = true, Unblockable = f.Weapon != null && Unblockable(f.Weapon),
                    HitY = 1.5f, Damage = 22.5f
                });
            }
        }

        // ---- thrown weapons ------------------------------------------------------------
        private void ScanThrows(ref Threat best, ref Threat worst)
        {
            // Weapons already in flight...
            var reg = ThrowRegistry.Live;
            // Walking backwards lets RemoveAt prune destroyed pickups from the shared registry
            // without skipping entries.
            for (int i = reg.Count - 1; i >= 0; i--)
            {
                WeaponPickUp wp = reg[i].Key;
                if (wp == null) { reg.RemoveAt(i); continue; }
                Controller thrower = reg[i].Value;
                if (thrower == self) continue;
                // A thrower that is unknown or gone still counts as a threat. Only known
                // non-enemies are skipped.
                Fighter from = thrower != null ? World.Get(thrower) : null;
                if (from != null && !IsEnemy(from)) continue;
                Rigidbody rb = wp.GetComponent<Rigidbody>();
                // Pickups slower than 20 units per second (400 squared) are not treated as thrown.
                if (rb == null || rb.velocity.sqrMagnitude < 400f) continue;
                // Reset so the log shows only what ConsiderThrow decided for this path.
                throwWhy = "miss";
                ConsiderThrow(ref best, ref worst, rb.position, rb.velocity, from);
                // HashSet.Add returns true only the first time, so each weapon is logged once.
                if (TasHitLog.On && throwLogged.Add(wp.GetInstanceID()))
                    Plugin.Log.LogInfo($"[throwfly] {dev.Name} first sees a thrown weapon in flight: d={Flat(rb.position, me.Pos):0.0} v={rb.velocity.magnitude:0} -> {throwWhy}");
            }
            // ...and the throw button being pressed, before the weapon has left the hand.
            foreach (Fighter f in World.Fighters)
            {
                if (f == me || f.Weapon == null || !IsEnemy(f)) continue;
                if (!Pads.Of(f.C).ThrowPressed) continue;
                Vector3 aim = f.AimDir; aim.x = 0f;
                if (aim.sqrMagnitude < 1e-4f) continue;
                aim.Normalize();
                throwWhy = "miss";
                // A press is modelled as a throw at 35 units per second, starting half a unit
                // behind the aim point.
                ConsiderThrow(ref best, ref worst, f.Aim.position - aim * .5f, aim * 35f, f);
                if (TasHitLog.On)
                    Plugin.Log.LogInfo($"[throwpress] {dev.Name} sees P{f.Slot + 1} press throw: d={Flat(f.Pos, me.Pos):0.0} aim ({aim.z:0.00},{aim.y:0.00}) -> {throwWhy} | me: mode {Mode}, counter {me.Fight.counter:0.00}, punchCd {me.PunchCd:0.00}, gun at {GunDist(f):0.0}");
            }
        }

        // One throw path, stepped under gravity and tested against each of our body parts.
        private void ConsiderThrow(ref Threat best, ref Threat worst, Vector3 p, Vector3 v, Fighter from)
        {
            p.x = 0f; v.x = 0f;
            Vector3 diff = me.Pos - p; diff.x = 0f;
            // Rejects paths moving away from us and paths starting more than 16 units off.
            if (Vector3.Dot(diff, v) <= 0f || diff.magnitude > 16f) { throwWhy = "away/far"; return; }
            Vector3 grav = Physics.gravity;
            Rigidbody[] parts = me.Parts;
            Vector3 prev = p;
            // Twenty steps of 0.025 s cover half a second of flight.
            for (int k = 1; k <= 20; k++)
            {
                float tt = k * 0.025f;
                Vector3 cur = p + v * tt + .5f * grav * tt * tt;
                Vector3 vel = v + grav * tt;
                // The stop at 20 matches the speed floor ScanThrows uses for live throws.
                if (vel.magnitude < 20f) { throwWhy = "slow"; break; }
                Vector3 seg = cur - prev;
                float segLen = seg.magnitude;
                if (segLen > 1e-5f)
                {
                    Vector3 segDir = seg / segLen;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        Rigidbody b = parts[i]; if (b == null) continue;
                        // Each body part is moved ahead by its own velocity to the same time.
                        Vector3 bc = b.position + b.velocity * tt; bc.x = 0f;
                        Vector3 rel = bc - prev;
                        // a is the point on this segment nearest the part, clamped to the segment,
                        // so the test is the distance from the part to the segment.
                        float a = Mathf.Clamp(Vector3.Dot(rel, segDir), 0f, segLen);
                        if ((rel - segDir * a).magnitude <= ThrowHitRadius)
                        {
                            Vector3 where = prev + segDir * a;
                            // A throw whose line from its start to the contact point is obstructed
                            // counts as blocked and is dropped entirely.
                            if (!World.LineClear(p, where)) { throwWhy = "blocked"; return; }
                            throwWhy = "hit";
                            Consider(ref best, ref worst, new Threat
                            {
                                T = tt, Dir = segDir, From = from, Unblockable = true, Thrown = true,
                                At = where, HitY = where.y - (me.Pos.y - 1.1f), Damage = 55f
                            });
                            return;
                        }
                    }
                }
                prev = cur;
            }
        }

        private bool BulletHits(Vector3 p, Vector3 dir, float speed, float gForce, float gAmount,
            float horizon, out float tHit, out Vector3 hitDir, out float hitY)
        {
            // The outs are set first so callers still have values when this returns false.
            tHit = 0f; hitDir = dir; hitY = 0f;
            p.x = 0f; dir.x = 0f;
            if (speed < 1f) return false;
            Vector3 toMe = me.Pos - p; toMe.x = 0f;
            float along = Vector3.Dot(toMe, dir);
            // A shot already more than 1.5 units past us cannot hit.
            if (along < -1.5f) return false;
            // A straight shot whose line passes more than 4 units from us is dropped without
            // stepping.
            if (gAmount == 0f && gForce == 0f && (toMe - dir * along).magnitude > 4f) return false;
            // A shot that needs longer than the horizon plus 0.1 s to reach us is ignored.
            if (along / speed > horizon + 0.1f) return false;
            float step = Mathf.Max(0.004f, Time.fixedDeltaTime);
            float move = speed * step;
            // Frames worth walking: capped by a ceiling, by the horizon, and by a little past our body.
            int ray = Mathf.Min(40, Mathf.CeilToInt(horizon / step),
                Mathf.CeilToInt((Mathf.Max(0f, along) + 3f) / Mathf.Max(0.01f, move)) + 1);
            Rigidbody[] parts = me.Parts;
            // Airborne, the body is assumed to fall by 10 times t squared.
            bool jug = !me.Grounded;
            Vector3 prev = p;
            for (int n = 1; n <= ray; n++)
            {
                float tt = n * step;
                Vector3 cur = p + dir * move * n;
                // Drop grows as gForce·t plus half gAmount·t², matching the lead used in
                // BlockAimFor.
                cur.y -= gForce * tt + .5f * gAmount * tt * tt;
                Vector3 stepv = cur - prev;
                float seg = stepv.magnitude;
                if (seg > 1e-5f)
                {
                    Vector3 w = stepv / seg;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        Rigidbody b = parts[i]; if (b == null) continue;
                        Vector3 v = b.velocity; v.x = 0f;
                        Vector3 bc = b.position + v * tt; bc.x = 0f;
                        if (jug) bc.y -= 10f * tt * tt; // airborne: the body falls
                        Vector3 rel = bc - prev;
                        float a = Mathf.Clamp(Vector3.Dot(rel, w), 0f, seg);
                        if ((rel - w * a).magnitude >= PartRadius) continue;
                        Vector3 where = prev + w * a;
                        // If the shot's path to the contact point is obstructed, the whole test
                        // fails rather than trying later parts.
                        if (!World.ShotClear(p, where)) return false;
                        // The hit time is interpolated within the step. With step 0.02 at n = 5
                        // and a/seg = 0.5, it is 0.1 − 0.02 + 0.01 = 0.09.
                        tHit = Mathf.Max(0f, tt - step + step * a / seg);
                        hitDir = w;
                        hitY = where.y - (me.Pos.y - 1.1f);
                        return true;
                    }
                }
                prev = cur;
            }
            return false;
        }

        /// <summary>
        /// Looks up each weapon's muzzle once and caches it. A destroyed cached transform compares
        /// equal to null in Unity and is looked up again.
        /// </summary>
        private static Transform MuzzleOf(Weapon w)
        {
            Transform muzzle;
            if (muzzleOf.TryGetValue(w, out muzzle) && muzzle != null) return muzzle;
            // Clearing the cache past 200 entries keeps it from growing without bound.
            if (muzzleOf.Count > 200) muzzleOf.Clear();
            // The search includes inactive children. Without a Shoot component, the weapon's own
            // transform is used.
            Shoot shoot = w.GetComponentInChildren<Shoot>(true);
            muzzle = shoot != null ? shoot.transform : w.transform;
            muzzleOf[w] = muzzle;
            return muzzle;
        }

        /// <summary>
        /// Caches the unblockable flag for each weapon, using the same bounded cache pattern as
        /// MuzzleOf. A weapon with no PunchForce counts as blockable.
        /// </summary>
        private static bool Unblockable(Weapon w)
        {
            bool unblockable;
            if (unblockableOf.TryGetValue(w, out unblockable)) return unblockable;
            if (unblockableOf.Count > 200) unblockableOf.Clear();
            PunchForce force = w.GetComponent<PunchForce>();
            unblockable = force != null && force.unblockable;
            unblockableOf[w] = unblockable;
            return unblockable;
        }

        // Turns the guard decisions of this frame into held buttons and aim.
        private void TasApply()
        {
            if (!skill.Tas || dev.Rounds) return;
            // On a recovery frame with no imminent threat, the guard flags are dropped before they
            // can act.
            if (recoverFrame == Time.frameCount && !guardImminent)
            {
                guardBlock = false;
                guardDuck = false;
                guardHold = false;
            }
            if (guardBlock)
            {
                // Blocking overrides firing and keeps the block held for at least another 0.02 s.
                blockHeld = true;
                fireHeld = false;
                Aim(guardAim);
                blockUntil = Mathf.Max(blockUntil, Time.time + 0.02f);
                if (guardMode != null) Mode = guardMode;
            }
            else if (edgeBrake)
            {
                blockHeld = true;
            }
            else if (guardRelease && recoverFrame != Time.frameCount && taunt == Taunt.None)
            {
                blockHeld = false;
            }
            // The lift aims nearly straight up, tilted 0.25 toward the side away from
            // lastThrowFromZ.
            if (guardLift && (!guardBlock || guardMode == "hold parry"))
            {
                blockHeld = true;
                fireHeld = false;
                Aim(new Vector3(0f, 1f, -0.25f * Mathf.Sign(lastThrowFromZ - me.Pos.z)));
            }
            if (guardDuck) wantDuck = true;
            if (guardHold && guardMode != null) Mode = guardMode;
        }

        // How far safe ground reaches in a direction, in half-metre steps up to max.
        private float GroundAhead(float dir, float max)
        {
            // With max 3, safe ground at 0.5 and 1.0 but not at 1.5 returns 1.0. The 0.01 allows
            // for float drift reaching max.
            for (float a = 0.5f; a <= max + 0.01f; a += 0.5f)
            {
                if (!World.SafeGround(me.Pos + new Vector3(0f, 0.5f, dir * a), 6f)) return a - 0.5f;
            }
            return max;
        }

        // Brakes a fast run before it carries the bot off a ledge.
        private void TasEdgeGuard()
        {
            // Cleared on every call so the brake only lasts while its conditions hold.
            edgeBrake = false;
            if (!skill.Tas || dev.Rounds || seq != Seq.None || dropping || !me.Grounded || me.Info.sinceJumped < 0.3f) return;
            float vz = me.ComVel.z;
            if (Mathf.Abs(vz) < 2.5f) return;
            float dir = Mathf.Sign(vz);
            // Stopping distance grows with speed. At 10 units per second it is 1.8, and ground is
            // probed up to 3.8.
            float stop = 0.13f * Mathf.Abs(vz) + 0.5f;
            float ground = GroundAhead(dir, stop + 2f);
            // More than one unit of spare ground past the stopping distance needs no brake.
            if (ground > stop + 1f) return;
            // A goal below us in that direction is a drop we mean to take.
            if (hasGoal && goal.y < me.Pos.y - 2f && Mathf.Sign(goal.z - me.Pos.z) == dir && World.SafeGround(goal, 40f)) return;
            hasGoal = false;
            wantMove = -dir;
            Mode = "brake";
            // The block is only held as a brake when ground ends inside the stopping distance and
            // the bot is unarmed and ready.
            if (ground < stop && me.Weapon == null && me.Fight.counter >= 0f) edgeBrake = true;
        }

        private bool ClashRoom(Vector3 aim)
        {
            aim.x = 0f;
            // A nearly vertical punch pushes us little, so it needs no room behind.
            if (Mathf.Abs(aim.z) < 0.25f) return true;
            // Checks 7 units on the side opposite the aim, where the clash would push us.
            return RoomOrWall(-Mathf.Sign(aim.z), 7f);
        }

        private bool RoomOrWall(float dir, float need)
        {
            float ground = GroundAhead(dir, need);
            if (ground >= need) return true;
            Vector3 chest = me.Pos + Vector3.up * 1f;
            // Short ground still counts if a wall lies within one unit past its end at chest
            // height.
            return !World.LineClear(chest, chest + new Vector3(0f, 0f, dir * (ground + 1f)));
        }

        private bool PunchRoom()
        {
            // Armed bots and bots without the Tas skill always have room.
            if (!skill.Tas || dev.Rounds || me.Weapon != null) return true;
            Vector3 aim = aimSet ? wantAim : me.AimDir;
            aim.x = 0f;
            if (Mathf.Abs(aim.z) < 0.3f) return true;
            float dir = Mathf.Sign(aim.z);
            // Running at 5 units per second toward the aim raises the need from 6 to 8.
            float need = 6f + Mathf.Max(0f, me.ComVel.z * dir) * 0.4f;
            float quiet = Time.time - Mathf.Max(fireTapAt, Mathf.Max(World.LastDamageAt, World.FightStartAt));
            // After 1.5 quiet seconds since our last tap, the last damage or the fight's start,
            // the need falls by 3 per second, to no less than 1.2. At quiet 3, 8 becomes 3.5.
            if (quiet > 1.5f) need = Mathf.Max(1.2f, need - (quiet - 1.5f) * 3f);
            return RoomOrWall(dir, need);
        }

        internal static bool CanParry(Fighter t, float contact)
        {
            // Armed, recovering or fallen fighters cannot parry.
            if (t == null || t.Weapon != null || t.Fight.counter < 0f || t.Info.sinceFallen <= 0f) return false;
            // A block already up parries only if contact comes before the block window runs out.
            if (t.Block.isBlocking) return t.Block.sinceBlockStart + contact < BlockWindow;
            PadState pad = Pads.Of(t.C);
            float clock = t.BlockClock;
            if (pad.Block) return clock + contact >= BlockCooldown;
            // Without the block button held, only Tas bots are assumed able to raise a block in
            // time.
            return t.Brain != null && t.Brain.skill.Tas && clock + contact >= BlockCooldown;
        }

        internal static bool WouldClash(Fighter t, float contact)
        {
            // True when the fighter has punched and contact comes within 0.3 s of that punch.
            return t != null && t.Fight.sincePunch + contact < 0.3f && t.Fight.sincePunch > 0f;
        }

        private void TrackKills()
        {
            // The kill is checked before lastTarget is replaced, and only counts within 7 units.
            if (lastTarget != null && !lastTarget.Alive && lastTarget.Torso != null && Flat(lastTarget.Pos, me.Pos) < 7f)
            {
                killAt = Time.time;
                corpse = lastTarget.Pos;
            }
            lastTarget = Target != null && Target.Alive ? Target : null;
        }

        private bool Taunting()
        {
            if (!skill.Expert) return false;
            // Without an active taunt, this quits early until both the cooldown and the next roll
            // time have passed.
            if (taunt == Taunt.None && (Time.time < nextTauntAt || Time.time < tauntRollAt)) return false;
            bool safe = SafeToTaunt();
            if (taunt != Taunt.None)
            {
                // An active taunt runs while it is safe and unfinished. Ending it for either
                // reason starts the cooldown.
                if (safe && Time.time < tauntUntil)
                {
                    DoTaunt(Time.time - tauntStart);
                    return true;
                }
                taunt = Taunt.None;
                // Performing bots wait 3 to 7 s before the next taunt, others 8 to 16 s.
                nextTauntAt = Time.time + (Performing ? Random.Range(3f, 7f) : Random.Range(8f, 16f));
                return false;
            }
            if (!safe || Time.time < nextTauntAt || Time.time < tauntRollAt) return false;
            // A new taunt is rolled at most once a second, at 60% when performing and 30%
            // otherwise.
            tauntRollAt = Time.time + 1f;
            if (Random.value >= (Performing ? 0.6f : 0.3f)) return false;
            // The body taunts are offered within 20 s of a kill, near the body, on safe ground.
            Taunt[] pool = Time.time - killAt < 20f && Flat(corpse, me.Pos) < 3.5f && World.SafeGround(corpse + Vector3.up, 4f)
                ? IdleTauntsWithBody : IdleTaunts;
            StartTaunt(pool[Random.Range(0, pool.Length)]);
            return true;
        }

        private static string TauntMode(Taunt t)
        {
            // Mode strings are built once, indexed by each enum value's integer.
            if (tauntModes == null)
            {
                Array all = Enum.GetValues(typeof(Taunt));
                tauntModes = new string[all.Length];
                foreach (Taunt each in all) tauntModes[(int)each] = "taunt: " + each;
            }
            int index = (int)t;
            // A value outside the table falls back to the plain label.
            if (index < 0 || index >= tauntModes.Length) return "taunt";
            return tauntModes[index];
        }

        private void StartTaunt(Taunt t)
        {
            taunt = t;
            tauntStart = Time.time;
            // boxBeat starts at -1 before the taunt's first beat.
            boxBeat = -1;
            // Face the buddy, or in the menu the nearest human, or else where we aim.
            Fighter watcher = buddy != null && buddy.Alive ? buddy : GameManager.stillInMenu ? NearestHuman(15f) : null;
            // Facing is reduced to a z sign, with ties going to +1.
            tauntFacing = watcher != null
                ? (watcher.Pos.z >= me.Pos.z ? 1f : -1f)
                : (me.AimDir.z >= 0f ? 1f : -1f);
            float length;
            switch (t)
            {
                case Taunt.Spin: length = 1.8f; break;
                case Taunt.PointAndLaugh: length = 1.6f; break;
                case Taunt.Teabag: length = 2.2f; break;
                case Taunt.Dab: length = 1.6f; break;
                case Taunt.Headbang: length = 2.2f; break;
                case Taunt.Moonwalk: length = 2.4f; break;
                case Taunt.Shadowbox: length = 2f; break;
                // Taunts not listed, such as Wave or Floss, last 2.6 s.
                default: length = 2.6f; break;
            }
            tauntUntil = Time.time + length;
            if (!GameManager.stillInMenu)
                Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] taunts: " + t + ".");
        }

        private Taunt PickTaunt()
        {
            tauntPool.Clear();
            tauntPool.Add(Taunt.Wave);
            tauntPool.Add(Taunt.JumpingJacks);
            tauntPool.Add(Taunt.Spin);
            tauntPool.Add(Taunt.ButtSlide);
            tauntPool.Add(Taunt.Dab);
            // Easy bots only get the five basic taunts.
            if (skill != Skill.Easy)
            {
                tauntPool.Add(Taunt.Floss);
                tauntPool.Add(Taunt.Headbang);
                // PickMoonwalk also sets moonDir when it succeeds.
                if (PickMoonwalk()) tauntPool.Add(Taunt.Moonwalk);
            }
            // Shadowboxing needs empty hands and no innocent within 3.5.
            if (me.Weapon == null && !dev.Rounds && !InnocentWithin(3.5f, default(Vector3), 180f))
                tauntPool.Add(Taunt.Shadowbox);
            if (Time.time - killAt < 20f && Flat(corpse, me.Pos) < 3.5f && World.SafeGround(corpse + Vector3.up, 4f))
            {
                tauntPool.Add(Taunt.Teabag);
                tauntPool.Add(Taunt.PointAndLaugh);
            }
            return tauntPool[Random.Range(0, tauntPool.Count)];
        }

        // A moonwalk needs safe, allowed ground behind us; tries a random side, then the other.
        private bool PickMoonwalk()
        {
            float dir = Random.value < 0.5f ? 1f : -1f;
            for (int tries = 0; tries < 2; tries++)
            {
                bool clear = true;
                // Probes 0.8, 1.6 and 2.4 units out, stopping at the first unsafe or disallowed
                // point.
                for (float d = 0.8f; d <= 2.4f && clear; d += 0.8f)
                {
                    Vector3 at = me.Pos + new Vector3(0f, 0.3f, dir * d);
                    clear = World.SafeGround(at, 3f) && Allowed(at + Vector3.down * 1.4f);
                }
                if (clear)
                {
                    moonDir = dir;
                    return true;
                }
                dir = -dir;
            }
            return false;
        }

        private bool StartTrick()
        {
            trickPool.Clear();
            if (BunnyHopDir() != 0f) trickPool.Add(Trick.BunnyHops);
            // Open above means nothing is hit within 5 units straight up from the head.
            bool openAbove = !World.Cast(me.HeadPos, Vector3.up, 5f, out RaycastHit _);
            if (skill.Advanced && me.Weapon == null && !dev.Rounds && openAbove && !InnocentWithin(3f, default(Vector3), 180f))
                trickPool.Add(Trick.Rocket);
            if (skill.Advanced && ClimbableWall() != 0f) trickPool.Add(Trick.WallClimb);
            if (skill.Expert && me.Weapon != null && !dev.Rounds && openAbove && !InnocentWithin(4f, default(Vector3), 180f))
                trickPool.Add(Trick.ThrowHop);
            // With no trick available, nothing is begun and false is returned.
            if (trickPool.Count == 0) return false;
            Begin(Act.Trick, 6f, null);
            trick = trickPool[Random.Range(0, trickPool.Count)];
            trickStart = Time.time;
            trickPhase = 0;
            switch (trick)
            {
                case Trick.BunnyHops: trickDir = BunnyHopDir(); break;
                case Trick.WallClimb: trickDir = ClimbableWall(); break;
                // Tricks without a computed direction pick a random side.
                default: trickDir = Random.value < 0.5f ? 1f : -1f; break;
            }
            return true;
        }
    }
}
