/*
 * Keeps personal records across runs in PlayerPrefs and renders them as rich text for the wiki's
 * Achievements page. OnRunEnded raises the best level for the run's spec and four best kill
 * counts, then saves. BuildWikiText reads the same keys back. Both sides depend on the key
 * constants below matching.
 */
using System.Text;
using UnityEngine;

public static class AchievementManager
{
    /// <summary>
    /// The level record has one key per spec, with the spec name appended: Axe gives
    /// Achievement_BestLevel_Axe.
    /// </summary>
    private const string PREF_BEST_LEVEL_PREFIX = "Achievement_BestLevel_";
    private const string PREF_BEST_KILLS_TOTAL = "Achievement_BestKills_Total";
    private const string PREF_BEST_KILLS_NORMAL = "Achievement_BestKills_Normal";
    private const string PREF_BEST_KILLS_FAST_SLOW = "Achievement_BestKills_FastSlow";
    private const string PREF_BEST_KILLS_BOSS = "Achievement_BestKills_Boss";

    // In the order of the wiki's Classes page.
    private static readonly string[] Specs = { "Axe", "Shield", "Bow", "Dagger", "Fire", "Frost", "Shaman" };

    /// <summary>
    /// The spec string is used as given. A spec not in Specs still gets a record, but the wiki
    /// never lists it.
    /// </summary>
    public static void OnRunEnded(int highestCompletedLevel, string spec, PlayerController player, int totalKilled, int normalKilled, int bossKilled, int fastPlusSlowKilled)
    {
        KeepBest(PREF_BEST_LEVEL_PREFIX + spec, highestCompletedLevel);
        KeepBest(PREF_BEST_KILLS_TOTAL, totalKilled);
        KeepBest(PREF_BEST_KILLS_NORMAL, normalKilled);
        KeepBest(PREF_BEST_KILLS_FAST_SLOW, fastPlusSlowKilled);
        KeepBest(PREF_BEST_KILLS_BOSS, bossKilled);
        PlayerPrefs.Save();
    }

    public static string BuildWikiText()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("<b>Achievements</b>\n\n");

        // Every ended run writes the kill records, so their absence means no run has ended yet.
        if (!PlayerPrefs.HasKey(PREF_BEST_KILLS_TOTAL))
        {
            sb.Append("None yet. Your records appear here once a run has ended.");
            return sb.ToString();
        }

        sb.Append("<b>HIGHEST LEVEL REACHED</b>\n");
        foreach (string spec in Specs)
        {
            // Specs with no record yet are left out.
            if (PlayerPrefs.HasKey(PREF_BEST_LEVEL_PREFIX + spec))
            {
                sb.Append("• <b>").Append(CharacterSelectionData.GetSpecDisplayName(spec)).Append(":</b> Level ")
                    .Append(PlayerPrefs.GetInt(PREF_BEST_LEVEL_PREFIX + spec, 0)).Append('\n');
            }
        }

        sb.Append("\n<b>MOST GOBBOS KILLED IN A RUN</b>\n");
        sb.Append("• <b>Total:</b> ").Append(PlayerPrefs.GetInt(PREF_BEST_KILLS_TOTAL, 0)).Append('\n');
        sb.Append("• <b>Normal:</b> ").Append(PlayerPrefs.GetInt(PREF_BEST_KILLS_NORMAL, 0)).Append('\n');
        sb.Append("• <b>Fast/Slow:</b> ").Append(PlayerPrefs.GetInt(PREF_BEST_KILLS_FAST_SLOW, 0)).Append('\n');
        sb.Append("• <b>Boss:</b> ").Append(PlayerPrefs.GetInt(PREF_BEST_KILLS_BOSS, 0));
        return sb.ToString();
    }

    // A record is only ever raised.
    private static void KeepBest(string key, int value)
    {
        // With 12 stored and a run of 9, the key stays 12. A missing key reads as 0.
        PlayerPrefs.SetInt(key, Mathf.Max(PlayerPrefs.GetInt(key, 0), value));
    }
}
