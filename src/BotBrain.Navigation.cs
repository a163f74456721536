using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using HarmonyLib;

namespace EnhancedBots
{
    // A device-driven brain: it picks a hostile, steers, aims and fires the device.
    internal partial class BotBrain : MonoBehaviour
    {
        // ------------- navigation -------------

        private void NavigateInner()
        {
            if (hasGoal)
            {
                float dz = goal.z - me.Pos.z;
                float dy = goal.y - me.Pos.y;

                // While giving up, no route is followed and no move is made. Only the guards run,
                // so it cannot walk or slide off an edge.
                if (Time.time < giveUpUntil)
                {
                    Mode = "rethink route";
                    EdgeGuard();
                    MomentumGuard();
                    return;
                }

                // Follow the planned route instead of walking straight at the goal.
                if (FollowRoute())
                {
                    Unstick();
                    EdgeGuard();
                    PunchRun(dz);
                    MomentumGuard();
                    return;
                }

                // A pickup is walked up to more closely, 0.15 against 0.5, to get within reach of
                // it.
                MoveToward(goal.z, goalIsPickup ? 0.15f : 0.5f);

                if (me.Grounded)
                {
                    float dir = Mathf.Abs(wantMove) > 0.05f ? Mathf.Sign(wantMove) : 0f;

                    // Something in the way at foot height that is not a hazard or a pickup.
                    if (dir != 0f && World.Cast(me.Pos + Vector3.up * 0.1f, new Vector3(0f, 0f, dir), 1f, out RaycastHit block)
                        && !World.IsHazard(block.collider) && block.collider.GetComponentInParent<WeaponPickUp>() == null)
                    {
                        // A second probe at 2 metres tells a low step, which a plain jump clears,
                        // from a tall one.
                        if (World.Cast(me.Pos + Vector3.up * 2f, new Vector3(0f, 0f, dir), 1f, out _))
                        {
                            // Taller than a plain jump clears, a block-jump gets over it.
                            StartBlockPunchJump(dir, false);
                        }
                        else
                        {
                            Jump();
                        }
                    }
                    else if (dy > 1.6f && Mathf.Abs(dz) < 5f)
                    {
                        // The goal is above and close: jump up to it.
                        if (dy > World.MaxJump - 0.3f)
                        {
                            StartBlockPunchJump(Mathf.Abs(dz) > 0.5f ? Mathf.Sign(dz) : 0f, false);
                        }
                        else
                        {
                            Jump();
                        }
                    }
                }
                else if (me.Info.sinceWall < 0.1f && dy > 0f)
                {
                    WallJump();
                }

                Unstick();
                EdgeGuard();
                PunchRun(dz);
                MomentumGuard();
            }
            else
            {
                EdgeGuard();
                MomentumGuard();
            }
        }

        // Keep punching while moving. A human holds fire and clips the player they run into, and
        // most of the level's pickups sit along the way.
        private void PunchRun(float dz)
        {
            // Only bare-handed, outside a sequence, and not while blocking.
            if (!skill.PunchRun || me.Weapon != null || seq != Seq.None || blockHeld) return;

            // In the lobby only with a target.
            if (Lobby && Target == null) return;

            // Nothing is gained by punching right next to the goal or while barely moving.
            if (Mathf.Abs(dz) < 2.5f || Mathf.Abs(wantMove) < 0.3f) return;

            // Don't punch off. Letting go of a run to throw a punch is what sends it over an edge.
            if (me.Grounded && me.Info.sinceJumped > 0.25f && !World.SafeGround(
                me.Pos + new Vector3(0f, 0.5f, Mathf.Sign(wantMove) * 2.2f), 6f))
                return;

            // At TAS speed a punch carries a long way, further the faster it already goes. Only
            // punch when there is ground for all of that distance.
            if (skill.Tas && !dev.Rounds)
            {
                float dir = Mathf.Sign(wantMove);
                // Only the speed already going the punch's way counts, and running the other way
                // adds nothing. The 15 is the boost the punch itself gives.
                float speed = Mathf.Max(0f, me.ComVel.z * dir) + 15f;
                // The stopping distance grows with the square of the speed. At 5 forward it is 20
                // with the boost, 20 * 20 / 70 + 1.5, about 7.2 metres of ground needed.
                float need = speed * speed / 70f + 1.5f;
                if (GroundAhead(dir, need) < need) return;
            }

            // Forward and a little up.
            Vector3 forward = new Vector3(0f, 0.15f, Mathf.Sign(wantMove));
            // Punching would turn the aim away from something it is aiming at.
            if (aimSet && Vector3.Angle(wantAim, forward) > 50f) return;

            Aim(forward);
            FireOnce();
        }

