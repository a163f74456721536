using UnityEngine;

namespace EnhancedBots
{
    partial class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// Decides whether this bot gives up a deadlocked bot-only round by walking off the nearest
        /// open ledge. Once a direction is chosen it is kept for the rest of the round, and every
        /// later call only steers it.
        /// </summary>
        bool Conceding()
        {
            var level = BotsOnlyLevel;
            // Any bot-only level of 0, no tactics skill or a rounds device clears a standing
            // concession, so it never carries over into a mode that disallows it.
            if (level == 0 || !skill.Tactics || dev.Rounds) { concedeDir = 0f; return false; }
            // A new round is a new bout: forget the last one's verdict and read again.
            if (concedeDir != 0f && concedeRound != World.FightStartAt) concedeDir = 0f;

            if (concedeDir == 0f)
            {
                // Only level 3 times the showdown, and only its first tick sets the start; later
                // calls leave showdownSince alone.
                if (level == 3 && showdownSince < 0f) showdownSince = Time.time;
                if (!StaleShowdown(level)) return false;

                // Throttle the walk: a bot that can barely make up its mind about
                // what to do should not rescan the map 50 times every second.
                if (Time.time - concedeLookAt < 2f) return false;

                // Only the lowest-hp bot backs off, so the one hurting most
                // still gets a clean finish instead of everyone fleeing at once.
                foreach (var o in World.Fighters)
                {
                    if (o == null || !o.Alive || o == me) continue;
                    // A rival with no brain cannot take part in choosing who concedes, so nobody
                    // concedes.
                    if (o.Brain == null) return false;
                    // Only one bot concedes at a time; if another already walks off, this one
                    // stays.
                    if (o.Brain.concedeDir != 0f) return false;
                    // Hp counts as tied within 0.5. The lower-hp bot concedes, and on a tie the
                    // higher slot does, so exactly one bot is chosen. With hp 40 against 40.3 the
                    // tie rule decides.
                    if (o.Hp < me.Hp - 0.5f || Mathf.Abs(me.Hp - o.Hp) <= 0.5f && o.Slot > me.Slot) return false;
                }

                // Step off the ledge whose gap sits nearest, so the first rim we
                // reach is the one we can actually walk to.
                var near = float.MaxValue;
                // Checks both lane directions, z−1 then z+1, in 0.8 steps out to 30. Each
                // direction stops at the first wall or at the first point with no safe ground
                // beneath it.
                for (var sign = -1; sign <= 1; sign += 2)
                for (var d = 1f; d < 30f; d += 0.8f)
                {
                    var p = me.Pos + new Vector3(0f, 0.5f, sign * d);
                    if (!World.LineClear(me.Pos + Vector3.up * 0.5f, p)) break;
                    if (World.SafeGround(p, 40f)) continue;
                    // The ground is gone at distance d. The nearer gap of the two sides wins, and
                    // its sign becomes concedeDir.
                    if (d < near) { near = d; concedeDir = sign; }
                    break;
                }
                // With no open edge the scan waits two seconds before it runs again.
                if (concedeDir == 0f) { concedeLookAt = Time.time; return false; } // no open edge to walk off
                // The stall timer starts now, so the bot is not flipped around at once.
                concedeMovedAt = Time.time;
                // Records the round that owns this verdict, so the next round's check can clear
                // it.
                concedeRound = World.FightStartAt;
                Stalemate.Note(me.C);
                Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] concedes the stalemate.");
            }

            // Conceding overrides any goal and the edge brake, otherwise the brake would stop the
            // walk off the ledge.
            hasGoal = false;
            edgeBrake = false;

            // Stuck on the ground for too long: try the other way, and jump in between.
            if (Mathf.Abs(me.Vel.z) > 1f || !me.Grounded) concedeMovedAt = Time.time;
            else if (Time.time - concedeMovedAt > 3f) { concedeDir = -concedeDir; concedeMovedAt = Time.time; }
            else if (Time.time - concedeMovedAt > 0.6f) Jump();

