using System;
using System.Globalization;
using UnityEngine;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour  // Juggle sessions
    {
        // Why juggling is not safe right now, or null.
        string JuggleUnsafe()
        {
            // While a performance is on, the threshold drops to 10 hp; otherwise a
            // session needs at least 25 hp.
            if (me.Hp < (Performing ? 10f : 25f)) return "low hp";
            if (guardThreatAny || guardBlock) return "guard";
            Vector3 jp = jug != null && jug.Torso != null ? jug.Pos : me.Pos;
            foreach (Fighter f in World.Fighters)
            {
                if (f == me || !f.Alive) continue;
                // Distance to us or to the body, whichever is smaller, so a fighter close to
                // either end counts.
                float d = Mathf.Min(Flat(f.Pos, me.Pos), Flat(f.Pos, jp));
                if (!IsEnemy(f) && d < 5f) return "bystander";
                if (IsEnemy(f))
                {
                    // Only the y-z plane matters; toUs.x is zeroed so closing speed is measured
                    // along the corridor.
                    Vector3 toUs = me.Pos - f.Pos; toUs.x = 0f;
                    float closing = Mathf.Max(0f, Vector3.Dot(f.ComVel, toUs.normalized));
                    // Closing speed shrinks the distance: an enemy 8 away closing at 5 counts as 4
                    // away. Starting a session needs 2 more berth than keeping one.
                    if (d - closing * 0.8f < JuggleBerth + (jugOn || Performing ? 0f : 2f))
                        return JugglePractice ? "enemy near P" + (f.Slot + 1) + " d " + d.ToString("0.0") + " closing " + closing.ToString("0.0") : "enemy near";
                    if (EngagedWith(f) == me && d < 14f) return "engaged";
                    if (f.HasGun && World.LineClear(f.HeadPos, me.HeadPos)) return "gun";
                    if (f.Weapon != null && !f.HasGun && d < 14f) return "blade";
                }
            }
            // Shots of our own slot and shots whose path misses us are ignored.
            foreach (Shot s in World.Shots) if (s.Team != me.Slot && !ShotPassesUs(s) && Flat(s.Pos, me.Pos) < 12f) return "bullet";
            for (int i = 0; i < ThrowRegistry.Live.Count; i++)
            {
                WeaponPickUp w = ThrowRegistry.Live[i].Key;
                // Our own throws never stop the session.
                if (w == null || ThrowRegistry.Live[i].Value == self) continue;
                Rigidbody rb = w.GetComponent<Rigidbody>();
                // A sqrMagnitude over 25 means the thrown weapon moves faster than 5 per second.
                if (rb != null && rb.velocity.sqrMagnitude > 25f && Flat(w.transform.position, me.Pos) < 10f) return "throw";
            }
            foreach (Vector3 b in World.Bombs) if (Flat(b, me.Pos) < 7f) return "bomb";
            // The hazard and laser checks look 1.1 below our position, where our feet stand.
            Vector3 under = me.Pos + Vector3.down * 1.1f;
            if (World.BodyHazard(under, 0.6f) < 2f) return "hazard";
            if (World.AnyMovingLaser && !World.CoveredFromLasers(under)) return "laser";
            return null;
        }

        // The nearest dead body within reach that lies on a clear floor.
        Fighter FindJuggleCorpse()
        {
            Fighter best = null;
            // The cutoff shrinks to each accepted distance, so a later body only wins when it is
            // nearer.
            float cutoff = 9f;
            jugReject = "none";
            foreach (Fighter d in World.Fighters)
            {
                if (d == me || d.Alive || d.C == null || d.Torso == null || d.Info == null ||
                    !d.Info.isDead || d.C.gameObject.activeInHierarchy == false) continue;
                if (TeamPlay.Mates(me, d)) continue;            // never juggle a teammate
                // A body whose punch timer still runs is skipped and noted as frozen mid-punch.
                if (d.Fight != null && d.Fight.sincePunch < 0.3f) { jugReject = "frozen mid-punch"; continue; }
                float dist = Flat(d.Pos, me.Pos);
                // A body more than 5 above or below us counts as out of reach even when close
                // flat.
                if (dist >= cutoff || Mathf.Abs(d.Pos.y - me.Pos.y) > 5f)
                {
                    if (JugglePractice) jugReject = "far " + dist.ToString("0.0");
                    continue;
                }
                float lo, hi;
                if (!JuggleZone(d.Pos, out lo, out hi))
                {
                    if (JugglePractice) jugReject = jugReject + " zone " + lo.ToString("0.0") + ".." + hi.ToString("0.0");
                    continue;                                           // no clear floor
                }
                // We must stand within half a unit of the body's floor span, or we cannot reach it
                // along clear ground.
                if (me.Pos.z < lo - 0.5f || me.Pos.z > hi + 0.5f) { jugReject = "we are off its floor"; continue; }
                cutoff = dist;
                best = d;
            }
            return best;
        }

        // The floor under a corpse: how far safe, level ground reaches either side of it.
        bool JuggleZone(Vector3 p, out float lo, out float hi)
        {
            lo = hi = p.z;
            // The probe sits at x 0 and 1 above the body, since the corridor forbids x; moving
            // belts fail the floor.
            GroundInfo g = World.Probe(new Vector3(0f, p.y + 1f, p.z), 5f);
            if (!g.Found || !g.Safe || g.Sinking || g.Belt != Vector3.zero)
            {
                if (JugglePractice) jugReject = "floor found " + g.Found + " safe " + g.Safe + " sinking " + g.Sinking + " stable " + g.Stable + " hazard " + g.Hazard.ToString("0.0") + " y " + g.Point.y.ToString("0.0") + " from " + p.y.ToString("0.0");
                return false;
            }
            float level = g.Point.y;
            for (int side = -1; side <= 1; side += 2)
            {
                float d;
                // Steps outward in 0.5 steps up to 9, stopping at the first gap, step of more than
                // 0.6, sinking or hazardous spot.
                for (d = 0.5f; d <= 9f; d += 0.5f)
                {
                    GroundInfo q = World.Probe(new Vector3(0f, level + 1.5f, p.z + side * d), 3f);
                    if (!q.Found || !q.Safe || q.Sinking || Mathf.Abs(q.Point.y - level) > 0.6f || q.Hazard < 2.5f) break;
                }
                // Backs off the failing step, so d is the last good distance; if even 0.5 fails, d
                // is 0.
                d -= 0.5f;
                if (side < 0) lo = p.z - d; else hi = p.z + d;
            }
            // Stored even when the span check below fails, because later height math reads
            // jugFloorY.
            jugFloorY = level;
            // Needs at least 6 of floor with 2.5 on each side of the body; e.g. lo 1, hi 8, body
            // at 4 passes.
            return hi - lo >= 6f && p.z - lo >= 2.5f && hi - p.z >= 2.5f;
        }

        void StartJuggle(Fighter c)
        {
            jug = c;
            jugOn = true;
            jugStart = jugLastHitAt = Time.time;
            jugUntil = Time.time + UnityEngine.Random.Range(10f, 18f);
            jugHits = 0;
            jugStreaks = 0;
            jugSessionHits = 0;
            jugLaunchTry = 0;
            jugPunches = 0;
            jugCounted = true;
            // Seeds the punch timer so TrackJuggleHits only counts presses made after the start.
            jugLastSp = me.Fight.sincePunch;
            jugWasAir = false;
            jugHp = me.Hp;
            float lo, hi;
            // The result is ignored here; FindJuggleCorpse already checked the zone, and this call
            // refreshes lo, hi and jugFloorY.
            JuggleZone(c.Pos, out lo, out hi);
            jugMinZ = lo + 2f;
            jugMaxZ = hi - 2f;
            // Example: floor 0..10 with the body at 2 gives middle 5, clamped to 4.
            jugHomeZ = Mathf.Clamp((lo + hi) * 0.5f, c.Pos.z - 2f, c.Pos.z + 2f);   // close to them but the floor's middle
            // The 2 margins keep home off the edges; with a span of exactly 6, min and max meet 1
            // apart.
            jugHomeZ = Mathf.Clamp(jugHomeZ, jugMinZ, jugMaxZ);
            // -999 marks "no height yet" so the first Max takes the real value.
            jugTopY = jugMyTopY = -999f;
            Vector3 cp, cv;
            BodyCom(c, out cp, out cv);
            // Previous velocities give TrackJuggleHits a before-value for its first hit.
            jugPrevCv = cv;
            jugPrevMv = me.ComVel;
            if (JuggleLogs) Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] juggles P" + (c.Slot + 1) + "'s body (floor z " + lo.ToString("0.0") + ".." + hi.ToString("0.0") + ", home " + jugHomeZ.ToString("0.0") + ")" + (JuggleSurf ? " [surf test]" : "") + ".");
        }

        void EndJuggle(string why)
        {
            // A streak still alive is counted before the session resets.
            if (jugOn && jugHits > 0) EndStreak("stopped: " + why);
            if (jugOn && JuggleLogs)
                Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] stops juggling (" + why + "): " + jugStreaks + " streaks, " + jugSessionHits +
                    " hits in " + (Time.time - jugStart).ToString("0.0") + " s, " + jugPunches + " punches.");
            jugOn = false;
            jug = null;
            // Practice retries almost at once; performances rest 3 to 6 s, other times 8 to 16 s.
            jugCooldownUntil = Time.time + (JugglePractice ? 0.5f : Performing ? UnityEngine.Random.Range(3f, 6f) : UnityEngine.Random.Range(8f, 16f));
        }

        // The session's reasons to stop, before any control frame.
        string JuggleStop()
        {
            if (jug == null || jug.Torso == null || jug.C == null || jug.C.gameObject.activeInHierarchy == false) return "gone";
            if (jug.Alive) return "alive again";
            if (Lobby && (World.DoorCall || Target != null)) return "lobby";
            // Half a point of slack keeps rounding from ending the session.
            if (me.Hp < jugHp - 0.5f) return "hurt";
            string @unsafe = JuggleUnsafe();
            if (@unsafe != null) return @unsafe;
            Vector3 b, v;
            BodyCom(jug, out b, out v);
            // Lost when the body is farther than 10 along z or more than 20 above the
            // floor.
            if (Mathf.Abs(b.z - me.Pos.z) > 10f || b.y - jugFloorY > 20f) return "lost";
            if (!me.Info.isGrounded && !FallLooksSafe()) return "our fall";
            // Where their fall ends must still be on the floor.
            if (!BodyDown(jug))
            {
                // Predicts where the body lands at floor plus 0.6, with one unit of slack
                // past the zone.
                float t = FallTime(b, v, jugFloorY + 0.6f);
                float rz = b.z + v.z * t;
                if (rz < jugMinZ - 1f || rz > jugMaxZ + 1f)
                {
                    if (!JugglePractice) return "drifting off";
                    return "drifting off to " + rz.ToString("0.0") + " (zone " + jugMinZ.ToString("0.0") + ".." + jugMaxZ.ToString("0.0") + ", v " + v.ToString("0.0") + ")";
                }
            }
            else if (b.z < jugMinZ - 1f || b.z > jugMaxZ + 1f) return "off the floor";
            // Over 3.5 s without a connected hit ends the session.
            if (Time.time - jugLastHitAt > 3.5f) return "no hits";
            if (!JugglePractice && Time.time > jugUntil) return "done";
            // Outside practice, two streaks and a grounded body end it early.
            if (!JugglePractice && jugStreaks >= 2 && BodyDown(jug)) return "done";
            return null;
        }

        void DoJuggle()
        {
            Vector3 cp, cv;
            BodyCom(jug, out cp, out cv);

            bool air = !BodyDown(jug);
            TrackJuggleHits(cp, cv);
            if (air)
            {
                // Marks the start of a flight so EndStreak can report how long the body stayed up.
                if (!jugWasAir) jugAirSince = Time.time;
                jugWasAir = true;
                jugTopY = Mathf.Max(jugTopY, cp.y - jugFloorY);
            }
            else
            {
                // Landing after at least one hit closes the streak; a landing without hits is no
                // streak.
                if (jugWasAir && jugHits > 0) EndStreak(JugglePractice ? "landed: " + jugMiss : "landed");
                jugWasAir = false;
            }
            // Our own top while the streak lives.
            if (jugHits > 0) jugMyTopY = Mathf.Max(jugMyTopY, me.Pos.y - jugFloorY);

            // Our torso is taken as 0.45 below the head.
            Vector3 ourTorso = me.HeadPos + Vector3.down * 0.45f;
            float dTorso = NearestPart(jug, ourTorso);
            // Ready means the punch counter passed 0.3, the cooldown is positive and we are not
            // fallen.
            bool ready = me.Fight.counter > 0.3f && me.PunchCd > 0f && me.Info.sinceFallen > 0f;

            // Brake right after a connected strike.
            if (Time.time < jugBrakeUntil && me.Info.sinceGrounded < 0.2f && me.Fight.counter >= 0f)
            {
                blockHeld = true;
                Aim(Vector3.down);
                MoveJuggle(cp, cv, ourTorso, Vector3.up);  // back to the landing point while the rebound travels
                return;
            }

            // Hold the aim of the last press through its window.
            if (Time.time < jugHoldUntil)
            {
                Aim(jugHoldAim);
                MoveJuggle(cp, cv, ourTorso, jugHoldAim);
                return;
            }

            // A body below 1.2 that nobody has hit yet is treated as lying still.
            if (!air || (jugHits == 0 && cp.y - jugFloorY < 1.2f))        // nothing is up yet: launch it
            {
                Mode = ModeLaunch;
                // Stand so the body lies between us and the home column.
                float need = Mathf.Sign(jugHomeZ - cp.z);
                // When the body already sits on home, we keep the side we are on.
                if (Mathf.Abs(jugHomeZ - cp.z) < 0.3f) need = me.Pos.z < cp.z ? 1f : -1f;
                // Standing 1.6 on the far side means the upward strike also pushes toward home.
                float stand = cp.z - need * 1.6f;
                // Only walks when more than 0.4 off and on the wrong side of the body.
                if (Mathf.Abs(me.Pos.z - stand) > 0.4f && Mathf.Sign(me.Pos.z - cp.z) != -need)
                {
                    MoveToward(stand, 0.2f);
                    Aim(Vector3.up);
                    return;
                }
                float dir = Mathf.Sign(cp.z - me.Pos.z);
                wantMove = dir;
                // Pitch toward the home column.
                float pitch = Mathf.Clamp((jugHomeZ - cp.z) * 0.5f / 17f - 0.035f * dir, -0.15f, 0.15f);
                // The y part keeps the aim a unit vector.
                Vector3 d = new Vector3(0f, Mathf.Sqrt(1f - pitch * pitch), pitch);
                Aim(d);
                float upFeet = NearestPart(jug, me.Pos + Vector3.down * 0.7f);
                // The launch fires only when the body lies within 1.25 of our feet.
                if (ready && upFeet < 1.25f && FireAllowed() && Gap(ref fireTapAt, 0.05f))
                {
                    dev.TapFire();
                    jugPressAt = Time.time;
                    jugLaunchTry++;
                    jugAllTries++;
                    jugHoldAim = d;
                    jugLastAim = d;
                    // The aim is held for 0.22 s so the strike leaves along it.
                    jugHoldUntil = Time.time + 0.22f;
                }
                return;
            }

            // The body is up: stay under it and strike it upward.
            Mode = JuggleSurf ? ModeSurf : ModeUnder;
            // Aim so the strike pushes the body back toward the home column.
            float home = Mathf.Clamp((jugHomeZ - cp.z) * 1f, -2.5f, 2.5f);
            if (JuggleEnv == "surfz") home = 8f * Mathf.Sign(jugHomeZ - me.Pos.z + 0.01f);
            // The z part of the aim cancels the gap between wanted and current z speed, scaled by
            // the learned kick; e.g. gap 4 with kick 17 gives 0.2.
            float under = Mathf.Clamp(0.85f * (home - cv.z) / jugKick, -0.6f, 0.6f);
            Vector3 aim = new Vector3(0f, Mathf.Sqrt(1f - under * under), under);
            MoveJuggle(cp, cv, ourTorso, aim);

            // Projectile position change over JuggleLead: v t + ½ g t².
            Vector3 g = cv * JuggleLead + Physics.gravity * (0.5f * JuggleLead * JuggleLead);  // their body after the lead time
            g.x = 0f;
            Vector3 rel = cp + g - ourTorso; rel.x = 0f;
            float gap = Vector3.Angle(rel, aim);
            float dN = NearestPart(jug, ourTorso, g);
            // A body part within 0.9 and the body's center no lower than 0.8 under our torso count
            // as already in contact.
            bool gotcha = Mathf.Min(dN, dTorso) < 0.9f && cp.y > ourTorso.y - 0.8f;

            // Turn toward the body, but no more than 35 degrees off the wanted push.
            Vector3 want = gotcha ? aim : Vector3.RotateTowards(aim.normalized, rel.normalized, 35f * Mathf.Deg2Rad, 0f);
            Aim(want);
            // The non-short-circuit | still gives a plain boolean or.
            bool lined = gap < JuggleCone | gotcha;
            // Below 1.5 rising speed counts as descending, so strikes at the top of the arc are
            // allowed.
            bool descending = cv.y < 1.5f;
            bool asking = true;
            bool soon = dN < JuggleReach || dTorso < JuggleReach;
            // Contact only counts while the body is not far below our torso.
            soon &= cp.y > ourTorso.y - 0.6f;
            if (JugglePractice & descending && Mathf.Min(dN, dTorso) < 2.9f && jugHits > 0)   // what the misses were missing by
                jugMiss = "ready " + ready + " lined " + lined + " (off " + gap.ToString("0") + ") reach " + dTorso.ToString("0.0") + "/" + dN.ToString("0.0") +
                    " body dz " + (cp.z - ourTorso.z).ToString("0.0") + " dy " + (cp.y - ourTorso.y).ToString("0.0") + " v (" + cv.y.ToString("0.0") + "," + cv.z.ToString("0.0") + ") we " + (me.Info.isGrounded ? "grounded" : "air " + me.Info.sinceGrounded.ToString("0.00"));
            // Juggle trace: every tick with the body coming down within 3.5 above us.
            if (JuggleTrace & descending && cp.y - ourTorso.y < 3.5f)
                Plugin.Log.LogInfo("[jugt] f" + Time.frameCount + " ready " + ready + " lined " + lined + " off " + gap.ToString("0") + " soon " + dN.ToString("0.0") + " reach " + dTorso.ToString("0.0") +
                    " dz " + (cp.z - ourTorso.z).ToString("0.0") + " dy " + (cp.y - ourTorso.y).ToString("0.0") + " pdy " + rel.y.ToString("0.0") + " v (" + cv.y.ToString("0.0") + "," + cv.z.ToString("0.0") + ") we " + (me.Info.isGrounded ? "g" : "a") + " cnt " + me.Fight.counter.ToString("0.00"));
            if (ready & descending & asking & lined & soon && FireAllowed() && Gap(ref fireTapAt, 0.05f))
            {
                dev.TapFire();
                jugPressAt = Time.time;
                // Holds wantAim, the aim set just above, rather than aim.
                jugHoldAim = wantAim;           // hold it through the window, as the punch does
                jugLastAim = wantAim;
                jugHoldUntil = Time.time + 0.22f;
            }
            // Keep surfing: jump again just after leaving the ground while the streak lives.
            if (JuggleSurf && !me.Info.isGrounded && me.Info.sinceGrounded < 0.2f && me.Info.sinceJumped > 0.3f && me.Info.sinceFallen > 0f && jugHits > 0) dev.TapJump();
            // Hop when their body is well above us and close.
            if (JuggleSurf && me.Info.isGrounded && cp.y - ourTorso.y > 2.5f && cv.y < 4f && Mathf.Abs(cp.z - me.Pos.z) < 1.5f && me.Info.sinceJumped > 0.3f)
                dev.TapJump();
        }

        // Under the corpse so the strike hits its underside: head for where it will be when it
        // comes down to our shoulders, shifted against the push's sideways part.
        void MoveJuggle(Vector3 cp, Vector3 cv, Vector3 shoulder, Vector3 push)
        {
            float shoulderY = shoulder.y + 0.9f;
            // Zero time when the body already sits below the shoulder and is not rising.
            float t = cp.y > shoulderY || cv.y > 0f ? FallTime(cp, cv, shoulderY) : 0f;
            float want = cp.z + cv.z * t;
            push.x = 0f;
            // Shifts against the push's z part by 1.3, so a strike that pushes forward
            // is made from behind.
            if (push.y > 0.1f) want -= push.z / push.magnitude * 1.3f;
            MoveToward(Mathf.Clamp(want, jugMinZ, jugMaxZ), 0.12f);
        }

        static float EnvFloat(string name, float def)
        {
            string s = Environment.GetEnvironmentVariable(name);
            float v;
            // Parsing uses the invariant culture so "1.5" reads the same on every locale; null or
            // bad text gives the default.
            return s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        // What our strike really lifts them by, learned from the hits.
        float JuggleKick { get { return jugKick; } }

        // Counts the presses and the ones that connect with the body.
        void TrackJuggleHits(Vector3 cp, Vector3 cv)
        {
            float sp = me.Fight.sincePunch;
            // sincePunch only drops when a new punch starts, so a drop marks one press.
            if (sp < jugLastSp) { jugCounted = false; jugPunches++; }       // a new punch on every press
            jugLastSp = sp;
            Vector3 mv = me.ComVel;

            // jugCounted stops one punch from counting its hit twice.
            if (!jugCounted && me.Fight.attackedTargets.Contains(jug.C))
            {
                jugCounted = true;
                jugHoldUntil = 0f;              // a connected strike releases the aim immediately
                jugMiss = "never came near";
                // Braking needs a block force of at least 0.6, or no enemies left, and
                // block time of at least 0.3.
                if (JuggleBrake && (me.Block.blockForce >= 0.6f || EnemiesAlive() == 0) && me.BlockClock >= BlockCooldown)
                    jugBrakeUntil = Time.time + 0.1f;
                bool launch = jugHits == 0;
                if (launch) { jugAllLaunches++; jugTopY = cp.y - jugFloorY; }
                jugHits++;
                jugSessionHits++;
                jugLastHitAt = Time.time;
                jugPreCv = jugPrevCv;
                jugPreMv = jugPrevMv;
                // The impulse is read 0.05 s later, once the physics has reacted.
                jugLogAt = Time.time + 0.05f;
                jugLogIn = 1;
                jugLogBody = jug;
                jugLogLaunch = launch;
                if (JugglePractice || TasHitLog.On)
                    jugHitNote = "[jug] " + dev.Name + " hit " + jugHits + (launch ? " (launch, try " + jugLaunchTry + ")" : "") +
                        " at h " + (cp.y - jugFloorY).ToString("0.0") + " (we at h " + (me.Pos.y - jugFloorY).ToString("0.0") + ", " + (me.Info.isGrounded ? "grounded" : "air") +
                        "), aim " + (Mathf.Atan2(jugLastAim.y, jugLastAim.z) * Mathf.Rad2Deg).ToString("0") + "deg, full hit " + (me.Fight.counter < 0.13f) +
                        " (counter " + me.Fight.counter.ToString("0.00") + ", sinceGrounded " + me.Info.sinceGrounded.ToString("0.00") +
                        "), sp " + sp.ToString("0.00") + ", " + (Time.time - jugPressAt).ToString("0.000") + " s after the press";
            }
            jugPrevCv = cv;
            jugPrevMv = mv;
        }

        // The kick reads back: which way it lifted them, and how far it moved us.
        void JuggleLogTick()
        {
            if (jugLogIn <= 0 || Time.time < jugLogAt) return;
            // Counts jugLogIn down to zero, so it runs once per hit.
            if (--jugLogIn != 0) return;
            if (jugLogBody == null || jugLogBody.Torso == null) return;
            Vector3 mv = me.ComVel;
            Vector3 cp, cv;
            BodyCom(jugLogBody, out cp, out cv);
            Vector3 dv = cv - jugPreCv;
            Vector3 dm = mv - jugPreMv;
            // Update the impulse model only from hits after the launch.
            if (dv.magnitude > 8f && !jugLogLaunch)
                jugKick = Mathf.Clamp(Mathf.Lerp(jugKick, dv.magnitude, 0.2f), 14f, 26f);
            if (JugglePractice || TasHitLog.On)
                Plugin.Log.LogInfo(jugHitNote + ": body dv (" + dv.y.ToString("0.0") + "," + dv.z.ToString("0.0") + ") |" + dv.magnitude.ToString("0.0") + "| now v (" +
                    cv.y.ToString("0.0") + "," + cv.z.ToString("0.0") + "); our dv (" + dm.y.ToString("0.0") + "," + dm.z.ToString("0.0") + ")");
        }

        void EndStreak(string how)
        {
            jugStreaks++;
            jugAllStreaks++;
            // Average divides by at least one streak so it never divides by zero.
            jugAllHits += jugHits;
            jugAllBest = Mathf.Max(jugAllBest, jugHits);
            if (JuggleLogs)
                Plugin.Log.LogInfo("[jug] " + dev.Name + " streak " + jugHits + " hits (" + how + "), body top " + jugTopY.ToString("0.0") + ", our top " + jugMyTopY.ToString("0.0") +
                    ", " + (Time.time - jugAirSince).ToString("0.0") + " s up | all: " + jugAllStreaks + " streaks, avg " + (jugAllHits / (float)Mathf.Max(1, jugAllStreaks)).ToString("0.0") + ", best " + jugAllBest +
                    ", launches " + jugAllLaunches + "/" + jugAllTries + " tries");
            jugHits = 0;
            jugTopY = jugMyTopY = -999f;
        }

        // A corpse near us in the air: kick the body for height; never while fallen, nothing held.
        bool CorpseRefresh(float side)
        {
            if (!skill.Tas || dev.Rounds || me.Weapon != null || !JuggleRecover) return false;
            CharacterInformation ci = me.Info;
            // Within 0.3 s of a connected body kick, waits to log the jump once we just left the
            // ground.
            if (bodyKicked != null && Time.time - bodyKickAt < 0.3f && me.Fight.attackedTargets.Contains(bodyKicked.C))
            {
                if (ci.sinceGrounded < 0.05f && !ci.isGrounded)
                {
                    Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] recovery: kicked P" + (bodyKicked.Slot + 1) + "'s body for a jump (y " + me.Pos.y.ToString("0.0") + ", vy " + me.ComVel.y.ToString("0.0") + ").");
                    bodyKicked = null;
                }
                return false;
            }
            // Not just after leaving the ground or a wall, and never while fallen.
            if (ci.sinceGrounded < 0.2f || ci.sinceWall < 0.2f || ci.sinceFallen <= 0f) return false;
            Vector3 hip = me.Hip != null ? me.Hip.position : me.Pos;
            Fighter corpse = null;
            float reach = 3.5f;
            Vector3 body = Vector3.zero;
            // Parts, not just Torso, led a little so the press lands when the body arrives.
            foreach (Fighter d in World.Fighters)
            {
                if (d == me || d.Alive || d.C == null || d.Torso == null || d.Info == null || !d.Info.isDead || d.C.gameObject.activeInHierarchy == false) continue;
                if (d.Fight != null && d.Fight.sincePunch < 0.3f) continue;
                for (int p = 0; p < d.Parts.Length; p++)
                {
                    Rigidbody rb = d.Parts[p];
                    if (rb == null) continue;
                    // Each part is led 0.1 s by its velocity relative to ours.
                    Vector3 pt = rb.position + (rb.velocity - me.ComVel) * 0.1f;
                    float dist = Mathf.Min(Flat(pt, hip), Flat(pt, me.Pos));
                    if (dist < reach) { reach = dist; corpse = d; body = pt; }
                }
            }
            if (corpse == null) { bodySaveFor = null; return false; }
            // With a side, the push leans 40 degrees from up that way: (0.766, 0.643) is cos and
            // sin of 40°.
            Vector3 wantDir = side != 0f ? new Vector3(0f, 0.766f, side * 0.643f) : Vector3.up;
            Vector3 toHip = body - hip;
            toHip.x = 0f;
            // Turns at most 45 degrees from the body's direction toward the wanted push.
            Vector3 d2 = Vector3.RotateTowards(toHip.normalized, wantDir, Mathf.PI / 4f, 0f);
            bool gate = me.Fight.counter > 0.3f && me.PunchCd > 0f && !me.Block.isBlocking && ci.sinceJumped >= 0.15f;
            if (reach < 2.1f && gate)
            {
                Aim(d2);
                // Returns true to keep the aim held until the tap gap has passed.
                if (!Gap(ref fireTapAt, 0.05f)) return true;              // aim is live, press once per window
                dev.TapFire();
                bodyKicked = corpse;
                bodyKickAt = Time.time;
                bodySaveFor = null;
                Mode = "recover: kick a body";
                return true;
            }
            if (bodySaveFor != corpse)
            { bodySaveFor = corpse; bodySaveFrom = Time.time; }
            // Waits at most 0.45 s for a body to come in reach.
            if (Time.time - bodySaveFrom > 0.45f || me.Fight.counter < 0.05f) return false;
            Aim(d2);
            blockHeld = false;
            Mode = "recover: wait for a body";
            return true;
        }

        // Measures what a body kick gives us: the height reached after it, with a jump on the rise.
        void BodyKickLab()
        {
            if (!float.IsNaN(labKickY))
            {
                labPeak = Mathf.Max(labPeak, me.Pos.y);
                // Jumps once, just after the kick lifts us off the ground.
                if (me.Info.sinceGrounded < 0.2f && me.Info.sinceJumped > 0.3f && labJumpAt < labKickAt && !me.Info.isGrounded)
                { dev.TapJump(); labJumpAt = Time.time; }
                // The measure ends 1.6 s after the kick, or on landing once 0.3 s have passed.
                if (Time.time - labKickAt > 1.6f || (me.Info.isGrounded && Time.time - labKickAt > 0.3f))
                {
                    Plugin.Log.LogInfo("[jug] lab: body kick at y " + labKickY.ToString("0.0") + " (falling " + labVy.ToString("0.0") +
                        "), jumped " + (labJumpAt > labKickAt ? (labJumpAt - labKickAt).ToString("0.000") + " s later" : "no") +
                        ", peak +" + (labPeak - labKickY).ToString("0.00") + " over the kick");
                    // NaN marks that no measurement runs.
                    labKickY = float.NaN;
                }
                return;
            }
            if (me.Info.isGrounded) return;
            if (bodyKicked != null && Time.time - bodyKickAt < 0.3f && me.Fight.attackedTargets.Contains(bodyKicked.C) && me.Info.sinceGrounded < 0.05f)
            { labKickY = labPeak = me.Pos.y; labKickAt = Time.time; labVy = me.ComVel.y; bodyKicked = null; return; }
            CorpseRefresh(0f);
        }

        bool BodyDown(Fighter f)
        {
            if (f.Info.isGrounded) return true;
            float low = float.MaxValue;
            for (int i = 0; i < f.Parts.Length; i++) if (f.Parts[i] != null) low = Mathf.Min(low, f.Parts[i].position.y);
            // Any part within 0.4 of the floor counts as down.
            return low - jugFloorY < 0.4f;
        }

        static void BodyCom(Fighter f, out Vector3 pos, out Vector3 vel)
        {
            Vector3 wp = Vector3.zero, wv = Vector3.zero;
            float m = 0f;
            for (int i = 0; i < f.Parts.Length; i++)
            {
                Rigidbody r = f.Parts[i];
                if (r == null) continue;
                wp += r.worldCenterOfMass * r.mass;
                wv += r.velocity * r.mass;
                m += r.mass;
            }
            // With no mass, falls back to the fighter's own position and velocity.
            if (m <= 0f) { pos = f.Pos; vel = f.Vel; return; }
            pos = wp / m;
            vel = wv / m;
            pos.x = 0f;                 // the corridor forbids x, and jitter there must not enter the arithmetic
            vel.x = 0f;
        }

        // Distance from a point to the body's nearest part, shifted, ignoring x.
        static float NearestPart(Fighter f, Vector3 from, Vector3 shift = default(Vector3))
        {
            float best = float.MaxValue;
            for (int i = 0; i < f.Parts.Length; i++)
            {
                Rigidbody r = f.Parts[i];
                if (r == null) continue;
                Vector3 at = r.position + shift - from;
                at.x = 0f;              // our corridor mirrors whatever x the body has
                float d = at.sqrMagnitude;
                if (d < best) best = d;
            }
            // Takes the root only once, after the smallest squared distance is found.
            return Mathf.Sqrt(best);
        }

        // Time until a body with the given velocity comes down to the given height, capped at 5 s.
        static float FallTime(Vector3 p, Vector3 v, float y)
        {
            float gr = -Physics.gravity.y;
            // Without downward gravity the body never lands, so the 5 s cap is returned.
            if (gr <= 0f) return 5f;
            float half = 0.5f * gr;
            float vc = -v.y;
            float dy = y - p.y;
            // Already at or below the height and not rising: no time left.
            if (p.y <= y && v.y <= 0f) return 0f;
            float disc = vc * vc - 4f * half * dy;
            // Larger root of ½g t² − v t + (y − p) = 0; e.g. g 9.81, vy 0, dropping 4.905 gives 1
            // s.
            return disc < 0f ? 5f : Mathf.Clamp((-vc + Mathf.Sqrt(disc)) / (2f * half), 0f, 5f);
        }
    }
}
