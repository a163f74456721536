/*
 * Decides whether a bot should go for the pumpkin pickup, walks it there, and flies and shoots for
 * it while it is the boss. DecidePumpkin weighs the bot's odds if it takes the pumpkin against its
 * odds if it leaves it, using rough strength scores (FightPower, Strength, BossOdds,
 * OddsUnderBoss) and a time race against the likeliest rival (RivalChance, Eta). PumpkinJob calls
 * DecidePumpkin and then reads pumpkinWant and pumpkinRival to set goal, hasGoal and goalIsPickup.
 * PumpkinKeepOff steers a bot that does not want the pumpkin away from it, and also runs the
 * ghost-gun hop and the bullet dodge. BossThink, on every call, picks a target, re-scores a hover
 * spot at most every 0.25 s, and feeds FlyTo and BossShoot. Juggling gates a separate routine
 * behind several skill, mode and safety checks.
 */
using HarmonyLib;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        // How strong a fighter is in a straight fight, by who drives it.
        private static float FightPower(Fighter f)
        {
            // A fighter with no Brain scores 2.5, which is above an advanced bot (1) or a basic
            // bot (0.4) but below a Tas bot (6).
            if (f.Brain == null)
                return 2.5f;
            Skill s = f.Brain.skill;
            if (s.Tas)
                return 6f;
            return s.Advanced ? 1f : 0.4f;
        }

        // How well a fighter flies the boss once it has it.
        private static float Pilot(Fighter f)
        {
            // A fighter with no Brain, or an advanced bot, pilots at full weight. Basic bots count
            // half.
            if (f.Brain == null)
                return 1f;
            return f.Brain.skill.Advanced ? 1f : 0.5f;
        }

        // How much a fighter hurts the boss when hunting it.
        private static float Hunter(Fighter f)
        {
            // A fighter with no Brain hunts at 1.3, a Tas bot at 1.5, an advanced bot at 1 and a
            // basic bot at 0.5.
            if (f.Brain == null)
                return 1.3f;
            Skill s = f.Brain.skill;
            if (s.Tas)
                return 1.5f;
            return s.Advanced ? 1f : 0.5f;
        }

        /// <summary>
        /// Weight for the boss side in BossOdds, chosen by the id of the referenced pumpkin pickup.
        /// With no pumpkin the id is -1, which falls to the default of 0.1.
        /// </summary>
        private static float MapWorth()
        {
            WeaponPickUp pumpkin = Spooky.PumpkinRef;
            switch (pumpkin != null ? pumpkin.id : -1)
            {
                case 42:
                    return 0.005f;
                case 50:
                    return 0.005f;
                case 47:
                    return 0.37f;
                case 56:
                    return 0.07f;
                default:
                    return 0.1f;
            }
        }

        /// <summary>
        /// Strength is FightPower times an arms factor (1.5 with a gun, 1.25 with another weapon, 1
        /// bare-handed) times a health factor. Health is clamped to 5–100%, so even 0 hp keeps
        /// about 0.09. For example, an advanced bot with a gun at 50 hp scores 1 × 1.5 × 0.5^0.8 ≈
        /// 0.86.
        /// </summary>
        private static float Strength(Fighter f, float hp)
        {
            float arms = f.HasGun ? 1.5f : f.Weapon != null ? 1.25f : 1f;
            return FightPower(f) * arms * Mathf.Pow(Mathf.Clamp(hp / 100f, 0.05f, 1f), 0.8f);
        }

        // Chance that x, as the boss, outlasts everyone else.
        private float BossOdds(Fighter x, bool countDead)
        {
            // countDead sizes the boss by everyone who started the round, not only the survivors.
            int players = countDead ? World.Fighters.Count : AliveCount();
            // Boss weight grows with the number of players. If AbilityHp were 500, then with
            // MapWorth 0.1, 4 players and Pilot 1 the weight would be 0.1 × 500 × 4 / 100 = 2.
            float boss = MapWorth() * Spooky.AbilityHp * players / 100f * Pilot(x);
            float hunters = 0f;
            foreach (Fighter f in World.Fighters)
            {
                if (f != x && (countDead || f.Alive))
                    hunters += Hunter(f);
            }
            // The result is the boss's share of the total weight. The 0.01 floor keeps an empty
            // field from dividing by zero. For example, a boss weight of 2 against hunters summing
            // to 3 gives 2 / 5 = 0.4.
            return boss / Mathf.Max(0.01f, boss + hunters);
        }

        // Chance for this bot to win when x becomes the boss.
        private float OddsUnderBoss(Fighter x, bool countDead)
        {
            // The boss x is excluded from others but this bot is included, so mine / others is
            // this bot's share of the non-boss power. That share is then scaled by the chance that
            // the boss falls.
            float mine = FightPower(me);
            float others = 0f;
            foreach (Fighter f in World.Fighters)
            {
                if (f != x && (countDead || f.Alive))
                    others += FightPower(f);
            }
            return (1f - BossOdds(x, countDead)) * mine / Mathf.Max(0.01f, others);
        }

        private int AliveCount()
        {
            int count = 0;
            foreach (Fighter f in World.Fighters)
            {
                if (f.Alive)
                    count++;
            }
            return count;
        }

        // Rough time for a fighter to reach a point.
        private static float Eta(Fighter f, Vector3 p)
        {
            // The x axis is dropped because movement is only in y and z. Horizontal travel is
            // costed at 8 units per second. Only climbing beyond 3.5 units counts, at 6 units per
            // second. For example, 16 units away and 5.5 units up gives 2 + 2/6 ≈ 2.33 s. A dead
            // fighter gets 99 s added so it never wins a race.
            Vector3 to = p - f.Pos;
            to.x = 0f;
            float climb = Mathf.Max(0f, to.y - 3.5f);
            float eta = Mathf.Abs(to.z) / 8f + climb / 6f;
            if (!f.Alive)
                eta += 99f;
            return eta;
        }

        private Vector3 PumpkinPos
        {
            get
            {
                // Prefers the live Spooky.Pumpkin and falls back to PumpkinRef. With neither it
                // returns the world origin.
                WeaponPickUp pumpkin = Spooky.Pumpkin != null ? Spooky.Pumpkin : Spooky.PumpkinRef;
                if (pumpkin == null)
                    return Vector3.zero;
                return pumpkin.transform.position;
            }
        }

        // The likeliest rival for the pumpkin and how sure it is to go for it.
        private float RivalChance(Vector3 p, out Fighter rival, out float rivalEta)
        {
            // rivalEta starts at 99 so any living candidate is nearer. With no rival, the returned
            // chance is the highest intent seen, or 0.
            rival = null;
            rivalEta = 99f;
            float chance = 0f;
            foreach (Fighter other in World.Fighters)
            {
                if (other == me || !other.Alive)
                    continue;
                float intent;
                if (other.Brain != null)
                {
                    // Bots reveal their intent through their own pumpkinWant: 1 when it is set,
                    // 0.15 when it is not.
                    intent = other.Brain.pumpkinWant ? 1f : 0.15f;
                }
                else
                {
                    Vector3 to = p - other.Pos;
                    to.x = 0f;
                    // A fighter with no Brain counts as closing when it is more than 1 unit off in
                    // z and moving toward the pumpkin at over 2 units per second. Within 6 units
                    // it is 0.9 likely to go, closing 0.8, and otherwise 0.55.
                    bool closing = Mathf.Abs(to.z) > 1f && other.Vel.z * Mathf.Sign(to.z) > 2f;
                    intent = Flat(other.Pos, p) < 6f ? 0.9f : closing ? 0.8f : 0.55f;
                }
                float eta = Eta(other, p);
                // Only intents above 0.5 can make a rival, and the one with the lowest Eta wins.
                // chance keeps the highest intent among the fighters that were nearest when they
                // were checked. Once a rival exists, the else branch no longer raises chance.
                if (intent > 0.5f && eta < rivalEta)
                {
                    rivalEta = eta;
                    rival = other;
                    chance = Mathf.Max(chance, intent);
                }
                else if (intent > chance && rival == null)
                {
                    chance = intent;
                }
            }
            return chance;
        }

        private void DecidePumpkin()
        {
            if (Time.time < pumpkinDecideAt)
                return;
            // Throttles the decision: Tas bots re-decide every 0.2 s, others every ThinkInterval
            // but no more often than every 0.3 s.
            pumpkinDecideAt = Time.time + (skill.Tas ? 0.2f : Mathf.Max(0.3f, skill.ThinkInterval));
            bool was = pumpkinWant;
            Vector3 at = PumpkinPos;

            // The test modes override the whole model and return before any logging.
            if (Spooky.Mode == "never")
            {
                pumpkinWant = false;
                pumpkinWhy = "never (test)";
                return;
            }
            if (Spooky.Mode == "greedy")
            {
                pumpkinWant = true;
                pumpkinWhy = "greedy (test)";
                return;
            }
            if (Spooky.Mode == "hard" || Spooky.Mode == "medium" || Spooky.Mode == "easy")
            {
                // In a skill-named mode, only bots whose skill Name equals the mode go.
                pumpkinWant = skill.Name == Spooky.Mode;
                pumpkinWhy = "only " + Spooky.Mode + " (test)";
                return;
            }

            Fighter rival;
            float rivalEta;
            float rivalChance = RivalChance(at, out rival, out rivalEta);
            float myEta = Eta(me, at);
            // The rival's 1-based slot is used for log text, and 0 means no rival.
            int rivalSlot = rival != null ? rival.Slot + 1 : 0;

            if (!skill.Advanced)
            {
                // Basic bots reroll an 80% coin every 2 s. They go when the roll holds and they
                // are at most 1 s slower than the rival. With no rival, rivalEta is 99, so almost
                // any Eta passes.
                if (Time.time >= pumpkinRollAt)
                {
                    pumpkinRollAt = Time.time + 2f;
                    pumpkinRoll = Random.value < 0.8f;
                }
                pumpkinWant = pumpkinRoll && myEta < rivalEta + 1f;
                pumpkinWhy = pumpkinRoll ? (pumpkinWant ? "shiny" : "too far behind P" + rivalSlot.ToString()) : "not now";
                LogPumpkin(was);
                return;
            }

            // Only Tas bots count dead fighters when sizing the boss and its hunters.
            bool countDead = skill.Tas;
            float total = 0f;
            foreach (Fighter f in World.Fighters)
            {
                if (f.Alive)
                    total += Strength(f, f.Hp);
            }
            // now is this bot's share of the total Strength of living fighters if nobody takes the
            // pumpkin.
            float now = Strength(me, me.Hp) / Mathf.Max(0.01f, total);
            float underBoss = rival != null ? OddsUnderBoss(rival, countDead) : now;
            // Staying means the rival takes it with probability rivalChance, leaving this bot the
            // underBoss odds. Otherwise nothing changes and the bot keeps its current share.
            float stay = rival != null ? rivalChance * underBoss + (1f - rivalChance) * now : now;
            // The race is a logistic curve on the Eta gap with a 0.5 s scale. Tied gives 0.5, and
            // being 0.5 s behind gives 1 / (1 + e) ≈ 0.27. With no rival the race is taken as won.
            float race = rival != null ? 1f / (1f + Mathf.Exp((myEta - rivalEta) / 0.5f)) : 1f;
            float boss = BossOdds(me, countDead);
            if (!skill.Tas)
                boss = Mathf.Min(0.95f, boss * 1.8f);
            // Winning the race yields the boss odds. Losing it yields 80% of the odds under the
            // rival as boss.
            float take = race * boss + (1f - race) * 0.8f * underBoss;
            // Tas bots need take to beat stay by 0.03, while others go even when 0.04 short. An
            // earlier yes lowers the bar by another 0.05 so the choice does not flicker. For
            // example, a non-Tas bot that was not going, with take 0.40 and stay 0.42, goes
            // because 0.40 > 0.38.
            float margin = skill.Tas ? 0.03f : -0.04f;
            if (was)
                margin -= 0.05f;

            pumpkinWant = take > stay + margin;
            pumpkinRival = rival;
            pumpkinWhy = string.Format("take {0:0.00} (boss {1:0.00}, race {2:0.00}) vs stay {3:0.00} (now {4:0.00}, rival P{5} q {6:0.00} -> {7:0.00})",
                take, boss, race, stay, now, rivalSlot, rivalChance, underBoss);
            LogPumpkin(was);
        }

        private void LogPumpkin(bool was)
        {
            if (!TasHitLog.On)
                return;
            // An unchanged decision is logged at most every 3 s. A changed decision is logged at
            // once.
            if (was == pumpkinWant && Time.time < pumpkinLogAt)
                return;
            pumpkinLogAt = Time.time + 3f;
            Plugin.Log.LogInfo("[pumpkin] " + dev.Name + " [" + skill.Name + "] hp " + me.Hp.ToString("0")
                + (pumpkinWant ? " GOES: " : " leaves it: ") + pumpkinWhy);
        }

        private bool PumpkinJob()
        {
            // No pumpkin work happens in rounds mode, in the lobby, while a boss exists, or with
            // no pumpkin. Clearing pumpkinWant here also stops PumpkinKeepOff from treating the
            // bot as a taker and tells other bots' RivalChance that it is not going.
            if (dev.Rounds || Lobby || Spooky.Boss != null || Spooky.PumpkinRef == null)
            {
                pumpkinWant = false;
                return false;
            }
            DecidePumpkin();
            Vector3 at = PumpkinPos;

            if (!pumpkinWant)
            {
                // An unarmed Tactics bot that stays back while its rival is within 1.2 s of the
                // pumpkin moves to the nearest ghost gun instead. It only does this if the gun is
                // more than 0.8 away and the ground there passes SafeGround. It is marked as a
                // pickup only once the gun's lock is under 0.8.
                if (skill.Tactics && pumpkinRival != null && Eta(pumpkinRival, at) < 1.2f && me.Weapon == null)
                {
                    WeaponPickUp ghost = NearestGhost();
                    if (ghost != null && Flat(ghost.transform.position, me.Pos) > 0.8f
                        && World.SafeGround(ghost.transform.position + Vector3.up * 0.3f, 8f))
                    {
                        goal = ghost.transform.position;
                        hasGoal = true;
                        goalIsPickup = ghost.cantBePickledUpFor < 0.8f;
                        Mode = "ghost gun ready";
                        return true;
                    }
                }
                return false;
            }

            // The default stand point is 0.5 above whatever ground lies within 30 units below the
            // pumpkin, or the pumpkin itself if the cast finds nothing.
            Vector3 stand = at;
            RaycastHit hit;
            if (World.Cast(at + Vector3.up * 0.2f, Vector3.down, 30f, out hit))
                stand = new Vector3(0f, hit.point.y + 0.5f, at.z);

            float best = float.MinValue;
            foreach (Spot s in World.Spots)
            {
                // Candidate spots are safe, within 1.8 in z of the pumpkin and at least 0.8 below
                // it. Higher spots score better, distance costs 0.25 per unit, and each unit of
                // climb beyond 3 above the bot costs 0.5. For example, a spot 4 up and 2 away
                // scores 4 − 0.5 − 0.5 = 3.
                if (!s.Safe || Mathf.Abs(s.Pos.z - at.z) > 1.8f || s.Pos.y > at.y - 0.8f)
                    continue;
                float score = s.Pos.y - Flat(s.Pos, me.Pos) * 0.25f - Mathf.Max(0f, s.Pos.y - me.Pos.y - 3f) * 0.5f;
                if (score > best)
                {
                    best = score;
                    stand = s.Pos + Vector3.up * 0.5f;
                }
            }

            goal = stand;
            hasGoal = true;
            goalIsPickup = true;

            float dz = at.z - me.Pos.z;
            float dy = at.y - me.HeadPos.y;
            // Once roughly under the pumpkin and grounded, a plain jump covers a head gap of
            // 0.6–3.2. Advanced bots with no sequence running use StartBlockPunchJump for 3.2–6,
            // stepping toward the pumpkin when it is more than 0.4 off in z.
            if (Mathf.Abs(dz) < 1.4f && me.Grounded)
            {
                if (dy > 0.6f && dy < 3.2f)
                    Jump();
                else if (dy >= 3.2f && dy < 6f && skill.Advanced && seq == Seq.None)
                    StartBlockPunchJump(Mathf.Abs(dz) > 0.4f ? Mathf.Sign(dz) : 0f, false, at.z);
            }

            // Unarmed and within 2.3 of the pumpkin at head or feet, the bot aims at it and
            // presses fire once.
            if (me.Weapon == null && (Flat(at, me.HeadPos) < 2.3f || Flat(at, me.Pos) < 2.3f))
            {
                AimAt(at);
                FireOnce();
            }

            Mode = "get the pumpkin";
            return true;
        }

        private WeaponPickUp NearestGhost()
        {
            // Flat distance decides the nearest ghost gun. Null entries are skipped, and the
            // result is null when no ghost gun remains.
            WeaponPickUp nearest = null;
            float best = float.MaxValue;
            foreach (WeaponPickUp ghost in Spooky.Ghosts)
            {
                if (ghost == null)
                    continue;
                float dist = Flat(ghost.transform.position, me.Pos);
                if (dist < best)
                {
                    best = dist;
                    nearest = ghost;
                }
            }
            return nearest;
        }

        // A ghost gun that unlocks right at the feet is picked up by hopping off and back on.
        private void GhostRetouch()
        {
            // This is a debug-only trace for Tas bots near a pickup goal, printed at most once a
            // second.
            if (TasHitLog.On && skill.Tas && goalIsPickup && hasGoal && Spooky.Ghosts.Count > 0
                && Time.time >= ghostDebugAt && Flat(goal, me.Pos) < 7f)
            {
                ghostDebugAt = Time.time + 1f;
                WeaponPickUp nearest = NearestGhost();
                Plugin.Log.LogInfo(string.Format("[ghostgun] {0} at ({1:0.0},{2:0.0}) goal ({3:0.0},{4:0.0}) route {5}/{6} move {7:0.0} seq {8} grounded {9} mode {10} gun lock {11:0.0}",
                    dev.Name, me.Pos.z, me.Pos.y, goal.z, goal.y, routeIdx, route.Count, wantMove, seq, me.Grounded, Mode,
                    nearest != null ? nearest.cantBePickledUpFor : -9f));
            }

            // Hopping is only considered while the bot heads to a pickup, is unarmed, grounded and
            // running no sequence.
            if (!goalIsPickup || me.Weapon != null || !me.Grounded || seq != Seq.None)
                return;

            foreach (WeaponPickUp ghost in Spooky.Ghosts)
            {
                // Only unlocked ghost guns within 1.3 in z and between 2.6 below and 1 above the
                // feet qualify. The first match ends the scan, and a hop happens at most every 0.7
                // s.
                if (ghost == null || ghost.cantBePickledUpFor > 0f)
                    continue;
                Vector3 to = ghost.transform.position - me.Pos;
                to.x = 0f;
                if (Mathf.Abs(to.z) > 1.3f || to.y < -2.6f || to.y > 1f)
                    continue;
                if (Time.time - ghostHopAt < 0.7f)
                    return;
                ghostHopAt = Time.time;
                Jump();
                return;
            }
        }

        private void PumpkinKeepOff()
        {
            // The hop and the dodge run on every call, before the checks that end the keep-off
            // behaviour.
            GhostRetouch();
            BulletHellDodge();
            if (pumpkinWant || self.canFly)
                return;
            WeaponPickUp pumpkin = Spooky.Pumpkin;
            if (pumpkin == null)
                return;

            Vector3 to = pumpkin.transform.position - me.Pos;
            to.x = 0f;
            float dz = Mathf.Abs(to.z);
            // above is a column up to 14 over the bot within 1.6 in z. beside is a band from 2.4
            // below to 2.6 above within 2.1 in z.
            bool above = to.y > 0.5f && to.y < 14f && dz < 1.6f;
            bool beside = to.y > -2.4f && to.y <= 2.6f && dz < 2.1f;
            if (!above && !beside)
                return;

            // away points to the far side of the pumpkin in z. When the bot is level with it, away
            // is the side of z = 0 that the bot is already on.
            float away = dz > 0.05f ? -Mathf.Sign(to.z) : (me.Pos.z > 0f ? 1f : -1f);
            // Movement is overridden only when the bot is heading toward the pumpkin or is within
            // 1.4 of it.
            if (wantMove * Mathf.Sign(to.z) > 0f || dz < 1.4f)
                wantMove = away;

            Vector3 aim = aimSet ? wantAim : me.AimDir;
            // If the aim points within 50° of the pumpkin at close range, the bot re-aims slightly
            // up and away so its aim no longer points at it.
            if (Vector3.Angle(new Vector3(0f, aim.y, aim.z), to) < 50f && dz < 2.6f)
                Aim(new Vector3(0f, 0.3f, away));

            // A goal on the pumpkin's side within 2.5 is dropped so pathing does not pull the bot
            // back in.
            if (hasGoal && Mathf.Sign(goal.z - me.Pos.z) == Mathf.Sign(to.z) && dz < 2.5f)
                hasGoal = false;

            // A Mode text of 40 or more characters is kept.
            if (Mode.Length < 40)
                Mode = "keep off the pumpkin";
        }

        private void BossThink()
        {
            // As boss the bot only flies and shoots, so ground sequences, guard flags, edge
            // braking and goals are reset on every call.
            flying = true;
            ResetSequences();
            guardBlock = guardRelease = guardDuck = guardHold = guardLift = false;
            edgeBrake = false;
            hasGoal = false;

            Fighter target = null;
            float best = float.MaxValue;
            foreach (Fighter f in World.Fighters)
            {
                if (f == me || !f.Alive || TeamPlay.Mates(me, f))
                    continue;
                // The lowest score wins. Distance costs 0.4 per unit and health 0.05 per point.
                // Holding a gun takes off 5, no line of sight adds 4, and the current Target gets
                // 1.5 off so it sticks. For example, an armed, visible fighter 10 away at 100 hp
                // scores 4 + 5 − 5 = 4. Team mates are skipped.
                float score = Flat(f.Pos, me.Pos) * 0.4f + f.Hp * 0.05f;
                if (f.HasGun)
                    score -= 5f;
                if (!World.LineClear(me.HeadPos, f.HeadPos))
                    score += 4f;
                if (f == Target)
                    score -= 1.5f;
                if (score < best)
                {
                    best = score;
                    target = f;
                }
            }
            Target = target;

            // bossSawAt marks the last time the target was in sight, and PickBossSpot raises its
            // sight bonus the longer this has been.
            if (target != null && World.LineClear(me.HeadPos, target.HeadPos))
                bossSawAt = Time.time;

            if (Time.time >= bossSpotAt || !bossHasSpot)
            {
                bossSpotAt = Time.time + 0.25f;
                PickBossSpot(target);
            }
            // With no spot found, the bot holds its own position until a later pick succeeds.
            FlyTo(bossHasSpot ? Jink(bossSpot) : me.Pos);
            if (target != null)
                BossShoot(target);

            Mode = "boss" + (target != null ? " vs P" + (target.Slot + 1).ToString() : "");

            if (TasHitLog.On && Time.time >= bossLogAt)
            {
                bossLogAt = Time.time + 1f;
                // This debug line counts living gun holders with a clear line to the boss.
                int seenBy = 0;
                foreach (Fighter f in World.Fighters)
                {
                    if (f != me && f.Alive && f.HasGun && World.LineClear(f.HeadPos, me.HeadPos))
                        seenBy++;
                }
                Plugin.Log.LogInfo(string.Format("[boss] {0} [{1}] hp {2:0} at ({3:0.0},{4:0.0}) v ({5:0.0},{6:0.0}) spot ({7:0.0},{8:0.0}) stick ({9:0.00},{10:0.00}) {11} seen by {12} gun(s), target P{13}",
                    dev.Name, skill.Name, me.Hp, me.Pos.z, me.Pos.y, me.ComVel.z, me.ComVel.y, bossSpot.z, bossSpot.y,
                    wantMove, flyY, held.Name, seenBy, target != null ? target.Slot + 1 : 0));
            }
        }

        /// <summary>
        /// Parsing uses the invariant culture, so a decimal point reads the same under any locale.
        /// A null or non-numeric input returns -1.
        /// </summary>
        private static float ParseRange(string s)
        {
            float value;
            if (s == null || !float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return -1f;
            return value;
        }

        // Scores a grid of open-air points for the boss to hover at.
        private void PickBossSpot(Fighter t)
        {
            float best = float.MinValue;
            Vector3 bestSpot = me.Pos;
            bool found = false;

            int guns = 0;
            foreach (Fighter f in World.Fighters)
            {
                if (f != me && f.Alive && f.HasGun)
                    guns++;
            }
            // A non-negative BossRange overrides the preferred distance. Otherwise the bot keeps
            // 14 from its target when any opponent has a gun, and 8 when none do.
            float range = BossRange >= 0f ? BossRange : (guns > 0 ? 14f : 8f);
            Vector3 here = me.Pos;
            here.x = 0f;
            // While Fight.counter is negative the bot gets no sight bonus, and gunners' lines of
            // fire cost more. Otherwise the bonus is 3 (with guns about) or 6, plus 2 per second
            // beyond 3 s since the target was last seen, up to +16. For example, with guns about
            // and 7 s unseen the bonus is 3 + 8 = 11.
            bool cooling = me.Fight.counter < 0f;
            float sightBonus = cooling ? 0f : (guns > 0 ? 3f : 6f) + Mathf.Clamp(Time.time - bossSawAt - 3f, 0f, 8f) * 2f;

            // The grid covers 29 columns from z −21 to 21 and 18 rows from y −11 to 14.5, which is
            // 522 points. The .01 keeps the top z end from being lost to float steps.
            for (float z = -21f; z <= 21.01f; z += 1.5f)
            {
                for (float y = -11f; y <= 15.01f; y += 1.5f)
                {
                    Vector3 s = new Vector3(0f, y, z);
                    // Points without 1.4 of open air, or within 1.5 of a hazard, are dropped. From
                    // 1.5 to 4 of a hazard, each unit closer costs 3.
                    if (!AirClear(s, 1.4f))
                        continue;
                    float hazard = World.HazardDistance(s, 0.3f);
                    if (hazard < 1.5f)
                        continue;

                    float score = 0f;
                    if (hazard < 4f)
                        score -= (4f - hazard) * 3f;
                    score -= Flat(s, here) * 0.1f;
                    RaycastHit hit;
                    // A point with no ground within 30 below costs 6.
                    if (!World.Cast(s, Vector3.down, 30f, out hit))
                        score -= 6f;
                    // Each unit off the preferred range costs 0.35, and height over the target
                    // earns 0.35 per unit, clamped to −3..8.
                    if (t != null)
                    {
                        float dist = Flat(s, t.HeadPos);
                        score -= Mathf.Abs(dist - range) * 0.35f;
                        score += Mathf.Clamp(s.y - t.Pos.y, -3f, 8f) * 0.35f;
                    }
                    foreach (Fighter f in World.Fighters)
                    {
                        if (f == me || !f.Alive)
                            continue;
                        float dz = Mathf.Abs(s.z - f.Pos.z);
                        float dy = s.y - f.Pos.y;
                        float dist = Flat(s, f.Pos);
                        // Near any living fighter the bot loses 3 per unit inside 5. Hovering in a
                        // column over them (within 3.5 in z, from 1 below to 7 above) costs 5. Gun
                        // holders make distance worth 0.25 per unit up to 20.
                        if (dist < 5f)
                            score -= (5f - dist) * 3f;
                        if (dz < 3.5f && dy > -1f && dy < 7f)
                            score -= 5f;
                        if (f.HasGun)
                            score += Mathf.Min(dist, 20f) * 0.25f;
                    }

                    // A point that cannot beat the best even with the full sight bonus is skipped
                    // before the line-of-sight casts, which are the costly checks.
                    if (score + sightBonus <= best)
                        continue;
                    if (t != null && !cooling && World.LineClear(s, t.HeadPos))
                        score += sightBonus;
                    foreach (Fighter f in World.Fighters)
                    {
                        if (f == me || !f.Alive || !f.HasGun)
                            continue;
                        float dist = Flat(s, f.HeadPos);
                        if (dist > 30f || !World.LineClear(s, f.HeadPos))
                            continue;
                        // Each gunner within 30 with a clear line takes 2.5 off (4 while cooling),
                        // plus 1.5 if closer than 8. The loop stops once the point can no longer
                        // win.
                        score -= (cooling ? 4f : 2.5f) + (dist < 8f ? 1.5f : 0f);
                        if (score <= best)
                            break;
                    }
                    if (score > best)
                    {
                        best = score;
                        bestSpot = s;
                        found = true;
                    }
                }
            }

            // bossHasSpot goes false when no grid point survives, which makes BossThink re-pick on
            // its next call.
            bossHasSpot = found;
            if (found)
                bossSpot = bestSpot;
        }

        // Wobbles the hover point so the boss is harder to hit.
        private Vector3 Jink(Vector3 spot)
        {
            // Tas bots wobble by 2.2, advanced bots by 1.2, and basic bots not at all. A
            // fixed-length offset in a random y/z direction is redrawn every 0.3–0.6 s. The plain
            // spot is used when the offset point lacks 1.2 of air or is within 2 of a hazard.
            float size = skill.Tas ? 2.2f : skill.Advanced ? 1.2f : 0f;
            if (size <= 0f)
                return spot;
            if (Time.time >= jinkAt)
            {
                jinkAt = Time.time + Random.Range(0.3f, 0.6f);
                jink = new Vector3(0f, Random.Range(-1f, 1f), Random.Range(-1f, 1f)).normalized * size;
            }
            Vector3 p = spot + jink;
            if (!AirClear(p, 1.2f) || World.HazardDistance(p, 0.3f) <= 2f)
                return spot;
            return p;
        }

        private void FlyTo(Vector3 p)
        {
            Vector3 to = p - me.Pos;
            to.x = 0f;
            Vector3 vel = me.ComVel;
            vel.x = 0f;
            // The stick steers toward the point by 0.45 per unit of offset, damped by 0.12 per
            // unit of speed, and is clamped to length 1. For example, hovering still 4 units from
            // the spot gives 1.8, clamped to 1. If the position 0.35 s ahead nears a hazard, the
            // stick also pushes against the velocity.
            Vector3 stick = to * 0.45f - vel * 0.12f;
            if (World.HazardDistance(me.Pos + vel * 0.35f, 0.3f) < 1.5f)
                stick -= vel.normalized * 1.5f;
            float len = stick.magnitude;
            if (len > 1f)
                stick /= len;
            wantMove = stick.z;
            flyY = stick.y;
        }

        private void BossShoot(Fighter t)
        {
            if (me.Weapon == null)
                return;
            WeaponInfo info = held;
            Vector3 muzzle = me.Weapon.transform.position;
            muzzle.x = 0f;
            // A weapon speed of 0.5 or less is replaced by 10. Flight time is distance over speed,
            // capped at 1.2 s. A grounded target's vertical speed is ignored. Tas bots lead fully
            // and others by 0.6. For example, at 12 away with speed 20 and a target moving 5 in z,
            // the lead is 3 or 1.8.
            float speed = info.Speed > 0.5f ? info.Speed : 10f;
            Vector3 aimAt = t.Pos;
            float flight = Mathf.Min(1.2f, Flat(aimAt, muzzle) / speed);
            Vector3 vel = t.Vel;
            if (t.Grounded)
                vel.y = 0f;
            aimAt += vel * flight * (skill.Tas ? 1f : 0.6f);
            AimAt(aimAt);

            // While Fight.counter is negative the bot still aims but does not fire.
            if (me.Fight.counter < 0f)
                return;
            // Full-auto weapons hold fire. Other weapons tap no faster than their Cd with a 0.12 s
            // floor, further gated by Gap on fireTapAt.
            if (info.FullAuto)
            {
                fireHeld = true;
            }
            else if (Time.time - bossFireTapAt > Mathf.Max(0.12f, info.Cd))
            {
                bossFireTapAt = Time.time;
                if (Gap(ref fireTapAt, 0.05f))
                    dev.TapFire();
            }
            lastActionAt = Time.time;
        }

        private static bool AirClear(Vector3 p, float r)
        {
            // The terrain overlap leaves out two layers and fills the shared airHits buffer.
            // Colliders whose InfoOf is marked Ignore do not block, and the first other collider
            // makes the point blocked.
            int count = Physics.OverlapSphereNonAlloc(p, r, airHits, World.TerrainMask & ~((1 << 26) | (1 << 27)), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = airHits[i];
                if (hit == null || World.InfoOf(hit).Ignore)
                    continue;
                // Debug only: the first blocked point near z 0, y 2 is described once per run of
                // airLogged.
                if (TasHitLog.On && !airLogged && Mathf.Abs(p.z) < 1f && Mathf.Abs(p.y - 2f) < 1f)
                {
                    airLogged = true;
                    Plugin.Log.LogInfo("[boss] air at " + p.ToString() + " blocked by " + hit.name
                        + " (root " + hit.transform.root.name
                        + ", layer " + hit.gameObject.layer.ToString()
                        + ", bounds " + hit.bounds.center.ToString()
                        + " size " + hit.bounds.size.ToString() + ")");
                }
                return false;
            }
            return true;
        }

        // Steps, jumps or ducks out of the way of shots already in the air while a boss is up.
        private void BulletHellDodge()
        {
            Fighter boss = Spooky.Boss;
            // Dodging only happens while another fighter is boss, the bot is grounded and no
            // sequence is running.
            if (boss == null || boss == me || !me.Grounded || seq != Seq.None)
                return;

            int myLayer = 1 << me.Torso.gameObject.layer;
            // The current plan is scored first, moving at 7 × MoveScale in the direction of
            // wantMove, or standing still when wantMove is small.
            float vz = Mathf.Abs(wantMove) > 0.1f ? Mathf.Sign(wantMove) * 7f * skill.MoveScale : 0f;
            float danger = Danger(vz, false, wantDuck, myLayer);
            if (danger <= 0f)
                return;

            int pick = -1;
            float best = danger;
            // Each dodge option is tried from the parallel DodgeVz, DodgeJump and DodgeDuck
            // tables. Sideways options need safe ground 2.5 ahead, and an option must cut the
            // danger by more than 0.01 to replace the plan.
            for (int i = 0; i < DodgeVz.Length; i++)
            {
                float move = DodgeVz[i] * skill.MoveScale;
                if (move != 0f && !World.SafeGround(me.Pos + new Vector3(0f, 0.5f, Mathf.Sign(move) * 2.5f), 6f))
                    continue;
                float d = Danger(move, DodgeJump[i], DodgeDuck[i], myLayer);
                if (d < best - 0.01f)
                {
                    best = d;
                    pick = i;
                }
            }
            if (pick < 0)
                return;

            hasGoal = false;
            // The chosen move is stored as a direction only, since MoveScale is applied elsewhere.
            wantMove = DodgeVz[pick] == 0f ? 0f : Mathf.Sign(DodgeVz[pick]);
            wantDuck = DodgeDuck[pick];
            if (DodgeJump[pick])
                Jump();
            Mode = "dodge bullet hell";

            if (TasHitLog.On && Time.time >= dodgeLogAt)
            {
                dodgeLogAt = Time.time + 1f;
                Plugin.Log.LogInfo(string.Format("[dodge] {0} [{1}] move {2} (danger {3:0.00} -> {4:0.00})",
                    dev.Name, skill.Name, pick, danger, best));
            }
        }

        // How much damage the flying shots would do over the next second for a given move.
        private float Danger(float vz, bool jump, bool duck, int myLayer)
        {
            Vector3 pos = me.Pos;
            pos.x = 0f;
            float danger = 0f;
            for (int n = 0; n < World.Shots.Count; n++)
            {
                Shot shot = World.Shots[n];
                // Skipped shots are the bot's own, shots whose mask misses its torso layer,
                // near-still shots, and shots too far to arrive within 0.9 s plus 4 units.
                if (shot.Shooter == self || (shot.Mask & myLayer) == 0 || shot.Speed < 0.5f)
                    continue;
                Vector3 from = shot.Pos;
                from.x = 0f;
                if ((pos - from).sqrMagnitude > Mathf.Pow(shot.Speed * 0.9f + 4f, 2f))
                    continue;
                Vector3 dir = shot.Dir;
                dir.x = 0f;
                // Each shot is stepped in 0.05 s slices up to 0.9 s, which is 18 samples.
                for (float t = 0.05f; t <= 0.9f; t += 0.05f)
                {
                    Vector3 at = from + dir * shot.Speed * t;
                    // The shot drops by GravForce × t + ½ GravAmount × t².
                    at.y -= shot.GravForce * t + 0.5f * shot.GravAmount * t * t;
                    // The bot's own movement starts after a 0.07 s reaction delay.
                    float z = pos.z + vz * Mathf.Max(0f, t - 0.07f);
                    // A jump follows 12t − 18t², which peaks 2 units up at t = 1/3.
                    float feet = pos.y + (jump ? 12f * t - 18f * t * t : 0f);
                    // The body spans from 1.1 below the feet to 0.8 above, or 0.2 below when
                    // ducking.
                    float top = feet + (duck ? -0.2f : 0.8f);
                    float bottom = feet - 1.1f;
                    float dy = at.y > top ? at.y - top : at.y < bottom ? bottom - at.y : 0f;
                    float dz = at.z - z;
                    // A shot hits when it comes within 0.55 of that span, since 0.3025 = 0.55².
                    if (dy * dy + dz * dz < 0.3025f)
                    {
                        // Earlier hits weigh more, and each shot counts once. For example, damage
                        // 20 at t = 0.25 adds 20 / 0.5 = 40. Damage under 5 still counts as 5.
                        danger += Mathf.Max(5f, shot.Damage) / (t + 0.25f);
                        break;
                    }
                }
            }
            return danger;
        }

        private static bool JugglePractice
        {
            // JuggleEnv values of "1", "surf" or "surfz" turn on practice. Outside practice, the
            // juggle logs run once the game has left the menu.
            get { return JuggleEnv == "1" || JuggleEnv == "surf" || JuggleEnv == "surfz"; }
        }
        private static bool JuggleSurf
        {
            get { return JuggleEnv == "surf" || JuggleEnv == "surfz"; }
        }
        private static bool JuggleLogs { get { return JugglePractice || !GameManager.stillInMenu; } }

        private bool Juggling()
        {
            JuggleLogTick();
            // The "bodykick" setting runs BodyKickLab on every call and claims the turn.
            if (JuggleEnv == "bodykick")
            {
                BodyKickLab();
                return true;
            }
            // Juggling needs a Tas bot outside rounds mode and network matches with empty hands,
            // and an ongoing juggle ends as soon as that no longer holds.
            if (!skill.Tas || dev.Rounds || MatchmakingHandler.IsNetworkMatch || me.Weapon != null)
            {
                if (jugOn)
                    EndJuggle("armed");
                return false;
            }

            if (!jugOn)
            {
                // The search for a body runs at most every 0.2 s in practice or 0.5 s otherwise,
                // and not during cooldown.
                if (Time.time < jugNextLook || Time.time < jugCooldownUntil)
                    return false;
                jugNextLook = Time.time + (JugglePractice ? 0.2f : 0.5f);
                if (Lobby && (World.DoorCall || Time.time < settleUntil || Target != null))
                    return false;

                // JuggleUnsafe returns a reason string or null, and a body is only searched for
                // when it returns null.
                string why = JuggleUnsafe();
                Fighter body = why == null ? FindJuggleCorpse() : null;
                if (why == null && body == null)
                    why = JugglePractice ? "no body (" + jugReject + ")" : "no body";
                if (why != null)
                {
                    if (JugglePractice && Time.time > jugWhyAt)
                    {
                        jugWhyAt = Time.time + 0.5f;
                        Plugin.Log.LogInfo("[jug] " + dev.Name + " not juggling: " + why);
                    }
                    return false;
                }

                bool afterKill = Time.time - killAt < 2.5f;
                // Outside practice a juggle starts with 20% odds, or 35% within 2.5 s of a kill,
                // times 2.5 when Performing. A miss delays the next look by 0.5 s or 1.5 s.
                if (!JugglePractice && Random.value > (afterKill ? 0.35f : 0.2f) * (Performing ? 2.5f : 1f))
                {
                    jugNextLook = Time.time + (afterKill ? 0.5f : 1.5f);
                    return false;
                }
                StartJuggle(body);
            }

            // While juggling, the stop check runs every call before DoJuggle, and true means the
            // juggle took this turn.
            string stop = JuggleStop();
            if (stop != null)
            {
                EndJuggle(stop);
                return false;
            }
            DoJuggle();
            return true;
        }

        private bool JuggleSafe()
        {
            // The check is safe when JuggleUnsafe gives no reason.
            return JuggleUnsafe() == null;
        }
    }
}
