// The game's part, as a host stand-in: the scene that the game would load, built in code.
using InControl;
using UnityEngine;

public static class HostScene
{
    // The game manager, the controller handler, the input manager, a floor and two platforms.
    public static void Build(string name)
    {
        new GameObject("InControl").AddComponent<InControlManager>();
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("ControllerHandler").AddComponent<ControllerHandler>().spawnPoints =
            new[] { new Vector3(0, 0, -6), new Vector3(0, 0, 6), new Vector3(0, 0, -2), new Vector3(0, 0, 2) };
        Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(2, 1, 30));
        Box("PlatformLeft", new Vector3(0, 3, -6), new Vector3(2, 0.5f, 5));
        Box("PlatformRight", new Vector3(0, 3, 6), new Vector3(2, 0.5f, 5));
    }

    public static GameObject Box(string name, Vector3 at, Vector3 size)
    {
        GameObject g = new GameObject(name);
        g.transform.position = at;
        g.AddComponent<BoxCollider>().size = size;
        return g;
    }

    // A gamepad of a human player.
    public static InputDevice Gamepad(string name)
    {
        InputDevice d = new InputDevice(name);
        foreach (InputControlType t in System.Enum.GetValues(typeof(InputControlType)))
            if (t != InputControlType.None) d.AddControl(t, t.ToString());
        InputManager.AttachDevice(d);
        return d;
    }

    // Holds a control of a device down for the next frame.
    public static void Press(InputDevice d, InputControlType control)
    {
        d.GetControl(control).UpdateWithState(true, InputManager.CurrentTick + 1, Time.unscaledDeltaTime);
    }
}
