/*
 * Builds the upgrade choices offered for each class spec. It returns pairs of spell, passive,
 * resource and spell-upgrade options, plus full lists of roguelite upgrades, relics, mutators and
 * items; each entry is an UpgradeOption with a category, id, title and description. Most methods
 * pick the spec by lowercasing the spec string and testing substrings in a fixed order, and
 * anything unmatched falls back to frost. The spell chosen earlier feeds back in:
 * GetSpellUpgradeOptions branches on its id, and the roguelite and item lists insert its title,
 * found through GetSpellOptions, into their text. Every list is rebuilt on each call, and the
 * single-item and single-relic lookups search such a fresh list by id.
 */
using System.Collections.Generic;

/// <summary>
/// Holds no mutable state. Each call constructs new UpgradeOption objects and lists, so a caller
/// can keep, reorder or trim what it receives without changing what later calls return.
/// </summary>
public static class UpgradeDatabase
{
    /// <summary>
    /// Level cap shared by the spell duration and spell AoE upgrades. The two float constants below
    /// give the bonus one level adds to each.
    /// </summary>
    public const int MaxSpellDurationAndAoeLevel = 5;
    public const float SpellDurationBonusPerLevel = 1f;
    public const float SpellAoeBonusPerLevel = 0.5f;

    /// <summary>
    /// Maps a chosen spell id to its own title and to the title of the spec's other spell. It
    /// re-runs GetSpellOptions, so the names always match that method's text. The pairing depends
    /// on which option matched: choosing the second spell makes the first one the thief name. An id
    /// that matches neither option, such as UpgradeId.None or a spell from another spec, yields the
    /// placeholders "Spell" and "the other spell".
    /// </summary>
    private static void GetSpellNames(string spec, UpgradeId spellId, out string spell, out string spellThief)
    {
        UpgradeOption opt1, opt2;
        GetSpellOptions(spec, out opt1, out opt2);
        if (spellId == opt1.id) { spell = opt1.title; spellThief = opt2.title; }
        else if (spellId == opt2.id) { spell = opt2.title; spellThief = opt1.title; }
        else { spell = "Spell"; spellThief = "the other spell"; }
    }