        // A human does not walk off the end of a ledge. Where the floor ends it jumps to the
        // nearest safe landing within reach, or stops.
        private void EdgeGuard()
        {
            if (!me.Grounded || Mathf.Abs(wantMove) < 0.05f || seq != Seq.None || dropping) return;

            float dir = Mathf.Sign(wantMove);

            Vector3 feet = me.Pos + new Vector3(0f, 0.5f, dir * 0.9f);
            // The probe sits just below the feet one step ahead. Any hazard closer than
            // 0.6 there makes the step count as lethal, whatever ground is found.
            bool lethal = World.BodyHazard(me.Pos + new Vector3(0f, -1.1f, dir * 0.9f), 0.5f)
                < 0.6f;

            // A step ahead with ground directly below needs no action.
            if (!lethal && World.Ground(feet, 6f, out _, out bool directly) && directly) return;

            // Heading down to a goal below: a drop onto ground within reach is fine.
            if (!lethal && hasGoal && goal.y < me.Pos.y - 2f
                && World.Ground(feet, 40f, out _, out bool far) && far) return;

            // The same gap jump failed twice here recently. Stop rather than try it again.
            if (gapFails >= 2 && gapFailDir == dir && Mathf.Abs(gapFailZ - me.Pos.z) < 2f
                && Time.time - gapFailAt < 20f)
            {
                if (Target != null && Mathf.Sign(Target.Pos.z - me.Pos.z) == dir)
                {
                    unreachable = Target;
                    unreachableUntil = Time.time + 6f;
                }
                wantMove = 0f;
                return;
            }

            float reach = skill.Tas && !dev.Rounds && me.Weapon == null ? 9f : 6.5f;
            // Landing spots are tried nearest first, so the shortest safe gap is the one taken.
            for (float gap = 1.6f; gap <= reach; gap += 0.6f)
            {
                Vector3 spot = me.Pos + new Vector3(0f, 1.2f, dir * gap);
                if (!World.SafeGround(spot, 4f)) continue;

                // Records the takeoff so a failed gap jump can be counted in gapFails.
                gapJumpAt = Time.time;      // leaving the floor ourselves
                gapJumpZ = me.Pos.z;
                gapJumpDir = dir;

                // Past the reach of a plain jump, block-jump and land a little beyond the spot.
                if (gap > 3.2f)
                {
                    StartBlockPunchJump(dir, false, spot.z + dir * 0.6f);
                }
                else
                {
                    Jump();
                }
                return;
            }

            // No landing within reach, so it stands at the edge.
            wantMove = 0f;
        }

        // Brake when sliding fast toward an edge the stick is no longer pushing at. A run does
        // not lose its momentum with the thumbstick at center.
        private void MomentumGuard()
        {
            if (seq != Seq.None || dropping) return;

            float vz = me.Vel.z;
            if (Mathf.Abs(vz) < 3.5f) return;

            // Only on the ground, and not right after a jump.
            if (!me.Grounded || me.Info.sinceJumped < 0.6f) return;

            float toward = Mathf.Sign(vz);
            // Still pushing along the slide, that is where it means to go.
            if (wantMove * toward > 0.3f) return;
            // Already pushing hard the other way.
            if (wantMove * toward < -0.5f) return;

            // Sliding toward a goal below is fine.
            if (hasGoal && goal.y < me.Pos.y - 2f && Mathf.Sign(goal.z - me.Pos.z) == toward) return;

            // Look further ahead the faster it goes.
            float ahead = Mathf.Min(4f, Mathf.Abs(vz) * 0.3f + 0.6f);
            // The small 0.01 slack keeps the last step from being skipped by float rounding.
            for (float g = 0.6f; g <= ahead + 0.01f; g += 0.6f)
            {
                if (World.SafeGround(me.Pos + new Vector3(0f, 0.5f, toward * g), 6f)) continue;

                // The brake is a full push the other way, not just letting go.
                wantMove = -toward;
                Mode = "brake";
                return;
            }
        }

        private bool Unreachable(Fighter f) { return f != null && f == unreachable && Time.time < unreachableUntil; }

