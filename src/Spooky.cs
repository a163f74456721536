/*
 * Follows boss-map state once per frame. Refresh first calls TrackRound, which latches the round
 * start and the pumpkin id. Every 0.5 s of unscaled time it calls Scan, which collects GhostGun
 * pick-ups, finds the pumpkin on the map root and reads AbilityHp. Refresh then takes the first
 * living flying fighter as Boss, unless AllFly.On, and exposes Pumpkin only while it is active and
 * nobody is the boss. A change of boss records TakenBy and TakenAt. SpookyRoundLog calls LogRound
 * before GameManager.AllButOnePlayersDied, which writes a summary line to the log and to a file.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace EnhancedBots
{
    // Halloween maps: the Ghost Gun despawns after a while and the pumpkin turns its holder into a boss.
    // This tracks both and writes one line per round to the log.
    internal static class Spooky
    {
        /// <summary>
        /// Read once from the environment, defaulting to "smart" and lowercased.
        /// </summary>
        public readonly static string Mode = (System.Environment.GetEnvironmentVariable("ENHANCEDBOTS_PUMPKIN") ?? "smart").ToLowerInvariant();

        /// <summary>
        /// Holds the frame number of the last Refresh. Starting at -1 guarantees the first call
        /// runs.
        /// </summary>
        private static int frame = -1;

        public readonly static List<WeaponPickUp> Ghosts = new List<WeaponPickUp>();
        public static Fighter Boss;
        public static WeaponPickUp Pumpkin;
        public static WeaponPickUp PumpkinRef;

        /// <summary>
        /// True when the map has a pumpkin that is not currently active and nobody is the boss.
        /// </summary>
        public static bool PumpkinPending { get { return Pumpkin == null && PumpkinRef != null && Boss == null; } }
        public static bool BossMap;

        private static UnityEngine.Transform scannedRoot;

        public static string TakenBy;           // who took the boss, and when — appended to the round log
        public static float TakenAt;

        public static float BossLives(Fighter b)
        {
            // For example, Hp 200 with bossHealthZ 300 gives 2 * 3 = 6.
            return b == null ? 0f : b.Hp / 100f * b.Health.bossHealthZ / 100f;
        }

        public static float AbilityHp = 250f;   // per human, read from the pumpkin's movement ability
        private static Controller lastBoss;
        private static float bossSince, scanAt;

        public static float FightAt;
        private static bool wasFight;

        public static int MapPumpkin = -1;

        // Latch the pumpkin slot while the fight is still on, so the round log can name the map.
        internal static void TrackRound()
        {
            // On the rising edge of inFight, the round start time is recorded and the boss and
            // pumpkin fields are reset.
            if (GameManager.inFight && !wasFight) { FightAt = UnityEngine.Time.time; TakenBy = null; MapPumpkin = -1; }
            wasFight = GameManager.inFight;
            if (PumpkinRef != null) MapPumpkin = PumpkinRef.id;
        }

        internal static void LogRound()
        {
            // Without a latched pumpkin no line is written. wasFight is still cleared so the next
            // fight resets the round fields.
            if (MapPumpkin < 0) { wasFight = false; return; }
            Fighter last = null;
            int a = 0;
            // Counts the living fighters and keeps the last one, which is the winner when exactly
            // one remains.
            foreach (Fighter f in World.Fighters) if (f.Alive) { last = f; a++; }
            // Maps four known pumpkin ids to labels; any other id gives "?".
            string m = MapPumpkin == 42 ? "92" : MapPumpkin == 47 ? "95" : MapPumpkin == 50 ? "98" : MapPumpkin == 56 ? "101" : "?";
            // Spaces in TakenBy become colons so the line stays space-separated. A winner is named
            // only when exactly one fighter is alive, with ":boss" added if that fighter can fly.
            string line = System.DateTime.Now.ToString("HH:mm:ss") + " map" + m + " mode=" + Mode +
                " len=" + (UnityEngine.Time.time - FightAt).ToString("0.0") + " boss=" + (TakenBy != null ? TakenBy.Replace(' ', ':') + " at=" + (TakenAt - FightAt).ToString("0.0") : "none") +
                " winner=" + (a == 1 ? Who(last) + ":P" + (last.Slot + 1) + (last.C.canFly ? ":boss" : "") : "none(" + a + ")");
            Plugin.Log.LogInfo("[halloween] round: " + line);
            // Any failure while writing the file is ignored.
            try { File.AppendAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "EnhancedBots-halloween.log"), line + "\n"); } catch { }
            // Clearing MapPumpkin stops a second line being written for the same round, unless
            // TrackRound latches the pumpkin again.
            MapPumpkin = -1; wasFight = false;
        }

        public static void Refresh()
        {
            // When several callers run in the same frame, only the first one does any work.
            if (UnityEngine.Time.frameCount == frame) return;
            frame = UnityEngine.Time.frameCount;
            TrackRound();
            if (UnityEngine.Time.unscaledTime >= scanAt)
            {
                scanAt = UnityEngine.Time.unscaledTime + 0.5f;
                Scan();
            }
            // Boss is worked out again on every refresh.
            Boss = null;
            if (!AllFly.On)
                foreach (Fighter f in World.Fighters)
                    if (f.C != null && f.C.canFly && f.Alive) { Boss = f; break; }
            // If the pick-up is no longer active in the scene, the pumpkin is gone.
            Pumpkin = PumpkinRef != null && PumpkinRef.gameObject.activeInHierarchy && Boss == null ? PumpkinRef : null;

            Controller b = Boss != null ? Boss.C : null;
            // Acts only when the boss controller changes, so TakenBy is set once for each new
            // boss.
            if (b != lastBoss)
            {
                if (b != null)
                {
                    bossSince = UnityEngine.Time.time;
                    TakenBy = Who(Boss) + " P" + (b.playerID + 1);   // appended to the round log
                    TakenAt = UnityEngine.Time.time;
                    if (TasHitLog.On) Plugin.Log.LogInfo("[halloween] P" + (b.playerID + 1) + " " + Who(Boss) +
                        " took the pumpkin: boss hp x" + (b.GetComponent<HealthHandler>().bossHealthZ / 100f).ToString("0.0") +
                        ", " + World.Fighters.Count + " players revived");
                }
                else if (lastBoss != null && TasHitLog.On)
                {
                    Controller k = lastBoss.damager;         // the last hit
                    Plugin.Log.LogInfo("[halloween] boss P" + (lastBoss.playerID + 1) + " died after " +
                        (UnityEngine.Time.time - bossSince).ToString("0.0") + " s" +
                        (k != null && k != lastBoss ? ", last hit by P" + (k.playerID + 1) : ""));
                }
                lastBoss = b;
            }
        }

        public static string Who(Fighter f)
        {
            return f.Brain != null ? f.Brain.skill.Name : "human";
        }

        private static void Scan()
        {
            // Ghosts and BossMap are rebuilt from scratch on every scan.
            Ghosts.Clear();
            BossMap = false;
            // No boss outside local play.
            if (MatchmakingHandler.IsNetworkMatch || GameManager.stillInMenu) { PumpkinRef = null; scannedRoot = null; return; }
            foreach (GhostGun g in Object.FindObjectsOfType<GhostGun>())
            {
                WeaponPickUp p = g.GetComponent<WeaponPickUp>();
                if (p == null) continue;
                Ghosts.Add(p);
                BossMap = true;
                Transform r = g.transform.root;
                // The pumpkin search runs only for a new root, so PumpkinRef carries over between
                // scans of the same map.
                if (r == scannedRoot) continue;                  // same map as the last scan
                scannedRoot = r;
                PumpkinRef = null;
                foreach (WeaponPickUp w in r.GetComponentsInChildren<WeaponPickUp>(true))
                { if (w.sendTheMovementAbility >= 0) { PumpkinRef = w; break; } }
                if (PumpkinRef != null)
                {
                    // The hp each human gets from the pumpkin's movement ability.
                    foreach (Fighter f in World.Fighters)
                    {
                        SetMovementAbility sma = f.C != null ? f.C.GetComponent<SetMovementAbility>() : null;
                        // The first fighter whose SetMovementAbility covers the index sets
                        // AbilityHp. If there is none, AbilityHp keeps its previous value, which
                        // starts at 250.
                        if (sma != null && PumpkinRef.sendTheMovementAbility < sma.abilities.Length)
                        { AbilityHp = sma.abilities[PumpkinRef.sendTheMovementAbility].maxHP; break; }
                    }
                    if (TasHitLog.On) Plugin.Log.LogInfo("[halloween] boss map: pumpkin #" + PumpkinRef.id +
                        " ability " + PumpkinRef.sendTheMovementAbility + " (" + AbilityHp + " hp each player), ghost gun #" + p.id +
                        ", pumpkin at z " + PumpkinRef.transform.position.z.ToString("0.0") + " y " + PumpkinRef.transform.position.y.ToString("0.0"));
                }
            }
            // With no ghost gun, clearing scannedRoot makes the next map be searched again.
            if (!BossMap) { PumpkinRef = null; scannedRoot = null; }
        }

        public static bool IsGhost(WeaponPickUp wp)
        {
            // Only unEnding pick-ups can count as ghosts.
            if (wp == null || !wp.unEnding) return false;
            for (int i = 0; i < Ghosts.Count; i++) if (Ghosts[i] == wp) return true;
            return wp.GetComponent<GhostGun>() != null;         // first frame, pool not built yet
        }
    }

    // Writes the round line before the game ends the round.
    [HarmonyPatch(typeof(GameManager), "AllButOnePlayersDied")]
    internal static class SpookyRoundLog
    {
        /// <summary>
        /// Harmony calls Prepare, and the patch is skipped when it returns false.
        /// </summary>
        private static bool Prepare() { return TasHitLog.On; }

        private static void Prefix()
        {
            try
            {
                // Refreshes the world first so World.Fighters is current for the count of living
                // fighters. Any exception is swallowed so the game's method still runs.
                World.RefreshOncePerFrame();
                Spooky.LogRound();
            }
            catch { }
        }
    }
}
