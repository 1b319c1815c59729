/*
 * Builds the rich-text build summary shown for a run, made of colored, centered headings and
 * bulleted lines, from the player's applied upgrades, held items and the game manager's castle
 * relic levels. BuildUpgradeDetails writes the sections in a fixed order: held items, mutators,
 * character upgrades, systems, castle systems and level upgrades. Each section appears only when
 * it has at least one entry. BuildRunSnapshot adds class and spell lines on top of that detail
 * text. Neither method changes the player or the game manager.
 */
using System.Linq;
using System.Text;
using UnityEngine;

public static class RunBuildSummary
{
    /// <summary>
    /// Separates roguelite upgrades into two groups. These eight ids go under SYSTEMS and every
    /// other roguelite id goes under LEVEL UPGRADES, so a new roguelite id lands in LEVEL UPGRADES
    /// unless it is added here.
    /// </summary>
    private static bool IsSystemUpgrade(UpgradeId id)
    {
        return id is UpgradeId.Roguelite_SecondaryAttack
                  or UpgradeId.Roguelite_PetCount
                  or UpgradeId.Roguelite_CastleAttack
                  or UpgradeId.Roguelite_CastleCripple
                  or UpgradeId.Roguelite_CastleLaser
                  or UpgradeId.Roguelite_CastleBomb
                  or UpgradeId.Roguelite_Immolate
                  or UpgradeId.Roguelite_Barricade;
    }

