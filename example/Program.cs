// The start: plays the plug-in loader's and the game's part. It builds a small fight scene, loads Enhanced
// Bots through the loader, seats one human, presses F8 to add a bot, and prints what the bot presses.
using System;
using BepInEx.Bootstrap;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;

SceneManager.Builder = HostScene.Build;
HostScene.Build("Fight");
GameManager.stillInMenu = false;
GameManager.inFight = true;
Chainloader.LoadPlugins(typeof(EnhancedBots.Plugin).Assembly);

InputDevice human = HostScene.Gamepad("Gamepad 1");
HostScene.Press(human, InputControlType.Action1);
EngineLoop.Run(1f);
EngineLoop.PressKey(KeyCode.F8);
for (int second = 1; second <= 8; second++)
{
    EngineLoop.Run(1f);
    foreach (InputDevice d in InputManager.Devices)
    {
        if (d == human) continue;
        Console.WriteLine(string.Format("{0}s {1}: move ({2:0.0}, {3:0.0}) aim ({4:0.0}, {5:0.0}) fire {6} block {7} jump {8}",
            second, d.Name, d.LeftStick.X, d.LeftStick.Y, d.RightStick.X, d.RightStick.Y,
            d.RightTrigger.IsPressed, d.LeftTrigger.IsPressed, d.Action1.IsPressed));
    }
}
foreach (Exception e in EngineLoop.Errors) Console.WriteLine("Error: " + e.Message);
