/*
 * Checks that Host's single load leaves a hidden manager carrying the bot, hint and pause
 * components, and that a patched game method reaches the plug-in's code.
 */
using EnhancedBots;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoaderStartsThePluginWhichPatchesTheGameAndHidesItsManager()
    {
        Host.Fresh();
        GameObject host = GameObject.Find("EnhancedBotsManager");
        Assert.NotNull(host.GetComponent<BotManager>());
        Assert.NotNull(host.GetComponent<KeyHint>());
        Assert.NotNull(host.GetComponent<PauseBots>());
        Assert.Equal(HideFlags.HideAndDontSave, host.hideFlags);
        // A patched game method runs the plug-in's code: PauseManager.Start hands the menu to PauseBots.
        PauseManager pm = new GameObject("Pause").AddComponent<PauseManager>();
        // One frame runs PauseManager.Start; with no menu under it, only the patched path writes
        // this line.
        EngineLoop.Step();
        Assert.True(Host.Logged("Pause menu not found: no bot buttons."));
    }
}
