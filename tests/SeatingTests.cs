/*
 * Exercises how bots take, give up and regain player slots, driving everything through keys and
 * gamepad presses on the Host scene and reading the result from BotManager.Bots, the controller
 * list and the log. Each test begins with Host.Fresh and one gamepad human, so bots start from the
 * second of four slots.
 */
using System.Linq;
using EnhancedBots;
using InControl;
using UnityEngine;
using Xunit;

// Bots join, leave and come back.
public class SeatingTests
{
    [Fact]
    public void KeysAddEasyMediumAndHardBotsUntilTheSlotsAreFull()
    {
        Host.Fresh();
        Host.Human();
        Host.Key(KeyCode.F7);
        Host.Key(KeyCode.F8);
        // F7, F8 and F9 give easy, medium and hard bots; the human and these three bots fill all
        // four slots.
        Host.Key(KeyCode.F9);
        Assert.Equal(new[] { "easy", "medium", "hard" }, BotManager.Bots.Select(b => b.Skill.Name));
        foreach (BotDevice b in BotManager.Bots)
        {
            Controller p = Host.PlayerOf(b);
            Assert.NotNull(p.GetComponent<BotBrain>());
            Assert.True(Host.Logged(b.Name + " (" + b.Skill.Name + ") joined as player " + (p.playerID + 1) + "."));
        }
        Assert.Equal(4, ControllerHandler.Instance.players.Count);
        // A fourth add with no free slot is refused and logged, leaving three bots.
        Host.Key(KeyCode.F8);
        Assert.True(Host.Logged("All four player slots are taken."));
        Assert.Equal(3, BotManager.Bots.Count);
    }

    [Fact]
    public void F6RemovesTheNewestBot()
    {
        Host.Fresh();
        Host.Human();
        Host.Key(KeyCode.F7);
        Host.Key(KeyCode.F9);
        BotDevice newest = BotManager.Bots[1];
        Controller body = Host.PlayerOf(newest);
        Host.Key(KeyCode.F6);
        Assert.Equal(new[] { "easy" }, BotManager.Bots.Select(b => b.Skill.Name));
        Assert.False(newest.IsAttached);
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // see.
        Assert.True(body == null);
        Assert.True(Host.Logged("Removed " + newest.Name + "."));
    }

    [Fact]
    public void AHumanJoiningFullSlotsMakesTheLastBotStepDown()
    {
        Host.Fresh();
        Host.Human();
        for (int i = 0; i < 3; i++) Host.Key(KeyCode.F8);
        BotDevice last = BotManager.Bots[2];
        // Joining with all slots full makes the newest bot leave; a second jump press then takes
        // the freed slot.
        InputDevice second = Host.Human("Gamepad 2");
        EngineLoop.Run(0.5f);
        Assert.True(Host.Logged("A player wants to join: making room."));
        Assert.DoesNotContain(last, BotManager.Bots);
        HostScene.Press(second, InputControlType.Action1);
        EngineLoop.Run(0.5f);
        Assert.NotNull(Host.PlayerOf(second));
    }

    [Fact]
    public void TheKeyboardMakesRoomOnlyWhileNobodyPlaysOnIt()
    {
        Host.Fresh();
        Host.Human();
        for (int i = 0; i < 3; i++) Host.Key(KeyCode.F8);
        // Space asks to join from the keyboard: the first press frees a slot (three bots down to
        // two), and the second seats the keyboard player.
        Host.Key(KeyCode.Space);
        Assert.Equal(2, BotManager.Bots.Count);
        Host.Key(KeyCode.Space);
        Assert.True(ControllerHandler.Instance.players.Exists(p => p.PlayerActions.InputType == InputType.Keyboard));
        Host.Key(KeyCode.F8);
        Host.Key(KeyCode.Space);
        // The keyboard player's own keys push no bot out.
        Assert.Equal(2, BotManager.Bots.Count);
    }

    [Fact]
    public void ABotLeftUnseatedOverFourSecondsWithFullSlotsIsDropped()
    {
        Host.Fresh();
        Host.Human();
        Host.Human("Gamepad 2");
        // Two keys in one frame attach two bots for the one free slot left after the first.
        Host.Key(KeyCode.F7);
        EngineLoop.PressKey(KeyCode.F7);
        EngineLoop.PressKey(KeyCode.F8);
        // The two humans and the first bot leave one slot, so one of the two same-frame bots stays
        // unseated: three bots remain after 3 seconds, and two once the 4-second limit has passed
        // by 5.
        EngineLoop.Run(3f);
        Assert.Equal(3, BotManager.Bots.Count);
        EngineLoop.Run(2f);
        Assert.True(Host.Logged("couldn't get a player slot."));
        Assert.Equal(2, BotManager.Bots.Count);
        // Each bot that is left holds a seat.
        Assert.All(BotManager.Bots, b => Assert.NotNull(Host.PlayerOf(b)));
    }

    [Fact]
    public void AnOnlineMatchRemovesEveryBot()
    {
        Host.Fresh();
        Host.Human();
        Host.Key(KeyCode.F7);
        Host.Key(KeyCode.F8);
        MatchmakingHandler.IsNetworkMatch = true;
        // With the match online, the bots are removed during this key's half second and F9 adds
        // none, leaving the human as the only player.
        Host.Key(KeyCode.F9);
        Assert.Empty(BotManager.Bots);
        Assert.True(Host.Logged("Online match: removing bots."));
        Assert.Single(ControllerHandler.Instance.players);
    }

    [Fact]
    public void ARestartBringsTheBotsBackIntoTheirSlots()
    {
        Host.Fresh();
        InputDevice human = Host.Human();
        Host.Key(KeyCode.F7);
        Host.Key(KeyCode.F9);
        GameManager.Instance.RestartGame();
        EngineLoop.Run(2f);
        // The bots wait for the slot before theirs, which the human takes again.
        Assert.Empty(ControllerHandler.Instance.players);
        InputManager.AttachDevice(human);
        HostScene.Press(human, InputControlType.Action1);
        EngineLoop.Run(3f);
        // The human takes slot 0 again, and the bots return to slots 1 and 2 in their old order,
        // easy before hard.
        Assert.Equal(0, Host.PlayerOf(human).playerID);
        Assert.Equal(new[] { "easy", "hard" }, BotManager.Bots.Select(b => b.Skill.Name));
        Assert.Equal(new[] { 1, 2 }, BotManager.Bots.Select(b => Host.PlayerOf(b).playerID));
    }
}
