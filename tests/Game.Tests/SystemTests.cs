/*
 * Runs the host game to check the systems around the player. Each roguelite gate with its item
 * must book damage to its own DamageSource and show its status on gobbos. Inside trees grow and
 * blast gobbos standing on them, and castle arrows stop at their first hit. Status stacks must
 * keep their caps, slows, freezes and expiry times; barricades hold and hurt gobbos until broken,
 * and the boom button spends a charge. Helpers list inside trees, read a gobbo's status label, and
 * plant a tree under a walking gobbo.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class SystemTests : HostTest
{
    /// <summary>
    /// Markers searched for in a gobbo's status label: Cripple as its whole tag, Cold only as an
    /// opening tag, since its count varies.
    /// </summary>
    const string Cripple = "<color=#FFDD00>1</color>";
    const string Cold = "<color=#3399FF>";

    // Frost's attacks leave Cold on gobbos; the snowball tower and the Immolate and Barricade items add Cripple.
    [Theory]
    [InlineData(UpgradeId.Roguelite_PetCount, UpgradeId.Item_Pet, DamageSource.PetGobbo, Cold)]
    [InlineData(UpgradeId.Roguelite_CastleAttack, UpgradeId.Item_Castle, DamageSource.CastleArrow, Cold)]
    [InlineData(UpgradeId.Roguelite_CastleCripple, UpgradeId.Item_CastleCripple, DamageSource.CastleSnowball, Cripple)]
    [InlineData(UpgradeId.Roguelite_CastleLaser, UpgradeId.Item_CastleLaser, DamageSource.CastleLaser, Cold)]
    [InlineData(UpgradeId.Roguelite_CastleBomb, UpgradeId.Item_CastleBomb, DamageSource.CastleBomb, Cold)]
    [InlineData(UpgradeId.Roguelite_Immolate, UpgradeId.Item_Immolate, DamageSource.Immolate, Cripple)]
    [InlineData(UpgradeId.Roguelite_Barricade, UpgradeId.Item_Barricade, DamageSource.Barricade, Cripple)]
    public void EachSystemGateWithItsItemHurtsGobbosAndTheirStatusesShowOnThem(UpgradeId gate, UpgradeId item, DamageSource source, string status)
    {
        StartRun("Frost");
        PickStartingItem();
        PlayerController player = Find<PlayerController>();
        // Single fails the test unless Frost's roguelite options hold exactly one entry with this
        // id.
        player.ApplyUpgrade(UpgradeDatabase.GetRogueliteOptions("Frost", UpgradeId.None).Single(o => o.id == gate));
        player.ApplyHeldItem(UpgradeDatabase.GetItemOption(item, "Frost", UpgradeId.None), 0);

        bool statusShown = false;
        // Plays up to 300 steps of 0.1 s, stopping once both damage and status are seen; the
        // status flag latches because labels change as stacks expire.
        for (int step = 0; step < 300 && !(statusShown && RunStats.ExportDamage()[(int)source] > 0); step++)
        {
            Run("wait 0.1");
            statusShown |= Gobbos().Any(e => StatusText(e).Contains(status));
        }
        Assert.True(RunStats.ExportDamage()[(int)source] > 0);
        Assert.True(statusShown);
    }

    [Fact]
    public void InsideTreesGrowAfterEachLevelAndClickingOneTwiceBlastsTheGobbosOnIt()
    {
        StartRun();
        PickStartingItem();
        // No draft offers the tree gate (jobs.md §2.10), so the upgrade is applied as a draft would.
        Find<PlayerController>().ApplyUpgrade(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_TreeGate, "Trees", "Trees grow after each level."));
        // No inside tree exists before the first level ends.
        Assert.Empty(InsideTrees());
        PlayUntil("CLASS DRAFT (LEVEL 1)");
        // Exactly one inside tree has grown when level 1 ends.
        treescript first = Assert.Single(InsideTrees());
        Run("click card1", "click confirmButton");
        PlayUntil("CLASS DRAFT (LEVEL 2)");
        // After level 2, a tree other than the first is present.
        Assert.Contains(InsideTrees(), tree => tree != first);

        // With auto mode off, shots still flying may finish level 3 and open its draft too.
        Run("click card1", "click confirmButton", "click autoModeToggleButton", "wait 5");
        while (Run("show").Contains("CLASS DRAFT")) Run("click card1", "click confirmButton");
        (treescript planted, Enemy gobbo) = GobboOnAPlantedInsideTree();
        // Tree blasts are booked to DamageSource.Other, and the total is noted so the first click
        // can be shown to add nothing.
        int blasted = RunStats.ExportDamage()[(int)DamageSource.Other];
        Run(Aim(gobbo), "lmb");
        Assert.Equal(blasted, RunStats.ExportDamage()[(int)DamageSource.Other]);
        // The second click blasts for at least 5; Unity's overloaded == makes the destroyed tree
        // compare equal to null.
        Run("lmb", "wait 1");
        Assert.True(RunStats.ExportDamage()[(int)DamageSource.Other] >= blasted + 5);
        Assert.True(gobbo.MaxHealth - gobbo.CurrentHealth >= 5);
        Assert.True(planted == null);
    }

    [Fact]
    public void InAutoModeAnInsideTreeBlastsTheGobboOnItThoughAnotherColliderOverlapsTheTreeFirst()
    {
        StartRun();
        // The rock sits on the tree's spot before the tree exists, so its collider is among those
        // the blast meets before the gobbo.
        new GameObject("Rock", typeof(BoxCollider2D)).transform.position = new Vector3(0f, -7f, 0f);
        Enemy gobbo = Gobbo(0f);
        // Auto mode is still on here, so the tree blasts within 0.1 s without a click.
        treespawner.Instance.SpawnInsideAt(new Vector3(0f, -7f, 0f));
        Run("wait 0.1");
        Assert.True(Ledger(DamageSource.Other) >= 5);
        Assert.True(gobbo.MaxHealth - gobbo.CurrentHealth >= 5);
    }

    [Fact]
    public void ACastleArrowWithoutAChainEndsOnItsFirstHitThoughTwoGobbosStandWhereItLands()
    {
        StartRun();
        // Auto mode is turned off so no shots but the arrow reach the gobbos or the ledger.
        Run("click autoModeToggleButton");
        // Both gobbos stand at the same spot, so the arrow reaches both at once.
        Enemy[] pair = { Gobbo(0f), Gobbo(0f) };
        GameObject arrow = new GameObject("CastleArrow", typeof(CircleCollider2D), typeof(Rigidbody2D));
        arrow.GetComponent<CircleCollider2D>().isTrigger = true;
        arrow.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        arrow.transform.position = new Vector3(-0.5f, -7f, 0f);
        arrow.AddComponent<CastleProjectile>().Setup(Vector2.right, pair[0].transform, 3, false, false);
        Run("wait 0.5");
        Assert.Single(pair, e => e.CurrentHealth < e.MaxHealth);
        // One gobbo hit for 3 means exactly one hit landed.
        Assert.Equal(3, Ledger(DamageSource.CastleArrow));
    }

    [Fact]
    public void StatusStacksStopAtTheirCapsAndSlowTheGobboAndTheFifthColdFreezesItButOnlyCripplesABoss()
    {
        StartRun();
        Enemy gobbo = Gobbo(0f), boss = Gobbo(4f, GobboType.Boss);
        StatusEffectManager status = gobbo.StatusEffects;
        status.ApplyPoison(5);
        status.ApplyBurn(5);
        status.ApplyShock(5);
        status.ApplyCold(4);
        // Caps are Poison 3, Burn 2 and Shock 3, while 4 Cold is one short of a freeze.
        Assert.Equal((3, 2, 3, 4, false), (status.PoisonStacks, status.BurnStacks, status.ShockStacks, status.ColdStacks, status.IsFrozen));
        // The label lists one colored count per status: 3, 2, 4, 3, with Cold third, as the Cold
        // marker shows.
        Assert.Equal("<color=#B026FF>3</color> <color=#FF7700>2</color> <color=#3399FF>4</color> <color=#66CCFF>3</color>", StatusText(gobbo));
        Assert.Equal(0.7f, status.GetSpeedMultiplier(), 3);
        status.ApplyCripple();
        // Cripple scales the speed multiplier by 0.8, from 0.7 to 0.56.
        Assert.Equal(0.56f, status.GetSpeedMultiplier(), 3);

        status.ApplyCold();
        // The fifth Cold freezes, resets Cold to 0 and stops the gobbo.
        Assert.Equal((true, 0, 98), (status.IsFrozen, status.ColdStacks, gobbo.CurrentHealth));
        Assert.Equal(0f, status.GetSpeedMultiplier());

        boss.StatusEffects.ApplyCold(4);
        boss.StatusEffects.ApplyCold();
        // A boss is crippled instead of frozen by the fifth Cold, but it still drops to 98 health.
        Assert.Equal((false, true, 98), (boss.StatusEffects.IsFrozen, boss.StatusEffects.IsCrippled, boss.CurrentHealth));
    }

    [Fact]
    public void StatusesWearOffOnTheirOwnClocksWhileBurnHurtsOncePerSecond()
    {
        StartRun();
        Run("click autoModeToggleButton");
        Enemy gobbo = Gobbo(4f);
        StatusEffectManager status = gobbo.StatusEffects;
        status.ApplyFreeze();
        status.ApplyBurn(2);
        status.ApplyPoison(3);
        status.ApplyShock(3);
        status.ApplyCripple();
        Assert.Equal(98, gobbo.CurrentHealth);

        Run("wait 1.05");
        // After just over 1 s the freeze has ended, Cripple remains, and Burn has dealt 1 and lost
        // a stack.
        Assert.Equal((false, true, 1, 3, 3, 97), (status.IsFrozen, status.IsCrippled, status.BurnStacks, status.PoisonStacks, status.ShockStacks, gobbo.CurrentHealth));
        Run("wait 1");
        // By 2 s Cripple and the last Burn stack are gone, after Burn's second point of damage.
        Assert.Equal((false, 0, 3, 3, 96), (status.IsCrippled, status.BurnStacks, status.PoisonStacks, status.ShockStacks, gobbo.CurrentHealth));
        Run("wait 1");
        Assert.Equal((0, 3), (status.PoisonStacks, status.ShockStacks));
        Run("wait 2");
        // Poison lasts about 3 s and Shock about 5 s, and neither dealt any damage here.
        Assert.Equal(0, status.ShockStacks);
        Assert.Equal("", StatusText(gobbo));
        Assert.Equal(96, gobbo.CurrentHealth);
    }

    [Fact]
    public void ABarricadeStopsAndHurtsEachGobboHittingItUntilItBreaksButABossBreaksItAtOnce()
    {
        StartRun();
        Run("click autoModeToggleButton");
        // Traced with 2 as the second argument: the gobbo is hurt at once to 99 and held at x 0.5,
        // and the next hit a second later takes it to 98 and breaks the barricade, freeing the
        // gobbo to walk on.
        Barricade.Spawn(new Vector3(0f, -7f, 0f), 2, 10f, 1, false, false);
        Enemy gobbo = Gobbo(0.5f);
        Run("wait 0.1");
        Assert.Equal((99, 0.5f), (gobbo.CurrentHealth, gobbo.transform.position.x));
        Assert.Single(Object.FindObjectsByType<Barricade>(FindObjectsSortMode.None));
        Run("wait 1");
        Assert.Equal(98, gobbo.CurrentHealth);
        Assert.Empty(Object.FindObjectsByType<Barricade>(FindObjectsSortMode.None));
        Run("wait 1");
        Assert.True(gobbo.transform.position.x < 0.5f);

        // A boss breaks even a barricade spawned with 5 on its first hit, takes 1, and walks on.
        Barricade.Spawn(new Vector3(6f, -7f, 0f), 5, 10f, 1, false, false);
        Enemy boss = Gobbo(6.5f, GobboType.Boss);
        Run("wait 0.1");
        Assert.Equal(99, boss.CurrentHealth);
        Assert.Empty(Object.FindObjectsByType<Barricade>(FindObjectsSortMode.None));
        Assert.True(boss.transform.position.x < 6.5f);

        // Away from any gobbo and with 0.5 as the third argument, the barricade is gone by 0.6 s
        // without being hit.
        Barricade.Spawn(new Vector3(-12f, 7f, 0f), 2, 0.5f, 1, false, false);
        Run("wait 0.6");
        Assert.Empty(Object.FindObjectsByType<Barricade>(FindObjectsSortMode.None));
    }

    [Fact]
    public void TheBoomButtonUsesAChargeToKillEveryGobboButTheBossesAndDoesNothingWithoutOne()
    {
        StartRun();
        PickStartingItem();
        Run("click autoModeToggleButton");
        PlayerController player = Find<PlayerController>();
        Assert.False(player.IsAutoMode);
        // The upgrade is applied directly and gives the charge the first click spends.
        player.ApplyUpgrade(UpgradeDatabase.GetRogueliteOptions("Axe", UpgradeId.None).Single(o => o.id == UpgradeId.Roguelite_KillAllNonBossGobbos));
        Gobbo(5f);
        Enemy boss = Gobbo(8f, GobboType.Boss);
        Run("click boomButton");
        // Only the boss is left, and no charge remains.
        Assert.Equal(new[] { boss }, Gobbos());
        Assert.Equal(0, player.killAllGobbosCharges);

        Enemy gobbo = Gobbo(5f);
        Run("click boomButton");
        // Without a charge the click leaves a new gobbo alive.
        Assert.False(gobbo.IsDead);
    }

    /// <summary>
    /// Inside trees are told apart from other trees by the InsideTree name prefix.
    /// </summary>
    static treescript[] InsideTrees()
        => Object.FindObjectsByType<treescript>(FindObjectsSortMode.None).Where(t => t.name.StartsWith("InsideTree")).ToArray();

    /// <summary>
    /// Text of the TextMeshPro label on the gobbo's StatusText child, empty once all its statuses
    /// have worn off.
    /// </summary>
    static string StatusText(Enemy gobbo) => gobbo.transform.Find("StatusText").GetComponent<TextMeshPro>().text;

    // Plants an inside tree with the spawner's own SpawnInsideAt in the path of an unhurt gobbo walking in from the right,
    // and waits until the gobbo stands on it.
    (treescript, Enemy) GobboOnAPlantedInsideTree()
    {
        Enemy gobbo = null;
        for (int step = 0; step < 60; step++, Run("wait 0.5"))
            if ((gobbo = Gobbos().FirstOrDefault(e => e.GobboType == GobboType.Normal && e.CurrentHealth == e.MaxHealth && e.transform.position.x > 4f && e.transform.position.x < 12f)) != null) break;
        Assert.NotNull(gobbo);
        treescript[] grown = InsideTrees();
        // Planted 1.5 units to the gobbo's left, ahead of it.
        treespawner.Instance.SpawnInsideAt(gobbo.transform.position + Vector3.left * 1.5f);
        // The new tree is found as the one not already grown, and the test fails unless exactly
        // one appeared.
        treescript tree = InsideTrees().Except(grown).Single();
        // Steps 0.1 s up to 50 times until the gobbo's position lies inside the tree's polygon
        // collider.
        for (int step = 0; step < 50 && !tree.GetComponent<PolygonCollider2D>().OverlapPoint(gobbo.transform.position); step++) Run("wait 0.1");
        Assert.True(tree.GetComponent<PolygonCollider2D>().OverlapPoint(gobbo.transform.position));
        return (tree, gobbo);
    }
}
