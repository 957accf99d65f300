using System;
using System.Collections.Generic;
using UnityEngine;
using Belvavio.Core.Combat;
using Belvavio.Core.Items;
using Belvavio.Core.Progression;

namespace Belvavio.Gameplay.Combat
{
    public class Combatant : MonoBehaviour
    {
        [SerializeField] string displayName = "Combatant";
        [SerializeField] Faction faction = Faction.Wild;
        [SerializeField] Belvavio.Core.Combat.Element element;
        [SerializeField, Min(1)] int maxHp = 100;
        [SerializeField, Min(0)] int attack = 20;
        [SerializeField, Min(0)] int defense = 10;

        int hp;
        Vector3 visualBaseScale = Vector3.one;

        [SerializeField, Tooltip("Mesh squashed when hit. Empty = child 'Visual/Body' or 'Body'.")]
        Transform hitVisual;

        float punchTimer;
        const float PunchSeconds = 0.18f;

        /// <summary>
        /// Every enabled combatant, in enable order. Enabling or disabling one while iterating this
        /// list changes it.
        /// </summary>
        public static IReadOnlyList<Combatant> All => Active;

        public string DisplayName => displayName;
        public Faction Faction => faction;
        public Element Element => element;
        public int MaxHp => maxHp;

        public int Attack => attack;
        public float AttackMultiplier { get; set; } = 1f;

        /// <summary>
        /// Attack with level + temporary + gear multipliers folded in.
        /// </summary>
        public int EffectiveAttack
        {
            get
            {
                // Example: attack 20 × 1.5 × gear 1.2 × status 1 = 36.
                return Mathf.RoundToInt(attack * AttackMultiplier * GearAttackMultiplier *
                                        (float)status.AttackMultiplier(Time.timeAsDouble));
            }
        }

        // GEAR bonuses (Gear/GearEffects). Kept separate from the temporary
        // AttackMultiplier / status so equipping after (or before) a fight
        // rebuilds one line instead of compounding into permanence the way a
        // geometric multiply would.
        public float GearAttackMultiplier { get; private set; } = 1f;
        public float GearDamageTakenMultiplier { get; private set; } = 1f;
        public float GearSpeedMultiplier { get; private set; } = 1f;
        public float AttackRateMultiplier { get; private set; } = 1f;
        public float CritChance { get; private set; }
        public float EvadeChance { get; private set; }

        float gearHp = 1f;
        readonly StatusSet status = new StatusSet();

        /// <summary>Rebuild the whole gear line: max-HP fraction, damage taken,
        /// evade, speed, attack, crit and attack rate. Already-lost hp is kept
        /// proportional so a bigger bar doesn't hand back free hp.</summary>
        public void SetGear(float maxHpMultiplier, float damageTaken, float evade, float speed,
                            float attack, float crit, float attackRate)
        {
            // The floors keep damage taken at 5% or more, and speed and attack rate at 10% or
            // more. Evade and crit are probabilities in 0..1.
            GearDamageTakenMultiplier = Mathf.Max(0.05f, damageTaken);
            EvadeChance = Mathf.Clamp01(evade);
            GearSpeedMultiplier = Mathf.Max(0.1f, speed);
            GearAttackMultiplier = Mathf.Max(0f, attack);
            CritChance = Mathf.Clamp01(crit);
            AttackRateMultiplier = Mathf.Max(0.1f, attackRate);
            SetGearMaxHp(maxHpMultiplier);
        }

        /// <summary>
        /// Neutral values: every multiplier is 1, with no evade and no crit.
        /// </summary>
        public void ClearGear() => SetGear(1f, 1f, 0f, 1f, 1f, 0f, 1f);

