// Stand-in for the game's players: the controller handler that seats input devices, the player body and its
// parts, health and damage, and the game's action set bound to a device. Fields are set by the host or a
// test; there is no animation or physics.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using UnityEngine;

public enum InputType { Controller, Keyboard }

public enum DamageType { Punch, Other }

public class CharacterActions : PlayerActionSet
{
    public PlayerAction Jump, Jump2, PunchOrFire, Block, Throw, Left, Right, Up, Down;
    public PlayerTwoAxisAction Movement;
    public InputType InputType;

    // The game's controller layout on a device; a keyboard player gets no device.
    public static CharacterActions CreateWithController(InputDevice device)
    {
        CharacterActions a = new CharacterActions { Device = device, InputType = device == null ? InputType.Keyboard : InputType.Controller };
        a.Jump = a.Bind("Jump", InputControlType.Action1);
        a.Jump2 = a.Bind("Jump2", InputControlType.LeftBumper);
        a.PunchOrFire = a.Bind("PunchOrFire", InputControlType.RightTrigger);
        a.Block = a.Bind("Block", InputControlType.LeftTrigger);
        a.Throw = a.Bind("Throw", InputControlType.Action4);
        a.Left = a.Bind("Left", InputControlType.LeftStickLeft);
        a.Right = a.Bind("Right", InputControlType.LeftStickRight);
        a.Up = a.Bind("Up", InputControlType.LeftStickUp);
        a.Down = a.Bind("Down", InputControlType.LeftStickDown);
        a.Movement = a.CreateTwoAxisPlayerAction(a.Left, a.Right, a.Down, a.Up);
        return a;
    }

    private PlayerAction Bind(string name, InputControlType control)
    {
        PlayerAction p = CreatePlayerAction(name);
        p.AddDefaultBinding(control);
        return p;
    }

    // Whether a key that the keyboard layout binds is down; the layout is the space bar.
    public static bool IsAnyKeybindPressed(CharacterActions actions) => Input.GetKeyDown(KeyCode.Space);
}

public class ControllerHandler : MonoBehaviour
{
    public static ControllerHandler Instance;
    public List<Controller> players = new List<Controller>();
    // Where each slot's body appears.
    public Vector3[] spawnPoints = { new Vector3(0, 1, -6), new Vector3(0, 1, 6), new Vector3(0, 1, -2), new Vector3(0, 1, 2) };
    // The game's weapon list: a "Weapons" object whose children are the weapons, in slot order; every body gets a copy.
    public GameObject weaponSet;

    void Awake() { Instance = this; }

    void Update()
    {
        players.RemoveAll(p => p == null);
        foreach (Controller p in players.ToArray())
        {
            InputDevice d = p.PlayerActions.Device;
            if (d != null && !d.IsAttached) { players.Remove(p); Destroy(p.gameObject); }
        }
        foreach (InputDevice d in InputManager.Devices)
        {
            if (players.Count >= 4) return;
            if (d.AnyButtonIsPressed && !players.Exists(p => p.PlayerActions.Device == d)) CreatePlayer(d);
        }
        if (players.Count < 4 && IsPressingKeyBoardButton() && !players.Exists(p => p.PlayerActions.InputType == InputType.Keyboard)) CreatePlayer(null);
    }

    private bool IsPressingKeyBoardButton() => CharacterActions.IsAnyKeybindPressed(null);

    // Seats a device in the lowest free slot; a null device is the keyboard.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Controller CreatePlayer(InputDevice inputDevice)
    {
        int slot = 0;
        while (players.Exists(p => p.playerID == slot)) slot++;
        if (slot >= 4) return null;
        Controller c = PlayerBody.Build(slot, spawnPoints[slot], weaponSet);
        c.PlayerActions = CharacterActions.CreateWithController(inputDevice);
        players.Add(c);
        return c;
    }
}

public class Controller : MonoBehaviour
{
    public int playerID;
    public CharacterActions PlayerActions;
    public Controller damager;
    public bool canFly;

    // The aim and the held weapon follow the device's right stick: its x runs against the world's z.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        Vector2 stick = PlayerActions?.Device == null ? Vector2.zero : PlayerActions.Device.RightStick.Value;
        if (stick.sqrMagnitude < 0.01f) return;
        Quaternion aim = Quaternion.LookRotation(new Vector3(0, stick.y, -stick.x));
        GetComponentInChildren<AimTarget>().transform.rotation = aim;
        Weapon held = GetComponent<Fighting>().weapon;
        if (held != null) held.transform.rotation = aim;
    }
}