        // Nothing should be able to circle a bot forever. If the position is not updating and the
        // goal is not getting closer, stop being clever.
        private void Unstick()
        {
            if (Time.time < stuckCheckAt) return;

            float dist = Flat(goal, me.Pos);

            // Only while it is still the same goal. A new goal is not being stuck.
            bool sameGoal = Flat(goal, stuckGoal) < 2f;

            // Stuck means still pushing, not yet there, still the same goal, and neither the
            // position nor the goal distance changed by 0.3 since the last check.
            if (Mathf.Abs(wantMove) > 0.5f && dist > 0.8f && sameGoal
                && Mathf.Abs(me.Pos.z - stuckFrom.z) < 0.3f
                && stuckGoalDist - dist < 0.3f)
            {
                if (me.Grounded) Jump();
                // Three stuck checks in a row, 0.8 seconds apart, so about 2.4 seconds. A good
                // check takes one off the count rather than clearing it.
                if (++stuckCount >= 3)
                {
                    stuckCount = 0;

                    // Pause and rethink for a moment.
                    giveUpUntil = Time.time + 2f;

                    // Mark the vantage point it was sent to as bad for a while, or else the goal.
                    if (hasSpot && Flat(goal, spot + Vector3.up * 0.5f) < 0.8f)
                    {
                        badSpots[SpotKey(spot)] = Time.time + 10f;
                    }
                    else
                    {
                        badSpots[SpotKey(goal)] = Time.time + 10f;
                    }
                    if (Target != null && Flat(goal, Target.Pos) < 2f)
                    {
                        unreachable = Target;
                        unreachableUntil = Time.time + 5f;
                        retargetAt = 0f;
                    }
                    hasSpot = false;
                    // A zero planAt makes the next FollowRoute replan at once.
                    planAt = 0f;
                }
            }
            else if (stuckCount > 0)
            {
                stuckCount--;
            }
            // These are refreshed on every check, stuck or not, so each check compares against the
            // one before.
            stuckFrom = me.Pos;
            stuckGoal = goal;
            stuckGoalDist = dist;
            stuckCheckAt = Time.time + 0.8f;
        }

        // The one hazard a player always notices, because one touch is a dead round.
        private void AvoidBombs()
        {
            foreach (Vector3 b in World.Bombs)
            {
                float d = Flat(b, me.Pos);
                // Only the first bomb within 6 metres is handled each call, in World.Bombs order.
                if (d > 6f) continue;

                hasGoal = false;
                float away = Mathf.Sign(me.Pos.z - b.z);
                if (World.SafeGround(me.Pos + new Vector3(0f, 0.5f, away * 1.5f), 6f)) wantMove = away;
                else
                {
                    // Cornered, with no ground to back away onto.
                    wantMove = 0f;

                    // Jump over the bomb to the far side if there is ground there.
                    float back = b.z - away * 3f;
                    if (me.Grounded && d > 2f && World.SafeGround(new Vector3(0f, me.Pos.y + 0.5f, back), 6f))
                        StartBlockPunchJump(-away, false, back);
                }
                // Jumps when it is closer than 3.5 whether or not it could back away.
                if (me.Grounded && d < 3.5f) Jump();
                Mode = "flee bomb";
                return;
            }
        }

        // The distance to the closest hostile.
        private float NearestEnemyDistance()
        {
            float best = float.MaxValue;
            foreach (Fighter f in World.Fighters)
                if (IsEnemy(f)) best = Mathf.Min(best, Flat(f.Pos, me.Pos));
            // float.MaxValue when there are no hostiles.
            return best;
        }

