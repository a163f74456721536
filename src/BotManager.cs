/*
 * Attaches and detaches simulated input devices as bots in local matches, and keeps each one
 * trying to join until the game gives it a player. Update runs a fixed order each frame: it clears
 * bots in online matches, runs any pending post-load rebuild, handles the add and remove keys,
 * frees a slot for a waiting human, then holds join for unseated bots. A bot counts as seated when
 * some player's PlayerActions.Device is that bot's device. The static Bots and OldSlots lists are
 * shared with the restart and player-creation patches, which record slots and give new bot players
 * their BotBrain.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EnhancedBots
{
    // Owns the bots: F6-F9 to remove or add, and keeping them seated. If a human wants to join while
    // the slots are full, a bot steps down to make room.
    internal class BotManager : MonoBehaviour
    {
        /// <summary>
        /// Kept in the order bots were added, so the newest is last; the remove key and
        /// MakeRoomForHumans both take the last entry.
        /// </summary>
        internal static readonly List<BotDevice> Bots = new List<BotDevice>();
        /// <summary>
        /// Unscaled time at which each unseated bot started waiting; KeepJoined drops a bot that
        /// has waited over 4 seconds while four players exist.
        /// </summary>
        private readonly Dictionary<BotDevice, float> waitingSince = new Dictionary<BotDevice, float>();
        /// <summary>
        /// -1 means no rebuild is pending; otherwise it is the unscaled time at which Update calls
        /// RebuildBots.
        /// </summary>
        private float rebuildAt = -1f;

        // Bots waiting to come back after a scene load, one at a time.
        private readonly Queue<Comeback> rebuild = new Queue<Comeback>();
        /// <summary>
        /// Slot is a remembered playerID, or -1 when no usable record exists.
        /// </summary>
        private struct Comeback { public Skill Skill; public int Slot; }

        // All four slots are held by humans and no bot is around
        internal static bool FullOfHumans
        {
            get
            {
                ControllerHandler ch = ControllerHandler.Instance;
                // Four humans with no bots gives true; three humans plus one bot gives false,
                // because Bots.Count is 1.
                return ch != null && ch.players != null && Bots.Count == 0 && ch.players.Count >= 4;
            }
        }

        private void Awake()
        {
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                // Additive loads keep the current bots as they are.
                if (mode != LoadSceneMode.Single) return;
                if (Bots.Count > 0) rebuildAt = Time.unscaledTime + RebuildDelay;
            };
        }

        internal static readonly List<KeyValuePair<int, Skill>> OldSlots = new List<KeyValuePair<int, Skill>>();
        /// <summary>
        /// Starts far in the past so the 30-second check in RebuildBots fails until a restart
        /// records slots.
        /// </summary>
        internal static float OldSlotsAt = -99f;
        private const float RebuildDelay = 1f;
        private float rebuildGiveUpAt;

        // Bots come back later, one at a time, into the same slots when the remembered slots match
        private void RebuildBots()
        {
            rebuild.Clear();
            // Remembered slots are used only when recorded within the last 30 seconds and their
            // count matches the bots; two bots in playerIDs 1 and 3 queue (1, skill) then (3,
            // skill). Otherwise the current bots' skills are queued with Slot -1.
            if (Time.unscaledTime - OldSlotsAt < 30f && OldSlots.Count == Bots.Count)
            {
                foreach (KeyValuePair<int, Skill> b in OldSlots) rebuild.Enqueue(new Comeback { Skill = b.Value, Slot = b.Key });
            }
            else foreach (BotDevice d in Bots) rebuild.Enqueue(new Comeback { Skill = d.Skill, Slot = -1 });
            OldSlots.Clear();
            Bots.Clear();
            waitingSince.Clear();
            // After 5 seconds TickRebuild stops waiting for the player count to reach a remembered
            // slot.
            rebuildGiveUpAt = Time.unscaledTime + 5f;
        }

        private void TickRebuild(ControllerHandler ch)
        {
            if (rebuild.Count == 0) return;
            // Adds at most one bot at a time: nothing more is queued in while any bot already
            // added has no player.
            foreach (BotDevice d in Bots) if (PlayerFor(ch, d) == null) return; // wait until every bot is seated
            if (ch.players.Count >= 4) { rebuild.Clear(); return; }
            Comeback next = rebuild.Peek();
            // Holds back while the slot number exceeds the player count: slot 3 with 2 players
            // waits, with 3 players it proceeds; slot -1 never waits.
            if (next.Slot > ch.players.Count && Time.unscaledTime < rebuildGiveUpAt) return;
            rebuild.Dequeue();
            AddBot(next.Skill);
        }

        private void Update()
        {
            if (Bots.Count > 0) World.RefreshOncePerFrame();
            if (MatchmakingHandler.IsNetworkMatch)
            {
                // In an online match every bot is removed and the rest of Update is skipped on
                // each frame.
                if (Bots.Count > 0) { Plugin.Log.LogInfo("Online match: removing bots."); RemoveAll(); }
                return;
            }
            ControllerHandler ch = ControllerHandler.Instance;
            if (ch == null || !InputManager.IsSetup) return;
            // Until the rebuild timer fires, the keys, room-making and join-holding below do not
            // run.
            if (rebuildAt >= 0f)
            {
                if (Time.unscaledTime < rebuildAt) return;
                rebuildAt = -1f;
                RebuildBots();
            }
            TickRebuild(ch);
            if (Input.GetKeyDown(Plugin.EasyKey)) AddBot(Skill.Easy);
            if (Input.GetKeyDown(Plugin.MediumKey)) AddBot(Skill.Medium);
            if (Input.GetKeyDown(Plugin.HardKey)) AddBot(Skill.Hard);
            if (Input.GetKeyDown(Plugin.RemoveKey) && Bots.Count > 0) RemoveBot(Bots[Bots.Count - 1]);

            // Room is made before KeepJoined, so a bot removed here is no longer walked by
            // KeepJoined this frame.
            MakeRoomForHumans(ch);
            KeepJoined(ch);
        }

        internal void AddBot(Skill skill)
        {
            // Only players already created count; the new device is seated later, through
            // KeepJoined holding join and CreatePlayerPatch.
            if (ControllerHandler.Instance.players.Count >= 4)
            {
                Plugin.Log.LogInfo("All four player slots are taken.");
                return;
            }
            BotDevice d = new BotDevice { Skill = skill };
            InputManager.AttachDevice(d);
            Bots.Add(d);
            // Starts the wait that KeepJoined measures.
            waitingSince[d] = Time.unscaledTime;
            Plugin.Log.LogInfo("Adding " + d.Name + " (" + skill.Name + ").");
        }

        internal void RemoveBot(BotDevice dev)
        {
            Bots.Remove(dev);
            waitingSince.Remove(dev);
            InputManager.DetachDevice(dev);
            Plugin.Log.LogInfo("Removed " + dev.Name + ".");
        }

        private void RemoveAll()
        {
            // Walks backwards so each removal leaves the indexes still to visit unchanged.
            for (int i = Bots.Count - 1; i >= 0; i--) RemoveBot(Bots[i]);
        }

        // With all slots full, a button on a device that has no player, or a keyboard key
        // while nobody plays on the keyboard, makes the last bot step down.
        private void MakeRoomForHumans(ControllerHandler ch)
        {
            if (Bots.Count == 0 || ch.players.Count < 4) return;
            bool joining = false;
            foreach (InputDevice d in InputManager.Devices)
            {
                // A non-bot device pressing a button while no player uses it is treated as a human
                // joining.
                if (d is BotDevice || !d.AnyButtonIsPressed) continue;
                if (PlayerFor(ch, d) == null) { joining = true; break; }
            }
            // The keyboard counts only when no player already plays on the keyboard.
            if (!joining && KeyboardJoining(ch) && !HasKeyboardPlayer(ch)) joining = true;
            if (joining)
            {
                Plugin.Log.LogInfo("A player wants to join: making room.");
                RemoveBot(Bots[Bots.Count - 1]);
            }
        }

        private void KeepJoined(ControllerHandler ch)
        {
            for (int i = Bots.Count - 1; i >= 0; i--)
            {
                BotDevice dev = Bots[i];
                bool seated = PlayerFor(ch, dev) != null;
                // Join stays held on every frame the bot has no player and is released once it is
                // seated.
                dev.JoinHeld = !seated; // keep pressing join until seated
                if (seated) { waitingSince.Remove(dev); continue; }
                // The first unseated frame only records the time.
                if (!waitingSince.TryGetValue(dev, out float since)) { waitingSince[dev] = Time.unscaledTime; continue; }
                // With fewer than four players the bot keeps trying with no time limit.
                if (Time.unscaledTime - since > 4f && ch.players.Count >= 4)
                {
                    Plugin.Log.LogInfo(dev.Name + " couldn't get a player slot.");
                    RemoveBot(dev);
                }
            }
        }

        // IsPressingKeyBoardButton is private - call it through a MethodInfo, and fall back
        // to any keybind when it can't be reached.
        private static readonly MethodInfo keyboardPress =
            AccessTools.Method(typeof(ControllerHandler), "IsPressingKeyBoardButton");
        /// <summary>
        /// Uses the any-keybind check both when the method was not found and when invoking it
        /// throws.
        /// </summary>
        private static bool KeyboardJoining(ControllerHandler ch)
        {
            if (keyboardPress == null) return CharacterActions.IsAnyKeybindPressed(null);
            try { return (bool)keyboardPress.Invoke(ch, null); }
            catch { return CharacterActions.IsAnyKeybindPressed(null); }
        }

        /// <summary>
        /// Returns null when no player uses this device.
        /// </summary>
        internal static Controller PlayerFor(ControllerHandler ch, InputDevice d)
        {
            foreach (Controller p in ch.players)
                if (p != null && p.PlayerActions != null && p.PlayerActions.Device == d) return p;
            return null;
        }

        private static bool HasKeyboardPlayer(ControllerHandler ch)
        {
            foreach (Controller p in ch.players)
                if (p != null && p.PlayerActions != null && p.PlayerActions.InputType == InputType.Keyboard) return true;
            return false;
        }
    }
}