public static class PlayerBody
{
    // A body as the game makes it: the root with the player's components, and the parts as children.
    public static Controller Build(int slot, Vector3 at, GameObject weaponSet)
    {
        GameObject root = new GameObject("Player" + (slot + 1));
        root.transform.position = at;
        Controller c = root.AddComponent<Controller>();
        c.playerID = slot;
        root.AddComponent<CharacterInformation>();
        root.AddComponent<HealthHandler>();
        root.AddComponent<Fighting>();
        root.AddComponent<BlockHandler>();
        root.AddComponent<Standing>();
        root.AddComponent<SetMovementAbility>();
        Part<Hip>(root, slot, "Hip", 0.9f, 1f);
        GameObject torso = Part<Torso>(root, slot, "Torso", 1.4f, 1f);
        Part<Head>(root, slot, "Head", 2f, 2f);
        GameObject aim = new GameObject("AimTarget");
        aim.transform.SetParent(torso.transform, false);
        aim.transform.localPosition = new Vector3(0, 0, 1);
        aim.AddComponent<AimTarget>();
        GameObject weapons = weaponSet != null ? Object.Instantiate(weaponSet, root.transform) : new GameObject("Weapons");
        weapons.transform.SetParent(root.transform, false);
        if (weapons.GetComponent<Weapons>() == null) weapons.AddComponent<Weapons>();
        weapons.SetActive(true);
        weapons.transform.localPosition = new Vector3(0, 1.4f, 0);
        return c;
    }

    private static GameObject Part<T>(GameObject root, int slot, string name, float y, float multiplier) where T : Component
    {
        GameObject g = new GameObject(name) { layer = 8 + slot };
        g.transform.SetParent(root.transform, false);
        g.transform.localPosition = new Vector3(0, y, 0);
        g.AddComponent<T>();
        g.AddComponent<Rigidbody>();
        g.AddComponent<BodyPart>().multiplier = multiplier;
        g.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.5f, 0.4f);
        return g;
    }
}

public class BodyPart : MonoBehaviour { public float multiplier = 1f; }
public class Head : MonoBehaviour { }
public class Torso : MonoBehaviour { }
public class Hip : MonoBehaviour { }
public class AimTarget : MonoBehaviour { }

public class CharacterInformation : MonoBehaviour
{
    public bool isDead, isGrounded = true;
    public float sinceGrounded, sinceJumped = 10f, sinceFallen = 10f, sinceWall = 10f;
    public Vector3 wallNormal;
}

public class Standing : MonoBehaviour { public float gravity; }

public class HealthHandler : MonoBehaviour
{
    public float health = 100f, sinceSpawn, bossHealthZ = 100f;

    void Update() { sinceSpawn += Time.deltaTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Controller damager, DamageType dmgType, bool playSound, Vector3 hitPosition, Vector3 hitDirection)
    {
        CharacterInformation info = GetComponent<CharacterInformation>();
        if (info.isDead) return;
        health -= damage;
        GetComponent<Controller>().damager = damager;
        if (health > 0f) return;
        info.isDead = true;
        if (GameManager.Instance != null) GameManager.Instance.PlayerDied();
    }
}

public class Fighting : MonoBehaviour
{
    public Weapon weapon;
    public float counter, sincePunch = 10f;
    public bool fullAuto, isSwinging;
    public List<Controller> attackedTargets = new List<Controller>();
    private int bulletsLeft;
    private float punchCD;

    // Takes the weapon of this slot from the body's weapon list, loaded.
    public void PickUpWeapon(int id)
    {
        if (weapon != null) weapon.gameObject.SetActive(false);
        weapon = GetComponentInChildren<Weapons>(true).transform.GetChild(id).GetComponent<Weapon>();
        weapon.gameObject.SetActive(true);
        bulletsLeft = weapon.startBullets;
    }

    // punchCD counts up, and the punch is ready once it is past 0.
    void Update() { counter += Time.deltaTime; sincePunch += Time.deltaTime; punchCD += Time.deltaTime; }
}

public class BlockHandler : MonoBehaviour
{
    public bool isBlocking;
    public float sinceBlockStart, blockForce = 1f;
    public Vector3 blockAngle = Vector3.forward;
    private float c;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { c += Time.deltaTime; sinceBlockStart += Time.deltaTime; }
}

public class SetMovementAbility : MonoBehaviour
{
    [System.Serializable]
    public class Ability { public float maxHP; }
    public Ability[] abilities = new Ability[0];
}
