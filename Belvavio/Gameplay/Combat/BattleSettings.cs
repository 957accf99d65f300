/*
 * Holds the shared battle auto mode and the near-exhaustion switch as static state. Setting Mode
 * raises ModeChanged only when the value really changes, and Cycle moves the mode forward through
 * the setter.
 */
using System;
using UnityEngine;

namespace Belvavio.Gameplay.Combat
{
    public static class BattleSettings
    {
        static AutoMode mode = AutoMode.SemiAuto;

        public static event Action<AutoMode> ModeChanged;

        public static AutoMode Mode
        {
            get => mode;
            set
            {
                if (mode == value) return;
                mode = value;
                ModeChanged?.Invoke(mode);
            }
        }

        public static AutoMode Cycle()
        {
            // Wraps modulo 3, so the enum value 2 steps back to 0, and listeners still get
            // ModeChanged.
            Mode = (AutoMode)(((int)mode + 1) % 3);
            return mode;
        }

        public static string Label(AutoMode m)
        {
            switch (m)
            {
                case AutoMode.Manual:   return "MANUAL";
                case AutoMode.FullAuto: return "FULL AUTO";
                // Any other value, SemiAuto included, falls back to "SEMI".
                default:                return "SEMI";
            }
        }

        public static bool NearExhaustionEnabled = true;
    }
}
