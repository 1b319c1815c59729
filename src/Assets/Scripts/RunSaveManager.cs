/*
 * Saves one ongoing run to PlayerPrefs as JSON under a single key and restores it later, in Insane
 * mode only. The serializable classes mirror the run, player and upgrade state as plain fields,
 * with enums held as ints. To resume, HasSavedRun or TryPreparePendingLoad is checked first, which
 * moves a valid save into the static pendingLoad. TakePendingLoad then hands that save out once.
 * Reads that find an invalid or non-Insane save delete it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RunSaveUpgradeData
{
    /// <summary>
    /// Holds the category and id as ints so that JsonUtility can write them as plain fields.
    /// </summary>
    public int category;
    public int id;
    public string title;
    public string description;
    public int level;
    public bool isMaxLevel;
}

[Serializable]
public class PlayerRunSaveData
{
    public int activeSpell;
    public int chosenSpellId;
    public float spellCooldown;
    public float baseSpellCooldown;
    public float spellCooldownTimer;
    public int currentSpellCharges;
    public int maxSpellCharges;
    public int currentResource;
    public int maxResource;
    public string resourceName;
    public bool isDefensiveStance;
    public bool isAutoMode;
    public int attackDamage;
    public float attackCooldown;
    public bool hasRogueliteSecondaryAttack;
    public bool hasRogueliteSecondaryAxe;
    public bool hasRogueliteSecondaryShuriken;
    public bool hasRogueliteSecondaryEmber;
    public bool hasRogueliteSecondarySnowball;
    public bool hasRogueliteSecondaryIcicle;
    public int petGobboCount;
    public int roguelitePetGobboCount;
    public int petGobboBonusDamage;
    public int killAllGobbosCharges;
    public int heldItemId;
    public int heldItemLevel;
    public int heldItem2Id;
    public int heldItem2Level;
    public int castleRelicLevels;
    public string castleRelicLevelsV3;
    public int castleRelicSchema;
    public int castleRelicStreams;
    public int castleRelicDamage;
    public int castleRelicChain;
    public float payoffTimer;
    public int payoffType;
    public int payoffBlock;
    public float bombTimer;
    public float twinspellTimer;
    public float siblingspellTimer;
    /// <summary>
    /// Both lists start empty, so code filling a new instance can add to them without checking for
    /// null.
    /// </summary>
    public List<int> castleSecondaryAttacks = new List<int>();
    public List<RunSaveUpgradeData> appliedUpgrades = new List<RunSaveUpgradeData>();
    public Vector3 position;
}

[Serializable]
public class RunSaveData
{
    /// <summary>
    /// Only version 1 passes IsValid, so a save with any other value is discarded the next time it
    /// is read.
    /// </summary>
    public int version = 1;
    public int resumeLevel;
    public int waveLevel;
    public int[] expRequiredByLevel;
    public int expCurrent;
    public bool hasLevelTextValueAtWave100Completion;
    public int levelTextValueAtWave100Completion;
    public bool finalInsaneLootGobboSpawned;
    public bool finalInsaneLootGobboKilled;
    public bool finalInsaneLootGobboRewardPending;
    public int selectedClass;
    public string selectedSpec;
    public Color selectedColor;
    public bool isInsaneMode;
    public bool usedHax;
    public float totalGameTime;
    public int totalGobbosKilled;
    public int normalGobbosKilled;
    public int fastGobbosKilled;
    public int slowGobbosKilled;
    public int bossGobbosKilled;
    public int currentHealth;
    public int maxHealth;
    public int mutatorMoreGobbos;
    public int mutatorFastSlowAmount;
    public int mutatorExtraBoss;
    public int mutatorBossAmount;
    public int mutatorNormalGobboHp;
    public int mutatorFastSlowHp;
    public int[] damageBySource;
    public int[] ccBySource;
    public string buildSummary;
    public PlayerRunSaveData playerState;
}

public static class RunSaveManager
{
    private const string SaveKey = "OngoingRogueliteRun";
    /// <summary>
    /// Holds a validated save between TryPreparePendingLoad and TakePendingLoad. It is memory-only
    /// and lost when the game process ends.
    /// </summary>
    private static RunSaveData pendingLoad;

    /// <summary>
    /// Reading this property parses the stored JSON each time and can delete the save. A corrupt,
    /// invalid or non-Insane save is removed and false is returned.
    /// </summary>
    public static bool HasSavedRun
    {
        get
        {
            bool hasSave = PlayerPrefs.HasKey(SaveKey);
            if (!hasSave)
            {
                return false;
            }

            var data = ReadSave();
            if (!IsValid(data))
            {
                ClearSave();
                return false;
            }

            if (!data.isInsaneMode)
            {
                ClearSave();
                return false;
            }

            return true;
        }
    }

    public static void Save(RunSaveData data)
    {
        // Non-Insane runs return here without writing and without clearing an older save. Null
        // data passes this check and is then rejected by IsValid.
        if (data != null && !data.isInsaneMode)
        {
            return;
        }

        if (!IsValid(data))
        {
            return;
        }

        // Overwrites any earlier save under the same key, and PlayerPrefs.Save flushes it to
        // storage immediately.
        PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(data));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Applies the same checks as HasSavedRun but keeps the parsed data for TakePendingLoad.
    /// </summary>
    public static bool TryPreparePendingLoad()
    {
        var data = ReadSave();
        if (!IsValid(data))
        {
            ClearSave();
            return false;
        }

        if (!data.isInsaneMode)
        {
            ClearSave();
            return false;
        }

        pendingLoad = data;
        return true;
    }

    /// <summary>
    /// Returns the pending save once and then clears it. Calling it again, or without a successful
    /// TryPreparePendingLoad first, returns null.
    /// </summary>
    public static RunSaveData TakePendingLoad()
    {
        var data = pendingLoad;
        pendingLoad = null;
        return data;
    }

    public static void ClearSave()
    {
        // The pending copy is dropped as well, so a cleared run cannot still be resumed from
        // memory.
        pendingLoad = null;
        PlayerPrefs.DeleteKey(SaveKey);
        PlayerPrefs.Save();
    }

    private static RunSaveData ReadSave()
    {
        if (!PlayerPrefs.HasKey(SaveKey))
        {
            return null;
        }

        // JsonUtility throws on malformed JSON, so a damaged save is logged and treated like no
        // save.
        try
        {
            return JsonUtility.FromJson<RunSaveData>(PlayerPrefs.GetString(SaveKey));
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Could not read ongoing run save: " + exception.Message);
            return null;
        }
    }

    private static bool IsValid(RunSaveData data)
    {
        // A valid save needs version 1, a resume level of at least 1 and player state that is
        // present.
        return data != null && data.version == 1 && data.resumeLevel >= 1 && data.playerState != null;
    }
}
