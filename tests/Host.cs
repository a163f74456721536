using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EnhancedBots;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in is loaded once per run, as the loader does, with the testers' logs and gang-up on; each test gets a fresh scene.
static class Host
{
    public static readonly List<string> Log = new List<string>();
    // Every line of the run, never cleared.
    public static readonly List<string> AllLog = new List<string>();
    public static Plugin Plugin;

    static Host()
    {
        Environment.SetEnvironmentVariable("ENHANCEDBOTS_DEBUG", "1");
        Environment.SetEnvironmentVariable("ENHANCEDBOTS_PERF", "1");
        Environment.SetEnvironmentVariable("ENHANCEDBOTS_GANGUP", "1");
        ManualLogSource.LogEvent += (level, source, line) => { lock (Log) { Log.Add(level + ": " + line); AllLog.Add(line); } };
        SceneManager.Builder = HostScene.Build;
        HostScene.Build("Fight");
        Plugin = (Plugin)Chainloader.LoadPlugins(typeof(Plugin).Assembly).Single();
        // The other plug-ins that Enhanced Bots talks to, loaded beside it.
        Chainloader.LoadPlugins(typeof(MatchTarget.TeamsApi).Assembly);
        Chainloader.LoadPlugins(typeof(WeaponFramework.WeaponRegistry).Assembly);
        EngineLoop.Step();
    }

    // A fresh local scene: no bots, no players, the fight on unless the menu is asked for.
    public static void Fresh(bool menu = false)
    {
        BotManager.Bots.Clear();
        EngineLoop.Reset();
        MatchmakingHandler.IsNetworkMatch = false;
        PauseManager.isPaused = false;
        GameManager.stillInMenu = menu;
        GameManager.inFight = !menu;
        HostScene.Build(menu ? "Menu" : "Fight");
        EngineLoop.Step();
        Log.Clear();
    }

    public static bool Logged(string part) { lock (Log) return Log.Any(l => l.Contains(part)); }

    // A human who joins by pressing jump on a gamepad.
    public static InputDevice Human(string name = "Gamepad")
    {
        InputDevice d = HostScene.Gamepad(name);
        HostScene.Press(d, InputControlType.Action1);
        EngineLoop.Step();
        return d;
    }

    public static void Key(KeyCode k, float seconds = 0.5f)
    {
        EngineLoop.PressKey(k);
        EngineLoop.Run(seconds);
    }

    public static Controller PlayerOf(InputDevice d) => BotManager.PlayerFor(ControllerHandler.Instance, d);

    // Runs frames until the condition holds, for at most the given time; each frame may first do the host's part.
    public static bool Within(float seconds, Func<bool> condition, Action eachFrame = null)
    {
        for (float t = 0; t < seconds; t += 1f / 60f)
        {
            eachFrame?.Invoke();
            EngineLoop.Step();
            if (condition()) return true;
        }
        return false;
    }

    // A human on the floor at z = -6, and a bot of the key's skill seated at z = 6.
    public static (InputDevice human, BotDevice bot) Duel(KeyCode key, bool menu = false)
    {
        Fresh(menu);
        InputDevice human = Human();
        Key(key, 0.1f);
        return (human, BotManager.Bots.Last());
    }
}
