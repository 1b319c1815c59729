/*
 * Pauses a running field with escape or the menu button, then checks each pause-menu control, the
 * wiki pages reached from it, and which settings outlast a restart of the host. The toggle test
 * reads each setting before and after its click, so it holds whatever state the setting starts in.
 * The HUD row test matches the "show" output. Pages picks the wiki panel lines from that output,
 * so each category check can require exactly one page on screen.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class PauseMenuTests : HostTest
{
    /// <summary>
    /// Found in the scene at each use, instead of read from GameManager.Instance as the field tests
    /// do.
    /// </summary>
    static GameManager Game => Find<GameManager>();

    [Fact]
    public void PauseStopsTimeItsTogglesSliderAndMusicSwitchDoWhatTheirLabelsSayAndEndRunAsksBeforeReturningToTheMenu()
    {
        StartRun();
        Find<PlayerController>().ApplyHeldItem(UpgradeDatabase.GetItemOption(UpgradeId.Item_Chain)); // so the item status shows
        // Escape pauses and shows the class panel (BARBARIAN for the Axe spec); the menu button
        // cannot be clicked while this pause is open.
        string paused = Run("wait 1", "press escape", "show");
        Assert.Contains("classSpecText: BARBARIAN", paused);
        Assert.Contains("no active, interactable button named 'menuButton'", Run("click menuButton"));
        float time = Game.TotalGameTime;
        // Time is stopped: two seconds of wait leave the clock where it was.
        Assert.Equal(0f, Time.timeScale);
        Run("wait 2");
        Assert.Equal(time, Game.TotalGameTime);
        // Escape again unpauses at 1x; the menu button opens the same panel and resume closes it.
        // The last click reopens it for the checks below.
        Assert.DoesNotContain("classSpecText", Run("press escape", "show"));
        Assert.Equal(1f, Time.timeScale);
        Assert.Contains("classSpecText", Run("click menuButton", "show"));
        Assert.DoesNotContain("classSpecText", Run("click resumeButton", "show"));
        Run("click menuButton");

        // The resource label reads RAGE until the style button switches it to the bare number, the
        // current resource.
        TextMeshPro resource = Find<PlayerController>().GetComponentsInChildren<TextMeshPro>(true).First(t => t.name == "ResourceNameText");
        Assert.Equal("RAGE", resource.text);
        Assert.Contains("Resource Style: Number Only", Run("click resourceStyleButton", "show"));
        Assert.Equal(Find<PlayerController>().CurrentResource.ToString(), resource.text);

        foreach ((string button, string label, Func<bool> setting) in new (string, string, Func<bool>)[]
        {
            ("damageNumbersToggleButton", "Damage Numbers", () => VisualSettings.ShowDamageNumbers),
            ("aoeIndicatorsToggleButton", "AoE Visuals", () => VisualSettings.ShowAoeIndicators),
            ("healthBarsToggleButton", "Health & Duration Bars", () => VisualSettings.ShowHealthBars),
            ("animationsToggleButton", "Animations", () => VisualSettings.ShowAnimations),
            ("statusNumbersToggleButton", "Status Numbers", () => VisualSettings.ShowStatusNumbers),
            ("statusColorsToggleButton", "Status Colors", () => VisualSettings.ShowStatusColors),
            ("rainToggleButton", "Weather Rain", () => FieldWeather.RainEnabled),
            ("lightningToggleButton", "Weather Lightning", () => FieldWeather.LightningEnabled),
            ("shadowToggleButton", "Weather Shadow", () => FieldWeather.ShadowEnabled),
            ("damageMeterToggleButton", "Damage Meter", () => Game.IsDamageMeterVisible),
            ("fpsToggleButton", "FPS", () => Game.IsFpsCounterVisible),
            ("autoSkipItemToggleButton", "<b>Auto skip item at Lv2", () => Game.AutoSkipItemLevel2),
        })
        {
            // Reading the setting before the click lets the label be checked against the new
            // state, whatever the stored preference was.
            bool before = setting();
            string shown = Run("click " + button, "show");
            Assert.Contains(label + (before ? ": OFF" : ": ON"), shown);
            Assert.Equal(!before, setting());
        }
        // The FPS and damage-meter clicks in the loop above have hidden their HUD texts, and the
        // shadow click has hidden its image.
        string hud = Run("show");
        Assert.DoesNotContain("fpsText:", hud);
        Assert.DoesNotContain("damageMeterText:", hud);
        Assert.False(Find<PauseMenu>().transform.Find("weatherShadowImage").gameObject.activeSelf);

        foreach ((string row, string label, string[] parts) in new[]
        {
            ("CastleHealthToggle", "Castle Health", new[] { "healthText" }), ("TimeCounterToggle", "Time Counter", new[] { "totalTimeText" }),
            ("LevelCounterToggle", "Level Counter", new[] { "levelText" }), ("WaveCounterToggle", "Wave Counter", new[] { "spawnTimerText" }),
            ("GobbosLeftToggle", "Gobbos Left", new[] { "waveStatusText" }), ("SpellCooldownToggle", "Spell Cooldown", new[] { "spellStatusText" }),
            ("ItemStatusToggle", "Item Status", new[] { "resourceStatusText" }), ("KillCounterToggle", "Kill Counter", new[] { "gobbosKilledText" }),
            ("UiButtonsToggle", "Auto/Speed/Bomb Buttons", new[] { "autoModeToggleText", "gameSpeedToggleButtonText" }),
            ("ExpBarToggle", "EXP Bar", new[] { "ExpBarText" }),
        })
        {
            // Each row's HUD text must be shown before its click and gone after it, with the row
            // labelled OFF.
            Assert.All(parts, part => Assert.Contains(part + ":", Run("show")));
            string shown = Run("click " + row, "show");
            Assert.Contains(label + ": OFF", shown);
            Assert.All(parts, part => Assert.DoesNotContain(part + ":", shown));
        }

        AudioSource music = GameObject.Find("BGM").GetComponent<AudioSource>();
        // The slider's 40% becomes 0.4 on the field's BGM. The switch cycles its clip through
        // three names, and the music keeps playing at that volume.
        Assert.Contains("volumeValueText: 40%", Run("slide volumeSlider 40", "show"));
        Assert.Equal(40, AudioManager.VolumePercent);
        Assert.Equal(0.4f, music.volume, 3);
        Assert.Equal(new[] { "MenuTheme", "DungeonTheme", "Silence" },
            Enumerable.Range(0, 3).Select(_ => { Run("click switchBgmButton"); return music.clip.name; }));
        Assert.True(music.isPlaying);
        Assert.Equal(0.4f, music.volume, 3);

        Run("click endRunButton");
        Assert.True(Find<PauseMenu>().transform.Find("pausePanel/endRunConfirmation").gameObject.activeInHierarchy);
        Run("click NoButton");
        Assert.False(Find<PauseMenu>().transform.Find("pausePanel/endRunConfirmation").gameObject.activeInHierarchy);
        Assert.Contains("scene: Field", Run("show"));
        Assert.Contains("scene: Menu", Run("click endRunButton", "click IunderstandButton", "show"));
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void WikiOpensFromThePauseMenuShowsOneCategoryAtATimeWithTheAchievementsAndCloses()
    {
        StartRun();
        Run("press escape");
        // The wiki opens on Classes, and every category button then leaves only its own page on
        // screen.
        Assert.Equal(new[] { "charactersPanel: <b>Classes</b>" }, Pages(Run("click openWikiButton", "show")));
        foreach ((string button, string page) in new[]
        {
            ("SpellsButton", "spellsPanel: <b>Active Spells</b>"), ("SpellUpgradesButton", "spellUpgradesPanel: <b>Spell Upgrades</b>"),
            ("ClassUpgradesButton", "classUpgradesPanel: <b>Class Upgrades</b>"), ("StatusButton", "statusPanel: <b>Status Effects</b>"),
            ("SecondaryButton", "secondaryPanel: <b>Secondary Attacks</b>"), ("UpgradesButton", "upgradesPanel: <b>Level Upgrades (Level5+)</b>"),
            ("MutatorsButton", "mutatorsPanel: <b>Mutators</b>"), ("EnemiesButton", "enemiesPanel: <b>Enemies</b>"),
            ("ItemsButton", "ItemsPanel: <b>Items</b>"), ("EtcButton", "EtcPanel: <b>Etc</b>"),
            ("CharactersButton", "charactersPanel: <b>Classes</b>"),
        })
            Assert.Equal(new[] { page }, Pages(Run("click " + button, "show")));
        string achievements = Run("click AchievementsButton", "show");
        Assert.Equal(new[] { "AchievementsPanel: <b>Achievements</b>" }, Pages(achievements));
        // With no run ended yet, the achievements page shows its empty text; closing the wiki
        // returns to the pause panel.
        Assert.Contains("None yet. Your records appear here once a run has ended.", achievements);

        string closed = Run("click closeWikiButton", "show");
        Assert.Empty(Pages(closed));
        Assert.Contains("classSpecText", closed);
    }

    [Fact]
    public void TheAchievementsPageIsRebuiltFromTheRecordsAtEachVisit()
    {
        StartRun();
        Assert.Contains("None yet", Run("press escape", "click openWikiButton", "click AchievementsButton", "show"));
        AchievementManager.OnRunEnded(7, "Frost", null, 30, 20, 1, 9);
        // After a run is recorded, leaving for Etc and coming back shows the new Wizard record in
        // place of the empty text.
        string achievements = Run("click EtcButton", "click AchievementsButton", "show");
        Assert.Contains("<b>Wizard:</b> Level 7", achievements);
        Assert.DoesNotContain("None yet", achievements);
    }

    [Fact]
    public void DisplayWeatherHudSoundAndMeterSettingsSurviveARestartButAutoSkipDoesNot()
    {
        StartRun();
        // Changes the display, weather, HUD, FPS, meter, resource style, auto-skip and volume
        // settings, none of which may throw.
        Run("click menuButton", "click damageNumbersToggleButton", "click rainToggleButton", "click CastleHealthToggle", "click fpsToggleButton",
            "click damageMeterToggleButton", "click resourceStyleButton", "click autoSkipItemToggleButton", "slide volumeSlider 40");
        Assert.Empty(Engine.Exceptions);

        PlayerPrefs.FilePath = PlayerPrefs.FilePath; // forget what is in memory and read the file again, as a new process does
        // The restarted host opens the menu anew, and its audio keeps the 40% volume.
        Host.Start();
        Assert.Equal(0.4f, GameObject.Find("PersistentMenuAudio").GetComponent<AudioSource>().volume, 3);
        StartRun();
        string hud = Run("show");
        Assert.DoesNotContain("healthText:", hud);
        Assert.DoesNotContain("fpsText:", hud);
        Assert.DoesNotContain("damageMeterText:", hud);
        string menu = Run("click menuButton", "show");
        // Each changed setting keeps its value except auto skip, which is back to OFF; Animations,
        // left untouched, stays ON.
        foreach (string label in new[] { "Damage Numbers: OFF", "Weather Rain: OFF", "Castle Health: OFF", "FPS: OFF", "Damage Meter: OFF",
                                         "Resource Style: Number Only", "volumeValueText: 40%", "Auto skip item at Lv2: OFF", "Animations: ON" })
            Assert.Contains(label, menu);
    }

    [Fact]
    public void EscapeIsIgnoredDuringADraftAndAfterGameOverAndResumeRestoresTheChosenSpeed()
    {
        StartRun();
        // Escape pauses at 0, and a second escape restores the 2x chosen before.
        Run("click gameSpeedToggleButton", "press escape");
        Assert.Equal(0f, Time.timeScale);
        Run("press escape");
        Assert.Equal(2f, Time.timeScale);

        Game.SkipLevel(); // kills the starting loot gobbo: its item draft opens
        // Escape during the draft does not open the pause panel.
        Assert.DoesNotContain("classSpecText", Run("wait 0.1", "press escape", "show"));
        Assert.False(PauseMenu.Instance.IsPaused);

        Game.TakePlayerDamage(10);
        Assert.True(Game.IsGameOver);
        // After game over, escape is ignored and time stays stopped.
        Run("press escape");
        Assert.False(PauseMenu.Instance.IsPaused);
        Assert.Equal(0f, Time.timeScale);
    }

    // The wiki pages on screen: the shown texts of the objects named ...Panel.
    static string[] Pages(string shown) => shown.Split('\n').Where(line => line.Contains("Panel: ")).ToArray();
}
