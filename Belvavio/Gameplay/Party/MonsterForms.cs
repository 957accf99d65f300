using System;
using System.Collections;
using UnityEngine;
using Belvavio.Core.Forms;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Party
{
    /// Evolve/Revert for a monster that wears two forms (Sprout → Bloom):
    /// grows energy from fighting; when charged, the Tamer (or the
    /// player's key) swaps in the stronger form (stats up, model bigger) and reverting is free.
    [RequireComponent(typeof(Combatant))]
    public class MonsterForms : MonoBehaviour
    {
        /// <summary>
        /// Initial cap handed to EvolveEnergy in Awake. Unlock can later raise both this and the
        /// energy's cap.
        /// </summary>
        [SerializeField] FormStage unlockedStage = FormStage.Bloom;
        [SerializeField] string sproutName = "Sprout";
        [SerializeField] string bloomName = "Bloom";
        [SerializeField] float bloomAttackMultiplier = 1.6f;
        [SerializeField] float energyPerHitDealt = 8f;
        [SerializeField] float energyPerHitTaken = 5f;
        [SerializeField] float popSeconds = 0.35f;
        [SerializeField] GameObject sproutVisual;
        [SerializeField] GameObject bloomVisual;

        [SerializeField, Tooltip("Off while the species has no Rookie model yet: it never evolves (its level and saved stage still grow)")]
        bool hasBloom = true;
        public bool HasBloom => hasBloom;
        [SerializeField, Tooltip("The Tamer's SP pool: evolving costs the Tamer SP")]
        SpPool tamerSp;
        [SerializeField] int evolveSpCost = 40;

        public event Action FormChanged;

        /// Fires whenever any monster evolves
        public static event Action<MonsterForms> AnyEvolved;

        EvolveEnergy energy;
        Combatant self;
        Coroutine pop;

        public EvolveEnergy Energy => energy;
        public FormStage Stage => energy.Stage;
        public string CurrentFormName => Stage == FormStage.Sprout ? sproutName : bloomName;
        public string NextFormName => bloomName; // the loop only swaps Sprout ↔ Bloom

        void Awake()
        {
            self = GetComponent<Combatant>();
            // Form state lives in EvolveEnergy. ApplyForm(false) syncs visuals and attack
            // multiplier without the pop.
            energy = new EvolveEnergy(unlockedStage);
            // Paired with the unsubscribe in OnDestroy.
            self.Damaged += OnDamaged;
            ApplyForm(false);
        }

        void OnDestroy()
        {
            if (self != null) self.Damaged -= OnDamaged;
        }

        /// A disabled member sheds its Bloom evolution: the form is an in-battle
        /// state, so the next fight starts it as a Sprout.
        void OnDisable()
        {
            if (energy != null && energy.Stage != FormStage.Sprout)
            {
                // Not animated: ApplyForm only starts the pop while isActiveAndEnabled, which is
                // false during OnDisable.
                energy.Revert(Time.timeAsDouble, voluntary: true);
                ApplyForm(false);
            }
        }

        void OnDamaged(Combatant source, int damage) => energy.Gain(energyPerHitTaken);

        public void NotifyHitDealt() => energy.Gain(energyPerHitDealt);

        /// Raises the highest stage this monster may reach
        public void Unlock(FormStage stage)
        {
            // Only ever raises the cap, never lowers it.
            if (stage > unlockedStage) unlockedStage = stage;
            if (energy != null) energy.Unlock(stage);
            FormChanged?.Invoke();
        }

        /// Whether `stage` is unlocked; stages above Sprout also need the Bloom model
        public bool IsUnlocked(FormStage stage)
            => stage <= FormStage.Sprout || hasBloom
            ? (energy != null ? energy.UnlockedStage : unlockedStage) >= stage : false;

        public int EvolveSpCost => evolveSpCost;

        /// A species without Tamer SP wiring evolves freely
        public bool TamerHasSpForEvolve
            => tamerSp == null || tamerSp.Has(evolveSpCost);

        /// Whether Evolve is available right now, SP aside
        public bool EnergyReady
            => hasBloom && !self.IsDead && energy.CanEvolve(FormStage.Bloom, Time.timeAsDouble);

        public bool CanEvolve => EnergyReady && TamerHasSpForEvolve;

        public float CooldownRemaining => (float)energy.CooldownRemaining(Time.timeAsDouble);

        public bool TryEvolve() => TryEvolve(false);

        /// `notify=true` = a player-facing input, so an
        /// SP shortfall speaks up instead of silently doing nothing
        public bool TryEvolve(bool notify)
        {
            // EnergyReady already covers a missing Bloom model and a dead monster.
            if (!EnergyReady) return false;
            // check first: being short must not drain the energy/cooldown either
            if (!TamerHasSpForEvolve)
            {
                if (notify)
                    GameMessages.Post(Loc.T(
                        $"SP ของ Tamer ไม่พอ (ต้องใช้ {evolveSpCost})",
                        $"Not enough Tamer SP (need {evolveSpCost})"));
                return false;
            }
            // The energy can still refuse. SP is spent only after it accepts, so a refusal costs
            // the Tamer nothing.
            if (!energy.TryEvolve(FormStage.Bloom, Time.timeAsDouble)) return false;
            // SP was checked above, so this spend is expected to go through.
            if (tamerSp != null) tamerSp.TrySpend(evolveSpCost);
            ApplyForm(true);
            AnyEvolved?.Invoke(this);
            return true;
        }

        /// Free at every stage of the cycle: the Sprout isn't a step back, just the
        /// other face of the same monster
        public void Revert()
        {
            // Already a Sprout: nothing changes and FormChanged does not fire.
            if (energy.Stage == FormStage.Sprout) return;
            energy.Revert(Time.timeAsDouble, voluntary: true);
            ApplyForm(true);
        }

        /// The toggle key: Sprout ↔ Bloom either direction
        public bool Toggle()
        {
            // Reverting always reports success. Evolving goes through TryEvolve with notify on,
            // since the toggle is a player input.
            if (Stage != FormStage.Sprout) { Revert(); return true; }
            return TryEvolve(true);
        }

        void Update()
        {
            // A true result from Tick means the stage changed without input, so the form re-syncs
            // with the pop.
            if (energy.Tick(Time.deltaTime, Time.timeAsDouble)) ApplyForm(true);
        }

        void ApplyForm(bool animate)
        {
            // Any stage at or above Bloom shows the Bloom model and multiplier.
            bool bloom = energy.Stage >= FormStage.Bloom;
            if (sproutVisual != null) sproutVisual.SetActive(!bloom);
            if (bloomVisual != null) bloomVisual.SetActive(bloom);
            self.AttackMultiplier = bloom ? bloomAttackMultiplier : 1f;
            var active = bloom ? bloomVisual : sproutVisual;
            // Hits are shown on whichever model is visible.
            if (active != null) self.SetHitVisual(active.transform);
            if (animate && active != null && isActiveAndEnabled)
            {
                // Stops an earlier pop so two coroutines never write the same scale.
                if (pop != null) StopCoroutine(pop);
                pop = StartCoroutine(Pop(active.transform));
            }
            FormChanged?.Invoke();
        }

        IEnumerator Pop(Transform t)
        {
            // Assumes the model's rest scale is one; the pop always ends at one.
            Vector3 baseScale = Vector3.one;
            // k runs 0→1 over popSeconds; the peak at k = 0.5 gives scale 1.35. A popSeconds of 0
            // makes the step infinite, so the loop ends after one frame.
            for (float k = 0; k < 1f; k += Time.deltaTime / popSeconds)
            {
                float s = 1f + Mathf.Sin(k * Mathf.PI) * 0.35f; // swells mid-change then settles
                t.localScale = baseScale * s;
                yield return null;
            }
            t.localScale = baseScale;
            pop = null;
        }
    }
}
