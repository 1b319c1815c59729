/*
 * Walks a new run from the menu: the Castle scene, then the Axe spec, then the Field within 60 s
 * with a first kill and the item draft, the level-1 class draft after the item pick, and level 2
 * after confirming a class card.
 */
using Xunit;

public class StartTests : HostTest
{
    [Fact]
    public void NewRunGoesThroughCharacterSelectIntoTheFieldWhereGobbosDieLevelsRiseAndDraftsAreOffered()
    {
        Assert.Contains("scene: Menu", Run("show"));
        Assert.Contains("scene: Castle", Run("click newRunButton", "show"));
        string field = Run("click SpecButton_Axe", "click readyButton", "wait 60", "show");
        Assert.Contains("scene: Field", field);
        Assert.Contains("GOBBOS KILLED: 1", field);
        Assert.Contains("ITEM DRAFT", field);
        Assert.Contains("CLASS DRAFT (LEVEL 1)", Run("click card1", "click ReplaceItem1Button", "wait 60", "show"));
        Assert.Contains("levelText: LEVEL 2", Run("click card1", "click confirmButton", "wait 1", "show"));
    }
}
