/*
 * Keeps twelve party slots of member ids with fainted flags, one active slot (-1 when none) and a
 * swap cooldown measured on the caller's clock. Player swaps go through TrySwap and start the
 * cooldown, while SummonFirstAvailable and FaintActive choose the active slot without checking or
 * starting it. Those three change the active slot through SetActive, which raises
 * Swapped(previous, new). SetMember and MarkFainted can clear the active slot to -1 without
 * raising it.
 */
using System;

namespace Belvavio.Core.Party
{
    /// <summary>12-slot party — มี active ได้ 1 ตัวเสมอ (ถ้ามีอย่างน้อย 1 ตัว)
    /// สลับมีคูลดาวน์ + ตัวที่สลบแล้วสลับกลับไม่ได้</summary>
    public sealed class PartyRoster
    {
        public const int MaxSlots = 12;
        public event Action<int, int> Swapped;

        /// <summary>
        /// Indexed by slot alongside fainted; a null or empty id marks an empty slot.
        /// </summary>
        private readonly string[] memberIds = new string[MaxSlots];
        private readonly bool[] fainted = new bool[MaxSlots];
        /// <summary>
        /// Negative infinity lets the very first TrySwap pass the cooldown check.
        /// </summary>
        private double nextSwapAllowedAt = double.NegativeInfinity;

        public int ActiveIndex { get; private set; } = -1;
        public double SwapCooldownSeconds { get; }

        public PartyRoster(double swapCooldownSeconds = 2d)
        {
            if (swapCooldownSeconds < 0d) throw new ArgumentOutOfRangeException(nameof(swapCooldownSeconds));
            SwapCooldownSeconds = swapCooldownSeconds;
        }

        public string GetMemberId(int index) => IsValidIndex(index) ? memberIds[index] : null;
        public bool IsOccupied(int index) => IsValidIndex(index) && !string.IsNullOrEmpty(memberIds[index]);
        public bool IsFainted(int index) => IsValidIndex(index) && fainted[index];
        public bool CanFight(int index) => IsOccupied(index) && !fainted[index];
        /// <summary>
        /// With a 2 s cooldown, a swap at now=10 and a query at 11.5 gives 0.5; the result is never
        /// negative.
        /// </summary>
        public double CooldownRemaining(double now) => Math.Max(0d, nextSwapAllowedAt - now);

        public void SetMember(int index, string memberId)
        {
            if (!IsValidIndex(index)) throw new ArgumentOutOfRangeException(nameof(index));
            memberIds[index] = memberId;
            // Putting a member in a slot clears any faint left by the previous occupant.
            fainted[index] = false;
            if (index == ActiveIndex && string.IsNullOrEmpty(memberId)) ActiveIndex = -1;
        }

        public bool SummonFirstAvailable()
        {
            for (int i = 0; i < MaxSlots; i++)
            {
                if (!CanFight(i)) continue;
                SetActive(i);
                return true;
            }

            return false;
        }

        public bool TrySwap(int index, double now)
        {
            if (index == ActiveIndex || !CanFight(index)) return false;
            if (now < nextSwapAllowedAt) return false;
            SetActive(index);
            nextSwapAllowedAt = now + SwapCooldownSeconds;
            return true;
        }

        /// active สลบ → mark แล้วหาตัวถัดไปให้อัตโนมัติ (ไม่ติดคูลดาวน์)
        public bool FaintActive()
        {
            if (ActiveIndex < 0) return false;
            fainted[ActiveIndex] = true;
            // Searches the other slots in wrap-around order, e.g. from active 10: 11, 0, 1 … 9, so
            // the slot that just fainted is not revisited.
            for (int offset = 1; offset < MaxSlots; offset++)
            {
                int i = (ActiveIndex + offset) % MaxSlots;
                if (!CanFight(i)) continue;
                SetActive(i);
                return true;
            }

            // When no slot can fight, the party is left with no active member and listeners still
            // get Swapped(prev, -1).
            int prev = ActiveIndex;
            ActiveIndex = -1;
            Swapped?.Invoke(prev, -1);
            return false;
        }

        /// สลบ: ไม่เปลี่ยน active ให้อัตโนมัติ (ผู้เล่นต้อง summon เอง + bypass คูลดาวน์)
        public void MarkFainted(int index)
        {
            if (!IsOccupied(index)) return;
            fainted[index] = true;
            if (index == ActiveIndex) ActiveIndex = -1;
        }

        public void Revive(int index)
        {
            // Only clears the flag; a revived member becomes active only through a later summon or
            // swap.
            if (IsValidIndex(index)) fainted[index] = false;
        }

        private void SetActive(int index)
        {
            int prev = ActiveIndex;
            ActiveIndex = index;
            Swapped?.Invoke(prev, index);
        }

        private static bool IsValidIndex(int index) => index >= 0 && index < MaxSlots;
    }

}
