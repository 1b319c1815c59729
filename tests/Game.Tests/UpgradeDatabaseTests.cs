/*
 * Checks UpgradeDatabase's offers without a running game. It covers each spec's two spells and
 * second passive, item titles and descriptions that depend on the spec and the chosen spell,
 * Item_Attack coming back as Item_Power, and a legendary item that counts only for its own spec.
 */
using Xunit;

public class UpgradeDatabaseTests
{
    [Theory]
    [InlineData("Axe", UpgradeId.Spell_Axe_Whirlwind, UpgradeId.Spell_Axe_Frenzy, UpgradeId.Passive_Axe_RageAttackSpeed)]
    [InlineData("Shaman", UpgradeId.Spell_Shaman_StormStrike, UpgradeId.Spell_Shaman_Totem, UpgradeId.Passive_Shaman_SecondarySpark)]
    [InlineData("Frost", UpgradeId.Spell_Frost_Hail, UpgradeId.Spell_Frost_Glacier, UpgradeId.Passive_Frost_ColdSlowFreezeCripple)]
    public void EachSpecIsOfferedItsOwnSpellsAndPassives(string spec, UpgradeId spell1, UpgradeId spell2, UpgradeId passive2)
    {
        UpgradeDatabase.GetSpellOptions(spec, out UpgradeOption a, out UpgradeOption b);
        // Only the second passive is compared, and the first is discarded.
        UpgradeDatabase.GetPassiveOptions(spec, out _, out UpgradeOption p);
        Assert.Equal(new[] { spell1, spell2, passive2 }, new[] { a.id, b.id, p.id });
    }

    [Fact]
    public void ItemOptionsNameTheSpecsSecondaryAndSpellsAndOnlyItsLegendary()
    {
        // Item_Secondary takes its title from Fire's secondary, Firebolt, and SpellAmp takes its
        // title from the chosen spell, Hydra; Spellthief's description names Meteor, the Fire
        // spell not chosen.
        UpgradeOption secondary = UpgradeDatabase.GetItemOption(UpgradeId.Item_Secondary, "Fire", UpgradeId.Spell_Fire_Hydra);
        Assert.Equal("Firebolt", secondary.title);
        Assert.Equal("Hydra Amp", UpgradeDatabase.GetItemOption(UpgradeId.Item_SpellAmp, "Fire", UpgradeId.Spell_Fire_Hydra).title);
        Assert.Contains("Meteor", UpgradeDatabase.GetItemOption(UpgradeId.Item_Spellthief, "Fire", UpgradeId.Spell_Fire_Hydra).description);
        Assert.Equal(UpgradeId.Item_Power, UpgradeDatabase.GetItemOption(UpgradeId.Item_Attack).id);
        Assert.True(UpgradeDatabase.IsLegendaryItemForSpec(UpgradeId.Item_Legendary_Fire, "Fire"));
        Assert.False(UpgradeDatabase.IsLegendaryItemForSpec(UpgradeId.Item_Legendary_Fire, "Axe"));
    }
}
