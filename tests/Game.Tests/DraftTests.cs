/*
 * Drives whole runs through text commands given to Run (key presses, clicks on named UI objects,
 * waits and a dump of the shown UI). It checks the level-up and loot gobbo drafts: which draft
 * kind each level opens, the frozen time scale while one is open, how many skips remain, and how
 * the two item slot buttons place, upgrade or replace items. The helpers at the end read the
 * active cards and slot buttons straight from the UpgradeUI hierarchy, and chain the commands that
 * finish a level or take an item.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DraftTests : HostTest
{
    static GameManager Game => Find<GameManager>();
    static PlayerController Player => Find<PlayerController>();
    static UpgradeUI Ui => Find<UpgradeUI>();

    [Fact]
    public void LevelUpsDraftTheSpellThenClassUpgradesMutatorsEveryFifthSystemsWithTwoSkipsAndUpgradesFromEleven()
    {
        StartRun();
        Run("press h", "press a", "press x", "press q", "click card1", "click ReplaceItem1Button"); // Q also kills the starting loot gobbo

        string spell = Run("show");
        // The level 1 draft offers the spell. Time stays frozen at scale 0 until the pick is
        // confirmed; then the level advances to 2 and time runs again.
        Assert.Contains("CLASS DRAFT (LEVEL 1)</color>\nCHOOSE A SPELL", spell);
        Assert.Contains("titleText: Whirlwind", spell);
        Assert.Equal(0f, Time.timeScale);
        Run("click card1", "click confirmButton");
        Assert.Equal(PlayerController.ActiveSpellId.Whirlwind, Player.ActiveSpell);
        Assert.Equal(2, Game.CurrentLevel);
        Assert.Equal(1f, Time.timeScale);

        for (int level = 2; level <= 4; level++)
            Assert.Contains($"CLASS DRAFT (LEVEL {level})</color>\nCHOOSE AN UPGRADE", CompleteLevelTakingCard1());
        // Levels 2 to 4 each give one upgrade, and sorting makes the check independent of which
        // category came from which level.
        Assert.Equal(new[] { UpgradeCategory.PassiveUpgrade, UpgradeCategory.ResourceUpgrade, UpgradeCategory.SpellUpgrade },
            Player.AppliedUpgrades.Select(u => u.category).OrderBy(c => c));
        Assert.Contains("MUTATOR DRAFT (LEVEL 5)", CompleteLevelTakingCard1());
        Assert.Equal(UpgradeCategory.Mutator, Player.AppliedUpgrades.Last().category);

        string system6 = Run("press q", "show");
        Assert.Contains("SYSTEM DRAFT (LEVEL 6)", system6);
        Assert.Contains("skipButtonText: SKIP DRAFT (2 LEFT)", system6);
        // Skipping level 6 leaves one skip, and skipping level 7 uses the last.
        Assert.Contains("skipButtonText: SKIP DRAFT (1 LEFT)", Run("click skipButton", "press q", "show"));
        Run("click skipButton");
        Assert.Equal(8, Game.CurrentLevel);
        // The count staying at 4 (three upgrades plus the level 5 mutator) shows that a skip adds
        // nothing.
        Assert.Equal(4, Player.AppliedUpgrades.Count);
        string system8 = Run("press q", "show");
        Assert.Contains("SYSTEM DRAFT (LEVEL 8)", system8);
        // With the skips used up, the level 8 draft shows no skip text and must be taken.
        Assert.DoesNotContain("SKIP DRAFT", system8);
        Run("click card1", "click confirmButton");
        Assert.Equal(UpgradeCategory.RogueliteUpgrade, Player.AppliedUpgrades.Last().category);
        Assert.Contains("SYSTEM DRAFT (LEVEL 9)", CompleteLevelTakingCard1());
        Assert.Contains("MUTATOR DRAFT (LEVEL 10)", CompleteLevelTakingCard1());

        Assert.Contains("ITEM DRAFT", Run("press q", "show")); // the loot gobbo of level 10 dies first
        TakeNewItem("ReplaceItem2Button");
        Assert.Contains("UPGRADE DRAFT (LEVEL 11)", Run("show"));
        Assert.Equal(4, CardTitles().Count);
        Run("click card1", "click confirmButton");
        Assert.Equal(12, Game.CurrentLevel);
        Assert.Equal(UpgradeCategory.RogueliteUpgrade, Player.AppliedUpgrades.Last().category);
        // Eight is the four from before plus levels 8, 9, 10 and 11; the item taken before level
        // 11 is not in this list.
        Assert.Equal(8, Player.AppliedUpgrades.Count);
    }

    [Fact]
    public void LootGobboItemDraftsFillTheSlotsAllowSkipOnlyWhenBothAreFullAndReplaceAfterTheWarning()
    {
        StartRun();
        // Waits up to 30 steps for auto mode to open the draft, stopping as soon as it opens.
        for (int i = 0; i < 30 && !Ui.IsDraftActive; i++) Run("wait 1"); // auto mode kills the starting loot gobbo
        string first = Run("show");
        Assert.Contains("ITEM DRAFT</color>\nCHOOSE AN ITEM", first);
        Assert.Contains("skipButtonText: SKIP", first);
        // With a slot free the skip button is shown but cannot be clicked, so Run reports the
        // failed click.
        Assert.Contains("no active, interactable button named 'skipButton'", Run("click skipButton"));
        Assert.Equal(TakeNewItem("ReplaceItem1Button"), Player.GetHeldItemDisplayName(0));
        Assert.False(Player.HasHeldItem2);
        Assert.Equal(1f, Time.timeScale);
        UpgradeId item1 = Player.GetItemIdInSlot(0);

        Run("press h", "press a", "press x");
        CompleteLevelsUntil(11);
        Assert.Contains("CHOOSE AN ITEM", Run("press q", "show"));
        Assert.Contains("no active, interactable button named 'skipButton'", Run("click skipButton"));
        Assert.Equal(TakeNewItem("ReplaceItem2Button"), Player.GetHeldItemDisplayName(1));
        UpgradeId item2 = Player.GetItemIdInSlot(1);
        // The second item goes to slot 2, and slot 1 keeps the first item.
        Assert.Equal(item1, Player.GetItemIdInSlot(0));

        Run("click card1", "click confirmButton"); // the level-11 upgrade draft
        CompleteLevelsUntil(21);
        // At level 21 both slots are full, so skipping becomes possible.
        Assert.Contains("REPLACE, UPGRADE OR SKIP", Run("press q", "show"));
        Assert.True(Ui.transform.Find("skipButton").GetComponent<Button>().interactable);
        string item3 = ClickNewItem();
        string lost = Player.GetHeldItemDisplayName(0).ToUpper();
        // Replacing a held item first shows a warning that names, in capitals, the item to be
        // lost.
        Assert.Contains($"Your {lost} will be lost permanently.", Run("click ReplaceItem1Button", "show"));
        Run("click replaceItemNoButton");
        // Answering no keeps both items and leaves the draft open for another choice.
        Assert.Equal(new[] { item1, item2 }, new[] { Player.GetItemIdInSlot(0), Player.GetItemIdInSlot(1) });
        Assert.True(Ui.IsDraftActive);
        Run("click ReplaceItem1Button", "click replaceItemYesButton");
        Assert.Equal(item3, Player.GetHeldItemDisplayName(0));
        Assert.Equal(item2, Player.GetItemIdInSlot(1));
        Assert.Contains("UPGRADE DRAFT (LEVEL 21)", Run("show")); // the level's own draft follows
    }

    [Fact]
    public void FromLevelHundredAnInsaneRunDraftsAMutatorAtEveryLevel()
    {
        StartRun();
        // Jumping to level 100 and skipping it reaches the level 100 draft directly, and the
        // mutator draft repeats at 101.
        Game.StartLevel(100);
        Game.SkipLevel();
        Run("wait 0.1", "click card1", "click ReplaceItem1Button"); // the skip kills the starting loot gobbo
        Assert.Contains("MUTATOR DRAFT (LEVEL 100)", Run("show"));
        Run("click card1", "click confirmButton");
        Assert.Equal(101, Game.CurrentLevel);
        Game.SkipLevel();
        Assert.Contains("MUTATOR DRAFT (LEVEL 101)", Run("wait 0.1", "show"));
    }

    [Fact]
    public void SystemDraftsOfferOnlyGatesNotYetTakenAndLaterUpgradeDraftsOfferNoGates()
    {
        var gateIds = new[]
        {
            UpgradeId.Roguelite_SecondaryAttack, UpgradeId.Roguelite_LesserAttack, UpgradeId.Roguelite_CastleAttack, UpgradeId.Roguelite_CastleCripple,
            UpgradeId.Roguelite_CastleLaser, UpgradeId.Roguelite_CastleBomb, UpgradeId.Roguelite_TreeGate, UpgradeId.Roguelite_PetCount,
            UpgradeId.Roguelite_Immolate, UpgradeId.Roguelite_Barricade,
        };
        // Collects the titles of the ten gate upgrades as GetRogueliteOptions lists them for Axe,
        // used to tell gates apart from other cards.
        List<string> gates = UpgradeDatabase.GetRogueliteOptions("Axe", UpgradeId.None).Where(o => gateIds.Contains(o.id)).Select(o => o.title).ToList();
        StartRun();
        Game.StartLevel(6);
        Game.SkipLevel();
        Run("wait 0.1", "click card1", "click ReplaceItem1Button");
        var taken = new List<string>();
        for (int level = 6; level <= 9; level++)
        {
            Assert.Contains($"SYSTEM DRAFT (LEVEL {level})", Run("show"));
            List<string> offered = CardTitles();
            Assert.Equal(4, offered.Count);
            Assert.All(offered, title => Assert.Contains(title, gates));
            // No offered title may repeat one already taken, so each of levels 6 to 9 must still
            // have four untaken gates to offer.
            Assert.Empty(offered.Intersect(taken));
            taken.Add(offered[0]);
            Run("click card1", "click confirmButton");
            // SkipLevel ends the level, and the short wait lets the next draft open.
            Game.SkipLevel();
            Run("wait 0.1");
        }
        Run("click card1", "click confirmButton"); // the level-10 mutator
        Game.SkipLevel();
        Assert.Contains("UPGRADE DRAFT (LEVEL 11)", Run("wait 0.1", "show"));
        Assert.Equal(4, CardTitles().Count);
        // Card titles may carry a level suffix, so only the part before the Lv. suffix is compared
        // with the gate titles.
        Assert.All(CardTitles(), title => Assert.DoesNotContain(title.Split(" (Lv.")[0], gates));
    }

    [Fact]
    public void ItemSlotButtonsPutANewItemInAFreeSlotAndUpgradeOnlyTheSlotThatHoldsItAfterTheLevelTwoWarning()
    {
        StartRun();
        Player.ApplyHeldItem(Item(UpgradeId.Item_Chain));
        var picked = new List<(UpgradeId, int)>();
        // ShowItemChoices is called directly here, so the freeze a real draft sets is made by
        // hand.
        Time.timeScale = 0f; // as the game freezes it for every draft
        Ui.ShowItemChoices(10, new List<UpgradeOption> { Item(UpgradeId.Item_Crit), Item(UpgradeId.Item_Chain) }, option =>
        {
            picked.Add((option.id, Ui.ReplaceSlot));
            Player.ApplyHeldItem(option, Ui.ReplaceSlot);
        }, false);

        // Before a card is chosen, neither slot button can be used.
        Assert.Equal(new[] { ("Slot 1: Chain (Lv.1)", false), ("Pick in slot 2", false) }, SlotButtons());
        Run("click card1");
        // Crit is not held, so only the free slot 2 can take it.
        Assert.Equal(new[] { ("Slot 1: Chain (Lv.1)", false), ("Pick in slot 2", true) }, SlotButtons());
        Run("click card2");
        // Chain is already in slot 1, so slot 1 turns into its upgrade button and slot 2 is
        // disabled.
        Assert.Equal(new[] { ("Upgrade: Chain", true), ("Pick in slot 2", false) }, SlotButtons());
        Assert.Contains("While you hold a level 2 item, you will not roll any other level 2 items.", Run("click ReplaceItem1Button", "show"));
        // The warning holds the choice back: the callback runs only after Yes and then receives
        // slot index 0.
        Assert.Empty(picked);
        Run("click replaceItemYesButton");
        Assert.Equal(new[] { (UpgradeId.Item_Chain, 0) }, picked);
        Assert.Equal(new[] { "Chain (Lv.2)", "None" }, HeldItems());
        Assert.False(Ui.IsDraftActive);
    }

    [Fact]
    public void WithBothSlotsFullTheItemDraftCanBeSkippedAndBothItemsStay()
    {
        StartRun();
        Player.ApplyHeldItem(Item(UpgradeId.Item_Chain), 0);
        Player.ApplyHeldItem(Item(UpgradeId.Item_Crit), 1);
        Game.SkipLevel(); // kills the starting loot gobbo
        // With both slots full the item draft offers a skip, and skipping it moves on to the level
        // 1 class draft.
        Assert.Contains("ITEM DRAFT</color>\nREPLACE, UPGRADE OR SKIP", Run("wait 0.1", "show"));
        Assert.Contains("CLASS DRAFT (LEVEL 1)", Run("click skipButton", "show"));
        Assert.Equal(new[] { "Chain (Lv.1)", "Crit (Lv.1)" }, HeldItems());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AutoSkipAtLevelTwoPassesOverTheItemDraftOnlyWhenBothSlotsAreFull(bool bothFull)
    {
        StartRun();
        // Turns on auto skip for item drafts from the pause menu.
        Run("click menuButton", "click autoSkipItemToggleButton", "click resumeButton");
        Player.ApplyHeldItem(Item(UpgradeId.Item_Chain));
        Player.ApplyHeldItem(Item(UpgradeId.Item_Chain));
        if (bothFull) Player.ApplyHeldItem(Item(UpgradeId.Item_Crit), 1);
        Game.SkipLevel(); // kills the starting loot gobbo
        string next = Run("wait 0.1", "show");
        // Exactly one of the two drafts opens: the item draft while a slot is free, or the class
        // draft once auto skip passes over the item draft.
        Assert.Equal(!bothFull, next.Contains("ITEM DRAFT"));
        Assert.Equal(bothFull, next.Contains("CLASS DRAFT (LEVEL 1)"));
    }

    static UpgradeOption Item(UpgradeId id) => UpgradeDatabase.GetItemOption(id, "Axe", UpgradeId.None);

    static string[] HeldItems() => new[] { Player.GetHeldItemDisplayName(0), Player.GetHeldItemDisplayName(1) };

    static List<string> CardTitles()
    {
        Transform grid = Ui.transform.Find("gridLayout");
        // Only active cards count, since a draft can show fewer cards than the grid holds.
        return Enumerable.Range(0, grid.childCount).Select(grid.GetChild).Where(card => card.gameObject.activeSelf)
            .Select(card => card.Find("titleText").GetComponent<TextMeshProUGUI>().text).ToList();
    }

    static (string, bool)[] SlotButtons() => new[] { "ReplaceItem1Button", "ReplaceItem2Button" }
        .Select(name => Ui.transform.Find(name).GetComponent<Button>())
        .Select(button => (button.GetComponentInChildren<TextMeshProUGUI>().text, button.interactable)).ToArray();

    // Presses Q (the HAX cheat is on), takes the first card of the draft that opens and returns what the draft showed.
    string CompleteLevelTakingCard1()
    {
        string draft = Run("press q", "show");
        Run("click card1", "click confirmButton");
        return draft;
    }

    void CompleteLevelsUntil(int level)
    {
        // At most 30 levels are tried, so a stuck draft fails the assertion instead of looping
        // forever.
        for (int i = 0; i < 30 && Game.CurrentLevel < level; i++) CompleteLevelTakingCard1();
        Assert.Equal(level, Game.CurrentLevel);
    }

    // Clicks the first card of the open item draft that is not an item the player holds; returns its title.
    string ClickNewItem()
    {
        List<string> titles = CardTitles();
        // A card matches a held item when its title starts with that item's title followed by a
        // space and an opening parenthesis, as card titles carry a level suffix.
        int card = titles.FindIndex(title => !Enumerable.Range(0, 2).Select(Player.GetHeldItemOption)
            .Any(held => held != null && title.StartsWith(held.title + " (")));
        Run("click card" + (card + 1));
        return titles[card];
    }

    string TakeNewItem(string slotButton)
    {
        string title = ClickNewItem();
        // Run returns an empty string when the click succeeds, since failures come back as
        // messages.
        Assert.Equal("", Run("click " + slotButton));
        return title;
    }
}
