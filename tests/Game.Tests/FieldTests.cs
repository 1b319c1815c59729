/*
 * Plays the field scene through HostTest's command host and checks the printed HUD text against
 * the run's state: the wave timer, castle health, kill and exp counters, the damage meter, and the
 * speed and auto buttons. Most tests start a run, then send clicks, key holds and waits through
 * Run. They then match lines of the "show" output or read GameManager directly. Timing rests on
 * GameManager.TotalGameTime. Wait turns a target clock time into a wait command, and ResumeAtWave
 * edits the stored run save to jump to a later wave.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class FieldTests : HostTest
{
    /// <summary>
    /// Evaluated at every use, not cached in a field.
    /// </summary>
    static GameManager Game => GameManager.Instance;


    // From the first line of the damage meter down to the end of its table.
    static string Meter(string shown) => Regex.Match(shown, @"damageMeterText: [\s\S]*?</align></size></align>").Value;


    // Waits until the run's clock reads the given time, at the current game speed.
    static string Wait(float time) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "wait {0}", (time - Game.TotalGameTime) / Time.timeScale);

    // Saves the running Insane run as if it had reached the given wave, then retries it.
    void ResumeAtWave(int wave)
    {
        // The save must succeed, because the next line reads that save back from the
        // OngoingRogueliteRun preference.
        Assert.True(Game.SaveOngoingRun());
        RunSaveData data = JsonUtility.FromJson<RunSaveData>(PlayerPrefs.GetString("OngoingRogueliteRun"));
        // Only the wave is changed; the rest of the saved state is written back as it was.
        data.waveLevel = wave;
        RunSaveManager.Save(data);
        Game.RestartGame();
        // A short wait lets the restarted field load the saved wave before the caller reads the
        // HUD.
        Run("wait 0.1");
    }

    [Fact]
    public void RunStartsAtLevelOneWithTheLootGobboThenWavesComeOnTheirTimerAndGobbosAtTheCastleHurtIt()
    {
        StartRun();
        string start = Run("show");
        Assert.Contains("levelText: LEVEL 1", start);
        Assert.Contains("healthText: HEALTH: 10/10", start);
        Assert.Contains("totalTimeText: TIME: 00:00", start);
        Assert.Contains("spawnTimerText: NEXT WAVE: 30.0s", start);
        Assert.Contains("gobbosKilledText: GOBBOS KILLED: 0", start);
        Assert.Contains("WAVE 1 DAMAGE", start);
        Assert.Single(Gobbos(), e => e.GobboType == GobboType.Loot);

        // The first click turns auto mode off, so nothing defends the castle. After 31 seconds the
        // timer has restarted from 30 and reads 29.x, gobbos have hurt the castle (health between
        // 1 and 9), and the loot gobbo is no longer among the living gobbos.
        string wave2 = Run("click autoModeToggleButton", "wait 31", "show");
        Assert.InRange(Game.CurrentHealth, 1, 9);
        Assert.Contains($"healthText: HEALTH: {Game.CurrentHealth}/10", wave2);
        Assert.Contains("totalTimeText: TIME: 00:31", wave2);
        Assert.Matches(@"spawnTimerText: NEXT WAVE: 29\.\ds", wave2);
        Assert.Matches(@"waveStatusText: \d+/10\n", wave2);
        Assert.DoesNotContain(Gobbos(), e => e.GobboType == GobboType.Loot);

        // With auto mode back on for six seconds the player kills gobbos. The meter has moved on
        // to wave 2, while the level is still 1.
        string killing = Run("click autoModeToggleButton", "wait 6", "show");
        Assert.True(Game.TotalGobbosKilled > 0);
        Assert.Contains($"gobbosKilledText: GOBBOS KILLED: {Game.TotalGobbosKilled}", killing);
        Assert.Contains("WAVE 2 DAMAGE", killing);
        Assert.Contains("levelText: LEVEL 1", killing);
    }

    [Fact]
    public void HudButtonsTurnAutoModeOffAndOnAndCycleTheGameSpeedOneTwoThreeTimes()
    {
        StartRun();
        PlayerController player = Find<PlayerController>();
        // The first click turns auto mode off; with it off and no key held, the player stays put
        // for four seconds.
        Assert.Contains("autoModeToggleText: <b>AUTO: OFF</b>", Run("click autoModeToggleButton", "show"));
        Vector3 still = player.transform.position;
        Run("wait 4");
        Assert.Equal(still, player.transform.position);
        Assert.False(player.IsAutoMode);

        // Each click steps the speed 1x → 2x → 3x → 1x, and one real second of wait adds that many
        // seconds to the clock: 4 → 6 → 9 → 10.
        Assert.Contains("<b>SPEED: 2x</b>", Run("click gameSpeedToggleButton", "show"));
        Assert.Contains("TIME: 00:06", Run("wait 1", "show"));
        Assert.Contains("<b>SPEED: 3x</b>", Run("click gameSpeedToggleButton", "show"));
        Assert.Contains("TIME: 00:09", Run("wait 1", "show"));
        Assert.Contains("<b>SPEED: 1x</b>", Run("click gameSpeedToggleButton", "show"));
        Assert.Contains("TIME: 00:10", Run("wait 1", "show"));

        // Turning auto mode back on makes the player walk right by more than one unit within a
        // second.
        Assert.Contains("autoModeToggleText: <b>AUTO: ON</b>", Run("click autoModeToggleButton", "show"));
        Run("wait 1");
        Assert.True(player.transform.position.x > still.x + 1f);
    }

    [Fact]
    public void HudShowsTheWavesDamageMeterFrozenFiveSecondsAfterTheWaveTheFpsCounterAndTheExpBar()
    {
        StartRun();
        // With auto mode off, the player steps left for a second and waits 18 seconds so normal
        // gobbos are on the field. The loop then waits up to five more seconds while the loot
        // gobbo lives, so it cannot be picked as the target.
        Run("click autoModeToggleButton", "hold a", "wait 1", "release a", "wait 18");
        for (int i = 0; i < 10 && Gobbos().Any(e => e.GobboType == GobboType.Loot); i++) Run("wait 0.5");
        // The normal gobbo furthest left is shot up to four times, one second apart, until it
        // dies.
        Enemy target = Gobbos().Where(e => e.GobboType == GobboType.Normal).OrderBy(e => e.transform.position.x).First();
        for (int i = 0; i < 4 && !target.IsDead; i++) Run(Aim(target), "lmb", "wait 1");
        Assert.True(target.IsDead);

        // Just before wave 2 starts at clock 30, the meter lists the full 10 damage under Attack
        // at 100%. The one kill shows as 10% exp, as level 1 needs ten kills.
        string wave1 = Run(Wait(29f), "show");
        Assert.Contains("WAVE 1 DAMAGE", wave1);
        Assert.Contains("Attack<pos=25%>", wave1);
        Assert.Contains("<pos=44%>10<pos=62%>100%", wave1);
        Assert.Contains("fpsText: FPS: 60", wave1);
        Assert.Contains("ExpBarText: 10% EXP", wave1);

        // From 30 to 34.5 seconds the meter keeps wave 1's table unchanged. At 35.5 it has
        // switched to an empty wave-2 table, while the exp bar carries over.
        string frozen = Meter(Run(Wait(30.5f), "show"));
        Assert.Contains("WAVE 1 DAMAGE", frozen);
        Assert.Contains("<pos=44%>10<pos=62%>100%", frozen);
        Assert.Equal(frozen, Meter(Run(Wait(34.5f), "show")));
        string wave2 = Run(Wait(35.5f), "show");
        Assert.Contains("WAVE 2 DAMAGE", wave2);
        Assert.Contains("No damage dealt yet.", wave2);
        Assert.Contains("ExpBarText: 10% EXP", wave2);
    }

    [Fact]
    public void WaveGobboCountsHpAndBossDamageGrowWithTheWaveNumberAndEveryFifthWaveEndsWithABossAtThirtySeconds()
    {
        StartRun();
        Run("click autoModeToggleButton");
        // Wave 11 opens with the first of 23 gobbos; its HP is 16, or 32 for a slow one, up from
        // the 12 and 24 checked at wave 10 below.
        ResumeAtWave(11);
        Assert.Matches(@"waveStatusText: 1/23\n", Run("show"));
        Enemy first = Gobbos().Single();
        Assert.Equal(first.GobboType == GobboType.Slow ? 32 : 16, first.MaxHealth);

        ResumeAtWave(10);
        Assert.Matches(@"waveStatusText: 1/23\n", Run("show"));
        var seen = new HashSet<Enemy>();
        // Two clicks from 1x set 3x speed, so the 26 clock seconds of sampling pass in fewer real
        // seconds.
        Run("click gameSpeedToggleButton", "click gameSpeedToggleButton");
        float start = Game.TotalGameTime;
        while (Game.TotalGameTime < start + 26f)
        {
            // Gobbos() returns only living ones, so the set gathers each gobbo alive at some
            // sample and drops repeat sightings; the counts below expect every gobbo to have been
            // seen.
            seen.UnionWith(Gobbos());
            Run("wait 1");
        }
        // At 29.5 clock seconds no boss has appeared; half a second later, at 30, the timer reads
        // BOSS and the boss is on the field.
        Run(Wait(start + 29.5f));
        seen.UnionWith(Gobbos());
        Assert.DoesNotContain(seen, e => e.GobboType == GobboType.Boss);
        Run("wait 0.5");
        Assert.Contains("spawnTimerText: BOSS", Run("show"));
        seen.UnionWith(Gobbos());

        var kinds = seen.GroupBy(e => e.GobboType).ToDictionary(g => g.Key, g => g.ToList());
        // 19 normal, 2 fast and 2 slow gobbos make the 23 in the wave status, plus one boss.
        Assert.Equal(new[] { 19, 2, 2, 1 }, new[] { GobboType.Normal, GobboType.Fast, GobboType.Slow, GobboType.Boss }.Select(t => kinds[t].Count));
        // At wave 10, normal and fast gobbos share 12 HP and 1 damage and differ in speed, 2
        // against 4. Slow ones have double the HP and damage at speed 1. The boss has 150 HP and
        // deals 6.
        Assert.All(kinds[GobboType.Normal], e => Assert.Equal((12, 1, 2f), (e.MaxHealth, e.DamageToPlayer, e.StatSpeed)));
        Assert.All(kinds[GobboType.Fast], e => Assert.Equal((12, 1, 4f), (e.MaxHealth, e.DamageToPlayer, e.StatSpeed)));
        Assert.All(kinds[GobboType.Slow], e => Assert.Equal((24, 2, 1f), (e.MaxHealth, e.DamageToPlayer, e.StatSpeed)));
        Assert.Equal((150, 6, 1f), (kinds[GobboType.Boss][0].MaxHealth, kinds[GobboType.Boss][0].DamageToPlayer, kinds[GobboType.Boss][0].StatSpeed));
    }

    [Fact]
    public void ALevelNeedsAsManyKillsAsItsWaveHasAndNeitherLootGobbosNorGobbosAtTheCastleGiveExp()
    {
        StartRun();
        Run("click autoModeToggleButton", "wait 1");
        // Killing the loot gobbo opens an item draft but adds no exp.
        Gobbos().Single(e => e.GobboType == GobboType.Loot).TakeDamage(999);
        string loot = Run("wait 0.1", "show");
        Assert.Contains("ITEM DRAFT", loot);
        Assert.Contains("ExpBarText: 0% EXP", loot);
        // After the item pick, 32.5 seconds with auto mode off let gobbos reach the castle: health
        // drops, yet exp stays at 0%.
        Run("click card1", "click ReplaceItem1Button", "wait 32.5");
        Assert.True(Game.CurrentHealth < 10);
        Assert.Contains("ExpBarText: 0% EXP", Run("show"));

        Enemy[] normals = Gobbos().Where(e => e.GobboType == GobboType.Normal).ToArray();
        Assert.True(normals.Length >= 10);
        // Level 1 needs ten kills: nine give 90%, and the tenth opens the level-1 class draft.
        foreach (Enemy e in normals.Take(9)) e.TakeDamage(999);
        Assert.Contains("ExpBarText: 90% EXP", Run("wait 0.1", "show"));
        normals[9].TakeDamage(999);
        Assert.Contains("CLASS DRAFT (LEVEL 1)", Run("wait 0.1", "show"));

        // Confirming the class card moves to level 2, and waiting to clock 63.5 brings enough
        // normal gobbos for eleven kills.
        Assert.Contains("levelText: LEVEL 2", Run("click card1", "click confirmButton", "wait 0.1", "show"));
        Run(Wait(63.5f));
        normals = Gobbos().Where(e => e.GobboType == GobboType.Normal).ToArray();
        Assert.True(normals.Length >= 11);
        // Level 2 needs eleven kills. Ten give 10/11 ≈ 90.9%, shown as 90% with no draft, and the
        // eleventh opens the level-2 draft.
        foreach (Enemy e in normals.Take(10)) e.TakeDamage(999);
        string level2 = Run("wait 0.1", "show");
        Assert.Contains("ExpBarText: 90% EXP", level2);
        Assert.Contains("levelText: LEVEL 2", level2);
        Assert.DoesNotContain("CLASS DRAFT", level2);
        normals[10].TakeDamage(999);
        Assert.Contains("CLASS DRAFT (LEVEL 2)", Run("wait 0.1", "show"));
    }

    [Fact]
    public void CastleDamageIsTakenFromTheShieldsBlockFirstTwoAHitOrFourFromABossHitThenFromHealth()
    {
        // The Shield spec starts with 5 resource. A 5-damage hit costs 4 of it and leaves health
        // at 10. With 1 resource left, a 1-damage hit keeps the resource at 1 and takes health to
        // 9, so one point is too little to block.
        StartRun("Shield");
        PlayerController player = Find<PlayerController>();
        Assert.Equal(5, player.CurrentResource);
        Game.TakePlayerDamage(5);
        Assert.Equal((1, 10), (player.CurrentResource, Game.CurrentHealth));
        Game.TakePlayerDamage(1);
        Assert.Equal((1, 9), (player.CurrentResource, Game.CurrentHealth));
        Assert.Contains("healthText: HEALTH: 9/10", Run("show"));
    }

    [Fact]
    public void SpeedAndAutoButtonsDoNothingWhileADraftStopsTimeAndTheChosenSpeedComesBackAfterIt()
    {
        StartRun();
        // Speed is set to 2x before the loot gobbo dies and opens a draft, which stops time.
        Run("click gameSpeedToggleButton");
        Gobbos().Single(e => e.GobboType == GobboType.Loot).TakeDamage(999);
        // The speed and auto clicks made during the draft leave the labels at 2x and AUTO: ON, and
        // auto mode stays on.
        Run("wait 0.1", "click gameSpeedToggleButton", "click autoModeToggleButton");
        Assert.Equal(0f, Time.timeScale);
        string draft = Run("show");
        Assert.Contains("<b>SPEED: 2x</b>", draft);
        Assert.Contains("<b>AUTO: ON</b>", draft);
        Assert.True(Find<PlayerController>().IsAutoMode);

        // Finishing the draft brings back the chosen 2x.
        Run("click card1", "click ReplaceItem1Button");
        Assert.Equal(2f, Time.timeScale);
    }

    [Fact]
    public void FpsCounterCountsRealFramesAtAnyGameSpeedAndStaysHiddenWhenItsPreferenceIsOff()
    {
        StartRun();
        // With auto mode off and speed at 3x, one wait still reports 60 FPS, so the counter counts
        // real frames rather than game time.
        Assert.Contains("fpsText: FPS: 60", Run("click autoModeToggleButton", "click gameSpeedToggleButton", "click gameSpeedToggleButton", "wait 1", "show"));

        // With the ShowFpsCounter preference at 0, ending this run and starting another leaves no
        // fpsText on the HUD.
        PlayerPrefs.SetInt("ShowFpsCounter", 0);
        Run("press escape", "click endRunButton", "click IunderstandButton");
        StartRun();
        Assert.DoesNotContain("fpsText", Run("wait 1", "show"));
    }
}
