/*
 * Which side a combatant is on: the player or wild.
 */
namespace Belvavio.Core.Combat
{
    public enum Faction { Player, Wild }
}
