/*
 * Exercises the RunStats ledger, which counts damage and crowd control per source. The counts feed
 * a per-wave table, with DPS over a given number of seconds, and a run table. BeginWave clears
 * only the wave part, and Scope tags damage that arrives untagged.
 */
using Xunit;

// At the menu: no GameManager names the sources, so the built-in labels show.
public class DamageMeterTests : HostTest
{
    const string Head = "\n\n<size=22><align=left><b>SOURCE</b><pos=25%><b>DPS</b><pos=44%><b>DMG</b><pos=62%><b>DMG%</b><pos=84%><b>CC</b>\n<color=#8DDBFF>";

    [Fact]
    public void WaveTableListsSourcesFromLeastToMostDamageWithDpsShareCcAndTotals()
    {
        RunStats.Reset();
        RunStats.AddDamage(DamageSource.Attack, 30);
        RunStats.AddDamage(DamageSource.Secondary, 10);
        RunStats.AddDamage(DamageSource.None, 5);
        RunStats.AddWaveCC(DamageSource.Spell);
        // Rows run from least to most damage. DPS is damage over the 10 seconds (30 gives 3.0) and
        // the share is of the 40 total; the untagged 5 appears in neither a row nor the total.
        Assert.Equal(Head
            + "Spell<pos=25%>0.0<pos=44%>0<pos=62%>0%<pos=84%>1\n"
            + "Secondary<pos=25%>1.0<pos=44%>10<pos=62%>25%<pos=84%>0\n"
            + "Attack<pos=25%>3.0<pos=44%>30<pos=62%>75%<pos=84%>0\n"
            + "</color><b>TOTAL</b><pos=25%><b>4.0</b><pos=44%><b>40</b><pos=62%><b>100%</b><pos=84%><b>1</b></align></size>",
            RunStats.BuildWaveSummary(10f));
        // A zero duration shows 0.0 DPS rather than failing.
        Assert.Contains("Attack<pos=25%>0.0<pos=44%>30", RunStats.BuildWaveSummary(0f));
    }

    [Fact]
    public void NewWaveClearsOnlyTheWaveLedgerAndUntaggedHitsTakeTheScopesSource()
    {
        RunStats.Reset();
        RunStats.AddDamage(DamageSource.Attack, 12345);
        RunStats.BeginWave();
        Assert.Equal("", RunStats.BuildWaveSummary(5f));
        // The run table uses other column stops and groups thousands with commas.
        Assert.Contains("Attack<pos=32%>12,345<pos=60%>100%", RunStats.BuildSummary());

        using (RunStats.Scope(DamageSource.PetGobbo))
            RunStats.AddDamage(DamageSource.None, 4);
        // Outside the scope the untagged 7 is dropped, so the wave shows only the pet's 4: 0.8 DPS
        // over 5 seconds and a 100% share.
        RunStats.AddDamage(DamageSource.None, 7);
        Assert.Equal(4, RunStats.ExportDamage()[(int)DamageSource.PetGobbo]);
        Assert.Contains("Pet Gobbo<pos=25%>0.8<pos=44%>4<pos=62%>100%", RunStats.BuildWaveSummary(5f));

        // The names array is indexed by source and replaces the built-in label for the entries it
        // sets.
        string[] names = new string[RunStats.SourceCount];
        names[(int)DamageSource.Attack] = "Handaxe";
        Assert.StartsWith("\n\n<size=22><align=left><b>SOURCE</b><pos=32%>", RunStats.BuildSummary(RunStats.ExportDamage(), RunStats.ExportCC(), names));
        Assert.Contains("Handaxe<pos=32%>12,345", RunStats.BuildSummary(RunStats.ExportDamage(), RunStats.ExportCC(), names));
    }
}
