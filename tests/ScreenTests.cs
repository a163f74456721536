/*
 * Drives the hint labels, the pause-menu buttons and the conflict check through the shared Host
 * scene, finding the plug-in's UI only by object name, such as BotKeyHint0 to BotKeyHint7 and
 * BotREMOVE. Each test starts from Host.Fresh and advances time with EngineLoop, so the asserts
 * see the state after the plug-in's own frame updates. The conflict test changes state shared by
 * the whole run and undoes it in its finally block, so later tests find the plug-in working.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EnhancedBots;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The key hint row, the pause-menu bot buttons, and the Stick Bots conflict.
public class ScreenTests
{
    /// <summary>
    /// Returns null rather than throwing when a label is absent, which the conflict test relies on
    /// when it counts the labels left.
    /// </summary>
    static TMP_Text Label(int i) => Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t.name == "BotKeyHint" + i);
    static TMP_Text[] Labels() => Enumerable.Range(0, 8).Select(Label).ToArray();

    [Fact]
    public void TheKeyRowSitsInTheScreensBandUnderTheHint()
    {
        Host.Fresh(menu: true);
        TMP_Text hint = HostScene.LocalGameScreen();
        // A wide canvas is letterboxed to a 1920x1080 band.
        ((RectTransform)hint.canvas.transform).sizeDelta = new Vector2(2560, 1080);
        EngineLoop.Run(1.2f);
        string[] texts = { "F6", "F7", "F8", "F9", "REMOVE", "EASY", "MEDIUM", "HARD" };
        for (int i = 0; i < 8; i++)
        {
            TMP_Text l = Label(i);
            Assert.Equal(texts[i], l.text);
            Assert.Equal(hint.canvas.transform, l.transform.parent);
            Vector2 at = l.rectTransform.anchoredPosition;
            // Columns step by 7.5% of the band's width from 65%, measured from its centre: column
            // 0 is 1920 × 0.15 = 288 and column 3 is 1920 × 0.375 = 720, so the 2560 canvas width
            // plays no part.
            Assert.Equal(1920f * (0.65f + 0.075f * (i % 4) - 0.5f), at.x, 2);
            // Keys sit at 91% of the band's height and skill names at 86.5%: 1080 × 0.41 = 442.8
            // and 1080 × 0.365 = 394.2.
            Assert.Equal(1080f * ((i < 4 ? 0.91f : 0.865f) - 0.5f), at.y, 2);
        }
        // Labels use 18-point text (0.3 × 60), and the name row is drawn at 80% opacity.
        Assert.Equal(60f * 0.3f, Label(0).fontSize, 3);
        Assert.Equal(0.8f, Label(4).color.a, 3);
    }

    [Fact]
    public void TheKeyRowHidesWithFourHumansOrOnline()
    {
        Host.Fresh(menu: true);
        HostScene.LocalGameScreen();
        EngineLoop.Run(1.2f);
        TMP_Text[] labels = Labels();
        Assert.All(labels, l => Assert.True(l.gameObject.activeSelf));
        // Four gamepad humans fill every slot, and the whole row hides.
        for (int i = 0; i < 4; i++) Host.Human("Gamepad " + i);
        EngineLoop.Step();
        Assert.All(labels, l => Assert.False(l.gameObject.activeSelf));
        // Emptying the player list brings the row back; the network flag then hides it again even
        // with no players at all.
        ControllerHandler.Instance.players.Clear();
        EngineLoop.Step();
        Assert.True(labels[7].gameObject.activeSelf);
        MatchmakingHandler.IsNetworkMatch = true;
        EngineLoop.Step();
        Assert.False(labels[7].gameObject.activeSelf);
    }

    /// <summary>
    /// Single throws if a button is missing or doubled, so each lookup also checks that the row was
    /// built exactly once.
    /// </summary>
    static Button[] BotButtons() => new[] { "REMOVE", "EASY", "MEDIUM", "HARD" }
        .Select(w => Object.FindObjectsOfType<Button>().Single(b => b.name == "Bot" + w)).ToArray();

    [Fact]
    public void ThePauseMenuGetsBotButtonsThatAddRemoveDimAndNavigate()
    {
        Host.Fresh();
        Host.Human();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        PauseManager pm = HostScene.PauseMenu();
        EngineLoop.Step();
        Transform mask = pm.pauseAnim.transform.parent.Find("EnhancedBots.BotMask");
        Assert.False(mask.gameObject.activeSelf);
        PauseManager.isPaused = true;
        EngineLoop.Run(0.5f);
        Assert.True(mask.gameObject.activeSelf);
        Button[] row = BotButtons();
        Assert.Equal("EASY\n<size=55%>BOT</size>", row[1].GetComponentInChildren<TMP_Text>().text);

        row[1].onClick.Invoke();
        EngineLoop.Run(0.5f);
        Assert.Equal("easy", BotManager.Bots.Single().Skill.Name);
        // After easy and two hards, the human and three bots fill all four slots: the add buttons
        // dim to 0.45 while REMOVE stays at full strength.
        row[3].onClick.Invoke();
        row[3].onClick.Invoke();
        EngineLoop.Step();
        Assert.Equal(0.45f, row[2].GetComponentInChildren<CanvasGroup>().alpha, 3);
        Assert.Equal(1f, row[0].GetComponentInChildren<CanvasGroup>().alpha, 3);
        row[0].onClick.Invoke();
        EngineLoop.Run(0.5f);
        Assert.Equal(new[] { "easy", "hard" }, BotManager.Bots.Select(b => b.Skill.Name));

        Button options = pm.pauseAnim.transform.Find("Buttons").Find("Options").GetComponent<Button>();
        // While the game is paused, moving right from Options leads to REMOVE; the row links back
        // left and down to Options and across to its neighbours.
        Assert.Equal(row[0], options.navigation.selectOnRight);
        EventSystem.current.SetSelectedGameObject(options.gameObject);
        EngineLoop.Step();
        EventSystem.current.SetSelectedGameObject(row[0].gameObject);
        EngineLoop.Step();
        Assert.Equal(options, row[0].navigation.selectOnLeft);
        Assert.Equal(options, row[2].navigation.selectOnDown);
        Assert.Equal(row[2], row[1].navigation.selectOnRight);

        PauseManager.isPaused = false;
        EngineLoop.Run(0.5f);
        Assert.False(mask.gameObject.activeSelf);
        Assert.Null(options.navigation.selectOnRight);
    }

    [BepInPlugin("stfg.sampleauthor.botmode", "Stick Bots", "1.0.0")]
    class StickBots : BaseUnityPlugin { }

    [Fact]
    public void WithStickBotsLoadedThePluginTurnsItselfOff()
    {
        Host.Fresh(menu: true);
        GameObject manager = GameObject.Find("EnhancedBotsManager");
        try
        {
            // The loader has Stick Bots too when the plug-in starts.
            Chainloader.ManagerObject.AddComponent<StickBots>();
            // Start is private, so it is called again by reflection to make the plug-in run its
            // startup with the extra plug-in present.
            AccessTools.Method(typeof(Plugin), "Start").Invoke(Host.Plugin, null);
            HostScene.LocalGameScreen();
            Host.Human();
            EngineLoop.Run(1.2f);
            Assert.True(Host.Logged("Error: Enhanced Bots is turned off"));
            Assert.Null(manager.GetComponent<BotManager>());
            Host.Key(KeyCode.F8);
            Assert.Empty(BotManager.Bots);
            Assert.Equal("ENHANCED BOTS IS OFF", Label(0).text);
            Assert.Equal(new Color(0.9f, 0.18f, 0.18f, 1f), Label(4).color);
            Assert.StartsWith("IT CAN'T RUN WITH", Label(4).text);
            // Only the title and its line show.
            Assert.Equal(2, Labels().Count(l => l != null));
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        }
        finally
        {
            // Cleanup undoes each step because Host loads the plug-in only once per run: it drops
            // Stick Bots, clears the conflict flag, re-patches and gives the manager its
            // BotManager back.
            Object.Destroy(Chainloader.ManagerObject.GetComponent<StickBots>());
            Chainloader.PluginInfos.Remove("stfg.sampleauthor.botmode");
            KeyHint.Conflict = false;
            new Harmony(Plugin.Guid).PatchAll(typeof(Plugin).Assembly);
            manager.AddComponent<BotManager>();
        }
    }
}
