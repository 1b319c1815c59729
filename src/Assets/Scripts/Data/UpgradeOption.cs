/*
 * Serializable record of one upgrade offered to the player: its category and id, display title and
 * description, a max-level flag and the level it targets.
 */
using System;

[Serializable]
public class UpgradeOption
{
    public UpgradeCategory category;
    public UpgradeId id;
    public string title;
    public string description;
    public bool isMaxLevel;
    public int level = 1; // The target level for this perk

    public UpgradeOption(UpgradeCategory category, UpgradeId id, string title, string description)
    {
        this.category = category;
        this.id = id;
        this.title = title;
        this.description = description;
    }
}
