/*
 * Maps each FormStage to the name shown to players, falling back to the enum's own name for any
 * value without a case.
 */
namespace Belvavio.Core.Forms
{
    public static class FormStageNames
    {
        public static string Display(FormStage stage)
        {
            switch (stage)
            {
                case FormStage.Sprout: return "Baby";     // spec: Baby/Rookie/Champion/Ultimate/Mega
                case FormStage.Bloom: return "Rookie";
                case FormStage.Apex: return "Champion";
                case FormStage.Resonance: return "Ultimate";
                case FormStage.Ascended: return "Mega";
                // An undefined value, such as a cast integer, shows its number instead.
                default: return stage.ToString();
            }
        }
    }
}
