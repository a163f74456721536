/*
 * Builds and caches a WeaponInfo per weapon: the weapon's stats and the parts of its projectile
 * prefab are read first, then optional plugins and the Arsenal definitions overwrite fields in a
 * fixed order. After that a single score and a min/best/max fighting range are derived from the
 * result. Build does the work. Of caches by Weapon object and OfIndex caches by slot in a holder's
 * weapon list. Both skip caching while the weapons framework plugin is loaded but not ready.
 * Learned dash distances are kept in a separate static table keyed by slot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;

namespace EnhancedBots
{
    /// <summary>
    /// Everything about one weapon that the combat and aiming code asks of it, gathered in
    /// one place instead of being asked twice.
    /// </summary>
    internal sealed class WeaponInfo
    {
        /// <summary>What the framework says about this weapon, whoever defined it.</summary>
        public string Id = "";
        /// <summary>
        /// None for ordinary weapons. ApplyArsenal sets it, and Rank and Ranges give its kit fields
        /// priority through kitScore and kitMax.
        /// </summary>
        public ArsenalKit Kit;
        /// <summary>
        /// Set to true only by the Arsenal paths. Nothing in this class reads it.
        /// </summary>
        public bool AimIsShot;
        /// <summary>Behaviours of its own, which nothing that scans projectiles can see.</summary>
        public bool CustomAttack;
        /// <summary>
        /// Any Kit other than None marks a weapon scored from an Arsenal definition.
        /// </summary>
        public bool IsArsenal { get { return Kit != ArsenalKit.None; } }
        /// <summary>
        /// Only stores the kit range. Ranges copies all three into MinRange/BestRange/MaxRange only
        /// when kitMax is above zero.
        /// </summary>
        private void SetRange(float min, float best, float max)
        {
            kitMin = min; kitBest = best; kitMax = max;
        }
        /// <summary>
        /// Marks a weapon as a straight-firing projectile gun and resets Lobbed, Melee and Use.
        /// Cases that need another Kit or Use must set it after this call, as tesla and bubblegun
        /// do.
        /// </summary>
        private void SetShot(float speed, float grav, float liftNorm = 0f, float liftAbs = 0f)
        {
            Kit = ArsenalKit.Shot; AimIsShot = true;
            Speed = speed; GravMul = grav; LiftNorm = liftNorm; LiftAbs = liftAbs;
            Lobbed = false; IsGun = true; Melee = false; Use = Usage.Normal;
        }
        private void Gun()
        {
            IsGun = true; Melee = false; Use = Usage.Normal;
        }
        /// <summary>
        /// Setting kitMax to 0 makes Ranges skip the kit branch and use the melee branch with
        /// specialReach. For example, a reach of 2.2 gives BestRange 1.54 and MaxRange 2.2.
        /// </summary>
        private void Blade(float reach)
        {
            IsGun = false; Melee = true; Use = Usage.Normal; specialReach = reach; kitMax = 0f;
        }
        /// <summary>Scoring and aim for one weapon defined by the weapons framework itself.</summary>
        private static void ApplyArsenal(WeaponInfo i, string id)
        {
            // Build only calls this for ids starting with "arsenal.", which is eight characters,
            // so "arsenal.railgun" switches on "railgun". Unknown ids leave the info as Build made
            // it. Each case runs after the projectile scan and the plugin passes, so it overwrites
            // them.
            i.Id = id; switch (id.Substring(8)) {
            // Only the kit and score are set here, so kitMax stays 0. Ranges then falls through to
            // its name- and stat-based branches for this weapon.
            case "handcannon": i.Kit = ArsenalKit.Shot; i.kitScore = 88f; break;
            case "burstpistol": i.Kit = ArsenalKit.Shot; i.kitScore = 62f; break;
            case "flaregun":
                i.SetShot(30f, 0.55f); i.Damage = 40f; i.kitScore = 56f;
                i.SetRange(2f, 8f, 18f); break;
            case "dartpistol":
                i.SetShot(95f, 0.05f); i.Damage = 39f; i.kitScore = 58f;
                i.SetRange(2f, 10f, 30f); break;
            case "railgun":
                i.Kit = ArsenalKit.Shot; i.AimIsShot = true;
                i.Gun(); i.Speed = 5000f; i.Drop = 0f; i.Lobbed = false; i.Explosive = false;
                i.Damage = 95f; i.Charged = true; i.ChargeTime = 1.1f; i.FullAuto = false;
                i.kitScore = 90f; i.SetRange(3f, 14f, 50f); break;
            case "leveraction": i.Kit = ArsenalKit.Shot; i.kitScore = 76f; break;
            case "marksman":
                i.Kit = ArsenalKit.Marksman; i.AimIsShot = true;
                i.Gun(); i.AltFire = false;
                // Keeps a scanned speed of 100 or more, and otherwise uses 200.
                if (i.Speed < 100f) i.Speed = 200f; i.Damage = 110f; i.kitScore = 86f;
                i.SetRange(4f, 16f, 45f); break;
            case "enchantedbow":
                i.Kit = ArsenalKit.Shot; i.Gun(); i.Charged = true; i.ChargeTime = 0.6f;
                if (i.Speed < 1f) i.Speed = 45f; i.kitScore = 82f;
                i.SetRange(3f, 12f, 30f); break;
            case "crossbow": i.SetShot(68f, 0.12f); i.Damage = 52f; i.kitScore = 76f;
                i.SetRange(2f, 12f, 35f); break;
            case "doublebarrel":
                i.Kit = ArsenalKit.Shot; i.kitScore = 70f; i.SetRange(0f, 3.5f, 8f); break;
            case "aircannon":
                i.Gun(); i.Kit = ArsenalKit.Push; i.AimIsShot = true;
                i.Use = Usage.Fan; i.FullAuto = false; i.kitScore = 30f;
                i.SetRange(0f, 3f, 7.5f); break;
            case "flakcannon": i.SetShot(36f, 0.3f); i.Damage = 70f; i.kitScore = 64f;
                i.SetRange(2.5f, 8f, 16f); break;
            case "scatterbouncer":
                i.SetShot(i.Speed > 1f ? i.Speed : 40f, 0f); i.Damage = 80f; i.kitScore = 64f;
                i.SetRange(0f, 4f, 10f); break;
            case "chainsaw":
                // Blade already cleared kitMax, so the range comes from the reach of 1.7 and not
                // from a kit range.
                i.Blade(1.7f); i.FullAuto = true; i.Kit = ArsenalKit.Shot; i.kitScore = 66f; break;
            case "nailgun":
                i.SetShot(85f, 0.05f); i.FullAuto = true; i.Damage = 10f; i.kitScore = 62f;
                i.SetRange(0f, 7f, 20f); break;
            case "watercannon":
                i.Gun(); i.Kit = ArsenalKit.Push; i.AimIsShot = true;
                i.Use = Usage.Fan; i.FullAuto = true; i.kitScore = 22f;
                i.SetRange(0f, 3f, 8f); break;
            case "gatlinglaser":
                i.SetShot(i.Speed > 1f ? i.Speed : 60f, 0f); i.FullAuto = true; i.Damage = 10f;
                i.kitScore = 72f; i.SetRange(0f, 8f, 25f); break;
            case "stickybomb":
                // The third argument goes to LiftNorm and the fourth to LiftAbs. This class only
                // stores both.
                i.SetShot(21f, 1f, 0.12f); i.Explosive = true; i.BlastRadius = 3.5f;
                i.kitScore = 58f; i.SetRange(4.5f, 8f, 14f); break;
            case "clustergrenade":
                i.SetShot(19, 1f, 0.15f); i.Explosive = true; i.BlastRadius = 3.5f;
                i.Damage = 90f; i.kitScore = 66f; i.SetRange(4.5f, 9f, 16f); break;
            case "bouncybomb":
                i.SetShot(21f, 1f); i.Explosive = true; i.BlastRadius = 3.2f; i.Damage = 50f;
                i.kitScore = 60f; i.SetRange(4f, 8f, 14f); break;
            case "mortar":
                i.Gun(); i.Kit = ArsenalKit.Mortar; i.AimIsShot = true; i.GravMul = 1.2f;
                i.Explosive = true; i.BlastRadius = 4f; i.Lobbed = false; i.Damage = 60f;
                i.kitScore = 68f; i.SetRange(5f, 12f, 28f); break;
            case "guidedrocket":
                i.Gun(); i.Kit = ArsenalKit.Steer; i.AimIsShot = true; i.Speed = 17f;
                i.Drop = 0f; i.Lobbed = false; i.Explosive = true; i.BlastRadius = 4.2f;
                i.Damage = 70f; i.FullAuto = false; i.kitScore = 80f;
                i.SetRange(5.5f, 11f, 40f); break;
            case "baseballbat": i.Blade(2.1f); i.Kit = ArsenalKit.Shot; i.kitScore = 56f; break;
            case "fryingpan": i.Blade(2f); i.Kit = ArsenalKit.Shot; i.kitScore = 60f; break;
            case "hammer":
                i.Blade(2.2f); i.Kit = ArsenalKit.Hammer; i.kitScore = 66f; break;
            case "boxingglove":
                i.Blade(1.9f); i.Kit = ArsenalKit.Glove; i.kitScore = 50f; break;
            case "scythe": i.Blade(2.7f); i.Kit = ArsenalKit.Shot; i.kitScore = 64f; break;
            case "flail": i.Blade(2.4f); i.Kit = ArsenalKit.Shot; i.kitScore = 58f; break;
            case "harpoon":
                i.SetShot(58f, 0.18f); i.Damage = 28f; i.kitScore = 56f;
                i.SetRange(2, 8, 22); break;
            case "tesla": i.SetShot(5000f, 0f); i.Kit = ArsenalKit.Stun; i.Damage = 16f; i.kitScore = 58f; i.SetRange(0f, 4f, 7f); break;
            case "taser": i.SetShot(55f, 0f); i.Kit = ArsenalKit.Stun; i.Damage = 6f; i.kitScore = 48f; i.SetRange(0f, 3.5f, 6.5f); break;
            case "gravitygun":
                i.Gun(); i.AltFire = false; i.Kit = ArsenalKit.GravGun;
                i.AimIsShot = true; i.Speed = 5000; i.Drop = 0; i.Lobbed = false; i.Explosive = false; i.kitScore = 40f;
                i.SetRange(0f, 3f, 6f); break;
            case "magnetgun":
                i.Gun(); i.Kit = ArsenalKit.Magnet; i.AimIsShot = true;
                i.Use = Usage.Fan; i.FullAuto = false; i.AltFire = false; i.kitScore = 22f;
                i.SetRange(0f, 4f, 8.5f); break;
            case "landmine":
                i.Gun(); i.Kit = ArsenalKit.Mine; i.AimIsShot = true;
                i.Explosive = false; i.Lobbed = false; i.kitScore = 38f;
                i.SetRange(1.5f, 4f, 7f); break;
            case "turret":
                i.Gun(); i.Kit = ArsenalKit.Turret; i.AimIsShot = true;
                i.Explosive = false; i.Lobbed = false; i.kitScore = 50f;
                i.SetRange(2f, 8f, 14f); break;
            case "beartrap":
                i.Gun(); i.Kit = ArsenalKit.Trap; i.AimIsShot = true;
                i.Explosive = false; i.Lobbed = false; i.kitScore = 34f;
                i.SetRange(2f, 4f, 7f); break;
            case "wallbuilder":
                i.Gun(); i.Kit = ArsenalKit.Wall; i.AimIsShot = true;
                i.Explosive = false; i.Lobbed = false; i.kitScore = 28f;
                i.SetRange(3f, 9f, 30f); break;
            case "boomerang": i.SetShot(24f, 0f); i.Damage = 30f; i.kitScore = 54f; i.SetRange(1.5f, 6f, 11f); break;
            case "throwingknives": i.SetShot(48f, 0.25f); i.Damage = 30f; i.kitScore = 58f; i.SetRange(1.5f, 7f, 18f); break;
            // Any of these ids gets the ThrowIt kit and the ThrowAway usage. Their scores are the
            // lowest of the Arsenal entries: 4 for portalgun and 10 for the others.
            case "jetpack": case "swapgun": case "springpad": case "portalgun":
            case "boxgun": case "grapplinghook":
                i.Gun(); i.Kit = ArsenalKit.ThrowIt; i.Use = Usage.ThrowAway;
                i.kitScore = id.EndsWith("portalgun") ? 4f : 10f; break;
            case "bubblegun":
                // Gravity multiplier is slightly negative for this one entry.
                i.SetShot(9f, -0.03f); i.Use = Usage.ShootThenThrow; i.kitScore = 24f; i.SetRange(1.5f, 4f, 8f); break;
            case "magmagrenade":
                i.SetShot(19f, 1f, 0.15f); i.Explosive = true; i.BlastRadius = 3.5f; i.Damage = 60f;
                i.kitScore = 62f; i.SetRange(4.5f, 9f, 16f); break;
            case "snakenest":
                i.Gun(); i.Kit = ArsenalKit.Turret; i.AimIsShot = true;
                i.Explosive = false; i.Lobbed = false; i.kitScore = 36f;
                i.SetRange(1.5f, 5f, 10f); break;
            case "chicken": case "burger": case "cookie": case "apple":
                i.Gun(); i.Kit = ArsenalKit.Food; i.Explosive = false; i.Lobbed = false;
                // Heal is chosen by the id suffix: burger 40, chicken 30, apple 20, and anything
                // else reaching this case (cookie) 15.
                i.Heal = id.EndsWith("burger") ? 40f : id.EndsWith("chicken") ? 30f
                       : id.EndsWith("apple") ? 20f : 15f;
                i.kitScore = 5f; i.SetRange(0f, 0f, 1f); break;
            case "warppearl":
                // The fourth argument sets LiftAbs to 4 while LiftNorm stays 0. The Kit is then
                // replaced with Pearl.
                i.SetShot(21f, 1f, 0f, 4f); i.Kit = ArsenalKit.Pearl; i.Explosive = false;
                i.kitScore = 18f; i.SetRange(0f, 6f, 30f); break;
            case "orbitallaser":
                i.Gun(); i.Kit = ArsenalKit.Orbital; i.AimIsShot = true;
                i.Speed = 5000; i.Drop = 0; i.Lobbed = false; i.Explosive = false; i.Damage = 115f;
                i.kitScore = 90f; i.SetRange(2.5f, 10f, 38f); break;
            case "thorshammer":
                i.Gun(); i.Kit = ArsenalKit.Thor; i.AimIsShot = true;
                i.Speed = 5000; i.Drop = 0; i.Lobbed = false; i.Explosive = false; i.Damage = 80f;
                i.kitScore = 92f; i.SetRange(0f, 5f, 12.5f); break;
            case "meteorstaff":
                i.Gun(); i.Kit = ArsenalKit.Meteor; i.AimIsShot = true;
                i.Speed = 5000; i.Drop = 0; i.Lobbed = false; i.Explosive = true; i.BlastRadius = 3.5f; i.Damage = 100f;
                i.kitScore = 86f; i.SetRange(3f, 7.5f, 12f); break;
            }
        }

        /// <summary>
        /// Whether this weapon carries its holder when somebody uses it, and how far it
        /// reached the last time one did.</summary>
        private static readonly Dictionary<int, float> dashes = new Dictionary<int, float>();
        /// <summary>
        /// Looked up by slot, not by object, so every WeaponInfo with the same Index shares the
        /// value. It is 0 when nothing was learned or Index is -1.
        /// </summary>
        public float Dash
        {
            get { float d; return Index >= 0 && dashes.TryGetValue(Index, out d) ? d : 0f; }
        }
        /// <summary>
        /// Keeps the largest distance seen for a slot, ignoring negative slots.
        /// </summary>
        public static void LearnDash(int index, float distance)
        {
            if (index < 0) return;
            float seen;
            dashes.TryGetValue(index, out seen);
            // Small increases are ignored. With 3 stored, 3.4 is dropped because it is not more
            // than 3.5, while 3.6 is kept.
            if (distance <= seen + 0.5f) return;
            // The stored value is capped at 16, but the log line below prints the uncapped
            // distance. For example, 20 is stored as 16 and logged as 20.0.
            dashes[index] = Mathf.Min(distance, 16f);
            Plugin.Log.LogInfo("Weapon #" + index + " carries its holder " + distance.ToString("0.0") + " when used.");
        }
        /// <summary>
        /// Shallow field copy, so a caller can change its copy without touching the cached instance
        /// or Fists.
        /// </summary>
        public WeaponInfo Copy() { return (WeaponInfo)MemberwiseClone(); }

        /// <summary>
        /// The plugin lookup runs once and is remembered in framework: 0 means not yet checked, 1
        /// means present and -1 means absent. The network-match test is done on every read, so
        /// during a network match the framework counts as not loaded.
        /// </summary>
        private static bool FrameworkLoaded
        {
            get
            {
                if (framework == 0)
                    framework = Chainloader.PluginInfos.ContainsKey("stickfight.weaponframework") ? 1 : -1;
                return framework > 0 && !MatchmakingHandler.IsNetworkMatch;
            }
        }
        /// <summary>
        /// Caching is allowed when the framework is absent or reports it is ready. This stops
        /// answers built before its facts exist from being kept.
        /// </summary>
        private static bool Cacheable { get { return !FrameworkLoaded || FrameworkReady(); } }
        /// <summary>
        /// Kept out of inlining so FrameworkBridge is only touched when this method itself runs.
        /// Cacheable reaches it only after FrameworkLoaded is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool FrameworkReady() { return FrameworkBridge.Ready; }

        /// <summary>
        /// Same separation as FrameworkReady. Build calls it only when FrameworkLoaded is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ModFacts Facts(int index) { return FrameworkBridge.Describe(index); }
        /// <remarks>-1 when the weapon is not one of the doll's own.</remarks>
        private static int SiblingIndex(Weapon w)
        {
            // A weapon counts as one of the holder's own only when its direct parent carries a
            // Weapons component. Its slot is then its position among that parent's children.
            Transform p = w.transform.parent;
            return p != null && p.GetComponent<Weapons>() != null ? w.transform.GetSiblingIndex() : -1;
        }

        /// <summary>
        /// Null gives the shared Fists instance. Otherwise a cached entry is returned, or a fresh
        /// one is built and cached only when Cacheable.
        /// </summary>
        public static WeaponInfo Of(Weapon w)
        {
            if (w == null) return Fists;
            WeaponInfo cached;
            if (byWeapon.TryGetValue(w, out cached)) return cached;
            WeaponInfo info = Build(w);
            // Not cached until the framework is ready, or an early answer would stick.
            if (Cacheable) { if (byWeapon.Count > 600) byWeapon.Clear(); byWeapon[w] = info; }
            return info;
        }

        /// <summary>The weapon by its slot among a holder's weapons.</summary>
        public static WeaponInfo OfIndex(int index)
        {
            // Cached slots are returned without looking at any fighter.
            WeaponInfo cached;
            if (byIndex.TryGetValue(index, out cached)) return cached;
            // The first fighter with a Weapons child that has this slot supplies the weapon.
            // Fighters without one, or with too few children, are skipped, and a negative index
            // skips every fighter.
            foreach (Fighter f in World.Fighters)
            {
                Weapons ws = f.C != null ? f.C.GetComponentInChildren<Weapons>(true) : null;
                if (ws == null || index < 0 || index >= ws.transform.childCount) continue;
                Weapon w = ws.transform.GetChild(index).GetComponent<Weapon>();
                if (w == null) continue;
                WeaponInfo built = Build(w);
                // The first cached build also logs and caches every slot of that weapon list,
                // through LogAllOnce.
                if (Cacheable) { byIndex[index] = built; LogAllOnce(ws); }
                return built;
            }
            // No fighter had a weapon in that slot, so Fists stands in, uncached.
            return Fists;
        }

        /// <summary>
        /// Empties only the per-object cache. Slot entries and learned dashes remain.
        /// </summary>
        public static void Clear() { byWeapon.Clear(); }

        /// <summary>
        /// Later passes overwrite earlier ones. The order is the prefab scan, poison guns, name
        /// rules for rpg and grenade launchers, numbered specials, framework facts, and then
        /// Arsenal definitions. Score and ranges are computed last from whatever fields remain.
        /// </summary>
        private static WeaponInfo Build(Weapon w)
        {
            WeaponInfo info = new WeaponInfo();
            info.Name = w.name;
            info.Index = SiblingIndex(w);
            info.IsGun = w.isGun;
            info.Melee = !w.isGun;
            // Energy-based weapons are treated as hold-to-fire too.
            info.FullAuto = w.fullAuto || w.isEnergyBased;
            info.Spread = w.spread;
            // The floor of 0.02 keeps the damage-per-second division in Rank finite.
            info.Cd = Mathf.Max(0.02f, w.cd);
            info.Recoil = w.recoil + w.torsoRecoil * 0.5f;
            info.Ammo = w.startBullets;
            if (w.isGun && w.projectile != null)
            {
                // Sums direct damage over every collision part, and adds an explosion's damage
                // when a part spawns one on hit.
                foreach (ProjectileCollision pc in w.projectile.GetComponentsInChildren<ProjectileCollision>(true))
                {
                    info.Damage += pc.damage;
                    Explosion ex = pc.spawnObject != null ? pc.spawnObject.GetComponentInChildren<Explosion>(true) : null;
                    if (ex != null)
                    {
                        info.Explosive = true;
                        info.Damage += ex.damage;
                        info.BlastRadius = Mathf.Max(info.BlastRadius, ex.radius);
                    }
                }
                // Delayed explosions raise Damage to at least their own damage instead of adding
                // to it.
                foreach (SpawnObjectAfterDelay sd in w.projectile.GetComponentsInChildren<SpawnObjectAfterDelay>(true))
                {
                    Explosion ex = sd.objectToSpawn != null ? sd.objectToSpawn.GetComponentInChildren<Explosion>(true) : null;
                    if (ex != null)
                    {
                        info.Explosive = true;
                        // A projectile with a 30-damage hit and a delayed 80-damage blast ends at
                        // 80, not 110.
                        info.Damage = Mathf.Max(info.Damage, ex.damage);
                        info.BlastRadius = Mathf.Max(info.BlastRadius, ex.radius);
                    }
                }
                RayCastForward ray = w.projectile.GetComponentInChildren<RayCastForward>(true);
                // Converts the per-step speed of the ray at a 60 Hz step into speed for the
                // current physics step. With speed 100 and a fixed step of 0.02 this gives
                // 100*0.0166/0.02 = 83.
                if (ray != null) info.Speed = ray.speed * 0.0166f / Mathf.Max(0.005f, Time.fixedDeltaTime);
                else info.Lobbed = true;
                Gravity grav = w.projectile.GetComponentInChildren<Gravity>(true);
                if (grav != null) info.Drop = grav.amount;
            }
            else info.Damage = 50f;

            // default(ModFacts) leaves Known false, so every framework branch below is skipped
            // when the framework is off.
            ModFacts mf = FrameworkLoaded ? Facts(info.Index) : default(ModFacts);
            string baseName = info.Name;
            Transform parent = w.transform.parent;
            // For framework copies the name rules use the name of the base weapon in slot
            // BaseIndex, provided that slot exists under the same parent.
            if (mf.Known && mf.Copy && parent != null && mf.BaseIndex >= 0 && mf.BaseIndex < parent.childCount)
                baseName = parent.GetChild(mf.BaseIndex).name;
            string n = baseName.ToLowerInvariant();

            // Poison and special numbers come from the weapon's own name, not the base name used
            // by the name rules.
            if (PoisonGunsActive) ApplyPoison(info, IndexInName(info.Name));
            // An rpg keeps any scanned speed or damage of at least 1, and otherwise gets speed 30
            // and damage 300.
            if (n.Contains("rpg"))
            {
                info.Explosive = true; info.BlastRadius = Mathf.Max(info.BlastRadius, 4f); info.Lobbed = false;
                if (info.Speed < 1f) info.Speed = 30f;
                if (info.Damage < 1f) info.Damage = 300f;
            }
            if (n.Contains("grenadelauncher"))
            {
                info.Explosive = true; info.Lobbed = true; info.BlastRadius = Mathf.Max(info.BlastRadius, 3.5f);
                if (info.Damage < 50f) info.Damage = 65f;
            }
            // Runs after the name rules, so a numbered special can replace Use, FullAuto or Speed
            // that they set.
            info.ApplySpecial(IndexInName(info.Name), w);
            if (mf.Known) info.ApplyFramework(mf, w);
            // The framework facts are applied before the Arsenal definition, so the Arsenal values
            // win where both set a field.
            if (mf.Known && !string.IsNullOrEmpty(mf.Id) && mf.Id.StartsWith("arsenal."))
                ApplyArsenal(info, mf.Id);
            info.Score = Rank(info, n, mf);
            Ranges(info, n);
            return info;
        }

        /// <summary>
        /// Runs at most once per session, because logged is set before any work. It fills byIndex
        /// for the first 255 slots and reuses entries already cached.
        /// </summary>
        private static void LogAllOnce(Weapons ws)
        {
            if (logged) return;
            logged = true;
            List<string> lines = new List<string>();
            for (int c = 0; c < ws.transform.childCount && c < 255; c++)
            {
                Weapon w = ws.transform.GetChild(c).GetComponent<Weapon>();
                if (w == null) continue;
                WeaponInfo i = byIndex.ContainsKey(c) ? byIndex[c] : Build(w);
                byIndex[c] = i;
                lines.Add(string.Format("{0} score={1:0} dmg={2:0} spd={3:0} spread={4:0.###} cd={5:0.##} ammo={6}{7}{8}",
                    i.Name, i.Score, i.Damage, i.Speed, i.Spread, i.Cd, i.Ammo,
                    i.Explosive ? " blast=" + i.BlastRadius.ToString("0.#") : "",
                    i.Flags()));
            }
            Plugin.Log.LogInfo("Weapon knowledge:\n  " + string.Join("\n  ", lines.ToArray()));
        }

        /// <summary>
        /// Builds the suffix for the log line, such as " melee hold charge=0.6 kit=Shot". A charged
        /// weapon with no known time shows "charge=?".
        /// </summary>
        private string Flags()
        {
            string f = "";
            if (Melee) f += " melee";
            if (FullAuto) f += " hold";
            if (Charged) f += " charge=" + (ChargeTime > 0 ? ChargeTime.ToString("0.0#") : "?");
            if (AltFire) f += " alt";
            if (CustomAttack) f += " custom";
            if (Use != Usage.Normal) f += " " + Use;
            if (Kit != ArsenalKit.None) f += " kit=" + Kit;
            return f;
        }

        // ---- fields ---------------------------------------------------------

        /// <summary>Where this weapon came out of the holder's array, or -1.</summary>
        public int Index = -1;
        /// <summary>Only what the Arsenal definitions write.</summary>
        public float Heal, GravMul, LiftNorm, LiftAbs;
        /// <summary>
        /// Keyed by slot number. Clear does not empty it.
        /// </summary>
        private static readonly Dictionary<int, WeaponInfo> byIndex = new Dictionary<int, WeaponInfo>();
        /// <summary>
        /// Keyed by the Weapon object and capped by Of at 600 entries.
        /// </summary>
        private static readonly Dictionary<Weapon, WeaponInfo> byWeapon = new Dictionary<Weapon, WeaponInfo>();
        /// <summary>
        /// Used for a null weapon and when OfIndex finds nothing. The instance is shared, so a
        /// change to it is seen by every caller.
        /// </summary>
        public static readonly WeaponInfo Fists = new WeaponInfo
        {
            Name = "Fists", Melee = true, Damage = 22f, Score = 25f, BestRange = 1.2f, MaxRange = 1.6f
        };
        /// <summary>
        /// Guards LogAllOnce.
        /// </summary>
        private static bool logged;
        /// <summary>
        /// Framework plugin state: 0 unchecked, 1 loaded, -1 not loaded.
        /// </summary>
        private static int framework;
        /// <summary>
        /// Use values are only assigned by this class: ThrowAway by Arsenal and special 8,
        /// ShootThenThrow by Arsenal, special 28 and framework gadgets, Fan by Arsenal and special
        /// 9, and Ball only by special 11.
        /// </summary>
        public enum Usage
        {
            Normal = 0, ThrowAway = 1, ShootThenThrow = 2, Fan = 3, Ball = 4
        }
        public bool Melee, IsGun, FullAuto, Explosive, Lobbed;
        public Usage Use;
        public bool Charged;
        public float ChargeTime;
        public bool AltFire;
        public float Damage, BlastRadius, Speed, Drop, Kick, Spread, Cd, Recoil, Score;
        public int Ammo;
        public float MinRange, BestRange, MaxRange;
        public string Name;
        /// <summary>
        /// Zero means unset for each field. Rank takes the first non-zero score in the order kit,
        /// special, poison, framework, and Ranges uses the kit range only when kitMax is non-zero.
        /// </summary>
        private float kitScore, kitMin, kitBest, kitMax, frameworkScore, poisonScore, specialScore, specialReach;
        /// <summary>The number a weapon's name starts with, or -1.</summary>
        private static int IndexInName(string name)
        {
            int n = 0, d = 0;
            // Reads leading digits only. "13 Bow" gives 13, "007x" gives 7, and "Bow" gives -1
            // because no digit was read.
            while (d < name.Length && char.IsDigit(name[d])) { n = n * 10 + (name[d] - '0'); d++; }
            return d > 0 ? n : -1;
        }
        /// <summary>
        /// Keyed by the leading number in the weapon's own name. Unlisted numbers, including -1,
        /// leave the info untouched.
        /// </summary>
        private void ApplySpecial(int index, Weapon w)
        {
            switch (index)
            {
                default: return;
                case 8: specialScore = 12f; Use = Usage.ThrowAway; break;
                case 9: specialScore = 34f; Use = Usage.Fan; FullAuto = true; break;
                case 11: specialScore = 36f; Use = Usage.Ball;
                    // Drop becomes the magnitude of world gravity, 9.81 for a gravity of -9.81.
                    IsGun = true; Melee = false; Lobbed = false; Speed = 14; Drop = -Physics.gravity.y;
                    break;
                // The high score and charge handling apply only when the expanded-spawns plugin is
                // active and the weapon itself is charged. Otherwise the score is 8.
                case 13: specialScore = ExpandedActive && w.isCharged ? 82f : 8f;
                    if (ExpandedActive && w.isCharged)
                    {
                        Charged = true;
                        if (Speed < 1f) Speed = 45;
                    }
                    break;
                case 15: specialScore = 66f; break;
                case 18: specialScore = 54f; FullAuto = true; break;
                case 28: specialScore = 30f; Use = Usage.ShootThenThrow; break;
                case 29: specialScore = 74f; break;
                case 30: specialScore = 94f; FullAuto = true; break;
                case 34:
                    specialScore = 70f; specialReach = 3.6f; break;
            }
        }

        /// <summary>
        /// Maps framework facts onto the info. A custom-attack copy outside "explosives" loses the
        /// explosive and lobbed guesses from the prefab scan. A null category is treated as empty.
        /// </summary>
        private void ApplyFramework(ModFacts mf, Weapon w)
        {
            string cat = mf.Category ?? "";
            CustomAttack = mf.CustomAttack;
            if (mf.CustomAttack && mf.Copy && cat != "explosives")
            {
                Explosive = false; BlastRadius = 0; Lobbed = false;
            }
            if (cat == "explosives") { Explosive = true; BlastRadius = Mathf.Max(BlastRadius, 3.5f); }
            if (cat == "melee" && mf.Copy) { Melee = true; IsGun = false; }
            // Gadget and party copies with custom attacks return early. They keep frameworkScore
            // at 0 and skip charge and alt-fire, so Rank scores them 28 through the ShootThenThrow
            // rule unless a kit, special or poison score exists.
            if (mf.Copy && mf.CustomAttack && (cat == "gadgets" || cat == "party"))
            {
                Use = Usage.ShootThenThrow; Melee = false; IsGun = true; FullAuto = false;
                return;
            }
            if (mf.HoldToUse) FullAuto = true;
            // A charge time from the framework wins. A defined weapon that is charged but has no
            // time gets 0.6, and charging always turns hold-to-fire off.
            if (mf.ChargeTime > 0 || (mf.Defined && w.isCharged))
            {
                Charged = true;
                ChargeTime = mf.ChargeTime > 0 ? mf.ChargeTime : 0.6f;
                FullAuto = false;
            }
            AltFire = mf.AltFire;
            // Only custom-attack copies get a category score. Other framework weapons are ranked
            // by name and stats.
            if (mf.Copy && mf.CustomAttack) frameworkScore = CategoryScore(cat);
        }
        /// <summary>
        /// Any category not listed, including the empty string from a null category, scores 45.
        /// </summary>
        private static float CategoryScore(string cat)
        {
            switch (cat)
            {
                case "godlike": return 88f; case "explosives": return 72f;
                case "rifles": return 68f; case "heavy": return 66f;
                case "shotguns": return 60f; case "lava": return 60f;
                case "melee": return 56f; case "pistols": return 55f;
                case "control": return 42f; case "snake": return 40f;
                case "party": return 28f; case "gadgets": return 26f;
                default: return 45f;
            }
        }

        /// <summary>
        /// Checked on every call, and off during network matches.
        /// </summary>
        private static bool PoisonGunsActive
        {
            get { return !MatchmakingHandler.IsNetworkMatch
                      && Chainloader.PluginInfos.ContainsKey("stickfight.poisonguns"); }
        }

        /// <summary>
        /// Keyed by the leading number in the weapon's name. The poison score is set here and only
        /// takes effect in Rank if no kit or special score is present.
        /// </summary>
        private static void ApplyPoison(WeaponInfo i, int index)
        {
            switch (index)
            {
                case 24: i.poisonScore = 52; i.Damage = 48; i.Speed = 14; break;
                case 33: i.poisonScore = 56; i.Damage = 48; i.Speed = 14; i.FullAuto = true; break;
                case 37: i.poisonScore = 54; i.Damage = 144; i.Speed = 14; break;
                case 26: i.poisonScore = 74; i.Damage = 96; i.Speed = 7; i.Explosive = true;
                    i.BlastRadius = 4; i.Lobbed = false; break;
                case 64: i.poisonScore = 76; i.Damage = 72; i.Speed = 8; i.Explosive = true;
                    i.BlastRadius = 3; i.Lobbed = false; break;
                case 25: i.poisonScore = 62; i.Damage = 64; i.Explosive = true; i.Lobbed = true;
                    i.BlastRadius = 4.5f; break;
            }
        }

        /// <summary>
        /// Same rule as PoisonGunsActive for another plugin id. Only ApplySpecial case 13 reads it.
        /// </summary>
        private static bool ExpandedActive
        {
            get { return !MatchmakingHandler.IsNetworkMatch
                      && Chainloader.PluginInfos.ContainsKey("stickfight.betterexpandedweaponspawns"); }
        }

        /// <summary>
        /// Returns the first rule that matches, so order matters. "m16" is tested before "m1", "god
        /// pistol" before "pistol", and "lasersword" before "sword", because each later text is
        /// contained in the earlier one.
        /// </summary>
        private static float Rank(WeaponInfo i, string n, ModFacts mf)
        {
            if (i.kitScore > 0) return i.kitScore;
            if (i.specialScore > 0) return i.specialScore;
            if (i.poisonScore > 0) return i.poisonScore;
            if (i.frameworkScore > 0) return i.frameworkScore;
            // Reached by framework gadget and party copies, whose frameworkScore stays 0.
            if (i.Use == Usage.ShootThenThrow) return 28f;
            if (n.Contains("snake") || n.Contains("glue") || n.Contains("ice gun")) return 30f;
            if (n.Contains("deagle")) return 100;
            if (n.Contains("sniper")) return 98;
            if (n.Contains("rpg")) return 96;
            if (n.Contains("grenadelauncher")) return 92;
            if (n.Contains("god pistol")) return 90;
            if (n.Contains("revolver")) return 84;
            if (n.Contains("m16")) return 80;
            if (n.Contains("bouncer")) return 76;
            if (n.Contains("14 laser")) return 72;
            if (n.Contains("m1")) return 70;
            if (n.Contains("ak")) return 64;
            if (n.Contains("lasersword") || n.Contains("goldensword")) return 66;
            if (n.Contains("sword")) return 58;
            if (n.Contains("uzi")) return 56;
            if (n.Contains("blink")) return 50;
            if (n.Contains("spear")) return 48;
            if (n.Contains("pistol")) return 46;
            if (n.Contains("black hole") || n.Contains("time bubble")
                || n.Contains("bow") || n.Contains("shield") || n.Contains("fan") || n.Contains("ball"))
                return 10;             // special projectiles, useless as guns

            // Reached only when no name rule matched, so stats decide the score only for
            // unrecognised guns.
            if (!i.IsGun) return 45f;  // melee weapons get a flat middling score
            // Accuracy falls with spread: a spread of 0.02 gives 1/(1+0.5) ≈ 0.67.
            float acc = 1f / (1f + i.Spread * 25f);
            float dmg = Mathf.Min(i.Damage / i.Cd, 400f) * 0.05f;   // damage/sec, a little value only
            // Example: damage 30, spread 0.02 and Cd 0.1 give 30*0.67*0.6 ≈ 12 plus
            // min(300,400)*0.05 = 15, about 27 in total. The result is always clamped to 20–75.
            return Mathf.Clamp(i.Damage * acc * 0.6f + dmg + (i.Explosive ? 15f : 0f), 20f, 75f);
        }

        /// <summary>
        /// First match wins, in the order kit range, melee reach, custom throw gadgets, charge,
        /// fan, slow arcing shots, poison, sniper name, explosive, shotgun and stream names, and
        /// then a default. n is the lowercased base name.
        /// </summary>
        private static void Ranges(WeaponInfo i, string n)
        {
            if (i.kitMax > 0) { i.MinRange = i.kitMin; i.BestRange = i.kitBest; i.MaxRange = i.kitMax; return; }
            // Without a special reach, melee uses best 1.4, with spear 2.6, lava whip 3.6 and 2.1
            // for the others as the maximum.
            if (i.Melee) { i.MinRange = 0f; i.BestRange = i.specialReach > 0 ? i.specialReach * 0.7f : 1.4f;
                i.MaxRange = i.specialReach > 0 ? i.specialReach : n.Contains("spear") ? 2.6f : n.Contains("lavawhip") || n.Contains("lava whip") ? 3.6f : 2.1f; return; }
            if (i.Use == Usage.ShootThenThrow && i.CustomAttack)
            { i.MinRange = 1.5f; i.BestRange = 6f; i.MaxRange = 12f; return; }
            // Charge weapons: hold and release, but the charge takes time.
            if (i.Charged) { i.MinRange = 3f; i.BestRange = n.Contains("sniper") ? 16f : 12f;
                i.MaxRange = n.Contains("sniper") ? 40f : 30f; return; }
            if (i.Use == Usage.Fan) { i.MinRange = 0f; i.BestRange = 3f; i.MaxRange = 8f; return; }
            // High arc + slow bullet = arrows, pipes: wants space in front, not point blank.
            if (i.Drop > 0 && i.Speed < 20) { i.MinRange = 2f; i.BestRange = 6f; i.MaxRange = 14f; return; }
            if (i.poisonScore > 0 && !i.Explosive)
            { i.MinRange = 0f; i.BestRange = 5f; i.MaxRange = 14f; return; }
            if (n.Contains("sniper")) { i.MinRange = 6; i.BestRange = 16; i.MaxRange = 40; return; }
            // Explosives keep their distance by blast size. A radius of 4 gives min 6, best max(9,
            // 9) = 9 and max 30.
            if (i.Explosive) { i.MinRange = i.BlastRadius + 2; i.BestRange = Mathf.Max(9f, i.BlastRadius + 5); i.MaxRange = 30; return; }
            if (n.Contains("shotgun") || n.Contains("sawed")) { i.MinRange = 0f; i.BestRange = 3.5f; i.MaxRange = 8f; return; }
            if (n.Contains("minigun") || n.Contains("flame") || n.Contains("stream") || n.Contains("spray"))
            { i.MinRange = 0f; i.BestRange = 5f; i.MaxRange = 12f; return; }
            // Every other gun ends up at 2.5/9/30.
            i.MinRange = 2.5f; i.BestRange = 9f; i.MaxRange = 30f;
        }
    }
}