        private WeaponPickUp NearestPickup(float within)
        {
            WeaponPickUp best = null;
            // Only pickups strictly closer than the limit count, and null entries for destroyed
            // pickups are skipped.
            float bd = within;
            foreach (WeaponPickUp p in World.Pickups)
            {
                if (p == null) continue;
                float d = Flat(p.transform.position, me.Pos);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        // A held weapon rules both out.
        private bool CanBigJump { get { return skill.Advanced && me.Weapon == null; } }
        private bool CanTasJump { get { return skill.Tas && !dev.Rounds && me.Weapon == null; } }

        private bool MayUse(Move k)
        {
            if (k == Move.TasJump) return CanTasJump;
            if (k == Move.BigJump) return CanBigJump;
            // Everything else is always allowed.
            return true;
        }

        // The room network, followed one waypoint at a time, straight at it. A leg that takes too
        // long bans its link and starts a replan rather than letting the bot run at a void.
        private bool FollowRoute()
        {
            // Cleared on every call, so the edge guards stand aside only during frames on a drop
            // leg.
            dropping = false;
            if (World.NavSpots.Length == 0) return false;

            if (Time.time >= planAt || Flat(goal, plannedFor) > 1.5f
                || Mathf.Abs(goal.y - plannedFor.y) > 1.5f) Plan();

            if (routeIdx >= route.Count) return false;

            Waypoint s = route[routeIdx];
            // The feet, below the body's centre.
            Vector3 foot = me.Pos + Vector3.down * 1.1f;
            float zGap = s.Pos.z - me.Pos.z;
            float yGap = s.Pos.y - foot.y;

            // Arrived at this one.
            if (Mathf.Abs(zGap) < 0.45f && yGap > -1f && yGap < 0.9f && me.Grounded)
            {
                routeIdx++;
                legStart = Time.time;
                legFrom = s.Pos;
                // The next waypoint is only handled on the next call, so arriving at one takes no
                // steering this frame.
                return routeIdx < route.Count;
            }

            // This leg is taking too long: ban the link and replan.
            if (Time.time - legStart > 2.5f + Flat(legFrom, s.Pos) * 0.4f)
            {
                badLinks[LinkKey(legFrom, s.Pos)] = Time.time + 12f;
                planAt = 0f;
                legStart = Time.time;
                Mode = "replan";
                return false;
            }

            MoveToward(s.Pos.z, 0.1f);

            if (s.Kind == Move.Drop)
            {
                // Let the drop happen, the edge guards stand aside.
                dropping = true;
            }
            else if (s.Kind == Move.Jump || s.Kind == Move.BigJump || s.Kind == Move.TasJump)
            {
                if (me.Grounded)
                {
                    // A jump is only used where the link needed one.
                    bool risingAhead = yGap > 0.6f;
                    bool wallAhead = World.Cast(me.Pos + Vector3.up * 0.1f,
                        new Vector3(0f, 0f, Mathf.Sign(zGap)), 0.9f, out _);

                    // The floor ends just ahead.
                    bool dropAhead = !World.SafeGround(
                        me.Pos + new Vector3(0f, 0.5f, Mathf.Sign(zGap) * 0.9f), 3f);

                    // Jump at a rise that is close, walled or over a gap, or when the floor ends.
                    if ((risingAhead && (Mathf.Abs(zGap) < 1.3f || wallAhead || dropAhead))
                        || (!risingAhead && dropAhead))
                    {
                        // A jump link becomes a block-jump when it is a big-jump or TAS link, or
                        // for an advanced bot when the rise or gap is near the plain jump's limit.
                        if (s.Kind != Move.Jump || (skill.Advanced && ((risingAhead && yGap > World.MaxJump - 0.3f)
                            || Mathf.Abs(zGap) > World.MaxGap - 0.4f)))
                        {
                            // A block-jump aimed at the waypoint.
                            StartBlockPunchJump(Mathf.Sign(zGap), false, s.Pos.z);
                        }
                        else
                        {
                            Jump();
                        }
                    }
                }
                else if (yGap > 0.5f && me.Info.sinceWall < 0.1f)
                {
                    WallJump();
                }
            }
            return true;
        }

        // A* over the surface graph, leaving out moves the bot may not use and links that were
        // banned recently.
        private void Plan()
        {
            planAt = Time.time + 0.5f;
            plannedFor = goal;

            // The waypoint it was heading for, so the leg timer can carry over.
            bool hadRoute = routeIdx < route.Count;
            // The position is read before route.Clear below, which would otherwise lose it.
            Vector3 was = hadRoute ? route[routeIdx].Pos : Vector3.zero;
            float keepStart = legStart;

            route.Clear();
            routeIdx = 0;
            legStart = Time.time;

            // Where the first leg starts from.
            legFrom = me.Pos + Vector3.down * 1.1f;

            Spot[] spots = World.NavSpots;
            List<NavEdge>[] edges = World.NavEdges;

            // Edges that do not match the spots are unusable.
            if (edges.Length != spots.Length) return;

            // Where we are now.
            int start = World.SpotAt(me.Pos + Vector3.down * 1.1f, me.Grounded ? 1.5f : 12f);
            // A start at or next to the goal needs no route. The route stays empty and steering
            // goes straight at the goal.
            int wants = World.SpotNear(goal, 3f);
            if (start < 0 || wants < 0 || start == wants) return;

            int n = spots.Length;

            // Buffers are grown once and reused rather than reallocated on every plan.
            if (planG.Length < n)
            {
                planG = new float[n]; planCame = new int[n];
                planKind = new Move[n]; planClosed = new bool[n];
            }
            float[] g = planG; int[] came = planCame;
            Move[] kindTo = planKind; bool[] closed = planClosed;
            List<int> open = planOpen;
            open.Clear();
            for (int i = 0; i < n; i++) { g[i] = float.MaxValue; came[i] = -1; closed[i] = false; }

            g[start] = 0f;
            open.Add(start);

            // A link that proved impossible is not offered until its ban passes.
            float now = Time.time;

            while (open.Count > 0)
            {
                // Cheapest first, with the distance to the goal as the heuristic.
                int bi = 0;
                float bf = float.MaxValue;
                for (int i = 0; i < open.Count; i++)
                {
                    int node = open[i];
                    Spot s = spots[node];
                    // y counts for half as much as z in the estimate, which makes routes with
                    // height changes look cheaper.
                    float f = g[node] + Mathf.Abs(s.Pos.z - spots[wants].Pos.z) + Mathf.Abs(s.Pos.y - spots[wants].Pos.y) * 0.5f;
                    if (f < bf) { bf = f; bi = i; }
                }
                int cur = open[bi];
                open.RemoveAt(bi);

                // Stops as soon as the goal is taken from the open list, so a cheaper path found
                // after that is never looked at.
                if (cur == wants) break;
                // A node can sit in the open list more than once when a cheaper cost is found for
                // it. Only its first removal gets expanded.
                if (closed[cur]) continue;
                closed[cur] = true;

                foreach (NavEdge e in edges[cur])
                {
                    if (closed[e.To]) continue;
                    if (!MayUse(e.Kind)) continue;
                    if (badLinks.TryGetValue(LinkKey(spots[cur].Pos, spots[e.To].Pos), out float banned)
                        && banned > now) continue;

                    // An unstable spot costs 2 more, so an equal route over stable ground wins.
                    float step = e.Cost + (spots[e.To].Stable ? 0f : 2f);
                    float ng = g[cur] + step;
                    if (ng >= g[e.To]) continue;

                    g[e.To] = ng;
                    came[e.To] = cur;
                    kindTo[e.To] = e.Kind;
                    open.Add(e.To);
                }
            }

            // No path was found, and the route stays empty, so FollowRoute returns false and falls
            // back to steering straight at the goal.
            if (came[wants] < 0) return;

            List<Waypoint> rev = planRev;
            rev.Clear();
            // The count cap stops the walk back if the came-from chain ever loops.
            for (int i = wants; i != start && i >= 0 && rev.Count <= n; i = came[i])
                rev.Add(new Waypoint { Pos = spots[i].Pos, Kind = kindTo[i] });
            // Collected from the goal back, added from the start on.
            for (int i = rev.Count - 1; i >= 0; i--) route.Add(rev[i]);

            // Keep the leg timer when the first waypoint is the one it was already heading for,
            // so replanning over and over does not hide that it is stuck.
            legFrom = spots[start].Pos;
            if (hadRoute && route.Count > 0 && (route[0].Pos - was).sqrMagnitude < 0.01f)
                legStart = keepStart;

            // The whole ban table is dropped at once past 200 entries, live bans included, to keep
            // it from growing without end.
            if (badLinks.Count > 200) badLinks.Clear();
        }

        // A key for the link between two points, from their rounded z and y.
        private static long LinkKey(Vector3 a, Vector3 b)
        {
            // Rounded to half a metre, so two points within a quarter metre of each other share a
            // key.
            long s = Mathf.RoundToInt(a.z * 2f) * 4096L + Mathf.RoundToInt(a.y * 2f);
            long d = Mathf.RoundToInt(b.z * 2f) * 4096L + Mathf.RoundToInt(b.y * 2f);
            // y takes up the low 12 bits and z the bits above, so one point fits in 24 bits and
            // the second is packed below it. The key keeps its direction, so a to b is a different
            // link from b to a.
            return s * 16777216L + d;
        }

        // Kick off a wall. Rate-limited, and given up once it stops gaining height, unless
        // desperate.
        private void WallJump(bool desperate = false)
        {
            if (Time.time - wallJumpAt < (desperate ? 0.2f : 0.35f)) return;

            // The height is taken at the first kick of a chain. ResetWallJumps clears the chain on
            // landing.
            if (wallJumps == 0) wallJumpStartY = me.Pos.y;

            // Five in a row at most, and not a third one without a metre gained.
            if (!desperate && (wallJumps >= 5 || (wallJumps >= 2 && me.Pos.y < wallJumpStartY + 1f))) return;

            wallJumps++;
            wallJumpAt = Time.time;

            // The wall normal points away from the wall, so the TAS kick lands 0.8 out from it.
            float side = Mathf.Abs(me.Info.wallNormal.z) > 0.1f ? Mathf.Sign(me.Info.wallNormal.z) : 0f;

            if (CanTasJump && side != 0f)
            {
                StartBlockPunchJump(0f, true, me.Pos.z + side * 0.8f);
                return;
            }
            if (CanBigJump)
            {
                StartBlockPunchJump(side, true);
                return;
            }
            Jump();
        }

        // Landing resets the wall-jump count.
        private void ResetWallJumps()
        {
            // Only in the frame of landing, when sinceGrounded is still zero or less.
            if (me.Grounded && me.Info.sinceGrounded <= 0f) wallJumps = 0;
        }

        // A personality, picked once and then stuck with. Without this every bot on the same
        // floor plays the same game as the others.
        private void RollPersonality()
        {
            float spread = this.skill == Skill.Easy ? 0.2f : 0.5f;
            float r = UnityEngine.Random.value;
            // Squaring the roll leans toward its low end, so low patience is more common than
            // high.
            r = r * r;
            patienceMul = Mathf.Lerp(1f - spread * 1.3f, 1f + spread * 0.6f, r);

            // How willing it is to take a long-odds attempt.
            risk = UnityEngine.Random.value < 0.2f ? UnityEngine.Random.Range(0.05f, 0.3f)
                 : UnityEngine.Random.value < 0.3f ? UnityEngine.Random.Range(0.85f, 1f)
                 : UnityEngine.Random.Range(0.25f, 0.9f);

            // Pride makes it less likely to slip in a showdown.
            pride = UnityEngine.Random.Range(0f, 1f);

            Plugin.Log.LogInfo($"{dev.Name} [{skill.Name}] personality: patience x{patienceMul:0.00}, risk {risk:0.00}, pride {pride:0.00}");
        }

        // Whether to slip up against this threat in a showdown. Against melee the chance grows
        // the longer the showdown runs, against a bot lining up its showtime shot it is fixed.
        // Pride lowers both.
        private bool ShowdownSlip(Threat t)
        {
            if (!Showdown)
            {
                // Resetting this also restarts the showdown clock that ShowtimeSetup and
                // StaleShowdown read.
                showdownSince = -1f;
                return false;
            }
            if (showdownSince < 0f) showdownSince = Time.time;

            if (t.From == null || t.From.Brain == null) return false;

            bool showtimeShot = !t.Melee && t.From.Brain.Showtime;
            if (!t.Melee && !showtimeShot) return false;

            // Rolled again only after a quiet spell, so a run of threats shares one decision.
            if (Time.time - slipRolledAt > 0.35f)
            {
                // Pride from 0 to 1 scales the chance by 1.3 down to 0.7. A showtime shot gives
                // 0.78 to 0.42. Melee starts at 0.2, gains 0.03 a second, and stops growing at
                // 0.75 before the pride factor.
                float chance = showtimeShot
                    ? ShowtimeSlip * (1.3f - pride * 0.6f)
                    : Mathf.Min(0.75f, 0.2f + (Time.time - showdownSince) * 0.03f) * (1.3f - pride * 0.6f);
                slipping = UnityEngine.Random.value < chance;
            }
            // Every threat pushes the quiet spell back, so a steady stream of threats keeps the
            // first roll.
            slipRolledAt = Time.time;
            return slipping;
        }

        // Whether to take a risky move now: always when impatient or in a showdown, up close to
        // another bot, and otherwise on a roll.
        private bool Gambling
        {
            get
            {
                if (Impatient || Showdown) return true;
                Fighter t = Target;
                // Up close to a bot, or to anyone while the bots-only round is on, and with no
                // action for a second.
                if (t != null && (t.Brain != null || Performing) && Flat(t.Pos, me.Pos) < 3.5f
                    && Time.time - lastActionAt > 1f) return true;

                if (Time.time >= gambleRollAt)
                {
                    gambleRollAt = Time.time + UnityEngine.Random.Range(0.8f, 1.6f);

                    // Riskier bots, and rounds with only bots left, gamble more.
                    if (UnityEngine.Random.value < 0.35f + risk * 0.5f + BotsOnlyLevel * 0.15f)
                        gambleUntil = Time.time + UnityEngine.Random.Range(0.5f, 1f);
                }
                return Time.time < gambleUntil;
            }
        }

        // How far a round with only bots left has come: 1 with four alive, 2 with three, 3 (the
        // showdown) with two. 0 when a human is still in it.
        private int BotsOnlyLevel
        {
            get
            {
                // Cached for the frame, since several properties read it many times each frame.
                if (botsOnlyFrame == Time.frameCount) return botsOnly;
                botsOnlyFrame = Time.frameCount;

                botsOnly = 0;
                if (dev.Rounds || Lobby || GameManager.stillInMenu || me == null || !me.Alive) return 0;

                int alive = 0;
                foreach (Fighter f in World.Fighters)
                {
                    if (f == null || !f.Alive) continue;
                    if (f.Brain == null) return 0; // someone human is playing, keep it honest
                    alive++;
                }
                // With 2 alive this gives 3, with 3 gives 2, and with 4 gives 1. Five or more, or
                // one alone, gives 0.
                botsOnly = alive >= 2 && alive <= 4 ? 5 - alive : 0;
                return botsOnly;
            }
        }

        private bool Showdown { get { return BotsOnlyLevel == 3; } }
        private bool Performing { get { return BotsOnlyLevel > 0; } }

        // ------------- tricks -------------

        // A showdown flourish between TAS bots: shoot the unarmed target once, then get rid of
        // the gun.
        private bool ShowdownTrick()
        {
            if (sdPhase == 1)
            {
                // The gun is gone or 0.4 seconds have passed, so the phase is dropped without a
                // throw.
                if (me.Weapon == null || UnityEngine.Time.time - sdAt > 0.4f)
                {
                    sdPhase = 0;
                    return false;
                }
                // For the first 40 ms after the shot, the gun is kept and true is returned,
                // holding the phase.
                if (UnityEngine.Time.time - sdAt < 0.04f) return true; // let the shot resolve before dropping the gun

                // Away from the target in a rally, up in the air, or at the target.
                Fighter t = Target;
                UnityEngine.Vector3 toss = rallyThrow && t != null
                    ? new UnityEngine.Vector3(0f, 0.6f, -UnityEngine.Mathf.Sign(t.Pos.z - me.Pos.z))
                    : sdTossUp || t == null
                        ? new UnityEngine.Vector3(0f, 1f, 0.15f * UnityEngine.Mathf.Sign(me.Pos.z))
                        : t.Pos - me.HeadPos;
                Aim(toss);
                // The aim is compared with x left out, so only the z and y of the toss need to
                // match.
                if (UnityEngine.Vector3.Angle(me.AimDir, new UnityEngine.Vector3(0f, toss.y, toss.z)) < 12f)
                {
                    Throw();
                    sdPhase = 0;
                    lastActionAt = UnityEngine.Time.time;
                }
                Mode = "trick: drop the gun";
                return true;
            }

            if (!Showdown || !skill.Tas || dev.Rounds || UnityEngine.Time.time < sdNext) return false;

            Fighter f = Target;
            // Only at an unarmed bot, with a loaded gun that is not explosive, from the ground.
            if (f == null || f.Brain == null || f.Weapon != null || !me.HasGun || me.Bullets <= 0 || held.Explosive || !me.Grounded) return false;
            // An arsenal gun only counts in its shot kit and when not charged.
            if (held.IsArsenal && (held.Kit != ArsenalKit.Shot || held.Charged)) return false;

            float dist = Flat(me.HeadPos, f.HeadPos);

            // Not across the whole map, not at point blank, with a clear line and the gun ready.
            if (dist < 4f || dist > 16f || !World.LineClear(me.HeadPos, f.HeadPos)
                || held.Cd - me.Fight.counter > 0f) return false;

            AimAt(f.HeadPos);
            Mode = "trick: shot";

            // Fire only once the aim is on the head.
            if (UnityEngine.Vector3.Angle(me.AimDir, f.HeadPos - me.HeadPos) > 4f)
            {
                // Give up for a while when lining it up takes too long.
                if (UnityEngine.Time.time - sdAimFrom > 0.6f)
                {
                    sdAimFrom = UnityEngine.Time.time;
                }
                else if (UnityEngine.Time.time - sdAimFrom > 0.5f)
                {
                    sdNext = UnityEngine.Time.time + 2f;
                    return false;
                }
                return true;
            }

            dev.TapFire();
            sdPhase = 1;
            sdAt = UnityEngine.Time.time;
            sdTossUp = UnityEngine.Random.value < 0.55f;
            rallyThrow = RallyShowdown;
            Plugin.Log.LogInfo($"{dev.Name} [{skill.Name}] showdown trick: shoot P{f.Slot + 1}, then {(rallyThrow ? "throw away" : sdTossUp ? "toss up" : "throw")} the gun");
            sdNext = UnityEngine.Time.time + (RallyShowdown ? UnityEngine.Random.Range(0.3f, 0.8f) : UnityEngine.Random.Range(0.8f, 2f));
            lastActionAt = UnityEngine.Time.time;
            return true;
        }

        // Whether a TAS bot may show off on the last enemy left: the shot has to be able to kill,
        // and it has to be standing somewhere safe.
        private bool FlashyFinish(Fighter t, WeaponInfo w)
        {
            if (!skill.Tas || dev.Rounds || Lobby || GameManager.stillInMenu || t == null || (w.Explosive && !Showtime)) return false;
            if (EnemiesAlive() != 1) return false;

            // Damage is scaled to the match's HP setting, so with 200 HP a hit counts half. Max
            // keeps a zero setting from dividing by zero.
            float scale = 100f / Mathf.Max(1, OptionsHolder.HP) * HitScale(t);
            // An explosive skips the damage check, and the first check allows it only at showtime.
            if (!w.Explosive && w.Damage * t.HeadMult * scale < t.Hp) return false;

            // Not while that enemy is the armed threat, unless in a showdown.
            if (t.HasGun && ArmedThreat() == t && !Showdown) return false;

            return World.SafeGround(me.Pos + Vector3.up * 0.5f, 6f)
                && !DangerBehind(me.Pos, 1f) && !DangerBehind(me.Pos, -1f);
        }

        // Late in a showdown between TAS bots, with a gun that kills with one head hit: back off
        // to long range before shooting. Given up after a while, or when there is no ground.
        private bool ShowtimeSetup(Fighter t, WeaponInfo w, float dist, bool los)
        {
            Showtime = false;
            if (!Showdown || !skill.Tas || dev.Rounds || t == null || t.Brain == null || !t.Brain.skill.Tas)
            {
                showtimeFrom = -1f;
                return false;
            }
            if (Time.time < showtimeOffUntil || !me.HasGun || me.Bullets <= 0 || w.Melee || w.Charged
                || w.Use != WeaponInfo.Usage.Normal || w.MaxRange < ShowtimeRange + 2f)
            {
                return false;
            }

            if (!w.Explosive)
            {
                float scale = 100f / Mathf.Max(1, OptionsHolder.HP) * HitScale(t);
                if (w.Damage * t.HeadMult * scale < t.Hp) return false;
            }

            // The setup only starts after six seconds of showdown.
            if (showdownSince < 0f || Time.time - showdownSince < ShowtimeAfter) return false;

            if (showtimeFrom < 0f)
            {
                showtimeFrom = Time.time;
                Plugin.Log.LogInfo($"{dev.Name} [{skill.Name}] showtime: lining up a top-tier kill on P{t.Slot + 1} with {w.Name}");
            }
            // After 7 seconds of trying it gives up for 10 seconds.
            if (Time.time - showtimeFrom > ShowtimeGiveUp)
            {
                showtimeFrom = -1f;
                showtimeOffUntil = Time.time + 10f;
                return false;
            }

            Showtime = true;
            // Showtime stays true once in range, so the setup counts as on while the normal shot
            // logic fires.
            if (dist >= ShowtimeRange) return false;

            float away = Mathf.Sign(me.Pos.z - t.Pos.z);
            Vector3 spot = me.Pos + new Vector3(0f, 0f, away * 3f);
            if (!World.SafeGround(spot + Vector3.up, 6f))
            {
                Showtime = false;
                showtimeOffUntil = Time.time + 10f;
                return false;
            }

            goal = spot;
            hasGoal = true;
            if (Target != null) ShootAt(t, false);
            Mode = "showtime: back off";
            return true;
        }

        // Rolled once per fight, and either bot's roll counts for both.
        private bool RallyShowdown
        {
            get
            {
                if (!Showdown || !skill.Tas || dev.Rounds) return false;
                Fighter f = Target;
                if (f == null || f.Brain == null || !f.Brain.skill.Tas) return false;

                // Rolled again only when a new fight starts. FightStartAt is used as the fight's
                // key.
                if (rallyRolledFor != World.FightStartAt)
                {
                    rallyRolledFor = World.FightStartAt;
                    rallyShowdown = UnityEngine.Random.value < RallyChance;
                    if (rallyShowdown) Plugin.Log.LogInfo($"{dev.Name} [{skill.Name}] rally showdown.");
                }
                // The other bot's roll only counts if it was made for this same fight.
                return rallyShowdown || (f.Brain.rallyShowdown && f.Brain.rallyRolledFor == World.FightStartAt);
            }
        }

        // In a rally an unarmed bot holds still and faces its target while the gun comes over.
        private bool RallyHold()
        {
            if (!Rally.Live || !RallyShowdown || me.Weapon != null || !me.Grounded) return false;
            Fighter f = Target;
            if (f == null) return false;

            hasGoal = false;
            wantMove = 0f;
            if (!guardBlock) AimAt(f.HeadPos);
            Mode = "rally";
            return true;
        }

        // Whether a kill is still on the way: someone alive holds a loaded gun or has a pickup
        // within reach.
        internal static bool KillComing()
        {
            foreach (Fighter f in World.Fighters)
            {
                if (f == null || !f.Alive) continue;
                if (f.HasGun && f.Bullets > 0) return true;
                foreach (WeaponPickUp p in World.Pickups)
                    if (p != null && Flat(p.transform.position, f.Pos) < 12f) return true;
            }
            return false;
        }

        // Nothing has moved and nothing has hurt anyone for a while.
        private bool StaleShowdown(int lvl)
        {
            // Starts the showdown clock when nothing else has set it yet.
            if (lvl == 3 && showdownSince < 0f) showdownSince = Time.time;
            // A gun in hand or a pickup nearby adds 10 seconds to every limit, and 15 to the hard
            // cap.
            float extra = KillComing() ? 10f : 0f;
            bool stale = lvl == 3
                ? Time.time - showdownSince >= 15f + extra && Time.time - World.LastDamageAt >= 15f + extra
                : Time.time - World.LastDamageAt >= 18f + extra;
            // A hard cap on the whole fight.
            stale = stale || Time.time - World.FightStartAt >= 45f + extra * 1.5f;

            // Logged once per fight when only the extra time is keeping the round going.
            if (TasHitLog.On && extra > 0f && !stale && extLoggedFor != World.FightStartAt)
            {
                bool staleWithout = lvl == 3
                    ? Time.time - showdownSince >= 15f && Time.time - World.LastDamageAt >= 15f
                    : Time.time - World.LastDamageAt >= 18f;
                if (staleWithout || Time.time - World.FightStartAt >= 45f)
                {
                    extLoggedFor = World.FightStartAt;
                    Plugin.Log.LogInfo("STALE wait: a gun is close, waiting longer");
                }
            }
            return stale;
        }
    }
}
