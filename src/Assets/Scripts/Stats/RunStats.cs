/*
 * Accumulates damage and crowd-control counts per damage source, once as a whole-run ledger and
 * once as a per-wave ledger, and renders either one as a sorted rich-text table. Each hit is
 * tallied by casting its source enum to an array index. An untagged hit is credited to the ambient
 * source set by an open Scope. Reset starts a run, BeginWave starts a wave, and Export/Restore
 * copy the run ledger out and back in. The BuildSummary overloads feed the live ledgers or saved
 * snapshots into one private formatter, which ScoreManager also uses for stored bests.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Fixed-size per-source ledger of damage and crowd-control counts, kept for
/// the whole run and for the current wave. Unknown sources are labelled "Other".
/// </summary>
public static class RunStats
{
    /// <summary>
    /// Every ledger array has this length. AddDamage, AddCC and AddWaveCC drop any source whose
    /// integer value falls outside 0 to SourceCount - 1.
    /// </summary>
    public const int SourceCount = 12;

    private static readonly int[] damage = new int[SourceCount];
    private static readonly int[] ccEnemies = new int[SourceCount];
    private static readonly int[] waveDamage = new int[SourceCount];
    private static readonly int[] waveCcEnemies = new int[SourceCount];
    /// <summary>
    /// Shared by all callers. Scope replaces it and AmbientScope.Dispose writes the earlier value
    /// back.
    /// </summary>
    private static DamageSource ambient = DamageSource.None;

    /// <summary>
    /// The order in which sources are visited when a table is built. Only sources listed here can
    /// appear in a summary or count toward its totals.
    /// </summary>
    private static readonly DamageSource[] DisplayOrder =
    {
        DamageSource.Attack,
        DamageSource.Spell,
        DamageSource.Resource,
        DamageSource.Secondary,
        DamageSource.PetGobbo,
        DamageSource.Immolate,
        DamageSource.Barricade,
        DamageSource.CastleArrow,
        DamageSource.CastleLaser,
        DamageSource.CastleSnowball,
        DamageSource.CastleBomb,
        DamageSource.Other
    };

    /// <summary>
    /// Sets the source used for untagged hits until the returned scope is
    /// disposed. Scopes nest: disposing restores the previous source.
    /// </summary>
    public static AmbientScope Scope(DamageSource source)
    {
        // The returned scope holds the value being replaced, not the new one. Nested scopes must
        // be disposed in reverse order, as using blocks do; otherwise an outer source is restored
        // at the wrong time.
        AmbientScope previous = new AmbientScope(ambient);
        ambient = source;
        return previous;
    }

    public static DamageSource Resolve(DamageSource source)
    {
        // An explicit source always wins. None is replaced by the ambient source when one is set
        // and stays None otherwise.
        return source == DamageSource.None && ambient != DamageSource.None ? ambient : source;
    }

    public static void Reset()
    {
        Array.Clear(damage, 0, damage.Length);
        Array.Clear(ccEnemies, 0, ccEnemies.Length);
        Array.Clear(waveDamage, 0, waveDamage.Length);
        Array.Clear(waveCcEnemies, 0, waveCcEnemies.Length);
        // Also drops the ambient source, so a scope still open across a reset no longer applies.
        // When that scope is later disposed, it restores its saved value.
        ambient = DamageSource.None;
    }

    // Clears only the per-wave ledger; whole-run totals are kept.
    public static void BeginWave()
    {
        Array.Clear(waveDamage, 0, waveDamage.Length);
        Array.Clear(waveCcEnemies, 0, waveCcEnemies.Length);
    }

    public static void AddDamage(DamageSource source, int amount)
    {
        source = Resolve(source);
        // Zero or negative amounts are ignored, so damage totals never decrease.
        if (source == DamageSource.None || amount <= 0)
        {
            return;
        }

        int index = (int)source;
        if (index < 0 || index >= SourceCount)
        {
            return;
        }

        // The sum is taken in long and clamped, so totals saturate at int.MaxValue instead of
        // wrapping negative. For example, int.MaxValue - 5 plus 10 stays int.MaxValue.
        long total = damage[index] + (long)amount;
        damage[index] = total > int.MaxValue ? int.MaxValue : (int)total;

        long waveTotal = waveDamage[index] + (long)amount;
        waveDamage[index] = waveTotal > int.MaxValue ? int.MaxValue : (int)waveTotal;
    }

    /// <summary>
    /// Counts one enemy in the whole-run ledger only. The wave ledger is updated separately through
    /// AddWaveCC, so code that needs both counts must call both methods.
    /// </summary>
    public static void AddCC(DamageSource source)
    {
        source = Resolve(source);
        if (source == DamageSource.None)
        {
            return;
        }

        int index = (int)source;
        if (index < 0 || index >= SourceCount)
        {
            return;
        }

        // Stops at int.MaxValue so the counter cannot overflow.
        if (ccEnemies[index] < int.MaxValue)
        {
            ccEnemies[index]++;
        }
    }

    public static void AddWaveCC(DamageSource source)
    {
        source = Resolve(source);
        if (source == DamageSource.None)
        {
            return;
        }

        int index = (int)source;
        if (index < 0 || index >= SourceCount)
        {
            return;
        }

        if (waveCcEnemies[index] < int.MaxValue)
        {
            waveCcEnemies[index]++;
        }
    }

    // Summarizes only the current wave ledger.
    public static string BuildWaveSummary() { return BuildSummary(waveDamage, waveCcEnemies, null, LiveNames()); }

    /// <summary>
    /// Passing a duration adds a DPS column, computed as wave damage divided by that many seconds.
    /// </summary>
    public static string BuildWaveSummary(float waveDurationSeconds)
    {
        return BuildSummary(waveDamage, waveCcEnemies, waveDurationSeconds, LiveNames());
    }

    /// <summary>
    /// Returns copies, so a snapshot held by a caller is not changed by later hits or by Reset.
    /// </summary>
    public static int[] ExportDamage() { return (int[])damage.Clone(); }
    public static int[] ExportCC() { return (int[])ccEnemies.Clone(); }

    private static string[] LiveNames()
    {
        // Without a GameManager instance the names are null and the built-in labels are used.
        return GameManager.Instance != null ? GameManager.Instance.GetDamageSourceNames() : null;
    }

    public static void Restore(int[] savedDamage, int[] savedCC)
    {
        // Reset runs first, so the wave ledger and the ambient source are cleared too. Saved
        // arrays longer than SourceCount are truncated, and shorter ones leave the remaining
        // entries at 0.
        Reset();
        if (savedDamage != null)
        {
            Array.Copy(savedDamage, damage, Mathf.Min(savedDamage.Length, SourceCount));
        }
        if (savedCC != null)
        {
            Array.Copy(savedCC, ccEnemies, Mathf.Min(savedCC.Length, SourceCount));
        }
    }

    /// <summary>
    /// Uses the supplied display name for the source when present, otherwise
    /// the built-in label.
    /// </summary>
    public static string GetLabel(DamageSource source, string[] names)
    {
        int index = (int)source;
        // Falls back to the built-in label when the array is missing, is too short for this index,
        // or holds an empty name at it.
        return names != null && index >= 0 && index < names.Length && !string.IsNullOrEmpty(names[index])
            ? names[index]
            : GetLabel(source);
    }

    public static string GetLabel(DamageSource source)
    {
        switch (source)
        {
            case DamageSource.Attack: return "Attack";
            case DamageSource.Spell: return "Spell";
            case DamageSource.Resource: return "Resource";
            case DamageSource.Secondary: return "Secondary";
            case DamageSource.PetGobbo: return "Pet Gobbo";
            case DamageSource.Immolate: return "Immolate";
            case DamageSource.Barricade: return "Barricade";
            case DamageSource.CastleArrow: return "Arrow Tower";
            case DamageSource.CastleLaser: return "Laser Tower";
            case DamageSource.CastleSnowball: return "Snowball Tower";
            case DamageSource.CastleBomb: return "Bomb Tower";
            // Other and any value not listed above share this label.
            default: return "Other";
        }
    }

    private static string Format(int value)
    {
        // Invariant culture keeps the thousands separator a comma on every machine, e.g. 1234567
        // prints as "1,234,567".
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    public static string BuildSummary()
    {
        return BuildSummary(damage, ccEnemies, null, LiveNames());
    }

    // Explicit snapshots, e.g. a saved best run.
    public static string BuildSummary(int[] damageValues, int[] ccValues)
    {
        return BuildSummary(damageValues, ccValues, null, null);
    }

    public static string BuildSummary(int[] damageValues, int[] ccValues, string[] names)
    {
        return BuildSummary(damageValues, ccValues, null, names);
    }

    private static string BuildSummary(int[] damageValues, int[] ccValues, float? levelDurationSeconds, string[] names)
    {
        // With both arrays null there is nothing to show. If only one array is missing, its values
        // count as zeros.
        if (damageValues == null && ccValues == null)
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder();
        int totalDamage = 0;
        int totalCC = 0;
        bool showDps = levelDurationSeconds.HasValue;
        // Negative durations are clamped to 0, which FormatDps then prints as "0.0".
        float durationSeconds = Mathf.Max(0f, levelDurationSeconds ?? 0f);
        // Each column tag fixes a horizontal position. When the DPS column is present, the damage,
        // percent and CC columns shift right to make room for it.
        string damageColumn = showDps ? "<pos=44%>" : "<pos=32%>";
        string dpsColumn = "<pos=25%>";
        string damagePercentColumn = showDps ? "<pos=62%>" : "<pos=60%>";
        string ccColumn = showDps ? "<pos=84%>" : "<pos=82%>";

        var sources = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<DamageSource, int>>();
        foreach (DamageSource source in DisplayOrder)
        {
            int index = (int)source;
            int damageValue = damageValues != null && index < damageValues.Length ? damageValues[index] : 0;
            int ccValue = ccValues != null && index < ccValues.Length ? ccValues[index] : 0;
            // A source with neither damage nor CC is left out of both the table and the totals.
            if (damageValue <= 0 && ccValue <= 0)
            {
                continue;
            }

            totalDamage += damageValue;
            totalCC += ccValue;
            sources.Add(new System.Collections.Generic.KeyValuePair<DamageSource, int>(source, damageValue));
        }
        if (sources.Count == 0) return string.Empty;
        // Stable insertion sort, ascending by damage; ties keep display order.
        for (int i = 1; i < sources.Count; i++)
        {
            var current = sources[i]; int j = i - 1;
            while (j >= 0 && sources[j].Value > current.Value) { sources[j + 1] = sources[j]; j--; }
            sources[j + 1] = current;
        }

        foreach (var row in sources)
        {
            DamageSource source = row.Key;
            int index = (int)source;
            int damageValue = row.Value;
            int ccValue = ccValues != null && index < ccValues.Length ? ccValues[index] : 0;
            builder.Append(GetLabel(source, names));
            if (showDps)
            {
                builder.Append(dpsColumn).Append(FormatDps(damageValue, durationSeconds));
            }
            builder.Append(damageColumn).Append(Format(damageValue));
            builder.Append(damagePercentColumn).Append(FormatPercent(damageValue, totalDamage));
            builder.Append(ccColumn).Append(Format(ccValue));
            builder.Append('\n');
        }

        StringBuilder final = new StringBuilder();
        // The header row, the light-blue body rows and the bold TOTAL row use the same column
        // positions, so values line up under their headings.
        final.Append("\n\n<size=22><align=left>");
        final.Append("<b>SOURCE</b>");
        if (showDps)
        {
            final.Append(dpsColumn).Append("<b>DPS</b>");
        }
        final.Append(damageColumn).Append("<b>DMG</b>");
        final.Append(damagePercentColumn).Append("<b>DMG%</b>");
        final.Append(ccColumn).Append("<b>CC</b>\n");
        final.Append("<color=#8DDBFF>");
        final.Append(builder);
        final.Append("</color><b>TOTAL</b>");
        if (showDps)
        {
            final.Append(dpsColumn).Append("<b>")
                .Append(FormatDps(totalDamage, durationSeconds)).Append("</b>");
        }
        final.Append(damageColumn).Append("<b>").Append(Format(totalDamage)).Append("</b>");
        // The total's percentage is fixed text, not the sum of the rounded row percentages, which
        // can differ from 100 because of rounding.
        final.Append(damagePercentColumn).Append("<b>")
            .Append(totalDamage > 0 ? "100%" : "0%").Append("</b>");
        final.Append(ccColumn).Append("<b>").Append(Format(totalCC)).Append("</b>");
        final.Append("</align></size>");
        return final.ToString();
    }

    private static string FormatPercent(int damageValue, int totalDamage)
    {
        // Computed in float and rounded to a whole percent, e.g. 250 of 1000 gives "25%". A total
        // of 0 gives "0%".
        float percent = totalDamage > 0 ? 100f * damageValue / totalDamage : 0f;
        return percent.ToString("N0", CultureInfo.InvariantCulture) + "%";
    }

    // Zero elapsed time shows a rate of zero.
    private static string FormatDps(int damageValue, float durationSeconds)
    {
        // Printed with one decimal place, e.g. 1234 damage over 10 seconds gives "123.4".
        float dps = durationSeconds > 0f ? damageValue / durationSeconds : 0f;
        return dps.ToString("N1", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Restores the previous ambient source when disposed.
    /// </summary>
    public readonly struct AmbientScope : IDisposable
    {
        private readonly DamageSource previous;
        public AmbientScope(DamageSource previous) { this.previous = previous; }
        /// <summary>
        /// Writes the captured value back regardless of what the ambient source is at that moment.
        /// </summary>
        public void Dispose() { RunStats.ambient = previous; }
    }

}