            // Returning true tells the caller this tick's movement is already decided.
            wantMove = concedeDir;
            Mode = "concede the stalemate";
            return true;
        }

        /// <summary>
        /// True for the one bot whose risk is highest on levels 1 and 2, once no damage has been
        /// dealt for 12 or 9 seconds. Equal risk goes to the lower slot. That bot turns impatient
        /// and breaks the stall.
        /// </summary>
        bool Closer
        {
            get
            {
                var level = BotsOnlyLevel;
                if (level < 1 || level > 2 || !skill.Tactics) return false;
                // LastDamageAt is shared by the whole world, so any hit anywhere resets the quiet
                // period for every bot.
                if (Time.time - World.LastDamageAt < (level == 1 ? 12f : 9f)) return false;
                foreach (var o in World.Fighters)
                {
                    if (o == null || !o.Alive || o == me || o.Brain == null) continue;
                    // Bots with no brain are left out of the comparison.
                    if (o.Brain.risk > risk || o.Brain.risk == risk && o.Slot < me.Slot) return false;
                }
                return true;
            }
        }

        // The target hp under which a finish is worth taking, and how long a
        // target may hold still before it counts as camping.
        float WinHp => 35f + risk * 30f;
        /// <summary>
        /// Bots with the Tas skill call camping after 3 seconds, all others after 6.
        /// </summary>
        float CampSeconds => skill.Tas ? 3f : 6f;

        // Classifies how the target plays: camping in one place, running off
        // after contact, or staying close without attacking.
        void UpdateRead()
        {
            // Resetting readOf forces a fresh baseline the next time a read is allowed.
            if (dev.Rounds || Lobby || !skill.Tactics || Target == null || !Target.Alive)
            {
                read = Read.None;
                readOf = null;
                return;
            }
            // Samples four times a second. A change of target skips the wait.
            if (Time.time < readSampleAt && Target == readOf) return; // the verdict does not change that fast
            readSampleAt = Time.time + 0.25f;
            var t = Target;
            var dist = Flat(t.Pos, me.Pos);
            // A new target starts every timer from now, so its earlier behaviour cannot leak into
            // the read.
            if (t != readOf)
            {
                readOf = t;
                read = Read.None;
                readAnchor = t.Pos;
                readAnchorAt = Time.time;
                readCloseAt = Time.time;
                readCloseDist = dist;
                readSeenAt = Time.time;
            }
            // The anchor follows the target once it moves more than 3 away, so only staying within
            // 3 adds up to camping.
            if (Flat(t.Pos, readAnchor) > 3f) { readAnchor = t.Pos; readAnchorAt = Time.time; }
            // A target within 4 of us is fighting, not camping.
            var camping = Time.time - readAnchorAt > CampSeconds && dist > 4f;
            // Any approach of more than 1, or being within 4, resets the closing clock.
            if (dist < readCloseDist - 1f || dist < 4f) { readCloseDist = dist; readCloseAt = Time.time; }
            // Running means the target has not closed in for 2.5 seconds and moves away from us
            // faster than 1 unit per second along the line between us.
            var opened = skill.Tas && dist >= 4f && Time.time - readCloseAt > 2.5f && Vector3.Dot(t.ComVel, (t.Pos - me.Pos).normalized) > 1f;
            // readSeenAt is set only when the target changes, so a staller must have been our
            // target for more than 5 seconds while within 12 and holding an attack counter above
            // 5.
            var prey = skill.Tas && dist < 12f && t.Fight.counter > 5f && Time.time - readSeenAt > 5f;
            // When several apply, camping wins over running, and running wins over stalling.
            var now = camping ? Read.Camping : opened ? Read.Running : prey ? Read.Stalling : Read.None;
            if (now != read && now != Read.None && TasHitLog.On)
                Plugin.Log.LogInfo("[read] " + dev.Name + " reads P" + (t.Slot + 1) + " as " + now + " (d " + dist.ToString("0.0") + ")");
            read = now;
        }

        // Returns true if the read wants the bot somewhere else this tick.
        bool AnswerRead()
        {
            var t = Target;
            if (t == null || read == Read.None) return false;
            if (read == Read.Camping)
            {
                // A camper we can walk to is handled by the usual approach.
                if (CanReach(t.Pos) && !Unreachable(t)) return false;
                // A gun can already reach a camper, so the normal attack handles it.
                if (me.HasGun) return false;
                if (me.Weapon != null)
                {
                    // A held melee weapon is worth throwing only within 14 with a clear line
                    // between heads; farther than that, the normal logic runs.
                    if (Flat(t.Pos, me.Pos) < 14f && World.LineClear(me.HeadPos, t.HeadPos)) { ThrowAt(t, false); Mode = "throw at the camper"; return true; }
                    return false;
                }
                var p = ReachablePickup();
                if (p != null) { goal = p.transform.position; hasGoal = true; goalIsPickup = true; SetMode("get ", WeaponInfo.OfIndex(p.id).Name + " for the camper"); return true; }
                // Only Tas bots wait out a camper; the rest fall back to the usual approach.
                if (!skill.Tas) return false;
                // When a finish is worth taking, let the usual attack run instead of waiting.
                if (TakeChance) return false;
                WaitOutCamper(t);
                return true;
            }
            // Without a gun, close in on a runner or staller from the middle side.
            if (me.Weapon == null || !me.HasGun)
            {
                // Drives at the target from the side that faces the map middle, so a runner is
                // pushed toward the edge and not toward safety.
                var middle = MapMiddleZ();
                // A target within 0.5 of the middle has no clear inner side, so we take the side
                // we are already on.
                var side = Mathf.Abs(t.Pos.z - middle) < 0.5f ? Mathf.Sign(me.Pos.z - t.Pos.z) : Mathf.Sign(middle - t.Pos.z);
                var inwards = t.Pos + new Vector3(0f, 0f, side * 1.6f);
                // The flank point 1.6 inward is used only when it stands on safe ground; otherwise
                // we go for the target itself.
                if (World.SafeGround(inwards + Vector3.up * 0.5f, 6f)) { goal = inwards; hasGoal = true; }
                else { goal = t.Pos; hasGoal = true; }
                AimAt(t.HeadPos);
                Mode = read == Read.Running ? "cut off the runner" : "pressure the staller";
                // Within 3 the usual melee takes over, though the goal stays set.
                return Flat(t.Pos, me.Pos) > 3f;
            }
            return false;
        }

        void WaitOutCamper(Fighter t)
        {
            // A standoff means the camper holds a gun and has a clear line to us.
            var standoff = t.HasGun && World.LineClear(t.HeadPos, me.HeadPos);
            if (standoff || Flat(t.Pos, me.Pos) > 9f)
            {
                // Under the camper's gun, or far off: take a spot near them,
                // hidden if they can shoot us.
                if (MoveToBestSpot(false, 5f, standoff)) { Mode = "wait out the camper"; return; }
            }
            hasGoal = false;
            AimAt(t.HeadPos);
            Mode = "wait out the camper";
            // No taunting under fire, in the air or next to a hazard.
            if (standoff || !me.Grounded || World.BodyHazard(me.Pos + Vector3.down * 1.1f, 0.6f) < 2f) { taunt = Taunt.None; return; }
            if (taunt != Taunt.None)
            {
                if (Time.time < tauntUntil) { DoTaunt(Time.time - tauntStart); return; }
                // A finished taunt gets a pause so a bot waiting out a camper
                // does not look like it is button-mashing.
                taunt = Taunt.None;
                // Waits 1.5 to 4 seconds, picked at random, before the next taunt.
                camperTauntAt = Time.time + Random.Range(1.5f, 4f);
            }
            // Taunts only while block force is above 0.6, so one never starts with an
            // empty block.
            if (Time.time >= camperTauntAt && me.Block.blockForce > 0.6f)
            {
                Taunt[] searching = { Taunt.PointAndLaugh, Taunt.Wave, Taunt.Floss, Taunt.Spin, Taunt.Dab, Taunt.Shadowbox };
                StartTaunt(searching[Random.Range(0, searching.Length)]);
                // Faces the camper along the lane, +1 when the camper is at equal or higher z.
                tauntFacing = t.Pos.z >= me.Pos.z ? 1f : -1f;
            }
        }

        // The middle of the safe ground along the lane.
        float MapMiddleZ()
        {
            var spots = World.NavSpots;
            // Without nav data the middle counts as z=0.
            if (spots.Length == 0) return 0f;
            var lo = float.MaxValue;
            var hi = float.MinValue;
            for (var i = 0; i < spots.Length; i++)
            {
                if (!spots[i].Safe) continue;
                lo = Mathf.Min(lo, spots[i].Pos.z);
                hi = Mathf.Max(hi, spots[i].Pos.z);
            }
            // 0 when no spot is safe.
            return lo <= hi ? (lo + hi) * 0.5f : 0f;
        }

        // The nearest pickup on safe ground that we can walk to and that is
        // not on its pickup cooldown.
        WeaponPickUp ReachablePickup()
        {
            WeaponPickUp best = null;
            var near = float.MaxValue;
            foreach (var p in World.Pickups)
            {
                // A pickup locked for more than 0.8 seconds would still be locked when we arrive.
                if (p == null || p.cantBePickledUpFor > 0.8f) continue;
                var at = p.transform.position;
                // The check point is raised 0.3 so the probe starts just above the pickup, not
                // inside the floor.
                if (!World.SafeGround(at + Vector3.up * 0.3f, 25f) || !CanReach(at)) continue;
                var d = Flat(at, me.Pos);
                if (d < near) { near = d; best = p; }
            }
            return best;
        }

        // A plain BFS over the edges that count as walking, cached per route
        // for a second.
        bool CanReach(Vector3 p)
        {
            var spots = World.NavSpots;
            var edges = World.NavEdges;
            // Missing or mismatched graph data gives true, so movement is never blocked on a
            // missing graph.
            if (spots.Length == 0 || edges.Length != spots.Length) return true; // no data is no evidence
            // The airborne search radius of 12 lets a bot in the middle of a jump still find the
            // spot it will land on.
            var from = World.SpotAt(me.Pos + Vector3.down * 1.1f, me.Grounded ? 1.5f : 12f);
            var to = World.SpotNear(p, 3f);
            // If either end cannot be snapped to the graph, the route is assumed to be open.
            if (from < 0 || to < 0) return true;
            if (from == to) return true;
            // Caches only the last from/to pair for one second; a different pair runs the search
            // again.
            if (to == reachFor && from == reachFrom && Time.time < reachAt) return reachAnswer;

            var n = spots.Length;
            // The buffers grow to the graph size and are reused afterwards; reachSeen is cleared
            // on every call.
            if (reachQueue.Length < n) { reachQueue = new int[n]; reachSeen = new bool[n]; }
            for (var i = 0; i < n; i++) reachSeen[i] = false;
            var head = 0;
            var tail = 0;
            reachQueue[tail++] = from;
            reachSeen[from] = true;
            var found = false;
            while (head < tail && !found)
            {
                var at = reachQueue[head++];
                foreach (var e in edges[at])
                {
                    // Edge kinds this bot is not allowed to use, as decided by MayUse, are treated
                    // as missing.
                    if (reachSeen[e.To] || !MayUse(e.Kind)) continue;
                    // The goal is found on reaching it, so it never needs a seen flag.
                    if (e.To == to) { found = true; break; }
                    reachSeen[e.To] = true;
                    reachQueue[tail++] = e.To;
                }
            }
            reachFor = to;
            reachFrom = from;
            reachAnswer = found;
            reachAt = Time.time + 1f;
            return found;
        }

        // Weapon strength, scaled down as the fighter loses hp.
        static float Power(Fighter f)
        {
            var w = WeaponInfo.Of(f.Weapon);
            // Keeps 35% of the strength even at 0 hp. Example: score 10 at 50 hp gives
            // 10*(0.35+0.325)=6.75.
            return w.Score * (0.35f + 0.65f * Mathf.Clamp01(f.Hp / 100f));
        }

        // Who a fighter is fighting: a bot's own target, or else a nearby foe.
        static Fighter EngagedWith(Fighter f)
        {
            // A bot's own target counts even when that target is far away or dead.
            if (f.Brain != null) return f.Brain.Target;
            // No brain: nearest wins, provided it is either in reach or squarely
            // in front. Flat distance alone treats a target 3m behind as a fight.
            Fighter best = null;
            var near = float.MaxValue;
            foreach (var o in World.Fighters)
            {
                if (o == f || !o.Alive || TeamPlay.Mates(o, f)) continue;
                var span = o.Pos - f.Pos;
                // Distance is measured in the y/z plane only, since x is flattened away.
                span.x = 0f;
                var d = span.magnitude;
                if (d > 8f) continue;
                // Beyond 2.5, the other fighter must lie within 25 degrees of where f aims.
                if (d > 2.5f && Vector3.Angle(f.AimDir, span) > 25f) continue;
                if (d < near) { near = d; best = o; }
            }
            return best;
        }

        // How long a bot holds its lane before it stops waiting and acts.
        float PatienceSeconds => GameManager.stillInMenu ? 3.5f
                                 : (skill.Expert && EnemiesAlive() >= 2 ? 7f : 4f) * patienceMul
                                   * (BotsOnlyLevel == 0 ? 1f : BotsOnlyLevel == 1 ? 0.75f : BotsOnlyLevel == 2 ? 0.5f : 0.3f);

        int EnemiesAlive()
        {
            var n = 0;
            // Counts living enemies through IsEnemy.
            foreach (var f in World.Fighters) if (IsEnemy(f)) n++;
            return n;
        }

        // Patience has a ceiling. Without one a hazard that renews itself every few
        // seconds - the usual moving laser, a spinning bar - pins every bot out of
        // its goal until the round times out with nobody scored.
        bool Impatient => Time.time - lastActionAt > PatienceSeconds || Closer;

        // Whether a finish is worth the risk: always once patience runs out or in a
        // showdown, otherwise only one on one against a weak, stunned, downed or
        // unarmed target.
        bool TakeChance
        {
            get
            {
                if (!skill.Tas || dev.Rounds || Lobby || me == null) return false;
                if (Impatient || Showdown) return true;
                var t = Target;
                // Only one on one.
                if (t == null || !t.Alive || EnemiesAlive() != 1) return false;
                // A counter below −0.5 counts as stunned and sinceFallen below 0 as downed; an
                // unarmed target is weak only while we hold a gun.
                return t.Hp <= WinHp || t.Fight.counter < -0.5f || t.Info.sinceFallen < 0f || t.Weapon == null && me.HasGun;
            }
        }

        void PickTarget()
        {
            // Never fight your own side. A target that flipped allegiance is dropped
            // immediately instead of at the next throttled retarget.
            if (Target != null && !IsEnemy(Target)) { Target = null; retargetAt = 0f; }
            // A living target is kept until the think interval runs out.
            if (Time.time < retargetAt && Target != null && Target.Alive) return;
            retargetAt = Time.time + skill.ThinkInterval;
            // Our strength is floored at 5, so an unarmed or badly hurt bot does not divide by
            // almost nothing.
            var mine = Mathf.Max(5f, Power(me));
            Fighter best = null;
            var bestScore = float.MaxValue;
            foreach (var o in World.Fighters)
            {
                if (!IsEnemy(o)) continue;
                var d = Flat(me.Pos, o.Pos);
                // Lower is better. Example: 10 away with 50 hp scores 5+3=8 before the
                // adjustments.
                var score = d * 0.5f + o.Hp * 0.06f;
                // Someone already fighting another is easier to catch off guard.
                var other = EngagedWith(o);
                if (other != null && other != me) score -= 4f;
                if (o.Hp < 35f) score -= 4f;
                // A stronger hand makes a worse target; clamped so an armed
                // enemy is never ruled out.
                score += Mathf.Clamp(Power(o) / mine, 0f, 3f) * 3f;
                if (!World.LineClear(me.HeadPos, o.HeadPos)) score += 2f;
                // A target overhead is hitting distance for nobody without a gun, and
                // chasing it spends rounds under their feet. Prefer prey on our level.
                if (o.Pos.y > me.Pos.y + 3f && !me.HasGun) score += 2f;
                // An unreachable target cannot be hurt at all, so it should almost
                // never be chosen.
                if (Unreachable(o)) score += 6f;
                // An armed enemy close by is the one to deal with first.
                if (skill.Tas && !dev.Rounds && o.Weapon != null && d < 5f) score -= 8f;
                // The current target gets a bonus of 2, which stops flip-flopping between
                // near-equal rivals.
                if (o == Target) score -= 2f;
                // Team play may favour a teammate's foe or a revenge target.
                score -= TeamTargetBonus(o);
                if (score < bestScore) { bestScore = score; best = o; }
            }
            // Logged only in team play and only when the target changes. A bonus of 5 or more is
            // labelled revenge.
            if (TasHitLog.On && best != null && best != Target && TeamPlay.Active)
            {
                var luré = TeamTargetBonus(best);
                if (luré > 0f) Plugin.Log.LogInfo("Team: P" + (me.Slot + 1) + " goes after P" + (best.Slot + 1) + (luré >= 5f ? " (revenge)" : " (helping a teammate)"));
            }
            Target = best;
        }

        /// <summary>
        /// Runs every 0.4 seconds. Fight is the default, and every early return keeps it.
        /// </summary>
        void ChooseStance()
        {
            if (Time.time < stanceAt) return;
            stanceAt = Time.time + 0.4f;
            stance = Stance.Fight;
            if (Target == null || Impatient || Showdown || !skill.Tactics) return;
            // An unarmed target close by is worth attacking before he can arm.
            if (skill.Tas && !dev.Rounds && !Target.HasGun && Flat(Target.Pos, me.Pos) < 7f) return;
            // Empty-handed against a close gunman: stay on the attack rather than
            // get shot while backing off.
            if (skill.Tas && !dev.Rounds && Target.HasGun && me.Weapon == null && Flat(Target.Pos, me.Pos) < 10f) return;
            var mine = Power(me);
            var theirs = Power(Target);
            // Count only bots that are actually fighting us right now. A Vulture bot
            // walking past is not cornering us.
            var cornered = 0;
            foreach (var f in World.Fighters)
                if (IsEnemy(f) && Flat(f.Pos, me.Pos) < 6f && EngagedWith(f) == me) cornered++;
            // Retreats when badly hurt and the target is at least 80% of our strength, or when two
            // or more enemies are fighting us up close.
            if ((me.Hp < 35f && theirs > mine * 0.8f) || cornered >= 2)
            {
                stance = Stance.Retreat;
                return;
            }

            // --- vulture: let two engaged rivals wear each other down ---
            var theirOpp = EngagedWith(Target);
            // The target counts as engaged only if its opponent is alive, within 6 of it and not
            // us.
            var engaged = theirOpp != null && theirOpp != me && theirOpp.Alive && Flat(theirOpp.Pos, Target.Pos) < 6f;
            var unopposed = cornered == 0;
            // Experts retreat sooner: below 50 hp against a stronger target.
            if (skill.Expert && !GameManager.stillInMenu && me.Hp < 50f && theirs > mine) { stance = Stance.Retreat; return; }
            if (skill.Expert && !GameManager.stillInMenu)
            {
                // Several rivals and a fight not worth chasing: stay out of it.
                var busyWithMe = EngagedWith(Target) == me && Flat(Target.Pos, me.Pos) < 5f;
                var worthChasing = mine > theirs * 1.25f || Target.Hp < 35f || engaged;
                if (EnemiesAlive() >= 2 && !busyWithMe && !worthChasing && !TakeChance) { stance = Stance.Vulture; return; }
            }
            // Vultures only while nobody is on us and both rivals are above 40 hp, so a fight
            // about to end is joined instead of watched.
            if (engaged && unopposed && Target.Hp > 40f && theirOpp.Hp > 40f && !GameManager.stillInMenu && !TakeChance)
                stance = Stance.Vulture;
        }

        // Cheap scan first, then line-of-sight traces only for the candidates
        // that could still come out on top. Rescored every 0.5s.
        bool MoveToBestSpot(bool ranged, float idealRange, bool hide = false)
        {
            // The spots are rescored every 0.5 seconds, and at once when there is no spot.
            if (Time.time >= spotAt || !hasSpot)
            {
                spotAt = Time.time + 0.5f;
                var spots = World.Spots;
                // The buffers grow to the spot count and are reused, so no garbage is made per
                // scan.
                if (spotKeys.Length < spots.Count) { spotKeys = new float[spots.Count]; spotOrder = new int[spots.Count]; }
                var kept = 0;
                for (var i = 0; i < spots.Count; i++)
                {
                    var s = spots[i];
                    if (!s.Safe) continue;
                    // Spots marked bad stay skipped until their timer runs out.
                    if (badSpots.TryGetValue(SpotKey(s.Pos), out var until) && until > Time.time) continue;
                    var cheap = ScoreSpotCheap(s, ranged, idealRange, hide);
                    if (cheap == float.MinValue) continue;
                    // A 1.5 bonus for staying put stops the bot from jittering between spots that
                    // score about the same.
                    if (hasSpot && Flat(s.Pos, spot) < 0.5f) cheap += 1.5f; // stick with the current spot
                    // Storing the negated score makes the ascending sort give best-first order.
                    spotKeys[kept] = -cheap;
                    spotOrder[kept] = i;
                    kept++;
                }
                System.Array.Sort(spotKeys, spotOrder, 0, kept);
                // The most the sight pass can add; once the cheap score trails by
                // more than that, no later spot can win.
                var sightMax = !hide && ranged && Target != null ? 6f : 0f;
                var best = float.MinValue;
                var found = false;
                var bestPos = Vector3.zero;
                for (var k = 0; k < kept; k++)
                {
                    var cheap = -spotKeys[k];
                    // Early exit: the current best can no longer be beaten by a later spot,
                    // because each later one has a lower cheap score.
                    if (found && cheap + sightMax <= best) break;
                    var s = spots[spotOrder[k]];
                    var total = cheap + ScoreSpotSight(s, ranged, hide);
                    if (total > best) { best = total; bestPos = s.Pos; found = true; }
                }
                if (!found) { hasSpot = false; return false; }
                // Progress tracking restarts only when the new spot is more than 2.5 from the old
                // one.
                if (!hasSpot || Flat(bestPos, spot) > 2.5f)
                {
                    spotProgressAt = Time.time + 3f;
                    spotProgressDist = Flat(bestPos, me.Pos);
                }
                spot = bestPos;
                hasSpot = true;
            }
            // A spot we make no headway towards is shunned for a while.
            if (Time.time > spotProgressAt)
            {
                var left = Flat(spot, me.Pos);
                // Gives up on a spot when it is still more than 1.2 away and has not closed at
                // least 1 unit in 3 seconds. The spot is shunned for 8 seconds.
                if (left > 1.2f && left > spotProgressDist - 1f)
                {
                    badSpots[SpotKey(spot)] = Time.time + 8f;
                    hasSpot = false;
                    return false;
                }
                spotProgressAt = Time.time + 3f;
                spotProgressDist = left;
            }
            goal = spot + Vector3.up * 0.5f;
            hasGoal = true;
            return true;
        }

        float ScoreSpotCheap(Spot s, bool ranged, float idealRange, bool hide)
        {
            var eye = s.Pos + Vector3.up * 1.6f;
            // Example: a spot 10 away starts at −4.5.
            var score = -Flat(s.Pos, me.Pos) * 0.45f; // commit, do not wander back and forth
            var drop = s.Pos.y - me.Pos.y;
            if (drop > 7f) return float.MinValue; // hard to recover, easy to lose the round on
            // Example: a spot 5 higher costs (5−3.5)*3=4.5; anything above 7 is ruled out.
            if (drop > 3.5f) score -= (drop - 3.5f) * 3f;
            if (!s.Stable) score -= 4f; // platform under us is getting bored of us
            // Only matters while a laser is moving.
            if (World.AnyMovingLaser && !s.LaserSafe) score -= 6f;
            // A stored hazard reading close enough to matter is measured again
            // at the body.
            var hz = s.Hazard;
            // The stored value is trusted only when it is far enough away that a hazard moving at
            // full speed could not matter.
            if (hz < 5f + World.MaxHazardSpeed) hz = World.BodyHazard(s.Pos, 0.5f);
            if (hz < 1.2f) score -= 15f;
            else if (hz < 2.5f) score -= 6f;
            if (hz < 3.5f)
            {
                // Standing in the path of a live threat is the worst version of safe.
                foreach (var o in World.Fighters)
                    if (IsEnemy(o) && Flat(o.Pos, s.Pos) < 6f) { score -= 4f; break; }
            }
            // Edges cost more with an enemy close by.
            var nearEnemy = false;
            foreach (var o in World.Fighters) if (IsEnemy(o) && Flat(o.Pos, s.Pos) < 7f) { nearEnemy = true; break; }
            // Each edge side costs 1, or 2.5 for an expert with an enemy within 7.
            var edge = skill.Expert & nearEnemy ? 2.5f : 1f;
            if (s.EdgeR) score -= edge;
            if (s.EdgeL) score -= edge;
            // Negative infinity means the map has no kill floor.
            if (!float.IsNegativeInfinity(World.KillFloorY))
                score += Mathf.Clamp((s.Pos.y - World.KillFloorY) * 0.4f, 0f, 4f); // higher above the kill floor is safer

            var t = Target;
            if (hide)
            {
                // Keep away from every enemy.
                foreach (var o in World.Fighters)
                    if (IsEnemy(o)) score += Mathf.Min(Flat(o.Pos, s.Pos), 12f) * 0.3f;
                return score;
            }
            if (t != null)
            {
                // Height over the target counts from −3 to +5, weighted by 1.2.
                score += Mathf.Clamp(s.Pos.y - t.Pos.y, -3f, 5f) * 1.2f; // prefer high ground
                var dist = Flat(eye, t.HeadPos);
                // Example: ideal range 6 at distance 9 costs 0.9 for ranged, 0.9 also for melee at
                // 0.3 times 3.
                score -= Mathf.Abs(dist - idealRange) * (ranged ? 0.35f : 0.3f);
            }
            foreach (var o in World.Fighters)
                if (IsEnemy(o) && Flat(o.Pos, s.Pos) < 2.5f) score -= 3f; // do not stack on anyone
            return score;
        }

        // The expensive half of placement: line-of-sight traces, run only for
        // candidates that can still win.
        float ScoreSpotSight(Spot s, bool ranged, bool hide)
        {
            var eye = s.Pos + Vector3.up * 1.6f;
            var score = 0f;
            if (hide)
            {
                // Being out of sight counts, most of all from gunmen.
                foreach (var o in World.Fighters)
                    if (IsEnemy(o) && World.LineClear(o.HeadPos, eye)) score -= o.HasGun ? 6f : 2f;
                return score;
            }
            var t = Target;
            // This 6 is the sightMax cap used by MoveToBestSpot; raising it without raising that
            // cap breaks the early exit.
            if (t != null && ranged) score += World.LineClear(eye, t.HeadPos) ? 6f : -3f;
            foreach (var o in World.Fighters)
                if (IsEnemy(o) && o.HasGun && o != t && World.LineClear(o.HeadPos, eye)) score -= 4f; // beware the other gunmen
            return score;
        }

        static int SpotKey(Vector3 p)
        {
            // The key is z and y at 0.5 resolution. Example: z=3.2, y=1.1 gives 6*1000+2=6002. A y
            // beyond ±250 overlaps the next z.
            return Mathf.RoundToInt(p.z * 2f) * 1000 + Mathf.RoundToInt(p.y * 2f);
        }

        void Vulture()
        {
            Mode = "wait for an opening";
            var w = held;
            // A gunner keeps at least 7 away, or farther if the weapon's best range calls for it;
            // without a gun it keeps 6 away.
            MoveToBestSpot(me.HasGun, me.HasGun ? Mathf.Max(w.BestRange, 7f) : 6f, false);
            if (me.HasGun) { ShootAt(Target, true); return; }
            AimAt(Target.HeadPos);
        }

        void Retreat()
        {
            Mode = "retreat";
            // Hides and keeps away from enemies, with 14 as the range.
            MoveToBestSpot(true, 14f, true);
            if (me.HasGun) { ShootAt(Target, true); return; }
            AimAt(Target.HeadPos);
        }

        // TAS block layer: when to raise, hold and drop the block, and where to aim it.
        void TasGuard()
        {
            // Every flag is cleared each tick; a block survives only if this pass raises it again.
            guardBlock = guardRelease = guardDuck = guardHold = guardLift = false;
            guardMode = null;
            if (!skill.Tas || dev.Rounds || me == null || !me.Alive) return;

            var bullet = new Threat();
            var salvo = new Threat();
            // Every scan writes into the same pair, so the order fixes which scan gets to update
            // each threat.
            ScanBullets(ref bullet, ref salvo);
            ScanPads(ref bullet, ref salvo);
            ScanSwings(ref bullet, ref salvo);
            ScanThrows(ref bullet, ref salvo);
            // Drop a threat the showdown resolver has waved off instead of
            // guarding for it.
            if (bullet.Any && ShowdownSlip(bullet)) bullet = new Threat();

            // Showdown: a shot about to land is parried and reported to the rally.
            if (bullet.Any && !bullet.Melee && Showdown
                && bullet.T < 0.1f && Time.time - chainLogAt > 0.12f)
            {
                chainLogAt = Time.time;
                Rally.Hit(this, bullet.Reflected);
                Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] showdown parry (bullet from "
                    + (bullet.From != null ? "P" + (bullet.From.Slot + 1) : "?") + ")");
            }

            var block = me.Block;
            var dt = Mathf.Max(0.005f, Time.deltaTime);
            var noGun = me.Weapon == null;
            // Only an empty hand with a non-negative counter that is not downed can block.
            var canBlock = noGun && me.Fight.counter >= 0f && me.Info.sinceFallen > 0f;
            var win = me.BlockClock;
            var holding = block.isBlocking;
            // The time left in a 0.3-second block window.
            var heldFor = holding ? BlockWindow - block.sinceBlockStart : 0f;

            guardThreatAny = bullet.Any;
            guardThreatMelee = bullet.Melee;
            guardImminent = bullet.Any && bullet.T < 0.12f || salvo.Any && salvo.Thrown;
            if (bullet.Any) guardThreatT = bullet.T;

            // --- a block already running is planned for the whole threat
            //     rather than for "next frame" ---
            if (bullet.Any)
            {
                var aimPoint = BlockAimFor(bullet);
                // Still charging and the threat lands inside the window: hold.
                if (holding && bullet.T < heldFor - dt * 0.5f)
                {
                    guardBlock = true;
                    guardAim = aimPoint;
                    guardMode = bullet.Melee ? "parry swing" : "parry shot";
                }
                // Fresh window, and the threat lands before it lapses.
                else if (canBlock && !holding && win + dt >= BlockCooldown && bullet.T < PressLead(bullet, dt))
                {
                    guardBlock = true;
                    guardAim = aimPoint;
                    guardMode = bullet.Melee ? "parry swing" : "parry shot";
                }
                // Cashed block, more threat coming: chain straight away.
                else if (canBlock && holding && Time.time >= guardDue)
                {
                    guardRelease = true;
                    guardMode = "re-block";
                }
                // Not stamina-ready but the threat lands after the wind-up - queue
                // the press now, or the block sits rejected until the threat is gone.
                else if (canBlock && !holding && win < BlockCooldown && bullet.T >= BlockCooldown - win)
                {
                    if (bullet.T < BlockCooldown - win + PressLead(bullet, dt))
                    {
                        guardBlock = true;
                        guardAim = aimPoint;
                        guardMode = "parry (queued)";
                    }
                }
                // Armed, and enough clock to throw the weapon away and block.
                else if (!noGun && me.Weapon != null && bullet.T > dt * 1.6f && WorthFreeingHands(bullet))
                {
                    var from = bullet.From;
                    Aim(from != null && from.Alive ? from.HeadPos - me.HeadPos : -bullet.Dir);
                    dev.TapThrow();
                    guardHold = true;
                    guardMode = "drop to parry";
                }
                else Dodge(bullet);
            }

            if (salvo.Any && salvo.Thrown) ThrowDodge(salvo);
            // Empty hand + circle still draws the shield, so dodge rather than press.
            else if (salvo.Any && !guardBlock) Dodge(salvo);

            // Keep the block up until the threat has landed, plus a couple of ticks.
            if (guardBlock && bullet.Any)
            {
                // Only ever extended, never shortened, so overlapping threats keep the block up
                // until the latest one lands.
                guardDue = Mathf.Max(guardDue, Time.time + bullet.T
                    + Time.fixedDeltaTime * 2f + 0.02f);
            }

            // Keep an early block held while the threat is still due, or while an
            // enemy is close enough to hit.
            if (!guardBlock && !guardRelease && holding && noGun
                && Time.time < guardDue && block.sinceBlockStart < BlockWindow)
            {
                guardBlock = true;
                guardAim = guardLastAim;
                guardMode = "hold parry";
            }
            if (!guardBlock && !guardRelease && holding && noGun
                && block.sinceBlockStart < BlockWindow - Time.fixedDeltaTime * 0.5f
                && ThreatNearby())
            {
                guardBlock = true;
                guardAim = guardLastAim;
                guardMode = "hold parry";
            }

            // --- aim ---
            if (guardBlock)
            {
                guardLastAim = guardAim;
                // An imminent hit keeps the aim on its own threat.
                var closing = bullet.Any && (bullet.Melee
                    || bullet.T < Time.fixedDeltaTime * 2.5f + dt);
                if (!closing && PointBlankGun(out var gun)) guardAim = gun;
                else if (!closing && CloseHitter(out var fister)) guardAim = fister;
                else if (!closing)
                {
                    // Otherwise block downwards, or against our drift while airborne.
                    var idle = me.Grounded ? Vector3.down
                             : new Vector3(0f, -0.5f, Mathf.Abs(me.Vel.z) > 1f ? -Mathf.Sign(me.Vel.z) : 0f);
                    guardAim = idle;
                }
            }

            // Nothing left to watch for: let go.
            if (!guardBlock && !guardHold && holding
                && Time.time >= guardDue && seq == 0 && !bullet.Any)
            {
                guardRelease = true;
            }
        }

        // The nearest melee enemy in reach; the block faces against its aim.
        bool CloseHitter(out Vector3 aim)
        {
            aim = Vector3.zero;
            var best = float.MaxValue;
            foreach (var o in World.Fighters)
            {
                if (!IsEnemy(o)) continue;
                if (o.HasGun) continue; // gunmen are answered by PointBlankGun
                // A stunned enemy cannot hit us, and neither can a downed one (sinceFallen ≤ 0).
                if (o.Fight.counter < -0.25f) continue;
                if (o.Info.sinceFallen <= 0f) continue;
                // A bare hand reaches 3.2; a weapon reaches its max range plus 1.5.
                var reach = o.Weapon == null ? 3.2f : WeaponInfo.Of(o.Weapon).MaxRange + 1.5f;
                var d = Flat(o.Pos, me.Pos);
                if (d > reach || d >= best) continue;
                var away = -o.AimDir;
                away.x = 0f;
                // An enemy with no aim along the lane gives no direction to block against.
                if (away.sqrMagnitude < 0.0001f) continue;
                best = d;
                aim = away.normalized;
            }
            return best < float.MaxValue;
        }

        bool PointBlankGun(out Vector3 aim)
        {
            aim = Vector3.zero;
            foreach (var o in World.Fighters)
            {
                if (!IsEnemy(o) || !o.HasGun || o.Bullets <= 0) continue;
                var muzzle = MuzzleOf(o.Weapon).position;
                var span = me.Pos - muzzle;
                span.x = 0f;
                if (span.magnitude > 4f) continue;
                var forward = o.Weapon.transform.forward;
                forward.x = 0f;
                // Only a muzzle within 4 and pointing within 30 degrees of us counts.
                if (Vector3.Angle(forward, span) > 30f) continue;

                // A gun still cooling down only counts while its trigger is held.
                if (o.Fight.counter < 0.3f && !Pads.Of(o.C).Fire) continue;
                aim = BlockAimFor(new Threat { Dir = forward.normalized, From = o });
                return true;
            }
            return false;
        }

        // A loaded gun with a clear line to us, or a ready fist close by.
        bool ThreatNearby()
        {
            foreach (var o in World.Fighters)
            {
                if (!IsEnemy(o)) continue;
                if (o.HasGun && o.Bullets > 0 && World.LineClear(o.HeadPos, me.HeadPos)) return true;
                if (!o.HasGun && o.Fight.counter >= 0f && Flat(o.Pos, me.Pos) < 3.5f) return true;
            }
            return false;
        }

        // How long before the required window the press must go in. Shots: a
        // couple of FixedUpdates in case the threat's baseline is older than
        // estimated. Melee: a full block window.
        static float PressLead(Threat t, float dt)
        {
            // Example: at 60 fps and a 0.02 fixed step, 0.02*2.5+0.02=0.07.
            return t.Melee ? 0.3f : Mathf.Max(dt, Time.fixedDeltaTime) * 2.5f + 0.02f;
        }
    }
}
