/*
 * Checks behaviour beyond seating: lobby reactions to hits, team play through the MatchTarget API,
 * map draws, the Halloween boss map, and the debug and perf logs switched on by Host's environment
 * variables. Hits go through the game's own HealthHandler.TakeDamage, and bullets and contacts go
 * through the game's collision handlers. The team test restores team state in a finally block
 * because Host keeps one plug-in load for the whole run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EnhancedBots;
using InControl;
using MatchTarget;
using UnityEngine;
using Xunit;

// Lobby, teams, maps, Halloween and the testers' logs.
public class ShowTests
{
    /// <summary>
    /// Deals punch damage credited to the given attacker, with zero point and direction vectors.
    /// </summary>
    static void Hit(Controller victim, Controller by, float damage = 10f) =>
        victim.GetComponent<HealthHandler>().TakeDamage(damage, by, DamageType.Punch, true, Vector3.zero, Vector3.zero);

    [Fact]
    public void ALobbyBotHitByAPlayerFightsBackThenCalmsDown()
    {
        var (pad, bot) = Host.Duel(KeyCode.F8, menu: true);
        Controller human = Host.PlayerOf(pad);
        EngineLoop.Run(1f);
        Hit(Host.PlayerOf(bot), human);
        Assert.True(Host.Logged(bot.Name + " [medium] was hit by P1 and fights back."));
        EngineLoop.Run(1f);
        Assert.Equal(human, bot.Brain.Target.C);
        // No calm-down comes within about 7.5 seconds of the hit, then one comes within the
        // following second.
        Assert.False(Host.Within(6.5f, () => Host.Logged("calms down.")));
        Assert.True(Host.Within(1f, () => Host.Logged(bot.Name + " [medium] calms down.")));
    }

    [Fact]
    public void LobbyBotsIdleStrollAndTauntWhenLeftAlone()
    {
        var (_, bot) = Host.Duel(KeyCode.F8, menu: true);
        HashSet<string> modes = new HashSet<string>();
        // An always-false condition makes Within run the full 90 seconds, 5400 frames, recording
        // the mode each frame; a missing Brain is recorded as an empty string.
        Host.Within(90f, () => false, () => modes.Add(bot.Brain?.Mode ?? ""));
        string seen = string.Join("|", modes);
        Assert.True(modes.Contains("chill") && modes.Contains("stroll") && modes.Any(m => m.StartsWith("taunt")), seen);
        Assert.Null(bot.Brain.Target);
    }

    [Fact]
    public void BotsLeaveTheirMatesAlone()
    {
        var (pad, bot) = Host.Duel(KeyCode.F8, menu: true);
        Controller human = Host.PlayerOf(pad);
        try
        {
            // Both player indices are put on team 1, and Mates then reports the human and the bot
            // as mates.
            TeamsApi.SetTeam(0, 1);
            TeamsApi.SetTeam(1, 1);
            EngineLoop.Run(0.5f);
            Assert.True(TeamPlay.Mates(human, Host.PlayerOf(bot)));
            Hit(Host.PlayerOf(bot), human);
            EngineLoop.Run(1f);
            Assert.False(Host.Logged("fights back"));
            // A mate's hit is neither answered in the lobby nor kept as the last hitter within 5
            // seconds.
            Assert.Null(TeamPlay.LastHitter(Host.PlayerOf(bot), 5f));
            // In a fight, a mate is never the target.
            GameManager.stillInMenu = false;
            GameManager.inFight = true;
            EngineLoop.Run(1f);
            Assert.Null(bot.Brain.Target);
            // Moving index 1 to team 2 makes them foes, and the fight target becomes the human.
            TeamsApi.SetTeam(1, 2);
            EngineLoop.Run(1f);
            Assert.Equal(human, bot.Brain.Target.C);
        }
        finally
        {
            TeamsApi.SetTeam(0, -1);
            TeamsApi.SetTeam(1, -1);
        }
    }

    /// <summary>
    /// Builds a level list of twelve maps indexed 0 to 11, marks the given indices as Halloween
    /// maps and returns a new map selection handler.
    /// </summary>
    static MapSelectionHandler Maps(params int[] halloween)
    {
        LevelSelection levels = new GameObject("Levels").AddComponent<LevelSelection>();
        for (int i = 0; i < 12; i++)
        {
            SingleMapUI map = new GameObject("Map" + i).AddComponent<SingleMapUI>();
            map.MapIndex = i;
            levels.levels.Add(map);
        }
        levels.halloweenLevels.AddRange(halloween);
        return new GameObject("MapSelection").AddComponent<MapSelectionHandler>();
    }

    [Fact]
    public void LocalDrawsSkipHalloweenMapsAndLogTheNextMapOnce()
    {
        Host.Fresh();
        MapSelectionHandler maps = Maps(3, 7);
        List<string> blacklist = new List<string> { "0" };
        // Each of forty draws avoids the blacklisted 0 and the Halloween maps 3 and 7, leaving
        // nine maps, and leaves exactly one Info line naming the drawn map; the log is cleared so
        // each draw is checked on its own.
        for (int i = 0; i < 40; i++)
        {
            SingleMapUI next = maps.GetRandomLevel(false, blacklist);
            Assert.DoesNotContain(next.MapIndex, new[] { 0, 3, 7 });
            Assert.Equal(1, Host.Log.Count(l => l.Contains("Next map: ")));
            Assert.Equal("Info: Next map: " + next.MapIndex, Host.Log.Single());
            Host.Log.Clear();
        }
        // The caller's blacklist comes back as it went in.
        Assert.Equal(new List<string> { "0" }, blacklist);
    }

    [Fact]
    public void OnlineDrawsKeepTheirBlacklistAndLogNothing()
    {
        Host.Fresh();
        MapSelectionHandler maps = Maps(3, 7);
        MatchmakingHandler.IsNetworkMatch = true;
        HashSet<int> drawn = new HashSet<int>();
        // Each draw gets its own blacklist; 0 is never drawn, but Halloween map 3 must turn up, so
        // online draws keep Halloween maps in the pool.
        for (int i = 0; i < 60; i++) drawn.Add(maps.GetRandomLevel(false, new List<string> { "0" }).MapIndex);
        Assert.DoesNotContain(0, drawn);
        Assert.Contains(3, drawn);
        Assert.False(Host.Logged("Next map"));
    }

    [Fact]
    public void OnABossMapThePumpkinAndTheGhostGunAreTrackedAndAFlyingBotIsTheBoss()
    {
        var (human, bot) = Host.Duel(KeyCode.F8);
        Transform map = new GameObject("HalloweenMap").transform;
        GameObject ghost = HostScene.Box("GhostGun", new Vector3(0, 0.3f, 3), Vector3.one * 0.5f);
        ghost.transform.SetParent(map, true);
        ghost.AddComponent<GhostGun>();
        WeaponPickUp ghostPickup = ghost.AddComponent<WeaponPickUp>();
        ghostPickup.id = 0;
        ghostPickup.unEnding = true;
        GameObject pumpkin = HostScene.Box("Pumpkin", new Vector3(0, 0.3f, -3), Vector3.one * 0.5f);
        pumpkin.transform.SetParent(map, true);
        WeaponPickUp pumpkinPickup = pumpkin.AddComponent<WeaponPickUp>();
        pumpkinPickup.id = 42;
        pumpkinPickup.sendTheMovementAbility = 0;
        foreach (Controller c in ControllerHandler.Instance.players)
            c.GetComponent<SetMovementAbility>().abilities = new[] { new SetMovementAbility.Ability { maxHP = 250f } };
        EngineLoop.Run(1f);
        Assert.True(Spooky.BossMap);
        Assert.Equal(pumpkinPickup, Spooky.Pumpkin);
        Assert.Contains(ghostPickup, Spooky.Ghosts);
        Assert.True(Host.Logged("[halloween] boss map: pumpkin #42 ability 0 (250 hp each player), ghost gun #0"));

        // The bot takes the pumpkin and flies: it is the boss.
        Controller body = Host.PlayerOf(bot);
        body.canFly = true;
        // Flying with the pumpkin gone from the map marks the bot as the boss.
        pumpkin.SetActive(false);
        EngineLoop.Run(0.5f);
        Assert.Equal(body, Spooky.Boss.C);
        Assert.True(Host.Logged("[halloween] P2 medium took the pumpkin"));

        // The round line at the round's end names the map of the pumpkin.
        Hit(Host.PlayerOf(human), body, 200f);
        Assert.True(Host.Logged("[halloween] round: "));
        Assert.Contains(Host.Log, l => l.Contains(" map92 mode=smart ") && l.Contains("boss=medium:P2") && l.Contains("winner=medium:P2:boss"));
    }

    [Fact]
    public void DebugLogsHitsBulletsAndContactsOnHardBotsAndTheFrameOrder()
    {
        var (human, bot) = Host.Duel(KeyCode.F9);
        EngineLoop.Run(4f);
        Hit(Host.PlayerOf(bot), Host.PlayerOf(human), 12f);
        Assert.Contains(Host.Log, l => l.StartsWith("Info: [hit] ") && l.Contains(" took 12 Punch from P1"));
        // The game reports a bullet striking the bot's torso.
        ProjectileCollision bullet = new GameObject("Bullet").AddComponent<ProjectileCollision>();
        Collider torso = Host.PlayerOf(bot).GetComponentInChildren<Torso>().GetComponent<Collider>();
        // Only the collider of the hit is set; the log line reports the part that was hit and an
        // angle.
        bullet.HitObject(new RaycastHit { collider = torso });
        Assert.Contains(Host.Log, l => l.StartsWith("Info: [bullet] at Torso: angle "));
        // The human's arm, fresh from a punch, strikes the bot's torso.
        PunchForce arm = Host.PlayerOf(human).GetComponentInChildren<Torso>().gameObject.AddComponent<PunchForce>();
        Host.PlayerOf(human).GetComponent<Fighting>().sincePunch = 0f;
        Collision touch = new Collision { collider = torso, relativeVelocity = Vector3.forward * -8f };
        // OnCollisionEnter is private, so reflection calls it with a contact closing at 8 units
        // per second; setting sincePunch to 0 counts the arm as just having punched.
        typeof(PunchForce).GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(arm, new object[] { touch });
        Assert.Contains(Host.Log, l => l.StartsWith("Info: [contact] Torso on Torso: angle "));
        // AllLog is searched because Fresh clears Log, and this line may have been written before
        // this test began.
        Assert.Contains("Frame order: input step #1, first Controller.Update #2, first BlockHandler.Update #3", Host.AllLog);
    }

    [Fact]
    public void PerfLogsTheHardBotsTimings()
    {
        Host.Duel(KeyCode.F9);
        // Up to 11 seconds of frames are allowed for the perf line to appear.
        Assert.True(Host.Within(11f, () => Host.Logged("Perf: hard bots think ")));
    }
}
