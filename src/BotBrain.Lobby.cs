/*
 * Runs a bot's lobby behaviour and the map-awareness and weapon helpers that go with it.
 * LobbyThink decides each frame in this order: settle after a door switch, join a door vote, hand
 * off when a Target is set, defend, leave the door area, or else Play and then avoid bombs. Play
 * drives one shared act state (act, actUntil, buddy, taunt, trick, fetch), which Begin sets,
 * EndPlay clears and Roll refills at random when it is empty. Allowed is the common position
 * filter for strolls, fetches, ringside seats, invites and lobby spot searches, and GoToSpot turns
 * a chosen spot into goal and hasGoal. The rest tracks attacks and kills, checks dash landings,
 * times charged shots and gates firing and alt fire.
 */
using UnityEngine;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// Compares a cached count with World.RoomSwitches. The first reading is only stored. Each
        /// later change wipes route, plan, grudge, target and play state, then opens a settle
        /// window so the bot pauses before acting in the new area.
        /// </summary>
        private void TrackRoomSwitch()
        {
            if (seenSwitches == World.RoomSwitches)
            {
                return;
            }
            // This must be read before the store below, because seenSwitches starts negative only
            // until the first call.
            bool firstLook = seenSwitches < 0;
            seenSwitches = World.RoomSwitches;
            if (firstLook)
            {
                return;
            }
            ResetSequences();
            EndPlay();
            route.Clear();
            routeIdx = 0;
            planAt = 0f;
            hasSpot = false;
            giveUpUntil = 0f;
            grudges.Clear();
            hadGrudge = false;
            Target = null;
            retargetAt = 0f;
            settleStart = Time.time;
            // Randomised per bot so bots don't all wake together. For example, dev.Number 7 gives
            // 7 % 4 = 3, so 0.36 s is added and the settle lasts 0.71 to 1.16 s.
            settleUntil = Time.time + Random.Range(0.35f, 0.8f) + dev.Number % 4 * 0.12f;
            Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] went through the door (" + (World.InRoom ? "into the room" : "back to the lobby") + ").");
        }

        /// <summary>
        /// Sweeps the aim while settling: a vertical sine at 5 rad/s with amplitude 0.35, and a z
        /// cosine at 3 rad/s whose sign flips between room (-1) and lobby (+1).
        /// </summary>
        private void Settle()
        {
            Mode = "look around";
            float elapsed = Time.time - settleStart;
            float facing = World.InRoom ? -1f : 1f;
            Aim(new Vector3(0f, Mathf.Sin(elapsed * 5f) * 0.35f, facing * Mathf.Cos(elapsed * 3f)));
        }

        /// <summary>
        /// Returns float.MaxValue while the lobby layout is unknown, so any "closer than" test
        /// against the door fails.
        /// </summary>
        private float DoorDist(Vector3 p)
        {
            if (!World.LobbyKnown)
            {
                return float.MaxValue;
            }
            return Flat(p, World.Door);
        }

        /// <summary>
        /// Sends the bot to a voting spot on its own side of RoomLine. The spot is offset 1.5 plus
        /// 0.35 per (Number % 3) from the line, so dev.Number 5 stands 2.2 away. Within 0.4 of that
        /// z it just waits, and in both cases it aims toward the line.
        /// </summary>
        private void GoVote()
        {
            EndPlay();
            float side = me.Pos.z < World.RoomLine ? -1f : 1f;
            float standZ = World.RoomLine + side * (1.5f + dev.Number % 3 * 0.35f);
            if (Mathf.Abs(me.Pos.z - standZ) > 0.4f)
            {
                goal = new Vector3(0f, World.Door.y - 1.5f, standZ);
                hasGoal = true;
                Mode = "join the door vote";
            }
            else
            {
                Mode = "wait at the door";
            }
            Aim(new Vector3(0f, 0.3f, -side));
        }

        /// <summary>
        /// Zeroes any horizontal input that would carry the bot further toward the line. The z
        /// limits -17.4 and -19.6 are fixed and don't depend on RoomLine. Since it only clears
        /// wantMove, it has an effect only once that frame's movement input has been set.
        /// </summary>
        private void FenceRoomLine()
        {
            if (!Lobby || !World.LobbyKnown)
            {
                return;
            }
            bool roomSide = me.Pos.z < World.RoomLine;
            if (!roomSide && me.Pos.z < -17.4f && wantMove < 0f)
            {
                wantMove = 0f;
            }
            if (roomSide && me.Pos.z > -19.6f && wantMove > 0f)
            {
                wantMove = 0f;
            }
        }

        /// <summary>
        /// Rejects a point if it lies across RoomLine from the bot, is within 6.5 of the door
        /// (measured 1.1 higher), is within 2.6 in z of any online box, or lies across a box from
        /// the bot. Otherwise the point must have a BodyHazard reading above 2 at radius 0.5.
        /// </summary>
        private bool Allowed(Vector3 p)
        {
            if (World.LobbyKnown)
            {
                // Comparison binds tighter than !=, so this reads (p below line) != (bot below
                // line) and is true when the two are on opposite sides.
                if (p.z < World.RoomLine != me.Pos.z < World.RoomLine)
                {
                    return false;
                }
                if (Flat(p + Vector3.up * 1.1f, World.Door) < 6.5f)
                {
                    return false;
                }
            }
            // With no online boxes this loop adds no restriction.
            foreach (Vector3 box in World.OnlineBoxes)
            {
                if (Mathf.Abs(p.z - box.z) < 2.6f)
                {
                    return false;
                }
                if (p.z < box.z != me.Pos.z < box.z)
                {
                    return false;
                }
            }
            return World.BodyHazard(p, 0.5f) > 2f;
        }

        /// <summary>
        /// Returns true when the lobby logic has handled the frame, and false only when a Target is
        /// set. Grudges are tracked even while settling. Settling beats the door vote, and the vote
        /// beats targeting.
        /// </summary>
        private bool LobbyThink()
        {
            TrackGrudges();
            if (Time.time < settleUntil)
            {
                Settle();
                return true;
            }
            if (World.DoorCall)
            {
                GoVote();
                return true;
            }
            if (Target != null)
            {
                return false;
            }
            if (Defend())
            {
                return true;
            }
            if (World.LobbyKnown && DoorDist(me.Pos) < DoorKeepAway)
            {
                // A trick is not cut short while airborne. Near the door the frame is used up even
                // if no spot is found.
                if (act != Act.Trick || me.Grounded)
                {
                    EndPlay();
                    if (GoToSpot(SpotTest.LobbyAllowed, Vector3.zero, 0f))
                    {
                        Mode = "leave the door";
                    }
                    return true;
                }
            }
            Play();
            AvoidBombs();
            return true;
        }

        /// <summary>
        /// Begin clears taunt and trick, so callers start a taunt only after calling it. For
        /// Copycat it snapshots the model's jump timer and fight counter, so DoCopycat can spot
        /// fresh jumps and punches as drops in these values.
        /// </summary>
        private void Begin(Act a, float length, Fighter who = null)
        {
            act = a;
            actStart = Time.time;
            actUntil = Time.time + length;
            buddy = who;
            taunt = Taunt.None;
            trick = Trick.None;
            if (a == Act.Copycat && who != null)
            {
                copyJumpWas = who.Info.sinceJumped;
                copyPunchWas = who.Fight.counter;
            }
        }

        /// <summary>
        /// Only clears the act and its references. actUntil and any movement goal stay as they
        /// were.
        /// </summary>
        private void EndPlay()
        {
            act = Act.None;
            taunt = Taunt.None;
            trick = Trick.None;
            buddy = null;
            fetch = null;
        }

        /// <summary>
        /// Sets pace to 0.6 at the start of every frame, and individual acts raise it. Timed acts
        /// end at actUntil, but Trick is exempt and ends only through its own handling.
        /// </summary>
        private void Play()
        {
            pace = 0.6f;
            NoticeDeaths();
            NoticeNewcomers();
            if (act != Act.None && act != Act.Trick && Time.time >= actUntil)
            {
                EndPlay();
            }
            Fighter lastHuman = LastHumanStanding();
            // The invite restarts only when the last human changes, not on every frame.
            if (lastHuman != null && act != Act.Trick && (act != Act.Invite || buddy != lastHuman))
            {
                Begin(Act.Invite, 60f, lastHuman);
            }
            else if (lastHuman == null && act == Act.Invite)
            {
                EndPlay();
            }
            // A nearby fight (within 16) preempts the current act unless the bot is inviting,
            // tricking, already watching, or pointing and laughing. DoRingside then keeps watching
            // out to 18, which keeps the act from flickering at the edge.
            if (act != Act.Invite && act != Act.Trick && act != Act.Ringside)
            {
                if (act != Act.Taunt || taunt != Taunt.PointAndLaugh)
                {
                    Vector3 fightMid;
                    if (World.FightNear(me, 16f, out fightMid))
                    {
                        Begin(Act.Ringside, 60f, null);
                        ringSeenAt = Time.time;
                        ringMid = fightMid;
                    }
                }
            }
            switch (act)
            {
                case Act.None:
                    Roll();
                    return;
                case Act.Idle:
                    Idle();
                    return;
                case Act.Stroll:
                    Mode = "stroll";
                    goal = playGoal;
                    hasGoal = true;
                    if (Flat(playGoal, me.Pos) < 0.8f)
                    {
                        EndPlay();
                    }
                    return;
                case Act.Taunt:
                    // Operator precedence groups the last part as (!Grounded && not JumpingJacks),
                    // so only jumping jacks may go on in the air.
                    if (taunt == Taunt.None || Time.time >= tauntUntil || !me.Grounded && taunt != Taunt.JumpingJacks)
                    {
                        EndPlay();
                        return;
                    }
                    pace = 1f;
                    DoTaunt(Time.time - tauntStart);
                    return;
                case Act.Trick:
                    DoTrick();
                    return;
                case Act.Copycat:
                    DoCopycat();
                    return;
                case Act.Ringside:
                    DoRingside();
                    return;
                case Act.Invite:
                    DoInvite();
                    return;
                case Act.Fetch:
                    // Gives up once any weapon is held, or when the pickup is gone or inactive. It
                    // ducks once within 1.4 of the pickup.
                    if (me.Weapon != null || fetch == null || !fetch.gameObject.activeInHierarchy)
                    {
                        EndPlay();
                        return;
                    }
                    SetMode("fetch ", WeaponInfo.OfIndex(fetch.id).Name);
                    goal = fetch.transform.position;
                    hasGoal = true;
                    goalIsPickup = true;
                    if (Flat(goal, me.Pos) < 1.4f)
                    {
                        wantDuck = true;
                    }
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Uses one random roll with cumulative bands: under 0.32 taunt, under 0.48 trick, under
        /// 0.56 fetch, under 0.74 idle, and otherwise stroll. When a band's condition fails,
        /// control falls through to later bands. For example, roll 0.2 with SafeToTaunt false tries
        /// a trick, then a fetch, then idles. Copycat gets its own 14% check first.
        /// </summary>
        private void Roll()
        {
            Fighter human = NearestHuman(8f);
            // Copycat needs a nearby human with PlayerActions who is more than 1.8 away.
            if (human != null && human.C.PlayerActions != null && Random.value < 0.14f && Flat(human.Pos, me.Pos) > 1.8f)
            {
                Begin(Act.Copycat, Random.Range(4f, 7f), human);
                return;
            }
            float roll = Random.value;
            if (roll < 0.32f && SafeToTaunt())
            {
                Begin(Act.Taunt, 10f, null);
                StartTaunt(PickTaunt());
                return;
            }
            if (roll < 0.48f && me.Grounded && SafeToTaunt() && StartTrick())
            {
                return;
            }
            if (roll < 0.56f && me.Weapon == null && !dev.Rounds)
            {
                WeaponPickUp pickup = NearestPickup(9f);
                if (pickup != null && Allowed(pickup.transform.position) && World.SafeGround(pickup.transform.position + Vector3.up * 0.3f, 6f))
                {
                    Begin(Act.Fetch, 5f, null);
                    fetch = pickup;
                    return;
                }
            }
            if (roll < 0.74f)
            {
                Begin(Act.Idle, Random.Range(0.8f, 2.2f), null);
                return;
            }
            if (PickStroll())
            {
                Begin(Act.Stroll, 8f, null);
                return;
            }
            // Used when no stroll spot is found, so the act is never left empty.
            Begin(Act.Idle, 1f, null);
        }

        /// <summary>
        /// Looks at the nearest living human within 14. Otherwise it aims slightly down and keeps
        /// its current z facing, with zero counting as forward.
        /// </summary>
        private void Idle()
        {
            Mode = "chill";
            Fighter human = NearestHuman(14f);
            if (human != null)
            {
                AimAt(human.Pos);
                return;
            }
            Aim(new Vector3(0f, -0.2f, me.AimDir.z >= 0f ? 1f : -1f));
        }

        /// <summary>
        /// Draws up to 24 random spots, with repeats possible. A spot qualifies if it is safe and
        /// stable, 2.5 to 14 away, at most 4 above the bot, Allowed, and has safe ground 0.9 away
        /// on both z sides. The first spot that qualifies becomes playGoal, 0.5 above it.
        /// </summary>
        private bool PickStroll()
        {
            int count = World.Spots.Count;
            if (count == 0)
            {
                return false;
            }
            for (int attempt = 0; attempt < 24; attempt++)
            {
                Spot spot = World.Spots[Random.Range(0, count)];
                if (!spot.Safe || !spot.Stable)
                {
                    continue;
                }
                float dist = Flat(spot.Pos, me.Pos);
                if (dist >= 2.5f && dist <= 14f && spot.Pos.y <= me.Pos.y + 4f && Allowed(spot.Pos)
                    && World.SafeGround(spot.Pos + new Vector3(0f, 0.5f, 0.9f), 3f)
                    && World.SafeGround(spot.Pos + new Vector3(0f, 0.5f, -0.9f), 3f))
                {
                    playGoal = spot.Pos + Vector3.up * 0.5f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mirrors a human model. It ends if the model is missing or dead, loses PlayerActions, or
        /// gets more than 10 away.
        /// </summary>
        private void DoCopycat()
        {
            Fighter model = buddy;
            if (model == null || !model.Alive || model.C.PlayerActions == null || Flat(model.Pos, me.Pos) > 10f)
            {
                EndPlay();
                return;
            }
            SetMode("copycat ", SlotName(model.Slot));
            pace = 1f;
            float side = me.Pos.z >= model.Pos.z ? 1f : -1f;
            float dist = Flat(model.Pos, me.Pos);
            float theirMove = -model.C.PlayerActions.Movement.X;
            // The two negations cancel, so move equals the model's raw Movement.X whenever its
            // size exceeds 0.2, and is 0 otherwise.
            float move = Mathf.Abs(theirMove) > 0.2f ? -theirMove : 0f;
            // side is +1 when the bot is at higher z than the model, so a negative move * side
            // means stepping toward the model. This is blocked inside 1.8.
            if (dist < 1.8f && move * side < 0f)
            {
                move = 0f;
            }
            // Checks the ground 1.2 ahead at foot height before copying a step.
            if (move != 0f && !Allowed(me.Pos + new Vector3(0f, -1.1f, Mathf.Sign(move) * 1.2f)))
            {
                move = 0f;
            }
            wantMove = move;
            wantDuck = model.C.PlayerActions.Movement.Y < -0.5f;
            Vector3 mirrored = model.AimDir;
            mirrored.z = -mirrored.z;
            Aim(mirrored);
            // A drop of more than 0.01 in sinceJumped since the last frame means the model has
            // just jumped.
            if (model.Info.sinceJumped < copyJumpWas - 0.01f && me.Grounded)
            {
                Jump();
            }
            copyJumpWas = model.Info.sinceJumped;
            bool barehanded = me.Weapon == null && !dev.Rounds;
            if (barehanded && model.Block.isBlocking)
            {
                blockHeld = true;
            }
            // Copies punches only when both fighters are barehanded and more than 3.2 apart,
            // detected as a drop in the model's fight counter.
            if (barehanded && model.Weapon == null && model.Fight.counter < copyPunchWas - 0.01f && dist > 3.2f)
            {
                FireOnce();
            }
            copyPunchWas = model.Fight.counter;
        }

        /// <summary>
        /// Keeps the last fight midpoint for up to 2.5 s after the fight stops being detected.
        /// </summary>
        private void DoRingside()
        {
            Vector3 fightMid;
            if (World.FightNear(me, 18f, out fightMid))
            {
                ringSeenAt = Time.time;
                ringMid = fightMid;
            }
            else if (Time.time - ringSeenAt > 2.5f)
            {
                EndPlay();
                return;
            }
            float side = me.Pos.z >= ringMid.z ? 1f : -1f;
            Vector3 seat = Vector3.zero;
            bool found = false;
            // Pass 0 tries the bot's own side of the fight and pass 1 the other side. Each pass
            // casts down 12 from 1.5 above the fight at z offsets 5, 6.25 and 7.5, and the first
            // solid, Allowed floor wins.
            for (int pass = 0; pass < 2 && !found; pass++)
            {
                for (float offset = 5f; offset <= 7.5f && !found; offset += 1.25f)
                {
                    Vector3 probe = new Vector3(0f, ringMid.y + 1.5f, ringMid.z + side * offset);
                    float drop;
                    bool solid;
                    if (World.Ground(probe, 12f, out drop, out solid) && solid)
                    {
                        Vector3 floor = probe + Vector3.down * drop;
                        if (Allowed(floor))
                        {
                            seat = floor;
                            found = true;
                        }
                    }
                }
                side = -side;
            }
            if (!found)
            {
                EndPlay();
                return;
            }
            // Walks to the seat until within 1.2, then loops random cheer taunts there.
            if (Flat(me.Pos, seat) > 1.2f)
            {
                goal = seat + Vector3.up * 0.5f;
                hasGoal = true;
                pace = 0.9f;
                Mode = "go watch the fight";
                AimAt(ringMid);
                return;
            }
            Mode = "ringside";
            pace = 1f;
            if (taunt == Taunt.None || Time.time >= tauntUntil)
            {
                StartTaunt(Cheers[Random.Range(0, Cheers.Length)]);
            }
            DoTaunt(Time.time - tauntStart);
        }

        /// <summary>
        /// Applies only when at least 2 humans exist and exactly one is alive. It returns the first
        /// living fighter without a Brain, which the code treats as a human, as NearestHuman does.
        /// </summary>
        private Fighter LastHumanStanding()
        {
            if (World.HumansTotal < 2 || World.HumansAlive != 1)
            {
                return null;
            }
            foreach (Fighter fighter in World.Fighters)
            {
                if (fighter.Brain == null && fighter.Alive)
                {
                    return fighter;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks for a stand point 3 from the guest in z, on the bot's side, switching sides if
        /// that point fails Allowed. The bot walks there while farther than 4 or closer than 2.2.
        /// Once in range, or when neither side is Allowed, it loops invite taunts in place, but
        /// only while grounded.
        /// </summary>
        private void DoInvite()
        {
            Fighter guest = buddy;
            if (guest == null || !guest.Alive)
            {
                EndPlay();
                return;
            }
            float side = me.Pos.z >= guest.Pos.z ? 1f : -1f;
            Vector3 stand = new Vector3(0f, guest.Pos.y - 1.1f, guest.Pos.z + side * 3f);
            if (!Allowed(stand))
            {
                side = -side;
                stand.z = guest.Pos.z + side * 3f;
            }
            float dist = Flat(guest.Pos, me.Pos);
            if ((dist > 4f || dist < 2.2f) && Allowed(stand))
            {
                goal = stand + Vector3.up * 0.5f;
                hasGoal = true;
                pace = 0.8f;
                SetMode("come over to ", SlotName(guest.Slot));
                AimAt(guest.HeadPos);
                return;
            }
            SetMode("invite ", SlotName(guest.Slot));
            pace = 1f;
            if (!me.Grounded)
            {
                return;
            }
            if (taunt == Taunt.None || Time.time >= tauntUntil)
            {
                StartTaunt(Invites[Random.Range(0, Invites.Length)]);
            }
            DoTaunt(Time.time - tauntStart);
        }

        /// <summary>
        /// Each fighter seen alive is recorded. A death counts once, when Remove succeeds, so only
        /// fighters seen alive before are noticed. A reaction also needs a torso, a distance of 10
        /// or less, and a fighter that is not a teammate. It then has a 70% chance to point and
        /// laugh.
        /// </summary>
        private void NoticeDeaths()
        {
            foreach (Fighter fighter in World.Fighters)
            {
                if (fighter == me || fighter.C == null)
                {
                    continue;
                }
                if (fighter.Alive)
                {
                    aliveSeen.Add(fighter.C);
                }
                else if (aliveSeen.Remove(fighter.C) && fighter.Torso != null && !(Flat(fighter.Pos, me.Pos) > 10f) && !TeamPlay.Mates(me, fighter))
                {
                    corpse = fighter.Pos;
                    killAt = Time.time;
                    if (act != Act.Invite && act != Act.Trick && me.Grounded && Random.value < 0.7f)
                    {
                        Begin(Act.Taunt, 10f, null);
                        StartTaunt(Taunt.PointAndLaugh);
                    }
                }
            }
        }

        /// <summary>
        /// metSeen.Add runs before the metInit test, so the first call fills the set without
        /// greeting anyone. After that, only humans who are new to the set get a wave.
        /// </summary>
        private void NoticeNewcomers()
        {
            foreach (Fighter fighter in World.Fighters)
            {
                if (fighter.C != null && metSeen.Add(fighter.C) && metInit && fighter != me && fighter.Brain == null
                    && act != Act.Invite && act != Act.Trick && me.Grounded && SafeToTaunt())
                {
                    Begin(Act.Taunt, 10f, fighter);
                    StartTaunt(Taunt.Wave);
                }
            }
            metInit = true;
        }

        /// <summary>
        /// The search starts from the limit, so only fighters strictly closer than within count. It
        /// returns null when none do.
        /// </summary>
        private Fighter NearestHuman(float within)
        {
            Fighter nearest = null;
            float best = within;
            foreach (Fighter fighter in World.Fighters)
            {
                if (fighter.Brain == null && fighter.Alive)
                {
                    float dist = Flat(fighter.Pos, me.Pos);
                    if (dist < best)
                    {
                        best = dist;
                        nearest = fighter;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Returns true if any other living fighter that is not an enemy has its body or head
        /// within r and inside the cone around dir. Both ignore x. The default zero dir or a cone
        /// of 180 skips the angle test. A fighter counts as outside the cone only if both its body
        /// and head angles exceed cone degrees.
        /// </summary>
        private bool InnocentWithin(float r, Vector3 dir = default(Vector3), float cone = 180f)
        {
            dir.x = 0f;
            foreach (Fighter fighter in World.Fighters)
            {
                if (fighter == me || !fighter.Alive || IsEnemy(fighter))
                {
                    continue;
                }
                if (Flat(fighter.Pos, me.Pos) >= r && Flat(fighter.HeadPos, me.HeadPos) >= r)
                {
                    continue;
                }
                if (cone < 180f && dir.sqrMagnitude > 0.0001f)
                {
                    Vector3 toBody = fighter.Pos - me.Pos;
                    toBody.x = 0f;
                    Vector3 toHead = fighter.HeadPos - me.HeadPos;
                    toHead.x = 0f;
                    if (Vector3.Angle(dir, toBody) > cone && Vector3.Angle(dir, toHead) > cone)
                    {
                        continue;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The team check comes first. After that, firing is allowed outright outside the lobby,
        /// when no humans are alive, or when there is no fighter. Guns and rounds fire only at an
        /// enemy Target. Melee checks for innocents within reach, which is 2.4 for fists or
        /// MaxRange + 0.8: all around when there is no Target, or within 75° of the aim otherwise.
        /// </summary>
        private bool FireAllowed()
        {
            if (me != null && !TeamFireOk())
            {
                return false;
            }
            if (!Lobby || World.NoHumansAlive || me == null)
            {
                return true;
            }
            if (me.HasGun || dev.Rounds)
            {
                return Target != null && IsEnemy(Target);
            }
            float reach = me.Weapon == null ? 2.4f : held.MaxRange + 0.8f;
            if (Target == null)
            {
                return !InnocentWithin(reach, default(Vector3), 180f);
            }
            return !InnocentWithin(reach, aimSet ? wantAim : me.AimDir, 75f);
        }

        /// <summary>
        /// Runs a priority chain: the first of hazard dodge, ghost hop, laser cover or incoming
        /// dodge that acts ends the frame. After that come bomb escape and bad-ground handling.
        /// Only ground that is unsafe or sinking ends the frame; ground that is merely unstable
        /// just sets a goal when there is none.
        /// </summary>
        private bool MapAwareness()
        {
            if (DodgeHazards())
            {
                return true;
            }
            if (GhostHop())
            {
                return true;
            }
            if (LaserCover())
            {
                return true;
            }
            if (DodgeIncoming())
            {
                return true;
            }
            GroundInfo ground = World.Probe(me.Pos + Vector3.up * 0.2f, 3f);
            bool standing = me.Grounded && ground.Found;
            if (World.BombSide != 0 && World.BombSeconds < 6f)
            {
                // z of exactly 0 counts as the -1 side here.
                if ((me.Pos.z > 0f ? 1 : -1) == World.BombSide && GoToSpot(SpotTest.OtherBombSide, Vector3.zero, 0f))
                {
                    Mode = "escape bomb side";
                    return true;
                }
            }
            if (standing && (!ground.Safe || ground.Sinking || !ground.Stable))
            {
                bool urgent = !ground.Safe || ground.Sinking;
                if ((urgent || !hasGoal) && GoToSpot(SpotTest.SolidAwayFrom, ground.Point, 1.2f))
                {
                    Mode = urgent ? "leave bad ground" : "find solid ground";
                    if (urgent)
                    {
                        return true;
                    }
                }
            }
            // On a belt with no movement or goal, the bot ducks and pushes against the belt's z
            // direction at 0.6.
            if (standing && ground.Belt != Vector3.zero && Mathf.Abs(wantMove) < 0.1f && !hasGoal)
            {
                wantDuck = true;
                wantMove = -Mathf.Sign(ground.Belt.z) * 0.6f;
            }
            return false;
        }

        /// <summary>
        /// Skips when the current hazard distance exceeds skill.HazardRange. Otherwise it scores
        /// six probes and takes the best, which must beat the previous best by 0.05. For example,
        /// current 0.5, forward 1.2 and forward-jump 1.3 choose a forward move with a jump.
        /// </summary>
        private bool DodgeHazards()
        {
            Vector3 feet = me.Pos + Vector3.down * 1.1f;
            float current = World.BodyHazard(feet, 0.8f);
            if (current > skill.HazardRange)
            {
                return false;
            }
            float best = current;
            float move = 0f;
            bool jump = false;
            bool duck = false;
            for (int side = -1; side <= 1; side++)
            {
                for (int up = 0; up <= 1; up++)
                {
                    // Probes three lanes (back, stay, forward by 1.4) at two heights,
                    // shifted by a quarter second of current z velocity so the check leads the
                    // bot's drift.
                    Vector3 probe = feet + new Vector3(0f, up * 1.6f, side * 1.4f) + new Vector3(0f, 0f, me.Vel.z * 0.25f);
                    float clearance = World.BodyHazard(probe, 0.8f);
                    // A sideways probe with no safe ground beneath it loses 2, so the bot won't
                    // dodge off a ledge.
                    if (side != 0 && !World.SafeGround(probe + Vector3.up * 1.5f, 8f))
                    {
                        clearance -= 2f;
                    }
                    if (clearance > best + 0.05f)
                    {
                        best = clearance;
                        move = side;
                        jump = up == 1;
                        duck = false;
                    }
                }
            }
            if (me.Grounded)
            {
                // The duck option takes the worse of two readings, at 0.25 and 0.9 above the feet.
                float ducked = Mathf.Min(World.HazardDistance(feet + Vector3.up * 0.25f, 0.8f), World.HazardDistance(feet + Vector3.up * 0.9f, 0.8f));
                if (ducked > best + 0.05f)
                {
                    best = ducked;
                    move = 0f;
                    jump = false;
                    duck = true;
                }
            }
            // Drops any goal so path following doesn't override the dodge.
            hasGoal = false;
            wantMove = move;
            wantDuck = duck;
            if (jump && me.Grounded)
            {
                Jump();
            }
            // Logs at most once per second.
            if (TasHitLog.On && skill.Tas && Time.time > hazardLogAt)
            {
                hazardLogAt = Time.time + 1f;
                Plugin.Log.LogInfo("[hazard] " + dev.Name + " dodges " + (World.HazardKindNear(feet + Vector3.up * 1.1f, 2.5f) ?? "?") + " (distance " + current.ToString("0.00") + ")");
            }
            Mode = "dodge hazard";
            return true;
        }

        /// <summary>
        /// Triggers only with the Tactics skill and a moving laser due within 2 s. The search
        /// radius grows with time left: a hit due in 0.5 s searches within 4.5.
        /// </summary>
        private bool LaserCover()
        {
            if (!skill.Tactics || !World.AnyMovingLaser)
            {
                return false;
            }
            float hitIn = World.LaserHitTime(me.Pos + Vector3.down * 1.1f, 2f);
            if (hitIn > 2f)
            {
                return false;
            }
            if (GoToSpot(SpotTest.LaserCover, me.Pos, 1.5f + hitIn * 6f))
            {
                Mode = "laser cover";
                return true;
            }
            return false;
        }

        private bool DodgeIncoming()
        {
            // NonAlloc fills the existing nearby buffer, so the count is capped by its length.
            int count = Physics.OverlapSphereNonAlloc(me.Pos, 6f, nearby, NotPlayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Rigidbody body = nearby[i].attachedRigidbody;
                if (body == null || body.isKinematic)
                {
                    continue;
                }
                Vector3 toMe = me.Pos - body.position;
                toMe.x = 0f;
                Vector3 velocity = body.velocity;
                velocity.x = 0f;
                float speed = velocity.magnitude;
                // Only objects moving at 4 or more toward the bot in the y-z plane are considered.
                if (speed < 4f || Vector3.Dot(velocity, toMe) <= 0f)
                {
                    continue;
                }
                // Seconds until the object reaches this fighter at its current speed, e.g. 6 units
                // at 12 per second is 0.5 s; compared against 0.6 below.
                float arrival = toMe.magnitude / speed;
                // The part of toMe perpendicular to the velocity, which is the distance at closest
                // approach. For example, toMe (0,1,6) and velocity (0,0,12) give (0,1,0), a miss
                // of 1.
                Vector3 miss = toMe - velocity * (Vector3.Dot(toMe, velocity) / (speed * speed));
                if (arrival > 0.6f || miss.magnitude > ThrowHitRadius
                    || body.transform.root.GetComponent<Controller>() != null
                    || body.GetComponent<RayCastForward>() != null)
                {
                    continue;
                }
                // Weapon pickups count only at speed 18 or above.
                if (body.GetComponent<WeaponPickUp>() != null && speed < 18f)
                {
                    continue;
                }
                // The same object must stay the threat for skill.ShotReaction seconds, and a new
                // object restarts the timer.
                int id = body.GetInstanceID();
                if (id != incomingId)
                {
                    incomingId = id;
                    incomingSince = Time.time;
                }
                if (Time.time - incomingSince < skill.ShotReaction)
                {
                    continue;
                }
                hasGoal = false;
                // Jumps over low objects and ducks otherwise, stepping 0.3 against the object's z
                // motion.
                if (me.Grounded && body.position.y < me.HeadPos.y - 0.3f)
                {
                    Jump();
                }
                else
                {
                    wantDuck = me.Grounded;
                }
                wantMove = Mathf.Abs(velocity.z) > 1f ? Mathf.Sign(velocity.z) * -0.3f : 0f;
                Mode = "dodge object";
                return true;
            }
            return false;
        }

        /// <summary>
        /// OtherBombSide wants the opposite z sign and more than 1.5 from z = 0. SolidAwayFrom
        /// wants farther than limit from from, and LaserCover wants nearer than limit. LobbyAllowed
        /// ignores from and limit.
        /// </summary>
        private bool SpotPasses(Spot s, SpotTest test, Vector3 from, float limit)
        {
            switch (test)
            {
                case SpotTest.OtherBombSide:
                    return (s.Pos.z > 0f ? 1 : -1) != World.BombSide && Mathf.Abs(s.Pos.z) > 1.5f;
                case SpotTest.SolidAwayFrom:
                    return s.Stable && Flat(s.Pos, from) > limit;
                case SpotTest.LaserCover:
                    return s.LaserSafe && Flat(s.Pos, from) < limit;
                case SpotTest.LobbyAllowed:
                    return s.Stable && Allowed(s.Pos);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Picks the cheapest safe spot that passes the test. Cost is distance plus 1.5 per unit of
        /// climb beyond 2, so a spot 5 away and 4 higher costs 5 + 2 × 1.5 = 8. On failure the
        /// existing goal is left untouched.
        /// </summary>
        private bool GoToSpot(SpotTest test, Vector3 from, float limit)
        {
            float bestCost = float.MaxValue;
            Vector3 bestPos = Vector3.zero;
            bool found = false;
            foreach (Spot spot in World.Spots)
            {
                if (spot.Safe && SpotPasses(spot, test, from, limit))
                {
                    float cost = Flat(spot.Pos, me.Pos) + Mathf.Max(0f, spot.Pos.y - me.Pos.y - 2f) * 1.5f;
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestPos = spot.Pos;
                        found = true;
                    }
                }
            }
            if (!found)
            {
                return false;
            }
            goal = bestPos + Vector3.up * 0.5f;
            hasGoal = true;
            goalIsPickup = false;
            return true;
        }

        /// <summary>
        /// deadSeen makes each death log once until that fighter is alive again. Only kills where
        /// the damager is this bot and the game is not in the menu are logged.
        /// </summary>
        private void LogKills()
        {
            if (!TasHitLog.On || me == null)
            {
                return;
            }
            foreach (Fighter fighter in World.Fighters)
            {
                if (fighter == null || fighter.C == null || fighter == me)
                {
                    continue;
                }
                if (fighter.Alive)
                {
                    deadSeen.Remove(fighter.C);
                }
                else if (deadSeen.Add(fighter.C) && fighter.C.damager == self && !GameManager.stillInMenu)
                {
                    string holding = me.Alive && me.Weapon != null ? held.Name : "Fists";
                    Plugin.Log.LogInfo(string.Format("Kill: {0} [{1}] killed P{2} with {3} (attacked {4:0.0} s ago, holding {5}).",
                        dev.Name, skill.Name, fighter.Slot + 1, lastAttackName, Time.time - lastAttackAt, holding));
                }
            }
        }

        /// <summary>
        /// A counter that falls by more than 0.02 to a value in [0, 0.1) is treated as a new
        /// attack. A weapon change resets the per-weapon count and any pending dash check, and the
        /// attack on that same frame is not counted.
        /// </summary>
        private void TrackAttacks()
        {
            Weapon weapon = me.Weapon;
            float counter = me.Fight.counter;
            if (counter < lastCounter - 0.02f && counter >= 0f && counter < 0.1f)
            {
                lastAttackName = weapon != null ? held.Name : "Fists";
                lastAttackAt = Time.time;
            }
            if (weapon != trackWeapon)
            {
                trackWeapon = weapon;
                attacksWithHeld = 0;
                dashCheckAt = -1f;
            }
            else if (weapon != null && counter < lastCounter - 0.02f && counter >= 0f && counter < 0.1f)
            {
                attacksWithHeld++;
                // For custom attacks, the position from the previous frame is compared 0.2 s
                // later. A move longer than 3 that lies within about 41° of the aim (dot above
                // 0.75) is learned as the weapon's dash length.
                if (held.CustomAttack && dashCheckAt < 0f)
                {
                    dashCheckAt = Time.time + 0.2f;
                    dashFrom = lastPos;
                    dashAim = me.AimDir;
                    dashIndex = held.Index;
                }
            }
            if (dashCheckAt >= 0f && Time.time >= dashCheckAt)
            {
                dashCheckAt = -1f;
                Vector3 moved = me.Pos - dashFrom;
                moved.x = 0f;
                dashAim.x = 0f;
                if (moved.magnitude > 3f && dashAim.sqrMagnitude > 0.01f && Vector3.Dot(moved.normalized, dashAim.normalized) > 0.75f)
                {
                    WeaponInfo.LearnDash(dashIndex, moved.magnitude);
                }
            }
            lastCounter = counter;
            lastPos = me.Pos;
        }

        /// <summary>
        /// Returns true when the weapon has no dash or the aim has no y-z part.
        /// </summary>
        private bool DashSafe(Vector3 aim)
        {
            float dash = held.Dash;
            if (dash <= 0f)
            {
                return true;
            }
            aim.x = 0f;
            if (aim.sqrMagnitude < 0.0001f)
            {
                return true;
            }
            aim.Normalize();
            Vector3 start = me.Pos;
            RaycastHit hit;
            // Dash length is cut short at the first hit, backed off by 0.6; with no hit
            // the full Dash length is used. Example: Dash 6, hit at 4 gives reach 4 minus
            // 0.6.
            float reach = World.Cast(start, aim, dash + 0.6f, out hit) ? Mathf.Max(0f, hit.distance - 0.6f) : dash;
            // Samples four points at quarters of reach, at foot height. Any hazard reading under
            // 0.6 refuses the dash, and the end point must also have safe ground.
            for (int step = 1; step <= 4; step++)
            {
                if (World.BodyHazard(start + aim * (reach * step / 4f) + Vector3.down * 1.1f, 0f) < 0.6f)
                {
                    return false;
                }
            }
            return World.SafeGround(start + aim * reach + Vector3.up * 0.5f, 12f);
        }

        /// <summary>
        /// Fists fire once. Dash weapons abort when the landing fails DashSafe. Charged weapons
        /// start charging on the first call and release once charge time, cooldown and FireAllowed
        /// all pass. Full-auto weapons just hold fire.
        /// </summary>
        private void Swing()
        {
            Weapon weapon = me.Weapon;
            if (weapon == null)
            {
                FireOnce();
                return;
            }
            if (held.Dash > 0f && !DashSafe(aimSet ? wantAim : me.AimDir))
            {
                return;
            }
            if (held.Charged)
            {
                if (!chargeHold)
                {
                    BeginCharge();
                    return;
                }
                if (Time.time - drawStart >= ChargeNeeded() && me.Fight.counter > weapon.cd && FireAllowed())
                {
                    ReleaseCharge();
                }
                return;
            }
            if (held.FullAuto)
            {
                fireHeld = true;
                return;
            }
            FireOnce();
        }

        /// <summary>
        /// Does nothing if a charge is already held, so the draw start isn't reset mid-charge.
        /// </summary>
        private void BeginCharge()
        {
            if (chargeHold || !held.Charged || me.Weapon == null)
            {
                return;
            }
            chargeHold = true;
            drawStart = Time.time;
        }

        private void ReleaseCharge()
        {
            chargeHold = false;
            fireHeld = false;
            drawStart = 0f;
            shotAt = Time.time;
            lastActionAt = Time.time;
        }

        /// <summary>
        /// The negated test also sends NaN to the 0.9 s default. Otherwise it adds a 0.05 margin,
        /// so ChargeTime 1.2 needs 1.25 s.
        /// </summary>
        private float ChargeNeeded()
        {
            if (!(held.ChargeTime > 0f))
            {
                return 0.9f;
            }
            return held.ChargeTime + 0.05f;
        }

        /// <summary>
        /// While altUntil is active it keeps block held. A new attempt needs at least one normal
        /// attack with this weapon, a target in line of sight, and FireAllowed.
        /// </summary>
        private void TryAltFire(Fighter t, float dist, bool los)
        {
            if (!held.AltFire || skill.AltFire <= 0f || me.Weapon == null || held.Use != WeaponInfo.Usage.Normal)
            {
                return;
            }
            if (held.IsArsenal && held.Kit != ArsenalKit.Shot)
            {
                return;
            }
            if (Time.time < altUntil)
            {
                blockHeld = true;
                return;
            }
            if (Time.time < altNextAt || attacksWithHeld < 1 || t == null || !los || !FireAllowed())
            {
                return;
            }
            // Ranged weapons keep at least 2.5 away, and explosives keep BlastRadius + 1.5, so
            // blast 3 needs 4.5.
            float minRange = held.Melee ? 0f : Mathf.Max(2.5f, held.Explosive ? held.BlastRadius + 1.5f : 0f);
            if (dist < minRange || dist > held.MaxRange)
            {
                return;
            }
            // Attempts are throttled to one per 0.5 s. With skill.AltFire 0.6 each attempt
            // succeeds 30% of the time, and a success then waits 1.5 to 3 s.
            altNextAt = Time.time + 0.5f;
            if (Random.value >= skill.AltFire * 0.5f)
            {
                return;
            }
            altUntil = Time.time + 0.12f;
            altNextAt = Time.time + Random.Range(1.5f, 3f);
            blockHeld = true;
        }

        /// <summary>
        /// Called on every door switch so no sequence carries over between lobby and room.
        /// </summary>
        private void ResetSequences()
        {
            seq = Seq.None;
        }
    }
}
