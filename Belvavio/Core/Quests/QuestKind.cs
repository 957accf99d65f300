/*
 * Quest kinds: Story, Daily, Npc and Achievement; Story is the default.
 */
namespace Belvavio.Core.Quests
{
    public enum QuestKind { Story, Daily, Npc, Achievement }
}
