/*
 * Holds the tuning values for one bot difficulty, with four shared presets. The pause menu's add
 * buttons pick Easy, Medium or Hard. HardRounds keeps Hard's name and most of its values but sets
 * Reaction to 0.05, ShotReaction to 0.07, ThinkInterval to 0.3 and ParryChance to 0.7, and leaves
 * Tas off. Fields a preset doesn't set keep their defaults of false or 0, such as Expert and Tas
 * on Easy and Medium and LeadError on Hard and HardRounds.
 */
namespace EnhancedBots
{
    internal sealed class Skill
    {
        /// <summary>
        /// Hard and HardRounds share the same name, so it doesn't tell them apart.
        /// </summary>
        public string Name;

        public float MoveScale;
        public float AimSpeed;
        public float AimNoise;
        public float FireTolerance;
        public float Reaction;
        public float ShotReaction;
        public float AltFire;
        public float ParryChance;
        public float BulletParry;
        public float ThinkInterval;
        public float WeaponNoise;
        public float HazardRange;
        public float PauseEvery;
        public float PauseLength;
        public bool Advanced;
        public bool Tactics;
        public bool ThrowReload;
        public bool MeleeStyles;
        public bool PunchRun;
        public bool Expert;
        /// <summary>
        /// Only Hard sets it; the debug hit and bullet logs act only on bots whose skill has it.
        /// </summary>
        public bool Tas;
        public float ThrowChance;
        public float ThrowRange;
        public float LeadError;
        public float RoundsParry;
        public float RoundsBlock;

        /// <summary>
        /// The presets are shared instances with public fields, so a change to one reaches every
        /// holder of that preset.
        /// </summary>
        public static readonly Skill Easy = new Skill
        {
            Name = "easy", MoveScale = 0.6f, AimSpeed = 200f, AimNoise = 9f, FireTolerance = 6f,
            Reaction = 0.45f, ShotReaction = 0.3f, AltFire = 0f, ParryChance = 0.1f, BulletParry = 0f,
            ThinkInterval = 1.2f, WeaponNoise = 25f, HazardRange = 0.35f, PauseEvery = 3f, PauseLength = 0.9f,
            Advanced = false, Tactics = false, ThrowReload = false, MeleeStyles = false, PunchRun = false,
            ThrowChance = 0.15f, ThrowRange = 5f, LeadError = 0.4f, RoundsParry = 0.08f, RoundsBlock = 0f
        };

        public static readonly Skill Medium = new Skill
        {
            Name = "medium", MoveScale = 0.85f, AimSpeed = 520f, AimNoise = 3.5f, FireTolerance = 2.5f,
            Reaction = 0.2f, ShotReaction = 0.15f, AltFire = 0.35f, ParryChance = 0.4f, BulletParry = 0.25f,
            ThinkInterval = 0.6f, WeaponNoise = 10f, HazardRange = 1f, PauseEvery = 5f, PauseLength = 0.35f,
            Advanced = true, Tactics = true, ThrowReload = true, MeleeStyles = true, PunchRun = true,
            ThrowChance = 0.55f, ThrowRange = 8f, LeadError = 0.15f, RoundsParry = 0.25f, RoundsBlock = 0.07f
        };

        public static readonly Skill Hard = new Skill
        {
            Name = "hard", MoveScale = 1f, AimSpeed = 0f, AimNoise = 0f, FireTolerance = 1f,
            Reaction = 0f, ShotReaction = 0f, AltFire = 0.6f, ParryChance = 1f, BulletParry = 1f,
            ThinkInterval = 0f, WeaponNoise = 0f, HazardRange = 1.6f, PauseEvery = 0f, PauseLength = 0f,
            Advanced = true, Tactics = true, ThrowReload = true, MeleeStyles = true, PunchRun = true,
            ThrowChance = 1f, ThrowRange = 11f, Expert = true, Tas = true, RoundsParry = 0.5f, RoundsBlock = 0.15f
        };

        public static readonly Skill HardRounds = new Skill
        {
            Name = "hard", MoveScale = 1f, AimSpeed = 0f, AimNoise = 0f, FireTolerance = 1f,
            Reaction = 0.05f, ShotReaction = 0.07f, AltFire = 0.6f, ParryChance = 0.7f, BulletParry = 1f,
            ThinkInterval = 0.3f, WeaponNoise = 0f, HazardRange = 1.6f, PauseEvery = 0f, PauseLength = 0f,
            Advanced = true, Tactics = true, ThrowReload = true, MeleeStyles = true, PunchRun = true,
            ThrowChance = 1f, ThrowRange = 11f, Expert = true, RoundsParry = 0.5f, RoundsBlock = 0.15f
        };
    }
}
