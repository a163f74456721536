using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace EnhancedBots
{
    // How the bots treat a weapon.
    internal enum ArsenalKit
    {
        /// <summary>
        /// None is 0, so a default value means no weapon handling.
        /// </summary>
        None = 0,
        Shot,
        Steer,
        Mortar,
        Mine,
        Turret,
        Trap,
        Wall,
        Food,
        Pearl,
        ThrowIt,
        GravGun,
        Magnet,
        Push,
        Marksman,
        Orbital,
        Thor,
        Meteor,
        Hammer,
        Glove,
        Stun,
    }

    // The result of a ground check.
    internal struct GroundInfo
    {
        public bool Found;
        public float Drop;
        public Vector3 Point;
        public bool Safe;
        public bool Stable;
        public Vector3 Belt;
        public bool Sinking;
        public bool Breakable;
        public float Hazard;
    }

    // What is known about a modded weapon.
    internal struct ModFacts
    {
        public bool Known;
        public string Id;
        public bool Defined;
        public bool Copy;
        public int BaseIndex;
        public string Category;
        public float ChargeTime;
        public bool AltFire;
        public bool HoldToUse;
        public bool CustomAttack;
    }

    // Every kind of movement a navigation edge can use.
    internal enum Move : byte { Walk, Drop, Jump, BigJump, TasJump }

    internal struct NavEdge
    {
        public int To;
        public Move Kind;
        public float Cost;
    }

    // Button state for one frame: held and just pressed.
    internal struct PadState
    {
        public bool Fire, Block, Throw, Jump;
        /// <summary>
        /// The Pressed flags mark the first frame only, while the held flags stay set as long as
        /// the button is down.
        /// </summary>
        public bool FirePressed, BlockPressed, ThrowPressed, JumpPressed;
    }

    // A tracked projectile.
    internal struct Shot
    {
        public int Id;
        public Vector3 Pos, Dir;
        public float Speed, Damage;
        public int Team;
        public Controller Shooter;
        public bool Reflected;
        public bool Explosive;
        public float Age;
        public float GravForce, GravAmount;
        public int Mask;
    }

    // A standing spot on the navigation grid.
    internal struct Spot
    {
        public Vector3 Pos;
        public bool Stable, Safe, LaserSafe;
        public int Col;
        public float Hazard;
        public bool EdgeL, EdgeR;
    }
}
