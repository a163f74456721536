// Stand-in for the game's map pieces, projectiles and weapons: the fields that the plug-in reads, set by the
// host or a test, and the methods that the plug-in patches. Nothing here moves or hurts by itself.
using System.Runtime.CompilerServices;
using UnityEngine;

public class KillingFloor : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }

// After startAfter: solid for onTime, then fading for 3.1 s before the colliders go, gone until offTime ends,
// and back 2 s after that. The counter runs from -3 at each turn.
public class GhostPlatform : MonoBehaviour
{
    public float onTime = 5f, offTime = 3f, startAfter;
    private bool isOn = true;
    private float counter;

    void Update()
    {
        if (startAfter > 0f) { startAfter -= Time.deltaTime; return; }
        counter += Time.deltaTime;
        if (counter >= (isOn ? onTime : offTime)) { isOn = !isOn; counter = -3f; }
        bool solid = isOn ? counter >= -1f : counter < 0.1f;
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = solid;
    }
}

public class TreadMill : MonoBehaviour { }
public class PillarHandler : MonoBehaviour { public float value; }
public class FallingRock : MonoBehaviour { private bool done; }
public class DestructiblePiece : MonoBehaviour { }
public class BombSpawn : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }

public class SpawnObjectAfterDelay : MonoBehaviour
{
    public GameObject objectToSpawn;
    public float secondsBeforeSpawn = 3f;
    public bool dontStartCounting;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
}

public class Explosion : MonoBehaviour { public float damage, radius; }
public class BlackHole : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }

public class TriggerDamage : MonoBehaviour
{
    public float damagePerSecond;
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { }
}

// A laser: its damage reaches distanceToHit along its forward.
public class RayCast : MonoBehaviour { public float distanceToHit; }

// A bullet flying along its forward.
public class RayCastForward : MonoBehaviour
{
    public float speed;
    public bool ignorePlayers, onlyBosses;
    public LayerMask mask = -1;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
}

public class ProjectileCollision : MonoBehaviour
{
    public float damage;
    public Controller damager;
    public GameObject spawnObject;
    private Controller ricochetCauser;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitObject(RaycastHit hit) { }
}

public class Gravity : MonoBehaviour { public float amount, force; }
public class TeamHolder : MonoBehaviour { public int team = -1; }

public class PunchForce : MonoBehaviour
{
    public bool unblockable;
    private Fighting fighting;
    private Transform aimDir;

    // The arm's fighter and the body's aim, found when the arm wakes.
    void Awake()
    {
        fighting = GetComponentInParent<Fighting>();
        AimTarget aim = transform.root.GetComponentInChildren<AimTarget>();
        if (aim != null) aimDir = aim.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionEnter(Collision collision) { }
}

// The gun that despawns on Halloween maps.
public class GhostGun : MonoBehaviour { }

// A fighter's weapon slots: the weapons are its children, and a weapon's slot is its sibling index.
public class Weapons : MonoBehaviour { }

public class Weapon : MonoBehaviour
{
    public bool isGun, fullAuto, isEnergyBased, isCharged, isBossOnly;
    public float spread, cd = 0.3f, recoil, torsoRecoil, currentCharge, maxChargeTime;
    public int startBullets;
    public GameObject projectile;
}

public class WeaponPickUp : MonoBehaviour
{
    public int id;
    public float cantBePickledUpFor;
    public int sendTheMovementAbility = -1;
    public bool unEnding;

    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Throw(Controller d) { }
}

// The muzzle of a gun.
public class Shoot : MonoBehaviour { }
