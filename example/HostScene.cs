// The game's part, as a host stand-in: the scene and the screens that the game would load, built in code.
using InControl;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class HostScene
{
    // The game manager, the controller handler, the input manager, a floor and two platforms.
    public static void Build(string name)
    {
        new GameObject("InControl").AddComponent<InControlManager>();
        new GameObject("GameManager").AddComponent<GameManager>();
        ControllerHandler ch = new GameObject("ControllerHandler").AddComponent<ControllerHandler>();
        ch.spawnPoints = new[] { new Vector3(0, 0, -6), new Vector3(0, 0, 6), new Vector3(0, 0, -2), new Vector3(0, 0, 2) };
        ch.weaponSet = WeaponSet();
        Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(2, 1, 30));
        Box("PlatformLeft", new Vector3(0, 1, -10), new Vector3(2, 0.5f, 5));
        Box("PlatformRight", new Vector3(0, 1, 10), new Vector3(2, 0.5f, 5));
    }

    // The game's weapons in slot order: a pistol, a sword and a deagle, held by nobody until picked up.
    public static GameObject WeaponSet()
    {
        GameObject set = new GameObject("Weapons");
        set.AddComponent<Weapons>();
        Weapon pistol = Weapon("Pistol", set.transform);
        pistol.isGun = true;
        pistol.cd = 0.25f;
        pistol.startBullets = 8;
        // The bullet is a prefab: it waits, inactive, to be copied.
        pistol.projectile = new GameObject("Bullet");
        pistol.projectile.SetActive(false);
        pistol.projectile.AddComponent<RayCastForward>().speed = 60f;
        pistol.projectile.AddComponent<ProjectileCollision>().damage = 20f;
        Weapon("Sword", set.transform).cd = 0.5f;
        Weapon deagle = Weapon("Deagle", set.transform);
        deagle.isGun = true;
        deagle.startBullets = 3;
        deagle.projectile = pistol.projectile;
        set.SetActive(false);
        return set;
    }

    public static Weapon Weapon(string name, Transform set)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(set, false);
        g.SetActive(false);
        return g.AddComponent<Weapon>();
    }

    // A 1920x1080 canvas, as the game's screens have.
    public static RectTransform Canvas(string name)
    {
        GameObject g = new GameObject(name, typeof(RectTransform));
        g.AddComponent<Canvas>();
        RectTransform rt = (RectTransform)g.transform;
        rt.sizeDelta = new Vector2(1920, 1080);
        return rt;
    }

    public static T Ui<T>(string name, Transform parent) where T : Component
    {
        GameObject g = new GameObject(name, typeof(RectTransform));
        g.transform.SetParent(parent, false);
        return g.GetComponent<T>() ?? g.AddComponent<T>();
    }

    // The local game screen, with its "Every button" hint.
    public static TMP_Text LocalGameScreen()
    {
        TextMeshProUGUI hint = Ui<TextMeshProUGUI>("JoinHint", Canvas("LocalGame"));
        hint.text = "Press every button to join";
        hint.fontSize = 60f;
        return hint;
    }

    // The pause menu: menu, the main buttons' mask with its animation, "Buttons", and the buttons.
    public static PauseManager PauseMenu()
    {
        RectTransform menu = Ui<RectTransform>("Menu", Canvas("PauseCanvas"));
        menu.anchorMin = Vector2.zero;
        menu.anchorMax = Vector2.one;
        menu.sizeDelta = Vector2.zero;
        CodeStateAnimation mask = Ui<CodeStateAnimation>("Mask", menu);
        RectTransform buttons = Ui<RectTransform>("Buttons", mask.transform);
        foreach (string name in new[] { "Resume", "Options", "Quit" })
        {
            Button b = Ui<Button>(name, buttons);
            b.navigation = new Navigation { mode = Navigation.Mode.Explicit };
            Ui<TextMeshProUGUI>("Label", b.transform).text = name.ToUpperInvariant();
        }
        PauseManager pm = new GameObject("PauseManager").AddComponent<PauseManager>();
        pm.pauseAnim = mask;
        return pm;
    }

    public static GameObject Box(string name, Vector3 at, Vector3 size)
    {
        GameObject g = new GameObject(name);
        g.transform.position = at;
        g.AddComponent<BoxCollider>().size = size;
        return g;
    }

    // A gamepad of a human player: a control that is not held is let go at each tick.
    private class Pad : InputDevice
    {
        public Pad(string name) : base(name) { }
        public override void Update(ulong tick, float deltaTime) { foreach (InputControl c in Controls) c.UpdateWithState(false, tick, deltaTime); }
    }

    public static InputDevice Gamepad(string name)
    {
        InputDevice d = new Pad(name);
        foreach (InputControlType t in System.Enum.GetValues(typeof(InputControlType)))
            if (t != InputControlType.None) d.AddControl(t, t.ToString());
        InputManager.AttachDevice(d);
        return d;
    }

    // Holds a control of a pad down for the next frame only.
    public static void Press(InputDevice d, InputControlType control)
    {
        d.GetControl(control).UpdateWithState(true, InputManager.CurrentTick + 1, Time.unscaledDeltaTime);
    }
}
