/*
 * Elemental types for combat, with None as the default value.
 */
namespace Belvavio.Core.Combat
{
    public enum Element { None, Fire, Water, Wind, Earth, Ice, Lightning, Flora, Light, Shadow, Aether }
}
