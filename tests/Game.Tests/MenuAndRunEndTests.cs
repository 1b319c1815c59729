/*
 * Drives the menu, character select and run-end screens through the host's commands, and checks
 * the stored records they read and write. Tests seed state through ScoreManager, RunSaveManager
 * and AchievementManager, then click through scenes and match the shown text. This checks, from
 * the player's side, the personal best, the continue button, the spec choice, the music, and the
 * clearing of the save at run end.
 */
using UnityEngine;
using Xunit;

public class MenuAndRunEndTests : HostTest
{
    /// <summary>
    /// Start of the host's reply when a click names a button that is absent, hidden or not
    /// interactable.
    /// </summary>
    const string NoButton = "no active, interactable button named";

    [Fact]
    public void MenuShowsThePersonalBestAndContinuesASavedRunOnlyWhenOneExists()
    {
        string empty = Run("show", "click continueButton");
        Assert.Contains("personalBestText: None", empty);
        Assert.Contains(NoButton + " 'continueButton'", empty);
        Assert.Contains("scene: Castle", Run("click newRunButton", "show"));
        // The selection data is taken here so the same object can be checked after the run is
        // continued.
        CharacterSelectionData selection = Find<CharacterSelect>().SelectionData;

        // A best of level 4 in 125 seconds shows on the menu as 02:05.
        ScoreManager.RecordRun(4, 125f, "Shield", 40, 30, 5, 4, 1, isInsaneMode: true);
        // This save resumes at level 3 with 7 of 10 health, which the continued field must show.
        RunSaveManager.Save(new RunSaveData
        {
            version = 1, resumeLevel = 3, waveLevel = 3, isInsaneMode = true, selectedClass = (int)CharacterSelectionData.CharacterClass.Warrior,
            selectedSpec = "Shield", currentHealth = 7, maxHealth = 10, totalGameTime = 95f,
            playerState = new PlayerRunSaveData(),
        });
        string menu = Run("click backButton", "show");
        Assert.Contains("scene: Menu", menu);
        Assert.Contains("personalBestText: <b>Level 4 (02:05) Shield", menu);

        string field = Run("click continueButton", "wait 0.1", "show");
        Assert.Contains("scene: Field", field);
        Assert.Contains("levelText: LEVEL 3", field);
        Assert.Contains("healthText: HEALTH: 7/10", field);
        Assert.Equal("Shield", selection.SelectedSpec);
    }

    [Fact]
    public void SpecCardPicksClassSpecAndColourThenReadyClearsTheSaveAndLoadsTheField()
    {
        // Ready is refused until a spec is picked; the Frost card sets the Wizard label, the Mage
        // class, the Frost spec and its colour.
        string select = Run("click newRunButton", "click readyButton", "slide volumeSlider 35", "click SpecButton_Frost", "show");
        Assert.Contains(NoButton + " 'readyButton'", select);
        Assert.Contains("volumeValueText: 35%", select);
        Assert.Equal(35, AudioManager.VolumePercent);
        Assert.Contains("PickedClassLabel: Wizard", select);
        CharacterSelectionData selection = Find<CharacterSelect>().SelectionData;
        Assert.Equal(CharacterSelectionData.CharacterClass.Mage, selection.SelectedClass);
        Assert.Equal("Frost", selection.SelectedSpec);
        Assert.Equal(new Color(0.4f, 0.7f, 1f), selection.SelectedColor);

        Assert.Contains("scene: Menu", Run("click backButton", "show"));
        // A leftover save is written first; starting a new run must clear it and begin at level 1.
        RunSaveManager.Save(new RunSaveData { version = 1, resumeLevel = 5, isInsaneMode = true, playerState = new PlayerRunSaveData() });
        StartRun("Frost");
        Assert.Contains("scene: Field", Run("show"));
        Assert.False(RunSaveManager.HasSavedRun);
        Assert.Equal(1, Find<GameManager>().CurrentLevel);
    }

    [Fact]
    public void MenuMusicPlaysOnThroughCharacterSelectAndStopsInTheField()
    {
        // Menu music keeps playing into character select and takes the 20% slider value as a
        // volume of 0.2.
        AudioSource music = Find<PersistentMenuAudio>().GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        Run("click newRunButton", "slide volumeSlider 20");
        Assert.True(music.isPlaying);
        Assert.Equal(0.2f, music.volume, 3);
        Run("click SpecButton_Axe", "click readyButton");
        // Unity's == reports a destroyed object as null, so this checks that the menu audio was
        // destroyed when the field loaded; the field's BGM then plays at the same volume.
        Assert.True(music == null);
        Assert.Null(Find<PersistentMenuAudio>());
        AudioSource bgm = GameObject.Find("BGM").GetComponent<AudioSource>();
        Assert.True(bgm.isPlaying);
        Assert.Equal(0.2f, bgm.volume, 3);
    }

    [Fact]
    public void GameOverShowsTheStatsAndEndRunRecordsScoreAndAchievementsClearsTheSaveAndReturnsToTheMenu()
    {
        StartRun("Bow");
        // With auto mode on, the loot gobbo is killed within ten seconds and opens the item draft;
        // picking an item leaves a saved run.
        Run("wait 10", "click card1", "click ReplaceItem1Button");
        Assert.True(RunSaveManager.HasSavedRun);
        // Damage equal to current health ends the run.
        Find<GameManager>().TakePlayerDamage(Find<GameManager>().CurrentHealth);

        string over = Run("show");
        Assert.Contains("gameOverStatsText: LEVEL REACHED: 1", over);
        Assert.Contains("GOBBOS KILLED: 1", over);
        Assert.Contains("<b>CLASS:</b> Hunter", over);
        Assert.Contains("restartButtonText: RETRY", over);
        Assert.Contains("returnToMenuButtonText: END RUN", over);
        // Achievements stay empty until END RUN is clicked.
        Assert.Contains("None yet", AchievementManager.BuildWikiText());

        // END RUN records the best level and time for Bow and adds the Hunter record. It also
        // clears the save, so continue is no longer clickable.
        string menu = Run("click returnToMenuButton", "show");
        Assert.Contains("scene: Menu", menu);
        Assert.Contains("personalBestText: <b>Level 1 (" + ScoreManager.FormatTime(ScoreManager.GetBestTime(true)) + ") Bow", menu);
        Assert.Equal(1, ScoreManager.GetBestLevel(true));
        Assert.Contains("Hunter:</b> Level 1", AchievementManager.BuildWikiText());
        Assert.False(RunSaveManager.HasSavedRun);
        Assert.Contains(NoButton + " 'continueButton'", Run("click continueButton"));
    }
}
