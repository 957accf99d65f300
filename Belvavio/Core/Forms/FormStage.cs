/*
 * Ordered form stages from Sprout to Ascended; Sprout is the default.
 */
namespace Belvavio.Core.Forms
{
    public enum FormStage { Sprout, Bloom, Apex, Resonance, Ascended }
}
