/*
 * Checks RunSaveManager's rules directly against PlayerPrefs. Only an insane-mode save with a
 * nonzero resume level is kept and prepared for loading. The prepared save is handed out once
 * while the stored entry remains, and normal, level-0 or unparseable entries are refused.
 */
using UnityEngine;
using Xunit;

public class RunSaveTests : GameTest
{
    /// <summary>
    /// Builds a minimal version-1 save, so each case differs only in the insane flag or the level.
    /// </summary>
    static RunSaveData Run(bool insane, int level = 3)
        => new RunSaveData { version = 1, resumeLevel = level, isInsaneMode = insane, playerState = new PlayerRunSaveData() };

    [Fact]
    public void InsaneSaveIsFoundPreparedAndTakenOnce()
    {
        RunSaveManager.Save(Run(true, 7));
        Assert.True(RunSaveManager.HasSavedRun);
        Assert.True(RunSaveManager.TryPreparePendingLoad());
        Assert.Equal(7, RunSaveManager.TakePendingLoad().resumeLevel);
        Assert.Null(RunSaveManager.TakePendingLoad());
        Assert.True(RunSaveManager.HasSavedRun);
    }

    [Fact]
    public void NormalOrBrokenSavesAreRefusedAndDeleted()
    {
        RunSaveManager.Save(Run(false));
        Assert.False(RunSaveManager.HasSavedRun);
        PlayerPrefs.SetString("OngoingRogueliteRun", JsonUtility.ToJson(Run(false)));
        Assert.False(RunSaveManager.TryPreparePendingLoad());
        // A refused entry is removed from PlayerPrefs, not just skipped.
        Assert.False(PlayerPrefs.HasKey("OngoingRogueliteRun"));
        PlayerPrefs.SetString("OngoingRogueliteRun", "{not json");
        Assert.False(RunSaveManager.HasSavedRun);
        Assert.False(PlayerPrefs.HasKey("OngoingRogueliteRun"));
        PlayerPrefs.SetString("OngoingRogueliteRun", JsonUtility.ToJson(Run(true, 0)));
        Assert.False(RunSaveManager.TryPreparePendingLoad());
    }
}