    /// <summary>
    /// Returns an empty string for a null player. A null gameManager is allowed and just leaves out
    /// all castle relic output.
    /// </summary>
    public static string BuildUpgradeDetails(PlayerController player, GameManager gameManager)
    {
        if (player == null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();

        // Slots 0 and 1 are read one by one, and a slot whose option is null is skipped even when
        // the heading was written.
        if (player.HasHeldItem || player.HasHeldItem2)
        {
            sb.AppendLine("<align=\"center\"><b><color=#55FFAA>HELD ITEMS</color></b></align>");
            for (int slot = 0; slot < 2; slot++)
            {
                UpgradeOption heldOption = player.GetHeldItemOption(slot);
                if (heldOption != null)
                {
                    sb.AppendLine("• <color=#FFDD55>" + player.GetHeldItemDisplayName(slot) + "</color>: " + heldOption.description);
                }
            }

            sb.AppendLine();
        }

        var mutators = player.AppliedUpgrades.Where(upgrade => upgrade.category == UpgradeCategory.Mutator).ToList();
        if (mutators.Count > 0)
        {
            sb.AppendLine("<align=\"center\"><b><color=#FF5555>MUTATORS</color></b></align>");
            // Mutators are listed in the database's order, not in the order they were applied,
            // with one line per mutator and its stack count. For example, three applied copies of
            // one mutator print once as "(3)". Applied mutators whose id is not among the database
            // options are not printed.
            foreach (var option in UpgradeDatabase.GetMutatorOptions())
            {
                int stacks = mutators.Count(upgrade => upgrade.id == option.id);
                if (stacks > 0)
                {
                    sb.AppendLine($"• <color=#FFDD55>{option.title} ({stacks})</color>: {option.description}");
                }
            }

            sb.AppendLine();
        }

        // Covers every category other than roguelite and mutator. Each applied entry gets its own
        // line, so a repeated upgrade is printed once per copy.
        var characterUpgrades = player.AppliedUpgrades.Where(upgrade => upgrade.category != UpgradeCategory.RogueliteUpgrade && upgrade.category != UpgradeCategory.Mutator).ToList();
        if (characterUpgrades.Count > 0)
        {
            sb.AppendLine("<align=\"center\"><b>CHARACTER UPGRADES</b></align>");
            foreach (var upgrade in characterUpgrades)
            {
                sb.AppendLine("• <color=#FFDD55>" + upgrade.title + "</color>: " + upgrade.description);
            }

            sb.AppendLine();
        }

        var roguelite = player.AppliedUpgrades.Where(upgrade => upgrade.category == UpgradeCategory.RogueliteUpgrade).ToList();
        var systemUpgrades = roguelite.Where(upgrade => IsSystemUpgrade(upgrade.id)).ToList();
        if (systemUpgrades.Count > 0)
        {
            sb.AppendLine("<align=\"center\"><b><color=#FF9A9A>SYSTEMS</color></b></align>");
            foreach (var upgrade in systemUpgrades)
            {
                sb.AppendLine("• <color=#FFDD55>" + upgrade.title + "</color>: " + upgrade.description);
            }

            sb.AppendLine();
        }

        // Pairs each known relic option with its level, using 0 when there is no game manager.
        // Only levels above zero are kept.
        var relics = UpgradeDatabase.GetRelicOptions()
            .Select(option => new { Option = option, Level = gameManager != null ? gameManager.GetCastleRelicLevel(option.id) : 0 })
            .Where(relic => relic.Level > 0)
            .ToList();
        if (relics.Count > 0)
        {
            sb.AppendLine("<align=\"center\"><b><color=#CC66FF>CASTLE SYSTEMS</color></b></align>");
            foreach (var relic in relics)
            {
                sb.AppendLine($"• <color=#FFDD55>{relic.Option.title} ({relic.Level})</color>: {relic.Option.description}");
            }

            sb.AppendLine();
        }

        if (gameManager != null)
        {
            // Picks relic levels above zero whose key matches no known relic option, so they are
            // not lost from the summary.
            var orphanRelics = gameManager.CastleRelicLevels
                .Where(relic => relic.Value > 0 && UpgradeDatabase.GetRelicOptions().All(option => option.id != relic.Key))
                .ToList();
            if (orphanRelics.Count > 0)
            {
                // The heading is written only when the known-relic loop did not already write it.
                if (relics.Count == 0)
                {
                    sb.AppendLine("<align=\"center\"><b><color=#CC66FF>CASTLE SYSTEMS</color></b></align>");
                }

                foreach (var relic in orphanRelics)
                {
                    var option = UpgradeDatabase.GetRelicOption(relic.Key);
                    // When the lookup finds no option, the key's own name is used as the title and
                    // the description is left empty.
                    string title = option != null ? option.title : relic.Key.ToString();
                    string description = option != null ? option.description : string.Empty;
                    sb.AppendLine($"• <color=#FFDD55>{title} ({relic.Value})</color>: {description}");
                }

                sb.AppendLine();
            }
        }

        var levelUpgrades = roguelite.Where(upgrade => !IsSystemUpgrade(upgrade.id)).ToList();
        if (levelUpgrades.Count > 0)
        {
            sb.AppendLine("<align=\"center\"><b><color=#55CCFF>LEVEL UPGRADES</color></b></align>");
            foreach (var upgrade in levelUpgrades)
            {
                int stacks = levelUpgrades.Count(entry => entry.id == upgrade.id);
                // Prints only the first entry for each id and skips the later ones. For example,
                // with [A, B, A] the first A prints "(2)", B prints "(1)" and the second A is
                // skipped. The title and description come from that first entry.
                if (levelUpgrades.FindIndex(entry => entry.id == upgrade.id) != levelUpgrades.IndexOf(upgrade))
                {
                    continue;
                }

                // MAX is shown when any copy of the id is flagged max level, not only the last
                // copy.
                bool maxed = levelUpgrades.Any(entry => entry.id == upgrade.id && entry.isMaxLevel);
                sb.AppendLine("• <color=#FFDD55>" + upgrade.title + $" ({stacks}{(maxed ? " MAX" : string.Empty)})" + "</color>: " + upgrade.description);
            }
        }

        // Removes the blank line left after the last section that printed.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Any of the three arguments may be null, and the matching lines are then left out.
    /// </summary>
    public static string BuildRunSnapshot(PlayerController player, CharacterSelectionData selectionData, GameManager gameManager)
    {
        var sb = new StringBuilder();

        if (selectionData != null && selectionData.HasSelection)
        {
            sb.AppendLine("<b>CLASS:</b> " + CharacterSelectionData.GetSpecDisplayName(selectionData.SelectedSpec));
        }

        // The chosen spell is resolved through the selected spec's two spell options. Without a
        // spell choice or a selection, it falls back to naming the active spell.
        if (player != null && player.ChosenSpellId != UpgradeId.None && selectionData != null && selectionData.HasSelection)
        {
            UpgradeDatabase.GetSpellOptions(selectionData.SelectedSpec, out var aoeOption, out var singleOption);
            // Takes the title of whichever option's id matches, the area option first. If neither
            // matches, the enum name of the chosen id is printed instead.
            var chosenOption = aoeOption.id == player.ChosenSpellId ? aoeOption : singleOption.id == player.ChosenSpellId ? singleOption : null;
            sb.AppendLine("<b>SPELL CHOICE:</b> " + (chosenOption != null ? chosenOption.title : player.ChosenSpellId.ToString()));
        }
        else if (player != null && player.ActiveSpell != PlayerController.ActiveSpellId.None)
        {
            sb.AppendLine($"<b>SPELL CHOICE:</b> {player.ActiveSpell}");
        }

        string details = BuildUpgradeDetails(player, gameManager);
        if (!string.IsNullOrEmpty(details))
        {
            sb.AppendLine(details);
        }

        return sb.ToString().TrimEnd();
    }
}
