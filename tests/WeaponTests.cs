/*
 * Checks how EnhancedBots describes weapons through WeaponInfo.Of: from a weapon's projectile and
 * blast parts and its name, from WeaponFramework registrations, and with two weapon-pack plugins
 * loaded. Each test builds its weapons with List, which parents them under a new object carrying a
 * Weapons component, and then reads their descriptions. Every test starts from Host.Fresh or
 * Host.Duel. The duel tests run the engine loop to check the one-time knowledge log and that a bot
 * heads for the Deagle pickup. The pack test changes shared Chainloader state and restores it in a
 * finally block.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EnhancedBots;
using UnityEngine;
using WeaponFramework;
using Xunit;
using FrameworkWeapon = WeaponFramework.WeaponInfo;
using WeaponInfo = EnhancedBots.WeaponInfo;

// Weapons: scored from their parts and names, through the framework, and with the weapon packs.
public class WeaponTests
{
    // A weapon list of its own, so that slots and names are the test's.
    static Weapon[] List(params string[] names)
    {
        GameObject set = new GameObject("Weapons");
        set.AddComponent<Weapons>();
        // Order is kept, so the array index matches the position in names, which the framework
        // test relies on for its slots.
        return names.Select(n => HostScene.Weapon(n, set.transform)).ToArray();
    }

    static GameObject Projectile(float damage, float speed)
    {
        GameObject p = new GameObject("Shot");
        // Unity runs no Awake or Update on components of an inactive object, so the shot only
        // carries values for the scoring to read.
        p.SetActive(false);
        p.AddComponent<ProjectileCollision>().damage = damage;
        // A speed of 0 leaves out RayCastForward; the Lob weapon below is built that way and is
        // expected to be Lobbed.
        if (speed > 0) p.AddComponent<RayCastForward>().speed = speed;
        return p;
    }

    [Fact]
    public void AWeaponIsScoredFromItsPartsAndItsName()
    {
        Host.Fresh();
        Weapon[] w = List("Launcher", "11 Ball", "Deagle", "Lob");
        w[0].isGun = true;
        w[0].projectile = Projectile(20f, 60f);
        GameObject blast = new GameObject("Blast");
        blast.AddComponent<Explosion>().damage = 30f;
        blast.GetComponent<Explosion>().radius = 3f;
        // The blast hangs off the shot as its spawned object, so the launcher counts as explosive
        // with radius 3 and damage 20 + 30 = 50.
        w[0].projectile.GetComponent<ProjectileCollision>().spawnObject = blast;
        WeaponInfo launcher = WeaponInfo.Of(w[0]);
        Assert.True(launcher.Explosive);
        Assert.Equal(3f, launcher.BlastRadius);
        Assert.Equal(50f, launcher.Damage);
        // The ray's speed is per 60 Hz step; the physics step here is 0.02 s.
        Assert.Equal(60f * 0.0166f / 0.02f, launcher.Speed, 3);
        Assert.Equal(5f, launcher.MinRange);
        // No parts are set on these two, so their names alone give 11 Ball its ball use and gun
        // flag and Deagle its score of 100.
        Assert.Equal(WeaponInfo.Usage.Ball, WeaponInfo.Of(w[1]).Use);
        Assert.True(WeaponInfo.Of(w[1]).IsGun);
        Assert.Equal(100f, WeaponInfo.Of(w[2]).Score);
        w[3].isGun = true;
        w[3].projectile = Projectile(10f, 0f);
        Assert.True(WeaponInfo.Of(w[3]).Lobbed);
        Assert.True(WeaponInfo.Of(w[3]).Melee == false);
    }

    [Fact]
    public void TheGameWeaponsAreLoggedOnce()
    {
        var (_, bot) = Host.Duel(KeyCode.F8);
        HostScene.Box("SwordPickup", new Vector3(0, 0.3f, 2), Vector3.one * 0.5f).AddComponent<WeaponPickUp>().id = 1;
        EngineLoop.Run(1f);
        // Single fails if the knowledge summary is logged more than once during the second the
        // loop runs.
        Assert.Single(Host.AllLog, l => l.StartsWith("Weapon knowledge:"));
        Assert.Contains(Host.AllLog, l => l.Contains("\n  Deagle score=100 "));
    }

    /// <summary>
    /// Its three hook overrides are empty; the gadget test checks only that having them shows up as
    /// CustomAttack, AltFire and FullAuto.
    /// </summary>
    class Striker : WeaponBehaviour
    {
        public override void OnAttack() { }
        public override void OnAltHeld(float heldFor) { }
        public override void OnAttackHeld(float heldFor) { }
    }

    [Fact]
    public void FrameworkWeaponsAreDescribedThroughTheFramework()
    {
        Host.Fresh();
        // Mods add their weapons after the game's own, here from slot 60 on.
        Weapon[] w = List(Enumerable.Range(0, 60).Select(i => "Weapon " + i).Concat(new[] { "RPG", "Sword", "Mod Launcher", "Mod Gadget", "Arsenal Rail" }).ToArray()).Skip(60).ToArray();
        // Base 60 points the copy at RPG, which is why the copy reads as explosive.
        WeaponRegistry.Register(62, new FrameworkWeapon { Id = "mod.launcher", Category = "heavy", Definition = new WeaponDefinition { Base = 60 } });
        WeaponRegistry.Register(63, new FrameworkWeapon { Id = "mod.gadget", Category = "rifles", Definition = new WeaponDefinition { Base = 61, Behaviour = typeof(Striker) } });
        // Existing names the registration's own slot, 64.
        WeaponRegistry.Register(64, new FrameworkWeapon { Id = "arsenal.railgun", Category = "rifles", Definition = new WeaponDefinition { Existing = 64 } });
        // A copy takes its base weapon's name rules.
        WeaponInfo copy = WeaponInfo.Of(w[2]);
        Assert.True(copy.Explosive);
        Assert.Equal(96f, copy.Score);
        // A behaviour's hooks tell what it does; its category scores it.
        WeaponInfo gadget = WeaponInfo.Of(w[3]);
        Assert.True(gadget.CustomAttack);
        Assert.True(gadget.AltFire);
        Assert.True(gadget.FullAuto);
        Assert.Equal(68f, gadget.Score);
        WeaponInfo rail = WeaponInfo.Of(w[4]);
        Assert.Equal(ArsenalKit.Shot, rail.Kit);
        Assert.True(rail.Charged);
        Assert.Equal(50f, rail.MaxRange);
        Assert.Equal(90f, rail.Score);
        Assert.Equal("arsenal.railgun", rail.Id);
    }

    [BepInPlugin("stickfight.poisonguns", "Poison Guns", "1.0.0")]
    class PoisonGuns : BaseUnityPlugin { }

    [BepInPlugin("stickfight.betterexpandedweaponspawns", "Expanded Weapon Spawns", "1.0.0")]
    class ExpandedSpawns : BaseUnityPlugin { }

    [Fact]
    public void WeaponPacksChangeTheScoresWhileLoaded()
    {
        Host.Fresh();
        Weapon[] before = List("24 Dart", "13 Charger");
        before[1].isCharged = true;
        Assert.Equal(45f, WeaponInfo.Of(before[0]).Score);
        Assert.Equal(8f, WeaponInfo.Of(before[1]).Score);
        try
        {
            // Each pack is loaded by adding its plugin component to the Chainloader manager
            // object; the fresh list below is then scored with both present.
            Chainloader.ManagerObject.AddComponent<PoisonGuns>();
            Chainloader.ManagerObject.AddComponent<ExpandedSpawns>();
            Weapon[] after = List("24 Dart", "13 Charger");
            after[1].isCharged = true;
            WeaponInfo dart = WeaponInfo.Of(after[0]);
            Assert.Equal(52f, dart.Score);
            Assert.Equal(48f, dart.Damage);
            Assert.Equal(14f, dart.Speed);
            Assert.Equal(82f, WeaponInfo.Of(after[1]).Score);
            Assert.True(WeaponInfo.Of(after[1]).Charged);
        }
        finally
        {
            // Runs even when an assertion fails, so later tests score without the packs and
            // without their PluginInfos entries.
            Object.Destroy(Chainloader.ManagerObject.GetComponent<PoisonGuns>());
            Object.Destroy(Chainloader.ManagerObject.GetComponent<ExpandedSpawns>());
            Chainloader.PluginInfos.Remove("stickfight.poisonguns");
            Chainloader.PluginInfos.Remove("stickfight.betterexpandedweaponspawns");
        }
    }

    [Fact]
    public void ABotGoesForTheBestScoredPickup()
    {
        var (_, bot) = Host.Duel(KeyCode.F9);
        HostScene.Box("SwordPickup", new Vector3(0, 0.3f, 4.5f), Vector3.one * 0.5f).AddComponent<WeaponPickUp>().id = 1;
        HostScene.Box("DeaglePickup", new Vector3(0, 0.3f, -1f), Vector3.one * 0.5f).AddComponent<WeaponPickUp>().id = 2;
        // Waits up to a second for the mode to name the Deagle, reporting the last mode on
        // failure; the Deagle sits at z = -1 and the sword at z = 4.5.
        Assert.True(Host.Within(1f, () => bot.Brain.Mode == "get Deagle"), bot.Brain.Mode);
        Assert.True(bot.LeftStick.X > 0.5f);
    }
}