        void SetGearMaxHp(float multiplier)
        {
            multiplier = Mathf.Max(0.1f, multiplier);
            // An unchanged multiplier returns early, so repeated SetGear calls don't re-round hp.
            if (Mathf.Abs(multiplier - gearHp) < 0.0001f) return;

            // Base stats are captured once, so max hp is rebuilt from the original value rather
            // than compounding.
            CaptureBaseStats();
            float fill = maxHp > 0 ? (float)hp / maxHp : 1f;
            gearHp = multiplier;
            maxHp = Mathf.Max(1,
                Mathf.RoundToInt(baseMaxHp * LevelRules.StatMultiplier(Level) * gearHp));
            // Example, with a level factor of 1: 50/100 hp under a 1.5 multiplier becomes 75/150.
            // A living combatant keeps at least 1 hp; a dead one stays at 0.
            if (hp > 0) hp = Mathf.Clamp(Mathf.RoundToInt(maxHp * fill), 1, maxHp);
        }

        public int Defense => defense;

        public int Hp => hp;
        public float Hp01 => maxHp <= 0 ? 0f : (float)hp / maxHp;
        public bool IsDead => hp <= 0;

        public bool IsTargetable => !IsDead && !IsExhausted && isActiveAndEnabled;

        /// <summary>Collapsed at 1 hp during a rest window: not targetable,
        /// takes no damage and doesn't act.</summary>
        public bool IsExhausted { get; set; }

        /// <summary>While true, incoming damage is ignored.</summary>
        public bool Invulnerable { get; set; }

        /// <summary>A combatant's next lethal hit is routed here instead of
        /// killing it; return true to survive (set to 1 hp).</summary>
        public System.Func<Combatant, bool> DeathIntercept { get; set; }

        public void ApplyStatus(StatusPreset preset)
        {
            if (IsDead) return;
            status.Apply(preset, Time.timeAsDouble);
            AnyStatusApplied?.Invoke(this, preset.Kind);
        }

        public static event Action<Combatant, Belvavio.Core.Combat.StatusKind> AnyStatusApplied;

        /// <summary>Cleanse: drop every active condition.</summary>
        public void ClearStatus() => status.Clear();

        public bool HasStatus(StatusKind kind) => status.Has(kind, Time.timeAsDouble);

        public float StatusRemaining(StatusKind kind) => (float)status.Remaining(kind, Time.timeAsDouble);

        /// <summary>Whether any condition is currently active.</summary>
        public bool HasAnyStatus => status.Count > 0;

        /// <summary>Incoming-damage multiplier from conditions right now.</summary>
        public float DamageTakenMultiplier =>
            (float)status.DamageTakenMultiplier(Time.timeAsDouble);

        /// <summary>Movement-speed multiplier right now (conditions and gear).</summary>
        public float SpeedMultiplier =>
            (float)status.SpeedMultiplier(Time.timeAsDouble) * GearSpeedMultiplier;

        /// <summary>True while the damage of a critical TakeHit is being applied.</summary>
        public static bool LastHitCritical { get; private set; }
        public int Level { get; private set; } = 1;
        public static event Action<Combatant, Combatant> AnyEvaded;
        public event Action<Combatant, int> Damaged;
        public event Action<Combatant> Died;

        public static event Action<Combatant> AnyDied;
        public static event Action<Combatant, Combatant, int> AnyDamaged;
        public static event Action<Combatant, int> AnyHealed;

        void Awake()
        {
            CaptureBaseStats();
            hp = maxHp;

            if (hitVisual == null) hitVisual = transform.Find("Visual/Body");
            if (hitVisual == null) hitVisual = transform.Find("Body");
            if (hitVisual != null) visualBaseScale = hitVisual.localScale;
        }

        void OnEnable() => Active.Add(this);

        void OnDisable()
        {
            Active.Remove(this);
            Invulnerable = false;      // a disabled object could otherwise stay immune forever
            status.Clear();            // conditions don't outlive the fight
            // Clears the squash, so a re-enabled body starts at its base scale.
            punchTimer = 0f;
            if (hitVisual != null) hitVisual.localScale = visualBaseScale;
        }

        static readonly List<Combatant> Active = new List<Combatant>(64);

