/*
 * Drives a run through the host's scripted commands to check two things. An insane-mode run saved
 * at its first item pick resumes at level 1 with the same held item, both through the restart
 * button after losing and through Continue from the menu. Typing h, a, x unlocks the skip-level
 * cheat, and a run that used it shows the hax banner and records no best level or achievements.
 */
using UnityEngine;
using Xunit;

public class ResumeAndCheatTests : HostTest
{
    static GameManager Game => Find<GameManager>();

    /// <summary>
    /// Deals damage equal to the castle's current health, which the tests use to end the run in one
    /// call.
    /// </summary>
    static void LoseTheCastle() => Game.TakePlayerDamage(Game.CurrentHealth);

    [Fact]
    public void InsaneRunSavedAtItemPickResumesAtThatLevelWithThatBuildOnRetryAndOnContinue()
    {
        StartRun("Bow");
        Run("wait 10");
        // No save exists at 10 seconds; one appears after the item pick on the next line.
        Assert.False(RunSaveManager.HasSavedRun);
        Run("click card1", "click ReplaceItem1Button");
        string item = Find<PlayerController>().HeldItemDisplayName;
        // Reads the raw PlayerPrefs entry rather than going through RunSaveManager, so the stored
        // level and item id are checked as written.
        RunSaveData saved = JsonUtility.FromJson<RunSaveData>(PlayerPrefs.GetString("OngoingRogueliteRun"));
        Assert.Equal(1, saved.resumeLevel);
        Assert.NotEqual(0, saved.playerState.heldItemId);

        // Lost later, at level 2: the save still holds level 1 and the picked item.
        Assert.Contains("levelText: LEVEL 2", Run("wait 40", "click card1", "click confirmButton", "wait 0.1", "show"));
        LoseTheCastle();
        // Retry gives full 10/10 health but returns to the saved level 1 and item, not the level-2
        // progress.
        string retried = Run("click restartButton", "wait 0.1", "show");
        Assert.Contains("levelText: LEVEL 1", retried);
        Assert.Contains("healthText: HEALTH: 10/10", retried);
        Assert.Equal(item, Find<PlayerController>().HeldItemDisplayName);
        Assert.False(Game.IsGameOver);

        // Ending an insane run from the pause menu returns to Menu and still leaves the save for
        // Continue to load.
        Assert.Contains("scene: Menu", Run("press escape", "click endRunButton", "click IunderstandButton", "show"));
        string continued = Run("click continueButton", "wait 0.1", "show");
        Assert.Contains("scene: Field", continued);
        Assert.Contains("levelText: LEVEL 1", continued);
        Assert.Equal(item, Find<PlayerController>().HeldItemDisplayName);
    }

    [Fact]
    public void HaxUnlocksSkipLevelByQAndButtonAndTheRunRecordsNoScore()
    {
        StartRun();
        // Run returns the error text for a button that is not clickable, so the failed click can
        // be asserted on.
        Assert.Contains("no active, interactable button named 'skipLevelButton'", Run("wait 1", "click skipLevelButton"));
        Run("press h", "press a", "press x");
        Assert.True(Game.IsCheatUnlocked);

        Assert.Contains("CLASS DRAFT (LEVEL 1)", Run("press q", "wait 0.1", "click card1", "click ReplaceItem1Button", "show"));
        Assert.Contains("levelText: LEVEL 2", Run("click card1", "click confirmButton", "wait 0.1", "show"));
        Assert.Contains("CLASS DRAFT (LEVEL 2)", Run("click skipLevelButton", "wait 0.1", "show"));

        LoseTheCastle();
        Assert.Contains("[HAX ACTIVATED - SCORE NOT SAVED]", Run("show"));
        Assert.Contains("personalBestText: None", Run("click returnToMenuButton", "show"));
        // The stored best level and the wiki's achievement list both stay empty after the cheated
        // run.
        Assert.Equal(0, ScoreManager.GetBestLevel(true));
        Assert.Contains("None yet", AchievementManager.BuildWikiText());
    }
}
