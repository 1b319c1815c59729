/*
 * Persists the best roguelite run for each difficulty in PlayerPrefs and formats it for display.
 * Every key constant names the hard-mode entry. GetRunModeKey swaps its "_Hard" part for
 * "_Insane", so both difficulties share one set of constants but never share stored values.
 * RecordRun is the only writer here: it compares a finished run with the stored best and, when the
 * run wins, overwrites every field together and saves. The getters read single fields back with
 * zero or empty defaults, and GetFormattedPersonalBest joins them with a RunStats source table
 * into one rich-text block.
 */
using UnityEngine;

public static class ScoreManager
{
    private const string PREF_ROGUELITE_HARD_BEST_LEVEL = "BestLevel_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_TIME = "BestTime_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_SPEC = "BestSpec_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_KILLS_TOTAL = "BestKills_Total_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_KILLS_NORMAL = "BestKills_Normal_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_KILLS_FAST = "BestKills_Fast_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_KILLS_SLOW = "BestKills_Slow_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_KILLS_BOSS = "BestKills_Boss_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_DAMAGE = "BestDamageBySource_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_CC = "BestCCBySource_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_SOURCE_NAMES = "BestSourceNames_Roguelite_Hard";
    private const string PREF_ROGUELITE_HARD_BEST_BUILD = "BestBuild_Roguelite_Hard";

    /// <summary>
    /// Each constant ends in "_Hard", so insane mode only changes that suffix, e.g.
    /// "BestTime_Roguelite_Hard" becomes "BestTime_Roguelite_Insane". With isInsaneMode false the
    /// key is returned unchanged.
    /// </summary>
    private static string GetRunModeKey(string normalKey, bool isInsaneMode)
    {
        return isInsaneMode ? normalKey.Replace("_Hard", "_Insane") : normalKey;
    }