        /// <returns>Damage applied - 0 if evaded, blocked or already dead.</returns>
        public int TakeHit(Combatant source, float power)
        {
            // A null source deals nothing.
            if (IsDead || source == null) return 0;

            // Exhausted or invulnerable targets can't evade. ApplyDamage ignores their damage
            // anyway, so no evade event is raised for them.
            if (EvadeChance > 0f && !IsExhausted && !Invulnerable &&
                UnityEngine.Random.value < EvadeChance)
            {
                AnyEvaded?.Invoke(this, source);
                return 0;
            }

            bool crit = source.CritChance > 0f &&
                        UnityEngine.Random.value < source.CritChance;
            // Evade, crit and variance each draw their own Random.value, in that order.
            int dmg = DamageMath.Compute(source.EffectiveAttack, defense, power,
                                         crit ? GearRules.CritDamage : 1.0, UnityEngine.Random.value);
            // A hit that deals anything still deals at least 1 after multipliers: 10 × 0.05 = 0.5
            // becomes 1. Zero stays zero.
            if (dmg > 0)
                dmg = Mathf.Max(1, Mathf.RoundToInt(dmg * DamageTakenMultiplier * GearDamageTakenMultiplier));

            // Static, and set only for the duration of ApplyDamage so Damaged/AnyDamaged listeners
            // can read it. The finally clears it even if a listener throws.
            LastHitCritical = crit;   // read by the feedback listener, then reset
            try { return ApplyDamage(source, dmg); }
            finally { LastHitCritical = false; }
        }

        /// <summary>
        /// Fixed damage straight into hp - skips evasion, variance and crits.
        /// Dies exactly like a normal hit.
        /// </summary>
        public int ApplyDamage(Combatant source, int damage)
        {
            if (IsDead || IsExhausted || Invulnerable || damage <= 0) return 0;
            // The intercept is asked only on a lethal hit. If it returns true, hp becomes 1 and
            // the reported damage is hp−1 (30 hp taking 50 reports 29). There is no punch and no
            // Died.
            if (hp - damage <= 0 && DeathIntercept != null && DeathIntercept(this))
            {
                // A death hook chose to keep this combatant alive: hold them at 1
                // instead of killing outright.
                damage = hp - 1;
                hp = 1;
                Damaged?.Invoke(source, damage);
                AnyDamaged?.Invoke(this, source, damage);
                return damage;
            }
            hp = Mathf.Max(0, hp - damage);
            punchTimer = PunchSeconds;     // trigger to swell and return
            Damaged?.Invoke(source, damage);
            AnyDamaged?.Invoke(this, source, damage);
            // Died/AnyDied fire after the damage events, so listeners see the killing blow first.
            if (hp == 0)
            {
                status.Clear();             // a dead thing doesn't burn
                Died?.Invoke(this);
                AnyDied?.Invoke(this);
            }
            return damage;
        }

        public void ApplyLevel(int newLevel)
        {
            // Captured before scaling, so levels always multiply the original stats, never
            // already-levelled ones.
            CaptureBaseStats();
            Level = Mathf.Max(1, newLevel);
            float mult = LevelRules.StatMultiplier(Level);
            float fill = maxHp > 0 ? (float)hp / maxHp : 1f;   // keep current bar proportion

            // Gear scales max hp only; attack and defense take the level factor alone. With a
            // factor of 1.2, max 100 becomes 120 and 50 hp becomes 60.
            maxHp = Mathf.Max(1, Mathf.RoundToInt(baseMaxHp * mult * gearHp));
            attack = Mathf.RoundToInt(baseAttack * mult);
            defense = Mathf.RoundToInt(baseDefense * mult);

            if (hp > 0) hp = Mathf.Clamp(Mathf.RoundToInt(maxHp * fill), 1, maxHp);
        }

        void CaptureBaseStats()
        {
            // Whichever of Awake, SetGear or ApplyLevel runs first records the base.
            if (baseCaptured) return;
            baseMaxHp = maxHp;
            baseAttack = attack;
            baseDefense = defense;
            baseCaptured = true;
        }

