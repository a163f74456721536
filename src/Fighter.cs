/*
 * Builds a per-participant snapshot from a Controller: Make collects the character's non-weapon
 * rigidbodies and caches its components once, and the properties then read live values through
 * those cached references. Private game fields are reached through Harmony field references
 * resolved once per type; any that fail to resolve fall back to a fixed default rather than
 * throwing. ComVel is recomputed at most once per frame, and HeadMult once per instance. HeadPos
 * only stays meaningful after the head is gone if NoteHead was called while it still existed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnhancedBots
{
    // Cached accessors over one participant, so the decision pass reads plain
    // fields instead of walking component lists again on every read.
    internal sealed class Fighter
    {
        public Controller C;
        /// <summary>
        /// Starts as an empty array so ComVel can loop safely before Make has filled it.
        /// </summary>
        public UnityEngine.Rigidbody[] Parts = new UnityEngine.Rigidbody[0];
        public CharacterInformation Info;
        public HealthHandler Health;
        public Fighting Fight;
        public BlockHandler Block;
        public Transform Head, Aim;
        public Rigidbody Torso, Hip;
        public BotBrain Brain;
        public Standing Stand;

        /// <summary>
        /// Null when "bulletsLeft" cannot be resolved, which makes Bullets report 99.
        /// </summary>
        private static AccessTools.FieldRef<Fighting, int> BulletsRef()
        {
            try { return AccessTools.FieldRefAccess<Fighting, int>("bulletsLeft"); }
            catch { return null; }
        }

        // Returns null if the field did not resolve; the caller then uses the
        // default. Never throws: one missing field must not break the rest.
        private static AccessTools.FieldRef<T, float> FloatRef<T>(string name) where T : class
        {
            try { return AccessTools.FieldRefAccess<T, float>(name); }
            catch { return null; }
        }
        /// <summary>
        /// Static readonly, so each lookup runs once when the class is first used; a null here
        /// means the field was not found.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fighting, int>
            bulletsField = BulletsRef();
        private static readonly AccessTools.FieldRef<BlockHandler, float>
            blockClock = FloatRef<BlockHandler>("c");
        private static readonly AccessTools.FieldRef<Fighting, float>
            punchCd = FloatRef<Fighting>("punchCD");

        public float BlockClock
        {
            // Reads the private "c" field when it resolved, otherwise the public sinceBlockStart.
            get { return blockClock == null ? Block.sinceBlockStart : blockClock(Block); }
        }
        public float PunchCd
        {
            get { return punchCd == null ? 1f : punchCd(Fight); }
        }

        public static Fighter Make(Controller c)
        {
            Fighter f = new Fighter { C = c };

            // Keeps each BodyPart that has a Rigidbody and no Weapon on itself or any parent, so
            // held weapons never enter Parts or the mass average.
            List<Rigidbody> p = new List<Rigidbody>();
            foreach (BodyPart bp in c.GetComponentsInChildren<BodyPart>())
            {
                Rigidbody rb = bp.GetComponent<Rigidbody>();
                if (rb == null || bp.GetComponentInParent<Weapon>() != null) continue; // skip weapons
                p.Add(rb);
            }
            f.Parts = p.ToArray();

            f.Info   = c.GetComponent<CharacterInformation>();
            f.Health = c.GetComponent<HealthHandler>();
            f.Fight  = c.GetComponent<Fighting>();
            f.Block  = c.GetComponent<BlockHandler>();
            Head headC = c.GetComponentInChildren<Head>();
            // Head and Aim fall back to the controller's own transform, so HeadPos and AimDir have
            // something to read when no such child exists.
            f.Head = headC != null ? headC.transform : c.transform;
            AimTarget aimC = c.GetComponentInChildren<AimTarget>();
            f.Aim  = aimC != null ? aimC.transform : c.transform;
            Torso tC = c.GetComponentInChildren<Torso>();
            // Torso may stay null, which Alive reports as not alive; Pos and Vel read Torso
            // unchecked, so they need Alive to be true first.
            f.Torso = tC != null ? tC.GetComponent<Rigidbody>() : null;
            Hip hipC = c.GetComponentInChildren<Hip>();
            // Without a Hip, Hip shares the Torso body, which may itself be null.
            f.Hip   = hipC != null ? hipC.GetComponent<Rigidbody>() : f.Torso;
            f.Brain = c.GetComponent<BotBrain>();
            f.Stand  = c.GetComponent<Standing>() ?? c.GetComponentInChildren<Standing>();
            return f;
        }

        // A destroyed or deactivated controller, a dead character or a lost
        // torso all count as not alive.
        public bool Alive
        {
            get
            {
                // Unity's == null is also true for destroyed objects, so a torn-down controller or
                // info fails here.
                if (C == null || Info == null || Info.isDead) return false;
                if (!C.gameObject.activeInHierarchy) return false;
                if (Torso == null) return false;
                return true;
            }
        }
        private Vector3 lastHead;
        public Vector3 HeadPos
        {
            get { return Head == null ? lastHead : Head.position; }
        }
        // Remembers the head position so HeadPos still answers once the head
        // is gone.
        public void NoteHead()
        {
            // Only updates while the head exists, so this has to run regularly for the fallback to
            // stay recent.
            if (Head != null) lastHead = Head.position;
        }
        public Vector3 Pos { get { return Torso.position; } }
        public Vector3 Vel { get { return Torso.velocity; } }
        // Center-of-mass velocity, mass-weighted, cached for the frame.
        private int comFrame = -1;
        private Vector3 comVel;
        public Vector3 ComVel
        {
            get
            {
                // Time.frameCount makes repeat reads within one frame return the stored value.
                if (comFrame == Time.frameCount) return comVel;
                comFrame = Time.frameCount;
                Vector3 m = Vector3.zero;
                float mass = 0;
                // Mass-weighted average of part velocities, for example mass 1 at (2,0,0) and mass
                // 3 at rest gives (2,0,0)/4 = (0.5,0,0); destroyed parts are skipped.
                for (int i = 0; i < Parts.Length; i++)
                {
                    Rigidbody b = Parts[i];
                    if (b == null) continue;
                    m += b.velocity * b.mass;
                    mass += b.mass;
                }
                // With no live parts the total mass is 0, so this falls back to the torso velocity
                // instead of dividing by zero.
                comVel = mass > 0 ? m / mass : Vel;
                return comVel;
            }
        }

        // The character's Standing gravity value, 0 when there is no Standing.
        public float AirGravity { get { return Stand == null ? 0 : Stand.gravity; } }
        public Vector3 AimDir { get { return Aim.forward; } }
        public Weapon Weapon { get { return Fight.weapon; } }
        public bool HasGun
        {
            get { return Fight.weapon != null && Fight.weapon.isGun; }
        }
        public float Hp { get { return Health.health; } }
        // On the ground, or left it less than 0.15s ago.
        public bool Grounded { get { return Info.isGrounded || Info.sinceGrounded < 0.15f; } }
        public int Bullets
        {
            // 99 is returned when the field did not resolve.
            get { return bulletsField == null ? 99 : bulletsField(Fight); }
        }
        public int Slot { get { return C.playerID; } }
        public float HeadMult
        {
            get
            {
                // -1 marks the value as not yet read; the first read stores the head BodyPart's
                // multiplier, or 2 when the head has none, and it is never refreshed afterwards.
                if (headMult < 0)
                {
                    BodyPart head = Head.GetComponent<BodyPart>();
                    headMult = head != null ? head.multiplier : 2;
                }
                return headMult;
            }
        }
        private float headMult = -1;
    }
}