    public static string GetBestBuildSummary(bool isInsaneMode = false) { return PlayerPrefs.GetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_BUILD, isInsaneMode), ""); }

    /// <summary>
    /// A null array packs to an empty string, which UnpackInts turns back into null. A run saved
    /// without per-source data therefore reads back as null rather than as an empty array.
    /// </summary>
    private static string PackInts(int[] values) { return values != null ? string.Join(",", values) : ""; }
    private static int[] UnpackInts(string packed)
    {
        if (string.IsNullOrEmpty(packed)) return null;
        string[] parts = packed.Split(',');
        int[] result = new int[parts.Length];
        // An entry that fails to parse stays 0, because TryParse writes 0 on failure, e.g. "5,x,7"
        // gives [5, 0, 7]. The result always has one element per comma-separated part.
        for (int i = 0; i < parts.Length; i++) int.TryParse(parts[i], out result[i]);
        return result;
    }
    public static int[] GetBestDamageBySource(bool isInsaneMode = false) { return UnpackInts(PlayerPrefs.GetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_DAMAGE, isInsaneMode), "")); }
    public static int[] GetBestCCBySource(bool isInsaneMode = false) { return UnpackInts(PlayerPrefs.GetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_CC, isInsaneMode), "")); }
    public static string[] GetBestSourceNames(bool isInsaneMode = false)
    {
        string packed = PlayerPrefs.GetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_SOURCE_NAMES, isInsaneMode), "");
        // RecordRun joined the names with '|'. An empty stored value reads back as null, which
        // makes RunStats.GetLabel fall back to its built-in labels.
        return string.IsNullOrEmpty(packed) ? null : packed.Split('|');
    }

    // Hard and insane bests are stored under separate keys.
    public static int GetBestLevel(bool isInsaneMode = false) { return PlayerPrefs.GetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_LEVEL, isInsaneMode), 0); }
    public static float GetBestTime(bool isInsaneMode = false) { return PlayerPrefs.GetFloat(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_TIME, isInsaneMode), 0f); }
    public static string GetBestSpec(bool isInsaneMode = false) { return PlayerPrefs.GetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_SPEC, isInsaneMode), ""); }
    public static int GetBestKillsTotal(bool isInsaneMode = false) { return PlayerPrefs.GetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_TOTAL, isInsaneMode), 0); }
    public static int GetBestKillsNormal(bool isInsaneMode = false) { return PlayerPrefs.GetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_NORMAL, isInsaneMode), 0); }
    public static int GetBestKillsFast(bool isInsaneMode = false) { return PlayerPrefs.GetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_FAST, isInsaneMode), 0); }
    public static int GetBestKillsSlow(bool isInsaneMode = false) { return PlayerPrefs.GetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_SLOW, isInsaneMode), 0); }
    public static int GetBestKillsBoss(bool isInsaneMode = false) { return PlayerPrefs.GetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_BOSS, isInsaneMode), 0); }

    /// <summary>
    /// Floors to whole seconds and prints minutes:seconds with two-digit padding, e.g. 125.7 gives
    /// "02:05". Minutes are not capped, so 6000 seconds gives "100:00".
    /// </summary>
    public static string FormatTime(float timeInSeconds)
    {
        int totalSeconds = Mathf.FloorToInt(timeInSeconds);
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;
        return string.Format("{0:00}:{1:00}", minutes, seconds);
    }

    // Returns true if this run is a new best for the setup.
    public static bool RecordRun(int levelReached, float totalTime, string specName, int totalKills = 0, int normalKills = 0, int fastKills = 0, int slowKills = 0, int bossKills = 0, int[] damageBySource = null, int[] ccBySource = null, bool isInsaneMode = false, string[] sourceNames = null, string buildSummary = "")
    {
        int currentBestLevel = GetBestLevel(isInsaneMode);
        float currentBestTime = GetBestTime(isInsaneMode);

        bool isNewBest = false;
        // A higher level always wins. At an equal level the longer time wins, e.g. a stored best
        // of level 5 at 300s is beaten by level 5 at 310s but not by level 4 at any time. An exact
        // tie on both values is not a new best and writes nothing.
        if (levelReached > currentBestLevel || (levelReached == currentBestLevel && totalTime > currentBestTime))
        {
            isNewBest = true;
            // All fields are written together, so the stored kills, per-source tables, source
            // names and build always describe the same run as the stored level and time.
            PlayerPrefs.SetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_LEVEL, isInsaneMode), levelReached);
            PlayerPrefs.SetFloat(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_TIME, isInsaneMode), totalTime);
            PlayerPrefs.SetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_SPEC, isInsaneMode), specName ?? "");
            PlayerPrefs.SetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_TOTAL, isInsaneMode), totalKills);
            PlayerPrefs.SetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_NORMAL, isInsaneMode), normalKills);
            PlayerPrefs.SetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_FAST, isInsaneMode), fastKills);
            PlayerPrefs.SetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_SLOW, isInsaneMode), slowKills);
            PlayerPrefs.SetInt(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_KILLS_BOSS, isInsaneMode), bossKills);
            PlayerPrefs.SetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_DAMAGE, isInsaneMode), PackInts(damageBySource));
            PlayerPrefs.SetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_CC, isInsaneMode), PackInts(ccBySource));
            PlayerPrefs.SetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_SOURCE_NAMES, isInsaneMode), sourceNames == null ? "" : string.Join("|", sourceNames));
            PlayerPrefs.SetString(GetRunModeKey(PREF_ROGUELITE_HARD_BEST_BUILD, isInsaneMode), buildSummary ?? "");
            // Flushes the new best to storage immediately instead of leaving it to a later save.
            PlayerPrefs.Save();
        }

        return isNewBest;
    }

    public static string GetFormattedPersonalBest(bool isInsaneMode = false)
    {
        int bestLvl = GetBestLevel(isInsaneMode);
        float bestTime = GetBestTime(isInsaneMode);
        string bestSpec = GetBestSpec(isInsaneMode);

        // The level and time defaults are 0, so both being at or below zero means no run has been
        // recorded for this difficulty.
        if (bestLvl <= 0 && bestTime <= 0f) return "None";

        int kTotal = GetBestKillsTotal(isInsaneMode);
        int kNormal = GetBestKillsNormal(isInsaneMode);
        int kFast = GetBestKillsFast(isInsaneMode);
        int kSlow = GetBestKillsSlow(isInsaneMode);
        int kBoss = GetBestKillsBoss(isInsaneMode);

        // The spec name is appended only when one was stored; otherwise the line ends after the
        // formatted time in parentheses.
        string specText = string.IsNullOrEmpty(bestSpec) ? 
            string.Format("Level {0} ({1})", bestLvl, FormatTime(bestTime)) : 
            string.Format("Level {0} ({1}) {2}", bestLvl, FormatTime(bestTime), bestSpec);

        string killsText = string.Format("Gobbos killed: {0} \n (Normal: {1}, Fast: {2}, Slow: {3}, Boss: {4})", kTotal, kNormal, kFast, kSlow, kBoss);
        // Stored names are passed through so the table keeps the labels from the best run. If both
        // stored tables are empty, RunStats returns an empty string and no table appears.
        string sourceText = RunStats.BuildSummary(GetBestDamageBySource(isInsaneMode), GetBestCCBySource(isInsaneMode), GetBestSourceNames(isInsaneMode));
        string buildText = GetBestBuildSummary(isInsaneMode);
        string buildSection = string.IsNullOrEmpty(buildText) ? "" : "\n\n" + buildText;

        // The spec line, the kills lines and the source table are bold rich text. The build
        // summary, when present, follows after a blank line.
        return "<b>" + specText + "\n" + killsText + "</b><b>" + sourceText + "</b>" + buildSection;
    }
}
