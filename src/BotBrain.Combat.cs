/*
 * Runs a bot's fighting decisions: Ranged chooses between cover, backing off, shooting breakable
 * ground or a crate, repositioning, closing in and shooting, and Melee chooses between disarming,
 * dodging, spacing, edge play, punishing, style-led approaches and swinging. Neither moves the
 * body directly; they set shared fields such as goal/hasGoal, wantDuck, wantMove, fireHeld and
 * Mode, and most branches return once they have set Mode. ShootAt aims through LeadPoint, which
 * repeats Ballistic with TargetFall's estimate of the target's fall, and then allows firing only
 * when cooldown, clear path, range and angle tolerance all agree. Timestamps such as lastSightAt,
 * shotAt, drawStart, backOffSince and atSpotSince carry state from one call to the next. Init sets
 * the dev and skill that these methods read.
 */
using UnityEngine;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// Ranged decision for the current Target, tried in priority order. ShootAt runs first on
        /// every call, so the bot keeps aiming, and may fire, even when a later branch only
        /// repositions it.
        /// </summary>
        private void Ranged()
        {
            Fighter target = Target;
            WeaponInfo w = held;
            // Aims, possibly fires, and returns the distance to the lead point in the y-z plane.
            // This also refreshes lastReachable, which the close-in test below reads.
            float distance = ShootAt(target, allowFire: true);
            bool los = World.ShotClear(Muzzle(), target.HeadPos);

            // lastSightAt is reset whenever there is line of sight, the target changes, or Ranged
            // has not run for over a second. It therefore measures an unbroken stretch of ranged
            // play without sight, and crateShots is reset with it.
            if (los || target != sightOf || Time.time - rangedAt > 1f)
            {
                lastSightAt = Time.time;
                crateShots = 0;
                sightOf = target;
            }
            rangedAt = Time.time;

            Fighter armed = ArmedThreat();
            // A threat only sends the bot to cover when it cannot fire yet or has no line of
            // sight. With a loaded gun and a clear line, it shoots back instead.
            bool canShootNow = me.Fight.counter > w.Cd;

            // an armed enemy is aiming at us: get to cover
            if (skill.Tactics && armed != null && (!canShootNow || !los) && !Impatient && !Showdown)
            {
                // With no covered spot found, ducking is the fallback. Mode is set to cover either
                // way, so this branch ends the frame.
                if (!TakeCover(armed))
                {
                    wantDuck = true;
                }
                Mode = "cover";
                return;
            }

            if (ShowtimeSetup(target, w, distance, los))
            {
                return;
            }

            if (distance < w.MinRange)
            {
                // Because || short-circuits, MoveToBestSpot only runs when backing off does not
                // help. For a non-explosive weapon that is too close with no back-off available,
                // the code falls through and keeps shooting at close range.
                if (BackOffHelps(target, los, w) || (w.Explosive && !MoveToBestSpot(true, w.BestRange, false)))
                {
                    BackOff(target);
                    Mode = "back off";
                    return;
                }
            }
            // Reached only when an explosive weapon is too close and MoveToBestSpot found a spot.
            // The bot moves there rather than firing into its own blast.
            if (distance < w.MinRange && w.Explosive)
            {
                Mode = "reposition";
                return;
            }

            // ice/glass in the way: shooting it out of the cage is the best move
            if (!los && skill.Tactics && target.Grounded && !w.Explosive && me.Fight.counter > w.Cd)
            {
                // Looks for breakable ground up to 3 units under the target. The line test to a
                // point 0.05 above it confirms that the ice itself, not open air, blocks the way.
                GroundInfo frozen = World.Probe(target.Pos, 3f);
                Vector3 from = Muzzle();
                if (frozen.Found && frozen.Breakable && !World.LineClear(from, frozen.Point + Vector3.up * 0.05f))
                {
                    RaycastHit hit;
                    Vector3 toIce = frozen.Point - from;
                    // The cast runs 0.3 past the ice point so that it reaches the surface. It must
                    // hit a DestructiblePiece, otherwise the blocker is something this branch
                    // cannot break.
                    if (World.Cast(from, toIce, toIce.magnitude + 0.3f, out hit) && hit.collider.GetComponentInParent<DestructiblePiece>() != null)
                    {
                        Aim(toIce);
                        // The barrel's forward is compared with the ice direction flattened to x =
                        // 0, which matches how aim is done in the y-z plane. Firing waits until
                        // the two are within 4 degrees, but Mode is claimed even while the barrel
                        // is still turning.
                        if (Vector3.Angle(me.Weapon.transform.forward, new Vector3(0f, toIce.y, toIce.z)) < 4f)
                        {
                            if (w.FullAuto)
                            {
                                fireHeld = true;
                            }
                            else
                            {
                                FireOnce();
                            }
                        }
                        Mode = "shoot the ice";
                        return;
                    }
                }
            }

            // Close-in cases: no sight, more than 1.4 times BestRange away (BestRange 10 means
            // beyond 14), or in Rounds mode when the last lead solution was unreachable.
            if (!los || distance > w.BestRange * 1.4f || (dev.Rounds && !lastReachable))
            {
                // flush is set once an impatient bot has gone more than 5 seconds without sight.
                // It skips spot seeking so the bot runs straight at the target.
                bool flush = !los && Impatient && Time.time - lastSightAt > 5f;
                if (!los && Impatient && ShootObstacle(target, w))
                {
                    Mode = "shoot the crate";
                    return;
                }
                if (skill.Tactics && !flush)
                {
                    // Impatient or Showdown bots look for a spot at 60% of BestRange, so they
                    // settle closer before shooting.
                    if (MoveToBestSpot(true, Impatient || Showdown ? w.BestRange * 0.6f : w.BestRange, false))
                    {
                        // a spot can look perfect while the bot can't get there
                        if (Flat(spot, me.Pos) < 1.2f && me.Grounded)
                        {
                            // Standing grounded within 1.2 of the chosen spot for more than 1.5
                            // seconds, while still failing the shooting test above, marks the spot
                            // bad for 8 seconds. hasSpot is then cleared so the bot falls through
                            // to close in.
                            if (atSpotSince < 0f)
                            {
                                atSpotSince = Time.time;
                            }
                            else if (Time.time - atSpotSince > 1.5f)
                            {
                                badSpots[SpotKey(spot)] = Time.time + 8f;
                                hasSpot = false;
                                atSpotSince = -1f;
                            }
                        }
                        else
                        {
                            atSpotSince = -1f;
                        }
                        if (hasSpot)
                        {
                            Mode = "reposition";
                            return;
                        }
                    }
                }
                // Fallback for every close-in case that did not claim a spot: walk toward the
                // target's position.
                goal = target.Pos;
                hasGoal = true;
                Mode = "close in";
                return;
            }
            Mode = "shoot";
            TryAltFire(target, distance, los);

            // A follow-up throw at point-blank range: within 3 units, at least 2 bullets, a shot
            // fired in the last 0.15 seconds, and an unarmed target low on Hp. The Hp threshold is
            // 5500 / max(1, OptionsHolder.HP) * HitScale. For example, HP 100 and HitScale 1 give
            // a threshold of 55.
            if (!dev.Rounds && distance < 3f && me.Bullets >= 2 && Time.time - shotAt < 0.15f &&
                !target.HasGun && target.Hp <= 5500f / Mathf.Max(1, OptionsHolder.HP) * HitScale(target))
            {
                ThrowAt(target, false);
            }
        }

        /// <summary>
        /// Aims held at t and, when allowFire is true, decides whether to fire this frame. The
        /// returned distance is measured in the y-z plane to the lead point, not to the target's
        /// body.
        /// </summary>
        private float ShootAt(Fighter t, bool allowFire)
        {
            WeaponInfo w = held;
            // Clearing drawStart for weapons that do not charge keeps a stale draw time from
            // leaking into FullyDrawn after a weapon switch.
            if (!w.Charged)
            {
                drawStart = 0f;
            }

            float unused;
            // KitShoot can take over aiming for some weapons. When it does, its out value is
            // returned as the distance and none of the logic below runs.
            if (KitShoot(t, allowFire, out unused))
            {
                return unused;
            }

            Vector3 from = Muzzle();
            float flight;
            bool reachable;
            Vector3 point = LeadPoint(t, from, w, out flight, out reachable);
            lastReachable = reachable;
            Vector3 delta = point - from;
            // x is zeroed because all aim and distance work here happens in the y-z plane.
            delta.x = 0f;
            float distance = delta.magnitude;

            // the TAS rounds keep the gun's own angle over a different speed, so
            // the barrel goes where the bullet would really fly at that power
            if (dev.Rounds && w == roundsInfo && dev.RoundsAimLift > 0f && distance > 0.01f)
            {
                delta = Unlift(delta / distance, dev.RoundsAimLift) * distance;
            }

            Vector3 current = me.Weapon.transform.forward;
            current.x = 0f;
            float angle = SignedAngle(current, delta);
            // Advanced bots aim past the target by 70% of the current angular error, capped at 20
            // degrees, so the barrel is pushed further in the direction it must turn. Other bots
            // aim straight at the lead point.
            Aim(skill.Advanced ? Rotate(delta, Mathf.Clamp(angle * 0.7f, -20f, 20f)) : delta);
            if (!allowFire)
            {
                return distance;
            }

            // The base tolerance is the angle a 0.2-unit window takes up at the target distance,
            // never below 0.5 degrees. At a distance of 5 that is atan(0.04), about 2.29 degrees.
            // Spread above 0.05 raises it to about 3.43 degrees, and skill.FireTolerance then
            // scales the result.
            float tolerance = Mathf.Max(0.5f, Mathf.Atan2(0.2f, Mathf.Max(distance, 0.5f)) * Mathf.Rad2Deg);
            if (w.Spread > 0.05f)
            {
                tolerance *= 1.5f;
            }
            tolerance *= skill.FireTolerance;

            bool ready = me.Fight.counter > w.Cd;
            // lobbed and kicked weapons go where the arc says, not straight
            bool clear = (w.Drop != 0f || w.Kick != 0f) && !w.Lobbed
                ? ArcClear(from, point, w.Drop, w.Kick, flight)
                : World.ShotClear(from, point);
            // Explosives need the target beyond BlastRadius + 1 and nothing in the first
            // BlastRadius + 1 of the shot path, so the bot does not hit cover right in front of
            // itself.
            bool splashSafe = !w.Explosive || (distance > w.BlastRadius + 1f && ClearFor(from, delta, w.BlastRadius + 1f));
            // The non-short-circuit & means reachable is always evaluated, though it is only a
            // stored bool here.
            bool inRange = distance < w.MaxRange & reachable;

            // When the target could parry within the projectile's flight time, a skill.Tas bot
            // holds fire unless Gambling. Setting ready to false also blocks the flashy jump,
            // charging and normal fire below.
            if (skill.Tas && !dev.Rounds && CanParry(t, flight) && !Gambling)
            {
                ready = false;
            }

            // When FlashyFinish agrees, the bot jumps and returns without firing this frame. This
            // needs the same readiness, path, range and splash checks as a normal shot, plus an
            // angle error under 30 degrees.
            if (ready & clear & inRange && splashSafe && me.Grounded && FlashyFinish(t, w) && Mathf.Abs(angle) < 30f)
            {
                Jump();
                return distance;
            }

            if (w.Charged)
            {
                // stillDrawn is read before this frame's update. The release check below therefore
                // never fires on the same frame a draw begins, and a draw that just became invalid
                // can still be released this frame.
                bool stillDrawn = drawStart > 0f && chargeHold;
                if (clear & inRange & ready)
                {
                    if (!stillDrawn)
                    {
                        drawStart = Time.time;
                        chargeHold = true;
                    }
                }
                else if (!stillDrawn || Time.time - drawStart >= 3f)
                {
                    drawStart = 0f;
                    chargeHold = false;
                }

                // Release needs a full draw, a clear and splash-safe path, the angle inside
                // tolerance, and both FireAllowed and DashSafe to agree. Range and readiness are
                // not checked again at this point.
                if (stillDrawn && FullyDrawn() && clear && splashSafe && Mathf.Abs(angle) < tolerance && FireAllowed() && DashSafe(delta))
                {
                    ReleaseCharge();
                }
                return distance;
            }
            if (w.Use == WeaponInfo.Usage.Fan)
            {
                // Fan weapons use a loose 25-degree cone and only hold fire when FanHelps says so.
                // They never take the normal single-shot path below.
                if (clear && Mathf.Abs(angle) < 25f && FanHelps(t))
                {
                    fireHeld = true;
                    lastActionAt = Time.time;
                }
                return distance;
            }
            // Ball weapons fire only when FanHelps agrees; otherwise they fall through to the
            // normal fire logic.
            if (w.Use == WeaponInfo.Usage.Ball && !FanHelps(t))
            {
                return distance;
            }
            // Weapons that dash the user never fire when DashSafe rejects the direction of travel.
            if (w.Dash > 0f && !DashSafe(delta))
            {
                return distance;
            }
            if (ready & clear & splashSafe & inRange && Mathf.Abs(angle) < tolerance)
            {
                // specialShots counts distinct shots only: a shot more than Cd + 0.1 seconds after
                // the previous one. Holding fire on one shot does not inflate it.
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
                    FireOnce();
                }
                shotAt = Time.time;
                lastActionAt = Time.time;
            }
            else if (w.FullAuto & clear & splashSafe & inRange && Mathf.Abs(angle) < tolerance * 3f)
            {
                fireHeld = true;
            }
            return distance;
        }

        /// <summary>
        /// Decides whether the charge started at drawStart is complete. A known ChargeTime wins (it
        /// plus 0.05 seconds); otherwise any draw longer than 1.3 seconds counts as full. Without
        /// usable charge data from the gun, 0.9 seconds is enough; with it, the draw needs over 0.6
        /// seconds and currentCharge at 98% of 1.4 times maxChargeTime.
        /// </summary>
        private bool FullyDrawn()
        {
            Weapon gun = me.Weapon;
            // This local shadows the held field, which is why the weapon info below is reached
            // through this.held.
            float held = Time.time - drawStart;
            if (this.held.ChargeTime > 0f)
            {
                return held >= this.held.ChargeTime + 0.05f;
            }
            if (held > 1.3f)
            {
                return true;
            }
            if (gun == null || !gun.isCharged || gun.maxChargeTime <= 0f)
            {
                return held > 0.9f;
            }
            return held > 0.6f && gun.currentCharge >= gun.maxChargeTime * 1.4f * 0.98f;
        }

        // the direction that, after the gun lifts it, still points at the target
        private static Vector3 Unlift(Vector3 d, float lift)
        {
            // Returns the unit vector u for which u + lift * up points along d. For example, d =
            // (0,0,1) and lift 0.2 give u = (0,-0.2,0.98), and adding 0.2 up yields (0,0,0.98),
            // which is parallel to d. The square root is clamped at zero, and a near-zero result
            // falls back to d.
            Vector3 u = (lift * d.y + Mathf.Sqrt(Mathf.Max(0f, lift * lift * d.y * d.y - lift * lift + 1f))) * d
                        - Vector3.up * lift;
            return u.sqrMagnitude > 0.0001f ? u.normalized : d;
        }

        /// <summary>
        /// Predicts where to aim so the shot meets t. Flight time and lead point feed each other
        /// over four passes: each pass leads the target by the previous flight time, then Ballistic
        /// (or the lobbed rule) gives a new point and flight time.
        /// </summary>
        private Vector3 LeadPoint(Fighter t, Vector3 muzzle, WeaponInfo w, out float flight, out bool reachable)
        {
            // Explosives aim at the body, 0.6 below it when the target is grounded so the blast
            // lands at its feet. Everything else aims at the head.
            Vector3 aim = w.Explosive
                ? (t.Grounded ? t.Pos + Vector3.down * 0.6f : t.Pos)
                : t.HeadPos;
            Vector3 v = t.Vel;
            v.x = 0f;
            bool falling = !t.Grounded;
            if (!falling)
            {
                // A grounded target's vertical speed is dropped, since jitter there would make the
                // lead wobble up and down.
                v.y = 0f;
            }
            // A weapon with no usable Speed is treated as firing at 25.
            float speed = w.Speed > 1f ? w.Speed : 25f;
            float inverse = 1f - skill.LeadError;

            // anything faster than a bullet flies straight
            float g = speed > Hitscan ? 0f : w.Drop * (1f + Judgement(91) * skill.LeadError * 0.5f);
            float kick = speed > Hitscan ? 0f : w.Kick;
            flight = Flat(muzzle, aim) / speed;

            // falling: a straight line over-leads everything airborne, so the
            // prediction follows the fall and stops at the ground below
            Vector3 point = aim;
            reachable = true;
            float fall = 0f;
            float floor = float.NegativeInfinity;
            if (falling)
            {
                fall = TargetFall(t);
                // The floor is found below where the target will be after the capped lead time. It
                // sits 1.1 above that ground plus the aim's height above Pos, and is never above
                // the current aim.
                Vector3 ahead = t.Pos + v * Mathf.Min(flight, 1f) * inverse;
                ahead.y = t.Pos.y;
                GroundInfo below = World.Probe(ahead, 30f);
                if (below.Found)
                {
                    floor = Mathf.Min(aim.y, below.Point.y + 1.1f + (aim.y - t.Pos.y));
                }
            }
            for (int pass = 0; pass < 4; pass++)
            {
                // Lead time is capped at one second and shrunk by LeadError. A LeadError of 0.2
                // leads by 80% of the flight time.
                float time = Mathf.Min(flight, 1f) * inverse;
                Vector3 predicted = aim + v * time;
                if (falling)
                {
                    // fall is negative (from TargetFall), so this lowers the prediction along the
                    // fall curve. It is held at the floor so the bot does not aim below the ground
                    // the target will land on.
                    predicted.y = Mathf.Max(predicted.y + 0.5f * fall * time * time, floor);
                }
                if (w.Lobbed)
                {
                    point = predicted;
                    if (w.Drop > 0f)
                    {
                        // Lobbed shots rise by the drop over the flight time plus 12% of the
                        // distance, and flight is recomputed from the raised point for the next
                        // pass.
                        point.y += 0.5f * w.Drop * flight * flight;
                    }
                    point.y += Flat(muzzle, point) * 0.12f;
                    flight = Flat(muzzle, point) / speed;
                }
                else
                {
                    // Kick pushes the shot upward over its flight, so the target point is lowered
                    // by kick times flight before solving the arc.
                    point = Ballistic(muzzle, predicted + Vector3.down * kick * flight, speed, g, out flight, out reachable);
                }
            }
            return point;
        }

        /// <summary>
        /// Solves the launch angle for speed and gravity g over the y-z offset, then returns the
        /// point along the launch direction at speed times flight. Aiming the barrel at that point
        /// gives the arc through target. With no gravity, or almost no horizontal distance, it aims
        /// straight.
        /// </summary>
        private static Vector3 Ballistic(Vector3 from, Vector3 target, float speed, float g, out float flight, out bool reachable)
        {
            Vector3 reach = target - from;
            reach.x = 0f;
            float horizontal = Mathf.Abs(reach.z);
            reachable = true;
            if (Mathf.Abs(g) < 0.01f || horizontal < 0.05f)
            {
                flight = reach.magnitude / speed;
                return target;
            }
            float c = Mathf.Abs(g);
            float drop = g > 0f ? reach.y : -reach.y;
            float s2 = speed * speed;
            float under = s2 * s2 - c * (c * horizontal * horizontal + 2f * drop * s2);
            float angle;
            if (under >= 0f)
            {
                // This is the low-arc root written as (g x^2 + 2 y s^2) / (x (s^2 + sqrt)), which
                // avoids subtracting two nearly equal numbers. For speed 10, g 10, x 5 and y 0:
                // under = 7500, tan = 250 / (5 * 186.6) = 0.268, about 15 degrees, and flight =
                // 0.518. The returned point is then 1.34 above the target.
                angle = Mathf.Atan((c * horizontal * horizontal + 2f * drop * s2) / (horizontal * (s2 + Mathf.Sqrt(under))));
            }
            else
            {
                // With no real solution, the 45-degree throw goes furthest. The bot still aims
                // that way, but reports the target as unreachable.
                angle = Mathf.PI / 4f;
                reachable = false;
            }
            float cos = Mathf.Cos(angle);
            flight = horizontal / (speed * cos);
            Vector3 dir = new Vector3(0f, g > 0f ? Mathf.Sin(angle) : -Mathf.Sin(angle), Mathf.Sign(reach.z) * cos);
            return from + dir * speed * flight;
        }

        /// <summary>
        /// Checks the curved path in four straight segments, each offset upward by kick times t and
        /// down by half g times t squared. Any blocked segment fails the whole arc.
        /// </summary>
        private static bool ArcClear(Vector3 muzzle, Vector3 point, float g, float kick, float flight)
        {
            Vector3 previous = muzzle;
            for (int n = 1; n <= 4; n++)
            {
                float frac = n / 4f;
                float time = frac * flight;
                Vector3 sample = muzzle + (point - muzzle) * frac;
                sample.y += kick * time - 0.5f * g * time * time;
                if (!World.ShotClear(previous, sample))
                {
                    return false;
                }
                previous = sample;
            }
            return true;
        }

        /// <summary>
        /// Estimates the target's vertical acceleration from the change in its y velocity. Readings
        /// are taken at least 0.05 seconds apart, clamped to the range -80..0, and blended halfway
        /// into the previous estimate. A new target, or a gap over 0.3 seconds, restarts the
        /// estimate from Physics.gravity.y. For example, from -9.81, a change from -2 to -3 in 0.05
        /// seconds reads -20 and gives -14.9.
        /// </summary>
        private float TargetFall(Fighter t)
        {
            float now = Time.time;
            if (fallOf != t || now - fallAt > 0.3f)
            {
                fallOf = t;
                fallVy = t.Vel.y;
                fallAt = now;
                fallAcc = Physics.gravity.y;
                return fallAcc;
            }
            float dt = now - fallAt;
            if (dt >= 0.05f)
            {
                fallAcc = Mathf.Lerp(fallAcc, Mathf.Clamp((t.Vel.y - fallVy) / dt, -80f, 0f), 0.5f);
                fallVy = t.Vel.y;
                fallAt = now;
            }
            return fallAcc;
        }

        /// <summary>
        /// In Rounds mode, returns a copy of w with the configured bullet speed, drop and kick. The
        /// copy is rebuilt only when the weapon changes and is refreshed on every call. In all
        /// other cases w is returned unchanged.
        /// </summary>
        private WeaponInfo RoundsBullets(WeaponInfo w)
        {
            Weapon gun = me.Weapon;
            if (!dev.Rounds || dev.RoundsBulletSpeed <= 0f || gun == null || !w.IsGun || gun.transform.GetSiblingIndex() != 0)
            {
                return w;
            }
            if (roundsOf != w)
            {
                roundsOf = w;
                roundsInfo = w.Copy();
            }

            float speed = dev.RoundsBulletSpeed;
            roundsInfo.Speed = speed;
            roundsInfo.Drop = speed > Hitscan ? 0f : dev.RoundsBulletDrop;
            roundsInfo.Kick = speed > Hitscan ? 0f : dev.RoundsBulletKick;
            roundsInfo.Lobbed = false;

            // Range is capped at 90% of speed (at least 8), and with drop also at 90% of speed
            // squared over drop. For example, speed 20 and drop 10 give min(18, 36) = 18, so
            // MaxRange is 18 and BestRange is at most 11.7.
            float reach = Mathf.Min(w.MaxRange, Mathf.Max(8f, speed * 0.9f));
            float push = Mathf.Abs(roundsInfo.Drop);
            if (push > 0.01f)
            {
                reach = Mathf.Min(reach, speed * speed / push * 0.9f);
            }
            roundsInfo.MaxRange = Mathf.Max(3f, reach);
            roundsInfo.BestRange = Mathf.Min(w.BestRange, roundsInfo.MaxRange * 0.65f);
            return roundsInfo;
        }

        /// <summary>
        /// True when nothing is hit within distance along dir.
        /// </summary>
        private bool ClearFor(Vector3 from, Vector3 dir, float distance)
        {
            RaycastHit hit;
            return !World.Cast(from, dir, distance, out hit);
        }

        /// <summary>
        /// Returns the firing point of the current gun. The Shoot child's transform is cached per
        /// gun and looked up again when the cached transform has been destroyed. The gun's own
        /// transform is used when there is no Shoot, and the head when nothing is held.
        /// </summary>
        private Vector3 Muzzle()
        {
            Weapon gun = me.Weapon;
            if (gun == null)
            {
                return me.HeadPos;
            }
            Transform cached;
            if (!muzzles.TryGetValue(gun, out cached) || cached == null)
            {
                Shoot shoot = gun.GetComponentInChildren<Shoot>(true);
                cached = shoot != null ? shoot.transform : gun.transform;
                muzzles[gun] = cached;
            }
            return cached.position;
        }

        private static Vector3 GunAt(Fighter t)
        {
            // The rigidbody's centre of mass tracks the gun better than its pivot. The caller must
            // ensure t.Weapon is not null.
            Rigidbody body = t.Weapon.GetComponent<Rigidbody>();
            return body != null ? body.worldCenterOfMass : t.Weapon.transform.position;
        }

        private float GunDist(Fighter t)
        {
            if (t.Weapon == null)
            {
                // -1 is the sentinel value meaning no weapon is held.
                return -1f;
            }
            Vector3 d = GunAt(t) - me.HeadPos;
            d.x = 0f;
            return d.magnitude;
        }

        /// <summary>
        /// Once at least 0.3 seconds have passed since a logged disarm punch, writes whether the
        /// gun dropped and whether a punch was actually thrown, then clears the record so the next
        /// attempt can be logged.
        /// </summary>
        private void DisarmReport()
        {
            if (disarmTarget == null || Time.time < disarmAt + 0.3f)
            {
                return;
            }
            Plugin.Log.LogInfo("[disarm] " + dev.Name + " punched at a gun " + disarmD.ToString("0.00") + " away (dy " + disarmY.ToString("0.00") + "): " +
                (disarmTarget.Weapon == null ? "DROPPED" : "still held") + (me.Fight.sincePunch < 0.32f ? "" : " (no punch thrown)"));
            disarmTarget = null;
        }

        /// <summary>
        /// Returns true on every path, so the caller's branch always ends Melee there. Out of
        /// reach, it rushes toward the gun instead of swinging.
        /// </summary>
        private bool GunDisarm(Fighter t, bool canSwing)
        {
            Rigidbody body = t.Weapon.GetComponent<Rigidbody>();
            // Leads the gun's position by 0.07 seconds of its velocity relative to us. The
            // target's own velocity is used when the gun has no rigidbody.
            Vector3 aim = GunAt(t) + ((body != null ? body.velocity : t.Vel) - me.Vel) * 0.07f;
            Vector3 delta = aim - me.HeadPos;
            delta.x = 0f;
            goal = t.Pos;
            hasGoal = true;
            if (delta.magnitude < DisarmReach & canSwing && me.PunchCd > 0f)
            {
                Aim(delta);
                Swing();
                lastActionAt = Time.time;
                Mode = "disarm gun";
                // Only the first attempt is recorded until DisarmReport clears it, so later swings
                // do not overwrite the measured distance.
                if (TasHitLog.On && disarmTarget == null)
                {
                    disarmTarget = t;
                    disarmAt = Time.time;
                    disarmD = delta.magnitude;
                    disarmY = delta.y;
                }
            }
            else
            {
                AimAt(aim);
                Mode = "rush the gun";
            }
            return true;
        }

        /// <summary>
        /// Returns the nearest enemy holding any weapon within range, measured with Flat. Enemies
        /// whose counter is below -0.5 are skipped. Ties keep the first one found.
        /// </summary>
        private Fighter ArmedClose(float range)
        {
            Fighter best = null;
            float closest = range;
            foreach (Fighter fighter in World.Fighters)
            {
                if (!IsEnemy(fighter) || fighter.Weapon == null || fighter.Fight.counter < -0.5f)
                {
                    continue;
                }
                float d = Flat(fighter.Pos, me.Pos);
                if (d < closest)
                {
                    closest = d;
                    best = fighter;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the nearest enemy whose gun points within 20 degrees of us, whose counter is
        /// past 70% of the gun's Cd, and who has a clear line from head to head. Null means no such
        /// threat.
        /// </summary>
        private Fighter ArmedThreat()
        {
            Fighter best = null;
            float closest = float.MaxValue;
            foreach (Fighter fighter in World.Fighters)
            {
                if (!IsEnemy(fighter) || !fighter.HasGun)
                {
                    continue;
                }
                Vector3 toMe = me.Pos - fighter.Pos;
                toMe.x = 0f;
                if (Vector3.Angle(fighter.Weapon.transform.forward, toMe) > 20f)
                {
                    continue;
                }
                if (fighter.Fight.counter < WeaponInfo.Of(fighter.Weapon).Cd * 0.7f || !World.LineClear(fighter.HeadPos, me.HeadPos))
                {
                    continue;
                }
                float distance = toMe.magnitude;
                if (distance < closest)
                {
                    closest = distance;
                    best = fighter;
                }
            }
            return best;
        }

        /// <summary>
        /// Tries spots at z offsets of 0, then -0.8, +0.8, out to 6.4 on each side, so 17
        /// candidates nearest-first with the negative side checked first. A spot needs ground
        /// within 2.5 below with a clean edge, and a blocked line from the threat's head to 0.9
        /// above the spot. The first match becomes the goal.
        /// </summary>
        private bool TakeCover(Fighter threat)
        {
            for (int step = 0; step <= 8; step++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    if (step == 0 && side == 1)
                    {
                        continue;
                    }
                    Vector3 candidate = me.Pos + new Vector3(0f, 0f, step * 0.8f * side);
                    float ground;
                    bool cleanEdge;
                    if (!World.Ground(candidate + Vector3.up, 2.5f, out ground, out cleanEdge) || !cleanEdge)
                    {
                        continue;
                    }
                    if (World.LineClear(threat.HeadPos, candidate + Vector3.up * 0.9f))
                    {
                        continue;
                    }
                    goal = candidate;
                    hasGoal = true;
                    AimAt(threat.HeadPos);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether backing off is still worth it. A session restarts if this has not been
        /// called for 0.5 seconds. Every 2.5 seconds it checks whether distance grew by at least 1.
        /// For example, going from 2 to 2.6 fails, which disables backing off for 4 seconds.
        /// </summary>
        private bool BackOffHelps(Fighter t, bool los, WeaponInfo w)
        {
            if ((!los && !w.Explosive) || Time.time < noBackOffUntil)
            {
                return false;
            }
            float distance = Flat(t.Pos, me.Pos);
            if (Time.time - backOffLast > 0.5f)
            {
                backOffSince = Time.time;
                backOffFrom = distance;
            }
            backOffLast = Time.time;
            if (Time.time - backOffSince > 2.5f)
            {
                if (distance < backOffFrom + 1f)
                {
                    noBackOffUntil = Time.time + 4f;
                    return false;
                }
                backOffSince = Time.time;
                backOffFrom = distance;
            }
            return true;
        }

        /// <summary>
        /// Returns true whenever a light loose body blocks a target within 6 units, even before
        /// firing. The caller then keeps aiming at it instead of moving. Only Normal guns with more
        /// than one bullet qualify, limited to 4 counted shots per sight reset.
        /// </summary>
        private bool ShootObstacle(Fighter t, WeaponInfo w)
        {
            if (w.Explosive || w.Charged || w.Use != WeaponInfo.Usage.Normal || me.Bullets <= 1 || crateShots >= 4)
            {
                return false;
            }
            Vector3 from = Muzzle();
            Vector3 toTarget = t.HeadPos - from;
            toTarget.x = 0f;
            if (toTarget.magnitude > 6f)
            {
                return false;
            }
            RaycastHit hit;
            if (!World.Cast(from, toTarget, toTarget.magnitude, out hit))
            {
                return false;
            }
            Rigidbody body = hit.rigidbody;
            // Kinematic or heavy bodies over 200 mass are not worth shooting, since they would not
            // move out of the way.
            if (body == null || body.isKinematic || body.mass > 200f)
            {
                return false;
            }
            Aim(toTarget);
            if (me.Fight.counter > w.Cd && Vector3.Angle(me.Weapon.transform.forward, new Vector3(0f, toTarget.y, toTarget.z)) < 6f)
            {
                if (w.FullAuto)
                {
                    fireHeld = true;
                }
                else
                {
                    FireOnce();
                }
                if (Time.time - shotAt > w.Cd)
                {
                    crateShots++;
                }
                shotAt = Time.time;
            }
            return true;
        }

        private void BackOff(Fighter t)
        {
            // Steps 3 units further along z on the far side from the target. If there is no safe
            // ground there within 6 below, it jumps over the target and lands 1.8 past it, but
            // only from the ground.
            float side = Mathf.Sign(me.Pos.z - t.Pos.z);
            Vector3 away = me.Pos + new Vector3(0f, 0f, side * 3f);
            if (World.SafeGround(away + Vector3.up, 6f))
            {
                goal = away;
                hasGoal = true;
                return;
            }
            // boxed in or at a corner: jump over them and land well behind instead
            float past = t.Pos.z - side * 1.8f;
            if (me.Grounded && World.SafeGround(new Vector3(0f, t.Pos.y + 0.5f, past), 4f))
            {
                StartBlockPunchJump(-side, false, past);
            }
        }

        /// <summary>
        /// Keeps the chosen style for 1.2 to 2.6 seconds per target and rolls a new one only when
        /// that time runs out or the target changes.
        /// </summary>
        private void RollStyle(Fighter t)
        {
            if (Time.time < styleUntil && styleTarget == t)
            {
                return;
            }
            styleTarget = t;
            styleUntil = Time.time + Random.Range(1.2f, 2.6f);

            if (!skill.MeleeStyles)
            {
                style = MeleeStyle.Rush;
                return;
            }

            if (skill.Tas && !dev.Rounds)
            {
                bool punishable = t.Brain != null && t.Brain.skill.Tas;
                // A skill.Tas bot baits only unarmed, non-skill.Tas targets, with chance 0.65 -
                // 0.5 * risk; a risk of 0.3 gives 0.5. Otherwise it picks JumpIn 15% of the time
                // and Rush for the rest.
                bool baits = t.Weapon == null && !Impatient && !Showdown && !punishable
                    && Random.value < (0.65f - risk * 0.5f);
                style = baits ? MeleeStyle.Bait : (Random.value < 0.15f ? MeleeStyle.JumpIn : MeleeStyle.Rush);
                return;
            }

            bool canBait = t.Weapon == null && !Impatient;
            float r = Random.value;
            // Below 0.35 Rush, below 0.6 JumpIn, below 0.8 Feint, the rest Bait when allowed.
            style = r < 0.35f ? MeleeStyle.Rush
                : r < 0.6f ? MeleeStyle.JumpIn
                : r < 0.8f || !canBait ? MeleeStyle.Feint : MeleeStyle.Bait;
            // Moving feintStart far into the past means the next feint always starts a fresh
            // cycle.
            feintStart = -10f;
        }

        /// <summary>
        /// Melee decision for Target, in priority order: disarm, dodge an aimed gun, blade spacing,
        /// edge play, punish, approach by style, work around a block, then a plain swing.
        /// </summary>
        private void Melee()
        {
            Fighter t = Target;
            Vector3 gap = t.Pos - me.Pos;
            gap.x = 0f;
            float distance = gap.magnitude;
            float drop = gap.y;

            bool holdingGun = me.Weapon != null;
            // An unarmed reach is 1.75; with a weapon it is the weapon's MaxRange.
            float reach = holdingGun ? held.MaxRange : 1.75f;

            // a grounded hammer swings low at a fixed reach
            bool hammerLow = holdingGun && held.Kit == ArsenalKit.Hammer && me.Grounded && t.Grounded && Mathf.Abs(drop) < 1.2f;
            if (hammerLow)
            {
                reach = 3.3f;
            }

            // a dashing weapon lunges further than it swings
            float zip = holdingGun ? held.Dash : 0f;
            if (zip > 0f && distance > reach && World.LineClear(me.Pos, t.Pos))
            {
                // A dash lets the bot lunge from up to 75% of the dash length (at most 9) when the
                // path is clear. For example, a dash of 8 gives a reach of 6.
                reach = Mathf.Max(reach, Mathf.Min(zip, 9f) * 0.75f);
            }

            bool whiffing = t.Fight.counter < -0.3f;
            // A charged weapon counts as able to swing regardless of cooldown.
            bool canSwing = me.Fight.counter > (holdingGun ? me.Weapon.cd : 0.3f) || (holdingGun && held.Charged);
            bool punchReady = t.Weapon == null && t.Fight.counter > 0.15f;

            if (skill.Tas && !dev.Rounds)
            {
                // skill.Tas bots hold the swing when a parry or clash is likely. They also hold it
                // when the target has a punch ready and there is no room to clash, unless Gambling
                // allows the risk.
                if ((CanParry(t, 0.12f) || WouldClash(t, 0.2f)) && !Gambling
                    || (punchReady && !ClashRoom(t.Pos - me.Pos) && ((!Performing && t.Brain == null) || !Gambling)))
                {
                    canSwing = false;
                }
            }

            // Charging starts up to 4 units outside reach, so the weapon is drawn by the time the
            // bot arrives.
            if (holdingGun && held.Charged && distance < reach + 4f)
            {
                BeginCharge();
            }

            // only a recovering punch is reliably punishable
            bool punish = (t.Weapon == null || !t.Weapon.isGun) && t.Fight.counter > Mathf.Max(0.05f, skill.Reaction) && t.Fight.counter < 0.28f;

            if (skill.Tas && !dev.Rounds && !holdingGun && t.HasGun && GunDisarm(t, canSwing))
            {
                return;
            }

            if (skill.Tactics && t.HasGun && !Impatient && !Showdown && ArmedThreat() == t)
            {
                if (!TakeCover(t))
                {
                    wantDuck = true;
                }
                AimAt(t.HeadPos);
                Mode = "dodge gun";
                return;
            }

            if (skill.Tas && !dev.Rounds && BladeSpacing(t, distance, reach, canSwing))
            {
                return;
            }

            RollStyle(t);

            // The target counts as guarded after blocking for at least Reaction with the block
            // facing us, within max(25, 40 times blockForce) degrees. A blockForce of 1 gives 40
            // degrees.
            bool guarded = t.Block.isBlocking && t.Block.sinceBlockStart >= skill.Reaction &&
                           Vector3.Angle(-t.Block.blockAngle, gap) < Mathf.Max(25f, t.Block.blockForce * 40f);

            // near an edge: swap sides when the drop is behind us, push them
            // off when it is behind them
            bool knockOff = false;
            if (skill.Expert && distance < 3.5f && Mathf.Abs(drop) < 1.5f)
            {
                float towards = Mathf.Sign(gap.z);
                bool dangerHere = DangerBehind(me.Pos, -towards);
                bool dangerThere = DangerBehind(t.Pos, towards);
                float pastThem = t.Pos.z + towards * 1.8f;
                bool landable = World.SafeGround(new Vector3(0f, t.Pos.y + 0.5f, pastThem), 4f);

                // The swap needs an empty hand, solid footing and a safe landing 1.8 past the
                // target.
                if ((dangerHere && !dangerThere) && landable && me.Grounded && me.Weapon == null)
                {
                    StartBlockPunchJump(towards, false, pastThem);
                    Mode = "swap sides";
                    return;
                }
                if (dangerThere && !dangerHere)
                {
                    knockOff = true;
                    style = MeleeStyle.Rush;
                }
            }

            if (whiffing || (punish && !guarded))
            {
                // Punishes or ripostes from up to 1.4 beyond reach by moving in, and swings only
                // once inside reach.
                if (distance < reach + 1.4f)
                {
                    goal = t.Pos;
                    hasGoal = true;
                    Aim((zip > 0f && distance > 2.5f ? t.Pos : t.HeadPos) - me.Pos);
                    if (distance < reach && canSwing)
                    {
                        Swing();
                        lastActionAt = Time.time;
                    }
                    Mode = whiffing ? "riposte" : "punish whiff";
                    return;
                }
            }

            if (distance > reach)
            {
                if (Unreachable(t))
                {
                    // With no spot within 4, the bot stops walking and simply watches the target.
                    if (!MoveToBestSpot(false, 4f, false))
                    {
                        hasGoal = false;
                    }
                    AimAt(t.HeadPos);
                    Mode = "can't reach them";
                    return;
                }

                switch (style)
                {
                    case MeleeStyle.Bait:
                        if (distance < 2.5f && Mathf.Abs(drop) < 1f)
                        {
                            Mode = "bait";
                            AimAt(t.Pos);
                            return;
                        }
                        break;

                    case MeleeStyle.Feint:
                        if (distance < reach + 0.9f && me.Grounded)
                        {
                            // The feint repeats every 0.9 seconds: toward the target until 0.25,
                            // away until 0.55, then toward again.
                            if (Time.time - feintStart > 0.9f)
                            {
                                feintStart = Time.time;
                            }
                            float phase = Time.time - feintStart;
                            float dir = Mathf.Sign(gap.z);
                            // step in, step back, then in again
                            hasGoal = false;
                            wantMove = phase < 0.25f ? dir : (phase < 0.55f ? -dir : dir);
                            AimAt(t.Pos);
                            Mode = "feint";
                            return;
                        }
                        break;

                    case MeleeStyle.JumpIn:
                        // JumpIn leaps with a block-punch jump from more than 2.4 away, or a plain
                        // jump from closer. It needs safe ground at the target, and then falls
                        // through to the approach.
                        if (distance < 4f && me.Grounded && Mathf.Abs(drop) < 1.5f && World.SafeGround(t.Pos + Vector3.up * 0.5f, 4f))
                        {
                            if (distance > 2.4f)
                            {
                                StartBlockPunchJump(Mathf.Sign(gap.z), false, t.Pos.z);
                            }
                            else
                            {
                                Jump();
                            }
                        }
                        break;
                }

                Mode = "approach";
                goal = t.Pos;
                hasGoal = true;

                // right above them: come down on top
                if (!me.Grounded && drop < -1.2f && Mathf.Abs(gap.z) < 1.6f)
                {
                    wantDuck = true;
                    Mode = "slam";
                }

                // Diving onto a target below lets the swing go out before landing; this returns
                // only if the swing happened.
                if (!me.Grounded && drop < -0.3f && distance < reach + 0.6f)
                {
                    Aim(gap);
                    if (canSwing)
                    {
                        Swing();
                        return;
                    }
                }
                else
                {
                    AimAt(t.Pos);
                }
                return;
            }

            if (guarded && !whiffing)
            {
                // Against a block at very close range without a weapon, the bot aims opposite the
                // gap and calls FireOnce instead of Swing.
                if (distance < 1.1f && !holdingGun)
                {
                    Aim(-gap);
                    if (canSwing)
                    {
                        FireOnce();
                    }
                    Mode = "pull";
                    return;
                }

                // Otherwise it jumps and swings downward once above the target.
                if (me.Grounded)
                {
                    Jump();
                }
                if (drop < -0.3f)
                {
                    Aim(gap);
                    if (canSwing)
                    {
                        Swing();
                    }
                }
                goal = t.Pos;
                hasGoal = true;
                Mode = "over the block";
                return;
            }

            Vector3 aimPoint = t.HeadPos;
            if (!t.Grounded && drop > 0.3f)
            {
                aimPoint = t.Pos + Vector3.down * 0.3f;
            }
            else if (zip > 0f && distance > 2.5f)
            {
                // a dashing swing reaches the chest, head high is a whiff
                aimPoint = t.Pos;
            }
            if (hammerLow)
            {
                // The hammer's low swing aims 1.1 below the target's position and 0.5 back toward
                // the bot along z.
                aimPoint = t.Pos + Vector3.down * 1.1f + new Vector3(0f, 0f, -Mathf.Sign(gap.z) * 0.5f);
            }

            Aim(aimPoint - me.Pos);
            if (knockOff || (holdingGun && held.Kit == ArsenalKit.Glove))
            {
                // a sideways punch along the stage shoves the fighter over the edge
                Aim(new Vector3(0f, 0.35f, Mathf.Sign(gap.z)));
            }
            if (canSwing)
            {
                Swing();
                lastActionAt = Time.time;
            }
            if (holdingGun)
            {
                TryAltFire(t, distance, true);
            }
            Mode = knockOff ? "knock off the edge" : "melee";
            // When the target is well above and almost straight overhead, jumping brings it into
            // reach.
            if (drop < -0.8f && me.Grounded && Mathf.Abs(gap.z) < 0.8f)
            {
                Jump();
            }
            if (distance > 1f)
            {
                goal = t.Pos;
                hasGoal = true;
            }
        }

        /// <summary>
        /// Danger means no safe ground 1.6 further in dir within 8 below, or a BodyHazard reading
        /// under 1 at 2.8 further in dir and 1.1 lower.
        /// </summary>
        private static bool DangerBehind(Vector3 pos, float dir)
        {
            if (!World.SafeGround(pos + new Vector3(0f, 0.5f, dir * 1.6f), 8f))
            {
                return true;
            }
            return World.BodyHazard(pos + new Vector3(0f, -1.1f, dir * 2.8f), 0.3f) < 1f;
        }

        // writes the joined label only when a leg changed
        private void SetMode(string a, string b)
        {
            // Reference comparison is enough when callers pass the same string instances; the
            // joined string is then rebuilt only when a leg changes. Equal but distinct strings
            // just cause a rebuild, and the result is the same.
            if ((object)a != (object)modeA || (object)b != (object)modeB)
            {
                modeA = a;
                modeB = b;
                modeAB = a + b;
            }
            Mode = modeAB;
        }

        private static string SlotName(int slot)
        {
            // Out-of-range slots fall back to "P?".
            return slot >= 0 && slot < SlotNames.Length ? SlotNames[slot] : "P?";
        }

        /// <summary>
        /// Binds this brain to device and registers it on the device as its Brain. Skill.Hard is
        /// used when the device has none. The first pause is scheduled PauseEvery from now, and
        /// lastActionAt starts at now.
        /// </summary>
        public void Init(BotDevice device)
        {
            dev = device;
            skill = device.Skill ?? Skill.Hard;
            nextPause = Time.time + skill.PauseEvery;
            self = GetComponent<Controller>();
            lastActionAt = Time.time;
            dev.Brain = this;
            RollPersonality();
        }
    }
}
