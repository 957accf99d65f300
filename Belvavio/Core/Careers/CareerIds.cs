/*
 * String ids of the three careers, the same literals the catalog uses.
 */
namespace Belvavio.Core.Careers
{
    public static class CareerIds
    {
        public const string Harmonist="harmonist";
        public const string Bondcatcher="bondcatcher";
        public const string Nestkeeper="nestkeeper";
    }
}
