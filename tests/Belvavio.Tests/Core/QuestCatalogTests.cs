/*
 * Checks the static quest catalog and its reward text. The first test walks every quest: ids must
 * be unique, Get must return the same instance, each prerequisite must resolve, and visit and talk
 * objectives must carry a parameter. The second test fixes the English reward layout.
 */
using System.Collections.Generic;
using Belvavio.Core.Quests;
using Xunit;

namespace Belvavio.Tests.Core;

public class QuestCatalogTests
{
    [Fact]
    public void Catalog_HasThirtyUniqueIdsAndResolvablePrereqs()
    {
        Assert.Equal(30, QuestCatalog.All.Count);
        var ids = new HashSet<string>();
        foreach (var q in QuestCatalog.All)
        {
            Assert.True(ids.Add(q.id), "duplicate id " + q.id);
            Assert.Same(q, QuestCatalog.Get(q.id));
            if (q.prereq != "") Assert.NotNull(QuestCatalog.Get(q.prereq));
            if (q.obj == "visit" || q.obj == "talk") Assert.NotEqual("", q.param);
        }
        Assert.Null(QuestCatalog.Get(null));
    }

    [Fact]
    public void RewardText_JoinsGoldExpAndItem()
    {
        var before = Loc.Current;
        Loc.Set(Language.English);
        try
        {
            // Parts are joined by two spaces, a middle dot and two spaces. A zero part is left
            // out, and a count is shown only when it is above 1.
            Assert.Equal("300 coins  ·  120 EXP  ·  Bond Tonic x3", QuestCatalog.RewardText(QuestCatalog.Get("s04")));
            Assert.Equal("200 coins  ·  80 EXP", QuestCatalog.RewardText(QuestCatalog.Get("s06")));
            Assert.Equal("Incubator Warmth", QuestCatalog.RewardText(new QuestDef { itemId = "incubator_warmth", itemCount = 1 }));
        }
        finally { Loc.Set(before); }
    }
}
