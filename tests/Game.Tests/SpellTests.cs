/*
 * Plays each spec in the host to check its spells, resource and passives. A spell chosen in the
 * level-1 class draft must cast through its input, create its object and start a 10-second
 * cooldown on the HUD. Each spec's resource must fill and pay off while secondaries hit and a held
 * item primes. Shield's stance swaps the Block maximum, and the Shaman chain lightning is traced
 * jump by jump on gobbos at set distances. Helpers find a gobbo to aim at, collect object ids by
 * name, and read a resource that for some specs lives on the gobbos.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SpellTests : HostTest
{
    /// <summary>
    /// Each row gives a spec, the class-draft card holding the spell, how it is cast (right click,
    /// a held key, or auto mode), the spell's HUD name, and the name of an object the cast creates.
    /// </summary>
    [Theory]
    [InlineData("Axe", 1, "auto", "Whirlwind", "WhirlwindVisual")]
    [InlineData("Axe", 2, "e", "Frenzy", "FrenzyVisual")]
    [InlineData("Shield", 1, "rmb", "Charge", "ChargeTrail")]
    [InlineData("Shield", 2, "k", "Stance", "StanceFlash")]
    [InlineData("Bow", 1, "rmb", "Volley", "VolleyVisual")]
    [InlineData("Bow", 2, "e", "Strafe", "Projectile(Clone)")]
    [InlineData("Dagger", 1, "rmb", "Smokescreen", "SmokescreenVisual")]
    [InlineData("Dagger", 2, "k", "Vanish", "Projectile(Clone)")]
    [InlineData("Fire", 1, "e", "Meteor", "FallingMeteor")]
    [InlineData("Fire", 2, "auto", "Hydra", "ProjectileCircle(Clone)")]
    [InlineData("Frost", 1, "k", "Hail", "HailAreaVisual")]
    [InlineData("Frost", 2, "rmb", "Glacier", "GlacierObstacle")]
    [InlineData("Shaman", 1, "e", "StormStrike", "Projectile(Clone)")]
    [InlineData("Shaman", 2, "auto", "Totem", "ProjectileCircle(Clone)")]
    public void TheSpellPickedInTheLevelOneDraftCastsOnRightClickEKOrAutoAndItsCooldownRunsOnTheHud(string spec, int card, string cast, string spell, string madeObject)
    {
        StartRun(spec);
        PickStartingItem();
        PlayUntil("CLASS DRAFT (LEVEL 1)");
        // Auto mode is turned off before waiting, so the spell sits at READY; for the auto-cast
        // spells, turning it back on is the cast.
        Run("click card" + card, "click confirmButton", "click autoModeToggleButton", "wait 10");
        Assert.Equal($"spellStatusText: SPELL [{spell}]: READY", Hud("spellStatusText"));
        Enemy target = GobboAwayFrom(Find<PlayerController>());
        // Ids of same-named objects that already exist are noted first, so only objects made after
        // the cast count.
        int[] before = Named(madeObject);
        Run(Aim(target));
        // A key cast is held for 0.02 s and then released.
        Run(cast == "auto" ? new[] { "click autoModeToggleButton" } : cast == "rmb" ? new[] { "rmb" } : new[] { "hold " + cast, "wait 0.02", "release " + cast });
        bool made = Named(madeObject).Except(before).Any();
        Assert.Equal($"spellStatusText: SPELL [{spell}]: 10.0s", Hud("spellStatusText"));
        // The made object is polled after each of 120 waits of 0.02 s, since it may appear some
        // frames after the cast or be gone by the end.
        for (int frame = 0; frame < 120; frame++, made |= Named(madeObject).Except(before).Any()) Run("wait 0.02");
        Assert.True(made);
        Assert.Equal($"spellStatusText: SPELL [{spell}]: 8.0s", Hud("spellStatusText"));
    }

    /// <summary>
    /// Each row gives a spec, the passive to take from its two options, and the held item whose HUD
    /// line must reach Primed.
    /// </summary>
    [Theory]
    [InlineData("Axe", UpgradeId.Passive_Axe_RageAttackSpeed, UpgradeId.Item_Split)]
    [InlineData("Shield", UpgradeId.Passive_Shield_Secondary, UpgradeId.Item_Chain)]
    [InlineData("Bow", UpgradeId.Passive_Bow_SecondaryArrow, UpgradeId.Item_Pierce)]
    [InlineData("Dagger", UpgradeId.Passive_Dagger_Shuriken, UpgradeId.Item_Splash)]
    [InlineData("Fire", UpgradeId.Passive_Fire_CrippleEmber, UpgradeId.Item_Crit)]
    [InlineData("Frost", UpgradeId.Passive_Frost_Snowball, UpgradeId.Item_Chain)]
    [InlineData("Shaman", UpgradeId.Passive_Shaman_SecondarySpark, UpgradeId.Item_Split)]
    public void EachSpecsResourceFillsAndPaysOffWhileItsSecondariesFlyAndItsHeldItemPrimes(string spec, UpgradeId passive, UpgradeId item)
    {
        StartRun(spec);
        PlayerController player = Find<PlayerController>();
        UpgradeDatabase.GetPassiveOptions(spec, out UpgradeOption passive1, out UpgradeOption passive2);
        // Whichever of the two offered passives matches the row is applied directly, without a
        // draft.
        player.ApplyUpgrade(passive1.id == passive ? passive1 : passive2);
        UpgradeOption held = UpgradeDatabase.GetItemOption(item, spec, UpgradeId.None);
        // The item's HUD line starts with its upper-cased title and a colon, which the checks in
        // Play look for.
        string itemStatus = held.title.ToUpperInvariant() + ": ";

        bool filled = false, spent = false, primed = false, primedAttackFired = false;
        // Either sign counts as a payoff: the resource dropping after it was full, or any damage
        // booked to DamageSource.Resource.
        bool PaidOff() => spent || Ledger(DamageSource.Resource) > 0;
        // Steps the game in 0.1 s waits, for up to 300 steps (30 s) or until the condition holds,
        // latching each flag when it is first seen so a brief state is not missed.
        void Play(System.Func<bool> until)
        {
            for (int step = 0; step < 300 && !until(); step++)
            {
                Run("wait 0.1");
                filled |= Level(player) >= player.MaxResource;
                // Spending is only judged for the four resources the player holds; Poison, Burn
                // and Cold rely on the Resource damage check.
                spent |= filled && player.CurrentResource < player.MaxResource && player.ResourceName is "Rage" or "Block" or "Focus" or "Overload";
                string hud = Hud("resourceStatusText");
                // Evaluated before primed is updated, so the 1st attack counts only if Primed was
                // seen on an earlier step.
                primedAttackFired |= primed && hud.Contains(itemStatus + "1st");
                primed |= hud.Contains(itemStatus + "Primed");
            }
        }

        Play(until: () => Hud("headerText").Contains("ITEM DRAFT"));
        PickStartingItem();
        // The test's own item goes into slot 0 after the drafted starting item is picked.
        player.ApplyHeldItem(held, 0);
        Play(until: () => filled && PaidOff() && Ledger(DamageSource.Secondary) > 0 && primedAttackFired);

        Assert.True(filled);
        Assert.True(PaidOff());
        Assert.True(Ledger(DamageSource.Secondary) > 0);
        Assert.True(primedAttackFired);
    }

    [Fact]
    public void EachSpecHasItsOwnResourceAndMaxAndStanceSwitchesTheBlockMaxToFourAndBackToSix()
    {
        StartRun("Shield");
        PlayerController player = Find<PlayerController>();
        // Shield starts full at 5 Block; each other spec below starts at 0 of its own maximum.
        Assert.Equal(("Block", 5, 5), (player.ResourceName, player.MaxResource, player.CurrentResource));
        foreach ((string spec, string resource, int max) in new[] { ("Axe", "Rage", 7), ("Bow", "Focus", 6), ("Dagger", "Poison", 3), ("Fire", "Burn", 2), ("Frost", "Cold", 4), ("Shaman", "Overload", 8) })
        {
            // The spec is switched on the same player, and ApplySelectionVisuals resets the
            // resource name, maximum and current value.
            player.SelectionData.SetSelection(CharacterSelectionData.CharacterClass.Warrior, spec, Color.white);
            player.ApplySelectionVisuals();
            Assert.Equal((resource, max, 0), (player.ResourceName, player.MaxResource, player.CurrentResource));
        }

        player.SelectionData.SetSelection(CharacterSelectionData.CharacterClass.Warrior, "Shield", Color.white);
        player.ApplySelectionVisuals();
        player.SetActiveSpell(PlayerController.ActiveSpellId.Stance, UpgradeId.Spell_Shield_Stance);
        // The first cast leaves defensive stance, giving Block a max of 4 filled to 4; the second
        // cast returns to it with 6 of 6, so the starting 5 matches neither stance.
        player.CastActiveSpellWithDir(Vector2.right);
        Assert.False(player.IsDefensiveStance);
        Assert.Equal((4, 4), (player.MaxResource, player.CurrentResource));
        player.SetActiveSpell(PlayerController.ActiveSpellId.Stance, UpgradeId.Spell_Shield_Stance);
        player.CastActiveSpellWithDir(Vector2.right);
        Assert.True(player.IsDefensiveStance);
        Assert.Equal((6, 6), (player.MaxResource, player.CurrentResource));
    }

    [Fact]
    public void ChainLightningJumpsOncePerShockToTheNearestUnhitGobboAndOnlyMaxShockHitsAndSpendsItsTarget()
    {
        StartRun("Shaman");
        PlayerController player = Find<PlayerController>();
        // The gobbos stand at rising offsets, so the nearest unhit one is near, then mid, then
        // far, then farthest.
        Enemy main = Gobbo(0f), near = Gobbo(1f), mid = Gobbo(3f), far = Gobbo(6f), farthest = Gobbo(10f);
        main.StatusEffects.ApplyShock(2);

        // At 2 Shock, two jumps hit near and mid for 1 each; main is below the max of 3, so it
        // takes no hit and keeps its stacks.
        Assert.Equal(new[] { near, mid }, player.ApplyShamanChainLightning(main, 2, DamageSource.Resource, false));
        Assert.Equal(new[] { 100, 99, 99, 100, 100 }, Health(main, near, mid, far, farthest));
        Assert.Equal(2, main.StatusEffects.ShockStacks);

        main.StatusEffects.ApplyShock(1);
        // At 3 Shock main is at max: three jumps run, main is hit for 1 as well, and all its
        // stacks are spent.
        Assert.Equal(new[] { near, mid, far }, player.ApplyShamanChainLightning(main, 3, DamageSource.Resource, false));
        Assert.Equal(new[] { 99, 98, 98, 99, 100 }, Health(main, near, mid, far, farthest));
        Assert.Equal(0, main.StatusEffects.ShockStacks);

        farthest.StatusEffects.ApplyShock(1);
        // With the last argument true, the single jump goes to farthest, which was just given
        // Shock, instead of any nearer gobbo.
        Assert.Equal(farthest, player.ApplyShamanChainLightning(main, 1, DamageSource.Resource, true).Single());

        // Resource damage raises the base damage; each later jump loses a third of it.
        UpgradeOption resourceDamage = UpgradeDatabase.GetRogueliteOptions("Shaman", UpgradeId.None).First(o => o.id == UpgradeId.Roguelite_ResourceDamage);
        player.ApplyUpgrade(resourceDamage);
        player.ApplyUpgrade(resourceDamage);
        int[] before = Health(main, near, mid, far);
        player.ApplyShamanChainLightning(main, 3, DamageSource.Resource, false);
        // Traced: two upgrades give a base of 3, so main and the first jump take 3, then each
        // later jump is 1 less, giving 2 and then 1.
        Assert.Equal(new[] { 3, 3, 2, 1 }, before.Zip(Health(main, near, mid, far), (b, a) => b - a));
    }

    [Fact]
    public void MaxShockPassiveKeepsOneShockOnTheTargetAndShocksTheLastLinkWhichChainsAgainWhenItWasAtMax()
    {
        StartRun("Shaman");
        PlayerController player = Find<PlayerController>();
        // Shaman's first passive option is the max-shock one.
        UpgradeDatabase.GetPassiveOptions("Shaman", out UpgradeOption maxShock, out _);
        player.ApplyUpgrade(maxShock);
        Enemy main = Gobbo(0f), second = Gobbo(1f), third = Gobbo(2f), lastLink = Gobbo(4f);
        main.StatusEffects.ApplyShock(3);

        // With the passive, main keeps 1 of its 3 stacks instead of dropping to 0, and lastLink,
        // the fourth gobbo reached, gains 1 Shock.
        Assert.Equal(new[] { second, third, lastLink }, player.ApplyShamanChainLightning(main, 3, DamageSource.Resource, false));
        Assert.Equal(1, main.StatusEffects.ShockStacks);
        Assert.Equal(1, lastLink.StatusEffects.ShockStacks);

        lastLink.StatusEffects.ApplyShock(2);
        int[] before = Health(main, second, third, lastLink);
        player.ApplyShamanChainLightning(main, 3, DamageSource.Resource, false);
        // The last link was at 3 Shock: it takes its own max-shock hit and chains back through the others.
        Assert.Equal(new[] { 2, 2, 2, 2 }, before.Zip(Health(main, second, third, lastLink), (b, a) => b - a));
        Assert.Equal(1, lastLink.StatusEffects.ShockStacks);
    }

    /// <summary>
    /// Current health in argument order, so before and after arrays zip into per-gobbo damage.
    /// </summary>
    static int[] Health(params Enemy[] gobbos) => gobbos.Select(e => e.CurrentHealth).ToArray();

    /// <summary>
    /// FindObjectsByType skips inactive objects by default, so only active objects with exactly
    /// this name are counted.
    /// </summary>
    static int[] Named(string objectName)
        => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == objectName).Select(t => t.gameObject.GetInstanceID()).ToArray();

    // A gobbo on screen at least 4 units from the player, so that shots at it are still flying a few frames later.
    Enemy GobboAwayFrom(PlayerController player)
    {
        // Checks up to 60 times, 0.5 s apart, and x below 14 counts as on screen.
        for (int step = 0; step < 60; step++, Run("wait 0.5"))
        {
            Enemy gobbo = Gobbos().FirstOrDefault(e => e.transform.position.x < 14f && Vector3.Distance(e.transform.position, player.transform.position) > 4f);
            if (gobbo != null) return gobbo;
        }
        throw new Xunit.Sdk.XunitException("no gobbo came on screen");
    }

    // The spec's resource: the player's own (Rage, Block, Focus, Overload) or the most stacks it has put on a gobbo (Poison, Burn, Cold).
    static int Level(PlayerController player)
    {
        var statuses = Gobbos().Select(e => e.StatusEffects).Where(s => s != null).ToList();
        switch (player.ResourceName)
        {
            // DefaultIfEmpty makes Max give 0 when there are no gobbos instead of throwing on an
            // empty sequence.
            case "Poison": return statuses.Select(s => s.PoisonStacks).DefaultIfEmpty().Max();
            case "Burn": return statuses.Select(s => s.BurnStacks).DefaultIfEmpty().Max();
            // Freezing resets Cold stacks to 0, so a frozen gobbo is counted as the full 4 rather
            // than as empty.
            case "Cold": return statuses.Select(s => s.IsFrozen ? 4 : s.ColdStacks).DefaultIfEmpty().Max();
            default: return player.CurrentResource;
        }
    }
}
