/*
 * Pins down how ScoreManager ranks and formats a personal best kept separately for each mode, and
 * how AchievementManager keeps each class's highest level and the kill records it lists in its
 * wiki text.
 */
using Xunit;

public class ScoreAndAchievementTests : GameTest
{
    [Fact]
    public void RecordRunKeepsTheHigherLevelOrOnAnEqualLevelTheLongerTime()
    {
        Assert.True(ScoreManager.RecordRun(5, 300f, "Axe", isInsaneMode: true));
        // Level is compared first, so a lower level loses even with a longer time; at an equal
        // level the time must be strictly longer, so 200s and a 300s tie are both rejected and the
        // spec stays Axe.
        Assert.False(ScoreManager.RecordRun(4, 900f, "Bow", isInsaneMode: true));
        Assert.False(ScoreManager.RecordRun(5, 200f, "Bow", isInsaneMode: true));
        Assert.False(ScoreManager.RecordRun(5, 300f, "Bow", isInsaneMode: true));
        Assert.Equal("Axe", ScoreManager.GetBestSpec(true));
        // 301s beats 300s at level 5; then level 6 wins with only 10s.
        Assert.True(ScoreManager.RecordRun(5, 301f, "Dagger", isInsaneMode: true));
        Assert.True(ScoreManager.RecordRun(6, 10f, "Fire", isInsaneMode: true));
        Assert.Equal(6, ScoreManager.GetBestLevel(true));
        Assert.Equal(10f, ScoreManager.GetBestTime(true));
        Assert.Equal("Fire", ScoreManager.GetBestSpec(true));
        // Insane and normal bests are stored apart, and nothing was recorded for normal mode.
        Assert.Equal(0, ScoreManager.GetBestLevel(false));
    }

    [Fact]
    public void PersonalBestIsNoneUntilARunIsRecordedThenListsLevelTimeSpecKillsDamageAndBuild()
    {
        Assert.Equal("None", ScoreManager.GetFormattedPersonalBest(true));
        // Arrays of 12 are indexed by DamageSource; only the Attack slot is filled, with its
        // display name in the matching slot.
        int[] damage = new int[12];
        damage[(int)DamageSource.Attack] = 250;
        string[] names = new string[12];
        names[(int)DamageSource.Attack] = "Axe Throw";
        ScoreManager.RecordRun(4, 125.9f, "Shield", 40, 30, 5, 4, 1, damage, new int[12], true, names, "<b>CLASS:</b> Warrior");

        string best = ScoreManager.GetFormattedPersonalBest(true);
        // 125.9 seconds shows as 02:05, so the fraction is dropped, not rounded up.
        Assert.StartsWith("<b>Level 4 (02:05) Shield\nGobbos killed: 40 \n (Normal: 30, Fast: 5, Slow: 4, Boss: 1)</b>", best);
        // The damage name and amount are set apart by a TextMesh Pro pos tag at 32 percent.
        Assert.Contains("Axe Throw<pos=32%>250", best);
        Assert.EndsWith("\n\n<b>CLASS:</b> Warrior", best);
        Assert.Equal("None", ScoreManager.GetFormattedPersonalBest(false));
    }

    [Fact]
    public void AchievementsOnlyRiseAndTheWikiListsThemOrSaysNoneYet()
    {
        Assert.Contains("None yet", AchievementManager.BuildWikiText());
        AchievementManager.OnRunEnded(5, "Frost", null, 30, 20, 1, 9);
        // The later level-3 Frost run does not lower the level 5 that Frost reached first.
        AchievementManager.OnRunEnded(3, "Frost", null, 10, 5, 2, 3);
        AchievementManager.OnRunEnded(2, "Axe", null, 12, 12, 0, 0);

        string wiki = AchievementManager.BuildWikiText();
        Assert.DoesNotContain("None yet", wiki);
        Assert.Contains("• <b>Barbarian:</b> Level 2\n• <b>Wizard:</b> Level 5\n", wiki);
        // Hunter has no recorded run and is left out of the list.
        Assert.DoesNotContain("Hunter", wiki);
        // Kill counts are best single-run values kept field by field, not sums: Total 30 and
        // Fast/Slow 9 come from the first run, but Boss 2 comes from the second.
        Assert.EndsWith("• <b>Total:</b> 30\n• <b>Normal:</b> 20\n• <b>Fast/Slow:</b> 9\n• <b>Boss:</b> 2", wiki);
    }
}