        int baseMaxHp;
        int baseAttack;
        int baseDefense;
        bool baseCaptured;

        /// <summary>
        /// There is no IsDead check and no AnyHealed, so this also refills a combatant at 0 hp.
        /// </summary>
        public void HealFull() => hp = maxHp;

        /// <summary>Ticking regeneration - like Heal but skipped while exhausted
        /// and without raising AnyHealed.</summary>
        public int Regen(int amount)
        {
            if (IsDead || IsExhausted || amount <= 0) return 0;
            int before = hp;
            hp = Mathf.Min(maxHp, hp + amount);
            return hp - before;
        }

        /// <summary>Doom: kill outright - knockout + normal Died event so
        /// cleanup (companion collapse, arena notify) runs as usual.</summary>
        public void Kill()
        {
            if (IsDead) return;
            IsExhausted = false;     // a collapse-recovery mustn't pre-empt the kill
            // Bypasses Invulnerable and DeathIntercept, and raises no Damaged event.
            hp = 0;
            status.Clear();
            Died?.Invoke(this);
            AnyDied?.Invoke(this);
        }

        /// <summary>Restore hp (items/rest). Returns the amount actually healed.</summary>
        public int Heal(int amount)
        {
            // Unlike Regen, this also heals while exhausted. AnyHealed fires only when something
            // was actually gained.
            if (IsDead || amount <= 0) return 0;
            int before = hp;
            hp = Mathf.Min(maxHp, hp + amount);
            int gained = hp - before;
            if (gained > 0) AnyHealed?.Invoke(this, gained);
            return gained;
        }

        /// <summary>
        /// Retarget the hit squash to a live visual (used after a level-forme
        /// swap), so hits keep squashing the new mesh.
        /// </summary>
        public void SetHitVisual(Transform visual)
        {
            if (hitVisual != null) hitVisual.localScale = visualBaseScale;   // restore the old one
            punchTimer = 0f;
            hitVisual = visual;
            if (hitVisual != null) visualBaseScale = hitVisual.localScale;
        }

        /// <summary>
        /// Any differing faction counts as an enemy.
        /// </summary>
        public bool IsEnemyOf(Combatant other) => other != null && other.faction != faction;

        public static Combatant FindNearestEnemy(Vector3 from, Faction faction, float radius)
        {
            Combatant best = null;
            // Distances are compared squared, so radius 10 means distance² ≤ 100. An equal
            // distance replaces the current best, so ties go to the later entry in Active.
            float bestDist = radius * radius;
            for (int i = 0; i < Active.Count; i++)
            {
                Combatant c = Active[i];
                // Enabled state isn't rechecked, because only enabled combatants are in Active.
                if (c.faction == faction || c.IsDead || c.IsExhausted) continue;
                float d = (c.transform.position - from).sqrMagnitude;
                if (d > bestDist) continue;
                bestDist = d;
                best = c;
            }
            return best;
        }

        void Update()
        {
            // Lazy expiry: StatusSet.Has/DamageTakenMultiplier already treat
            // lapsed conditions as gone, so cost here is just the container
            // clear once everything has lapsed.
            if (status.Count > 0) status.Prune(Time.timeAsDouble);

            if (punchTimer <= 0f || hitVisual == null) return;
            punchTimer -= Time.deltaTime;
            // Squash/restore: 0 → peak → 0, volume-preserving-ish so the body
            // swells and collapses back rather than shrinking away.
            float t = Mathf.Sin(Mathf.Clamp01(punchTimer / PunchSeconds) * Mathf.PI) * 0.22f;
            // The peak comes at half the timer (0.09 s): t = 0.22, so X/Z scale by 1.22 and Y by
            // 0.78.
            hitVisual.localScale = new Vector3(
                visualBaseScale.x * (1f + t),
                visualBaseScale.y * (1f - t),
                visualBaseScale.z * (1f + t));
            // Snaps to the exact base scale, so float leftovers don't accumulate.
            if (punchTimer <= 0f) hitVisual.localScale = visualBaseScale;
        }
    }
}