    /// <summary>
    /// Returns the two active spells offered to a spec as opt1 and opt2. The spec is lowercased and
    /// tested by substring for axe, shield, bow, dagger, fire and shaman in that order, so the
    /// first hit wins and any other string gets the frost pair Hail and Glacier. A null spec throws
    /// at ToLowerInvariant. The same chain is repeated in every spec-keyed method here, so adding a
    /// spec means extending each of them.
    /// </summary>
    public static void GetSpellOptions(string spec, out UpgradeOption opt1, out UpgradeOption opt2)
    {
        // Invariant lowercasing makes the test case-insensitive regardless of the current culture,
        // so "Axe", "AXE" and "axe" all take the axe branch.
        string s = spec.ToLowerInvariant();
        // opt1 in each branch is the spell that GetSpellUpgradeOptions tests for explicitly. opt2
        // is the spell that method falls back to.
        if (s.Contains("axe")) { opt1 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Axe_Whirlwind, "Whirlwind", "Deals damage around you for a period of time."); opt2 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Axe_Frenzy, "Frenzy", "Gain increased attack speed for a period of time."); }
        else if (s.Contains("shield")) { opt1 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Shield_Charge, "Charge", "Blocks and damages all enemies hit."); opt2 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Shield_Stance, "Stance", "Switch between Defensive Stance and Offensive Stance."); }
        else if (s.Contains("bow")) { opt1 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Bow_Volley, "Volley", "Deals damage in an area for a period of time."); opt2 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Bow_Strafe, "Strafe", "Fires 3 arrows in rapid succession."); }
        else if (s.Contains("dagger")) { opt1 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Dagger_Smokescreen, "Smokescreen", "Applies poison in an area for a period of time."); opt2 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Dagger_Vanish, "Vanish", "Teleport to the cursor, deal 3 damage and apply 3 Poison to the nearest nearby enemy, then fire a primary projectile at the nearest enemy within normal attack range."); }
        else if (s.Contains("fire")) { opt1 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Fire_Meteor, "Meteor", "Deals damage in an area."); opt2 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Fire_Hydra, "Hydra", "Summon a Pet that applies burn to enemies."); }
        else if (s.Contains("shaman")) { opt1 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Shaman_StormStrike, "Stormstrike", "Deal damage and apply Shock"); opt2 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Shaman_Totem, "Totem", "Summon a Totem that attacks to apply Shock. 5s Duration."); }
        else { opt1 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Frost_Hail, "Hail", "Slow on cast and apply cold in an area for a period of time."); opt2 = new UpgradeOption(UpgradeCategory.ActiveSpell, UpgradeId.Spell_Frost_Glacier, "Glacier", "Spawn a piece of ice that blocks and damages enemies."); }
    }

    /// <summary>
    /// Offers the spec's two passive upgrades, chosen with the same ordered substring test and
    /// frost fallback as GetSpellOptions. The category is set separately on each option rather than
    /// by this method, so any routing by category has to read it from the option itself.
    /// </summary>
    public static void GetPassiveOptions(string spec, out UpgradeOption opt1, out UpgradeOption opt2)
    {
        string s = spec.ToLowerInvariant();
        if (s.Contains("axe")) { opt1 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Axe_OverflowRetain, "Rage Attack", "Rage Attack cripples and retains rage"); opt2 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Axe_RageAttackSpeed, "Attacks", "Attacks throw a Handaxe on hit."); }
        else if (s.Contains("shield")) { opt1 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Shield_BlockRetaliate, "Block", "Block requirement reduced."); opt2 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Shield_Secondary, "Block", "Blocking throws a Shield from the attacker."); }
        else if (s.Contains("bow")) { opt1 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Bow_FocusRetain, "Focus Shot", "Focus shot cripples and retains focus"); opt2 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Bow_SecondaryArrow, "Attacks", "Attacks fire an Arrow."); }
        else if (s.Contains("dagger")) { opt1 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Dagger_PermanentMaxPoison, "Max Poison", "Max Poison is permanent and deals damage every second."); opt2 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Dagger_Shuriken, "Attacks", "Attacks throw a Shuriken."); }
        else if (s.Contains("fire")) { opt1 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Fire_CrippleBurn, "Max Burn", "Attacks apply more burn and Max Burn spreads and cripples."); opt2 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Fire_CrippleEmber, "Attacks", "Attacks throw a Firebolt."); }
        else if (s.Contains("shaman")) { opt1 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Shaman_ShockSpread, "Max Shock", "Max-Shock Chain Lightning retains Shock and applies Shock to its last link. If its last link has Max-Shock, trigger Chain Lightning."); opt2 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Shaman_SecondarySpark, "Attacks", "Attacks throw a secondary Spark on hit."); }
        else { opt1 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Frost_Snowball, "Attacks", "Attacks apply more cold and throw Icicles."); opt2 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Frost_ColdSlowFreezeCripple, "Cold", "Cold slows and freeze applies cripple."); }
    }

    /// <summary>
    /// Offers the two upgrades tied to the spec's resource mechanic, chosen with the same ordered
    /// substring test and frost fallback as the other spec-keyed methods.
    /// </summary>
    public static void GetResourceOptions(string spec, out UpgradeOption opt1, out UpgradeOption opt2)
    {
        string s = spec.ToLowerInvariant();
        if (s.Contains("axe")) { opt1 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Axe_CooldownOnCast, "Rage Attack", "Rage Attack reduces spell cooldown and spellcasts grant Rage."); opt2 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Axe_OverflowHandaxes, "Rage Attack", "Rage Attack throws Handaxes."); }
        else if (s.Contains("shield")) { opt1 = new UpgradeOption(UpgradeCategory.PassiveUpgrade, UpgradeId.Passive_Shield_CrippleDamage, "Block", "Block damage is AoE and applies Cripple."); opt2 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Shield_BlockCooldown, "Block", "Gain cooldown reduction when blocking enemies."); }
        else if (s.Contains("bow")) { opt1 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Bow_FocusDoubleCripple, "Focus Shot", "Focus Shot fires Arrows."); opt2 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Bow_FocusCooldownAndGain, "Focus Shot", "Focus Shot reduces spell cooldown and spellcasts grant Focus."); }
        else if (s.Contains("dagger")) { opt1 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Dagger_MaxPoisonDmg, "Max Poison", "Attacking Max Poison enemies deals aoe damage."); opt2 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Dagger_MaxPoisonCooldown, "Max Poison", "Reduce spell cooldown when attacking Max Poison enemies."); }
        else if (s.Contains("fire")) { opt1 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Fire_MaxBurnBurst, "Burn", "Increased burn duration and reaching/attacking Max Burn enemies deals damage and cripples."); opt2 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Fire_MaxBurnCooldown, "Max Burn", "Gain cooldown reduction when attacking Max Burn enemies."); }
        else if (s.Contains("shaman")) { opt1 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Shaman_OverloadSparks, "Overload", "Overload attack triggers a free Max-Shock Chain Lightning and fires 2 Sparks."); opt2 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Shaman_ShockDamage, "Chain Lightning", "Attacks trigger Chain Lightning."); }
        else { opt1 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Frost_FreezeCooldown, "Cold", "Gain cooldown reduction when attacking enemies with cold."); opt2 = new UpgradeOption(UpgradeCategory.ResourceUpgrade, UpgradeId.Resource_Frost_FreezeIcicle, "Freeze", "Freeze deals AoE damage."); }
    }

    /// <summary>
    /// Returns the two refinements for the spell the player took. Inside each spec branch only the
    /// first spell from GetSpellOptions is tested, so any other chosenSpell receives the second
    /// spell's pair. That includes UpgradeId.None and a spell id from a different spec. For
    /// example, spec "Bow" with Spell_Axe_Whirlwind falls through to the Strafe upgrades Multi Shot
    /// and Explosive Shot.
    /// </summary>
    public static void GetSpellUpgradeOptions(string spec, UpgradeId chosenSpell, out UpgradeOption opt1, out UpgradeOption opt2)
    {
        // The lowercased copy is used only to detect the spec; the spell is compared by enum id,
        // so its casing plays no part.
        string s = spec.ToLowerInvariant();
        if (s.Contains("axe"))
        {
            if (chosenSpell == UpgradeId.Spell_Axe_Whirlwind) { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Axe_Whirlwind_Twister, "Twister", "Whirlwind applies Cripple. Reduces cooldown by half."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Axe_Whirlwind_Tornado, "Tornado", "Whirlwind deals increased damage."); }
            else { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Axe_Frenzy_Berserk, "Berserk", "Frenzy attacks are aoe and deals increased damage."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Axe_Frenzy_Rampage, "Rampage", "Frenzy attacks are faster, cripples and deals increased damage."); }
        }
        else if (s.Contains("shield"))
        {
            if (chosenSpell == UpgradeId.Spell_Shield_Charge) { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Shield_Charge_ShieldWall, "Shield Wall", "Charge replenishes and locks Block for 1s."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Shield_Charge_ShieldBash, "Shield Bash", "Charge deals increased damage. Reduces cooldown by half."); }
            else { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Shield_Stance_RefreshingRoar, "Last Stand", "Deal Block damage when you don't have enough Block, once per second per enemy."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Shield_Stance_BattleShout, "Battle Shout", "Stance grants both switch attack effects and throws Shields. Reduces cooldown by half."); }
        }
        else if (s.Contains("bow"))
        {
            // Titles do not always follow the id names. SpellUp_Bow_Volley_MultiShot is shown as
            // "Heavy Shot", SpellUp_Shield_Stance_RefreshingRoar as "Last Stand", and
            // SpellUp_Shaman_StormStrike_Overcharge as "Electrocute". Code that acts on an upgrade
            // should compare ids, not titles.
            if (chosenSpell == UpgradeId.Spell_Bow_Volley) { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Bow_Volley_MultiShot, "Heavy Shot", "Volley deals increased damage."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Bow_Volley_SnareShot, "Snare Shot", "Volley applies Cripple. Reduces cooldown by half."); }
            else { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Bow_Strafe_FlurryShot, "Multi Shot", "Fire piercing arrows in a cone. Applies Cripple."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Bow_Strafe_AutoShot, "Explosive Shot", "Fire explosive arrows dealing aoe damage. Reduces cooldown by half."); }
        }
        else if (s.Contains("dagger"))
        {
            if (chosenSpell == UpgradeId.Spell_Dagger_Smokescreen) { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Dagger_Smokescreen_AcidRain, "Acid Rain", "Smokescreen gains increased duration."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Dagger_Smokescreen_CausticGas, "Caustic Gas", "Smokescreen gains increased damage."); }
            else { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Dagger_Vanish_Backstab, "Backstab", "Vanish damage is AoE and consumes Poison on enemies hit for extra damage."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Dagger_Vanish_ShadowStep, "Shadow Step", "Attacking after Vanish throws Shurikens. Reduces cooldown by half."); }
        }
        else if (s.Contains("fire"))
        {
            if (chosenSpell == UpgradeId.Spell_Fire_Meteor) { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Fire_Meteor_Fireball, "Fireball", "Meteor leaves burning ground."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Fire_Meteor_Asteroid, "Asteroid", "Meteor cripples and leaves an Asteroid."); }
            else { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Fire_Hydra_LavaSpawn, "Lava Spawn", "Hydra attacks are aoe. Reduces cooldown by half."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Fire_Hydra_Chimera, "Chimera", "Hydra attacks pierce and cripple."); }
        }
        else if (s.Contains("shaman"))
        {
            if (chosenSpell == UpgradeId.Spell_Shaman_StormStrike) { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Shaman_StormStrike_Overcharge, "Electrocute", "Stormstrike damage and Shock is AoE. Stormstrike Chain Lightning hits can trigger Chain Lightning."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Shaman_StormStrike_Discharge, "Thunder Step", "Teleport and next attack throws Sparks. Reduces cooldown by half."); }
            else { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Shaman_Totem_TauntingTotem, "Maelstrom Totem", "Totem gains an area that applies shock each second."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Shaman_Totem_PowerTotem, "Lightning Totem", "Totem attacks deal damage and trigger Chain Lightning."); }
        }
        else
        {
            if (chosenSpell == UpgradeId.Spell_Frost_Hail) { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Frost_Hail_Fimbulwinter, "Fimbulwinter", "Hail gains increased duration."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Frost_Hail_Blizzard, "Blizzard", "Hail deals increased damage."); }
            else { opt1 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Frost_Glacier_FrostNova, "Frost Nova", "Freeze nearby enemies on cast and when destroyed."); opt2 = new UpgradeOption(UpgradeCategory.SpellUpgrade, UpgradeId.SpellUp_Frost_Glacier_IceStep, "Ice Step", "Teleport and next attack throws Icicles. Reduces cooldown by half."); }
        }
    }

    /// <summary>
    /// Builds the full pool of 41 roguelite upgrades. Their order and ids do not depend on spec or
    /// spell; only the wording changes. The spec picks the secondary projectile name and the
    /// resource words, and the chosen spell's title comes from GetSpellNames. Each call returns a
    /// new list, so removing picked entries does not shrink the pool that later calls return.
    /// </summary>
    public static List<UpgradeOption> GetRogueliteOptions(string spec, UpgradeId chosenSpellId)
    {
        string s = spec.ToLowerInvariant();
        string secondaryName, resource, resourceDesc;
        // Worked example: spec "Bow" sets secondaryName "Arrow", resource "Focus" and resourceDesc
        // "Focus gained". That yields titles such as "Focus Damage", "Focus gained" and "Arrow
        // Chain".
        if (s.Contains("axe")) { secondaryName = "Handaxe"; resource = "Rage"; resourceDesc = "Rage gained"; }
        else if (s.Contains("shield")) { secondaryName = "Shield"; resource = "Block"; resourceDesc = "Block gained"; }
        else if (s.Contains("bow")) { secondaryName = "Arrow"; resource = "Focus"; resourceDesc = "Focus gained"; }
        else if (s.Contains("dagger")) { secondaryName = "Shuriken"; resource = "Max Poison"; resourceDesc = "Poison applied"; }
        else if (s.Contains("fire")) { secondaryName = "Firebolt"; resource = "Burn"; resourceDesc = "Burn applied"; }
        else if (s.Contains("shaman")) { secondaryName = "Spark"; resource = "Lightning"; resourceDesc = "Overload gained"; }
        else { secondaryName = "Icicle"; resource = "Freeze"; resourceDesc = "Cold applied"; }

        string spellName, spellThiefName;
        // The original spec is passed rather than the lowercased copy; GetSpellNames lowercases it
        // again through GetSpellOptions. With UpgradeId.None as the spell, the spell titles below
        // become "Spell Power", "Spell Cooldown", "Spell Duration" and "Spell AoE".
        GetSpellNames(spec, chosenSpellId, out spellName, out spellThiefName);

        List<UpgradeOption> options = new List<UpgradeOption>();
        // The three plain attack upgrades come first and have the same text for every spec.
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_AttackDamage, "Attack Damage", "Increases attack damage."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_Cleave, "Attack Cleave", "Increases attack aoe damage."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_AttackSpeed, "Attack Speed", "Increases attack speed."));

        // These four spell upgrades name the chosen spell. For example, after taking Meteor as
        // fire, the first reads "Meteor Power" with description "Increases Meteor power.".
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_SpellDamage, spellName + " Power", "Increases " + spellName + " power."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_SpellCooldown, spellName + " Cooldown", "Reduces " + spellName + "'s cooldown."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_SpellDuration, spellName + " Duration", "Increases " + spellName + " duration."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_SpellAoe, spellName + " AoE", "Increases " + spellName + " aoe."));

        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_ResourceDamage, resource + " Damage", "Increases " + resource + " damage."));
        // The title is the gain phrase itself, e.g. "Focus gained" for bow, and the description
        // reuses the same phrase after "Attacks grant more".
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_ResourceOnAttack, resourceDesc??"", "Attacks grant more " + resourceDesc + "."));

        // The secondary group names the spec's projectile. For shaman this produces "Spark",
        // "Spark Damage" and "Spark Chain".
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_SecondaryAttack, secondaryName, "Every attack fires a " + secondaryName + "."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_SecondaryDamage, secondaryName + " Damage", secondaryName + " attacks deal increased damage."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_SecondaryChain, secondaryName + " Chain", secondaryName + " attacks chain."));

        // The pet, tower, Immolate and Barricade groups below have fixed text for every spec. In
        // each tower, Immolate and Barricade group, the first entry grants the feature according
        // to its description, and the next three improve it.
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_PetCount, "Pet Gobbo", "Gain a Pet Gobbo."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_PetDamage, "Pet Damage", "Stronger Pet Gobbos!"));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_PetAmount, "Pet Amount", "More Pet Gobbos!"));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_PetSpeed, "Pet Speed", "Faster Pet Gobbos!"));

        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_KillAllNonBossGobbos, "BOOM button", "Kills all non-boss Gobbos on screen."));

        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleAttack, "Arrow Tower", "Your castle gains a multishooting arrow tower."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleDamage, "Arrow Tower Damage", "Increase Arrow Tower damage."));
        // Roguelite_CastleAmount is titled and described as Arrow Tower speed, so the id name and
        // the text differ here.
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleAmount, "Arrow Tower Speed", "Increase Arrow Tower speed."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleStream, "Arrow Tower Multishot", "Increase Arrow Tower multishot."));

        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleCripple, "Snowball Tower", "Your castle gains a piercing Snowball Tower."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleCrippleDamage, "Snowball Tower Damage", "Increase Snowball Tower damage."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleCrippleSpeed, "Snowball Tower Speed", "Increase Snowball Tower speed."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleCrippleDuration, "Snowball Tower Duration", "Increase Snowball Tower cripple duration."));

        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleLaser, "Laser Tower", "Your castle gains a chaining Laser Tower."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleLaserDamage, "Laser Tower Damage", "Increase Laser Tower damage."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleLaserSpeed, "Laser Tower Speed", "Increase Laser Tower speed."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleLaserChain, "Laser Tower Chain", "Increase Laser Tower chaining."));

        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleBomb, "Bomb Tower", "Your castle gains a splashing Bomb Tower."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleBombDamage, "Bomb Tower Damage", "Increase Bomb Tower damage."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleBombSpeed, "Bomb Tower Speed", "Increase Bomb Tower speed."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_CastleBombAoe, "Bomb Tower AoE", "Increase Bomb Tower AoE."));

        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_Immolate, "Immolate", "Deal damage around you."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_ImmolateDamage, "Immolate Damage", "Increase Immolate damage."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_ImmolateFrequency, "Immolate Speed", "Increase Immolate speed."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_ImmolateAoe, "Immolate AoE", "Increase Immolate aoe."));

        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_Barricade, "Barricade", "Spawns Barricades in front of enemies."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_BarricadeDamage, "Barricade Damage", "Increase Barricade thorns damage."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_BarricadeHp, "Barricade HP", "Increase Barricade health."));
        options.Add(new UpgradeOption(UpgradeCategory.RogueliteUpgrade, UpgradeId.Roguelite_BarricadeSpeed, "Barricade Speed", "Increase Barricade spawn rate."));

        return options;
    }

    /// <summary>
    /// Returns the three relics, independent of spec. What each further level adds is stated only
    /// inside the description text. GetRelicOption searches this same list.
    /// </summary>
    public static List<UpgradeOption> GetRelicOptions()
    {
        List<UpgradeOption> relics = new List<UpgradeOption>();
        relics.Add(new UpgradeOption(UpgradeCategory.Relic, UpgradeId.Relic_CastleRegen, "Regen", "The Castle regenerates 2 HP after every boss level. Lv.2+: +2 HP."));
        relics.Add(new UpgradeOption(UpgradeCategory.Relic, UpgradeId.Relic_CastleMaxHealth, "Health", "+5 maximum Castle HP. Lv.2+: +5 maximum Castle HP."));
        relics.Add(new UpgradeOption(UpgradeCategory.Relic, UpgradeId.Relic_FreezeCripple, "Freeze", "When a Gobbo reaches the Castle, Freeze then Cripple all Gobbos once per level. Lv.2+: +1s duration and +1 dmg."));
        return relics;
    }

    /// <summary>
    /// Returns the six mutators, independent of spec. Ids and titles differ in places:
    /// Mutator_ExtraBoss is shown as "Stronger Boss Gobbos!" and Mutator_FastSlowGobboAmount as
    /// "More Special Gobbos!".
    /// </summary>
    public static List<UpgradeOption> GetMutatorOptions()
    {
        List<UpgradeOption> mutators = new List<UpgradeOption>();
        mutators.Add(new UpgradeOption(UpgradeCategory.Mutator, UpgradeId.Mutator_MoreGobbos, "More Normal Gobbos!", "Increase amount of Normal Gobbos."));
        mutators.Add(new UpgradeOption(UpgradeCategory.Mutator, UpgradeId.Mutator_FastSlowGobboAmount, "More Special Gobbos!", "Increase amount of Special Gobbos."));
        mutators.Add(new UpgradeOption(UpgradeCategory.Mutator, UpgradeId.Mutator_ExtraBoss, "Stronger Boss Gobbos!", "Increase health of Boss Gobbos."));
        mutators.Add(new UpgradeOption(UpgradeCategory.Mutator, UpgradeId.Mutator_BossAmount, "More Boss Gobbos!", "Increase amount of spawned Boss Gobbos."));
        mutators.Add(new UpgradeOption(UpgradeCategory.Mutator, UpgradeId.Mutator_NormalGobboHp, "Stronger Normal Gobbos!", "Increase health of Normal Gobbos."));
        mutators.Add(new UpgradeOption(UpgradeCategory.Mutator, UpgradeId.Mutator_FastSlowGobboHp, "Stronger Special Gobbos!", "Increase health of Special Gobbos."));
        return mutators;
    }

    /// <summary>
    /// Builds the 28 items: 21 general ones and one legendary for each of the seven specs. All
    /// legendaries are included whatever the spec; IsLegendaryItemForSpec is the check that ties a
    /// legendary to an exact spec name. The spec picks the secondary name, its article form and the
    /// resource-attack word. The spell and stolen-spell titles come from GetSpellNames, so spellId
    /// decides which of the spec's two spells Twinspell names and which Spellthief names.
    /// </summary>
    public static List<UpgradeOption> GetItemOptions(string spec, UpgradeId spellId)
    {
        string s = spec.ToLowerInvariant();
        string secondaryName, secondaryWithArticle, resourceAttack;
        // secondaryWithArticle carries "a" or "an", so the Secondary item reads "an Arrow" or "an
        // Icicle" correctly.
        if (s.Contains("axe")) { secondaryName = "Handaxe"; secondaryWithArticle = "a Handaxe"; resourceAttack = "Rage Attack"; }
        else if (s.Contains("shield")) { secondaryName = "Shield"; secondaryWithArticle = "a Shield"; resourceAttack = "Block"; }
        else if (s.Contains("bow")) { secondaryName = "Arrow"; secondaryWithArticle = "an Arrow"; resourceAttack = "Focus Shot"; }
        else if (s.Contains("dagger")) { secondaryName = "Shuriken"; secondaryWithArticle = "a Shuriken"; resourceAttack = "Poison"; }
        else if (s.Contains("fire")) { secondaryName = "Firebolt"; secondaryWithArticle = "a Firebolt"; resourceAttack = "Burn"; }
        else if (s.Contains("shaman")) { secondaryName = "Spark"; secondaryWithArticle = "a Spark"; resourceAttack = "Lightning"; }
        else { secondaryName = "Icicle"; secondaryWithArticle = "an Icicle"; resourceAttack = "Freeze"; }

        string spellName, spellThiefName;
        // spellThiefName is the spec's spell that was not chosen. Taking Volley as bow makes
        // Twinspell name Volley and Spellthief name Strafe.
        GetSpellNames(spec, spellId, out spellName, out spellThiefName);

        List<UpgradeOption> items = new List<UpgradeOption>();
        // The five on-hit items share one pattern: an effect on every 3rd attack, tightened to
        // every 2nd at level 2.
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Chain, "Chain", "Every 3rd attack chains. Lv.2: every 2nd attack."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Split, "Split", "Every 3rd attack splits. Lv.2: every 2nd attack."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Pierce, "Pierce", "Every 3rd attack pierces. Lv.2: every 2nd attack."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Splash, "Splash", "Every 3rd attack splashes. Lv.2: every 2nd attack."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Crit, "Crit", "Every 3rd attack crits. Lv.2: every 2nd attack."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Secondary, secondaryName??"", "Attacks fires " + secondaryWithArticle + " Lv.2: +1 chain."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Pet, "Pet", "Gain a Pet Gobbo. Pet Gobbos attack twice as fast. Lv.2: Gain a Big-Ass Pet Gobbo"));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Status, "Status", "Attacks apply a random status each attack. Lv.2: Spells apply a random status."));
        // Payoff names Rage Attack, Focus Shot and Block in fixed text for every spec.
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Payoff, "Payoff", "Occasionally gain Rage Attack, Focus Shot, or 2 Block at random. Lv.2: Twice as often."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Castle, "Castle Arrow", "Castle Arrow attacks chain. Lv.2: More chaining."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_CastleCripple, "Castle Snowball", "Castle Snowball gains multishot. Lv.2: More multishot."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_CastleLaser, "Castle Laser", "Castle Laser attacks gain multishot. Lv.2: More multishot."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_CastleBomb, "Castle Bomb", "Castle Bomb attacks gain multishot. Lv.2: More multishot."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Immolate, "Immolate", "Immolate applies cripple. Lv.2: Your attacks also trigger Immolate."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Barricade, "Barricade", "Barricade attackers are crippled. Lv.2: Barricades deal AoE damage when destroyed."));
        // Dagger example: resourceAttack "Poison" with Smokescreen chosen gives "Increased Attack
        // damage, Smokescreen power, Poison damage. Lv.2: Double power.".
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Power, "Power", "Increased Attack damage, " + spellName + " power, " + resourceAttack + " damage. Lv.2: Double power."));
        // The three Amp items form a cycle. Attack Amp moves spell power into attack, the spell
        // Amp moves resource damage into spell power, and the resource Amp moves attack into
        // resource damage. Each Lv.2 text adds the remaining third source, so edits to one should
        // keep the cycle consistent.
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_AttackAmp, "Attack Amp", "50% " + spellName + " Power counts as Attack Damage. Lv.2: 50% " + resourceAttack + " Damage counts as Attack Damage."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_SpellAmp, spellName + " Amp", "50% " + resourceAttack + " Damage counts as " + spellName + " Power. Lv.2: 50% Attack Damage counts as " + spellName + " Power."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_ResourceAmp, resourceAttack + " Amp", "50% Attack Damage counts as " + resourceAttack + " Damage. Lv.2: 50% " + spellName + " Power counts as " + resourceAttack + " Damage."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Twinspell, "Twinspell", "Occasionally cast " + spellName + ". Lv.2: Twice as often."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Spellthief, "Spellthief", "Occasionally cast " + spellThiefName + ". Lv.2: Twice as often."));

        // Every legendary is titled "LEGENDARY", so only the id tells them apart. Each Lv.2 text
        // uses the current spec's resourceAttack, whichever spec the legendary belongs to.
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Legendary_Axe, "LEGENDARY", "Rage Attacks chains. Lv.2: " + resourceAttack + " damage is doubled."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Legendary_Shield, "LEGENDARY", "Blocking throws a piercing Sword that cripples. Lv.2: " + resourceAttack + " damage is doubled."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Legendary_Bow, "LEGENDARY", "Focus Shot splits. Lv.2: " + resourceAttack + " damage is doubled."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Legendary_Dagger, "LEGENDARY", "Attacks apply Poison and deal damage in an AoE. Lv.2: " + resourceAttack + " damage is doubled."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Legendary_Fire, "LEGENDARY", "Attacks apply Burn and deal damage in an AoE. Lv.2: " + resourceAttack + " damage is doubled."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Legendary_Frost, "LEGENDARY", "Attacks apply Cold and deal damage in an AoE. Lv.2: " + resourceAttack + " damage is doubled."));
        items.Add(new UpgradeOption(UpgradeCategory.Item, UpgradeId.Item_Legendary_Shaman, "LEGENDARY", "Attacks apply Shock and deal damage in an AoE. Lv.2: " + resourceAttack + " damage is doubled."));

        return items;
    }

    /// <summary>
    /// True for Item_Power and Item_Tree only. Item_Tree has no entry in GetItemOptions, so
    /// GetItemOption returns null for it.
    /// </summary>
    public static bool IsCommonItem(UpgradeId itemId)
    {
        return itemId == UpgradeId.Item_Power || itemId == UpgradeId.Item_Tree;
    }

    /// <summary>
    /// Matches all seven legendary ids without needing a spec; IsLegendaryItemForSpec narrows the
    /// check to one spec.
    /// </summary>
    public static bool IsLegendaryItem(UpgradeId itemId)
    {
        return itemId == UpgradeId.Item_Legendary_Axe || itemId == UpgradeId.Item_Legendary_Shield
            || itemId == UpgradeId.Item_Legendary_Bow || itemId == UpgradeId.Item_Legendary_Dagger
            || itemId == UpgradeId.Item_Legendary_Fire || itemId == UpgradeId.Item_Legendary_Frost
            || itemId == UpgradeId.Item_Legendary_Shaman;
    }

    /// <summary>
    /// Unlike the substring tests elsewhere, this compares the whole lowercased spec with exact
    /// names. "Axe" or "AXE" matches, but a longer string that merely contains "axe" does not, and
    /// frost must be written "frost" rather than reached by fallback. A null, empty or whitespace
    /// spec returns false before ToLowerInvariant could throw.
    /// </summary>
    public static bool IsLegendaryItemForSpec(UpgradeId itemId, string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return false;
        switch (spec.ToLowerInvariant())
        {
            case "axe": return itemId == UpgradeId.Item_Legendary_Axe;
            case "shield": return itemId == UpgradeId.Item_Legendary_Shield;
            case "bow": return itemId == UpgradeId.Item_Legendary_Bow;
            case "dagger": return itemId == UpgradeId.Item_Legendary_Dagger;
            case "fire": return itemId == UpgradeId.Item_Legendary_Fire;
            case "frost": return itemId == UpgradeId.Item_Legendary_Frost;
            case "shaman": return itemId == UpgradeId.Item_Legendary_Shaman;
            default: return false;
        }
    }

    /// <summary>
    /// Convenience lookup using spec "Axe" and no chosen spell. The returned text therefore uses
    /// the Handaxe and Rage Attack wording and the placeholder spell names; for example,
    /// Item_Twinspell reads "Occasionally cast Spell. Lv.2: Twice as often.".
    /// </summary>
    public static UpgradeOption GetItemOption(UpgradeId itemId)
    {
        return GetItemOption(itemId, "Axe", UpgradeId.None);
    }

    /// <summary>
    /// Finds one item by rebuilding the whole item list for the given spec and spell and returning
    /// the first option whose id matches. It returns null when none does, as for Item_Tree or any
    /// non-item id. Each call allocates all 28 options, so repeated lookups in a loop rebuild the
    /// list every time.
    /// </summary>
    public static UpgradeOption GetItemOption(UpgradeId itemId, string spec, UpgradeId spellId)
    {
        // Item_Attack, Item_Spell and Item_Resource are folded into Item_Power before the search.
        // They therefore resolve to the Power option, whose id is Item_Power rather than the id
        // passed in.
        if (itemId == UpgradeId.Item_Attack || itemId == UpgradeId.Item_Spell || itemId == UpgradeId.Item_Resource) itemId = UpgradeId.Item_Power;
        List<UpgradeOption> opts = GetItemOptions(spec, spellId);
        foreach (UpgradeOption o in opts) if (o.id == itemId) return o;
        return null;
    }

    /// <summary>
    /// Searches a freshly built relic list by id and returns the first match. Any id outside the
    /// three relics gives null.
    /// </summary>
    public static UpgradeOption GetRelicOption(UpgradeId relicId)
    {
        List<UpgradeOption> opts = GetRelicOptions();
        foreach (UpgradeOption o in opts) if (o.id == relicId) return o;
        return null;
    }
}
