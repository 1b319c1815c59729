using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts with its own empty PlayerPrefs file, apart from the player's.
public abstract class GameTest
{
    protected GameTest()
    {
        // Keying the path by process id keeps concurrent runs apart, and DeleteAll empties it for
        // each test.
        PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "gobbo-tests-" + Environment.ProcessId, "PlayerPrefs.txt");
        PlayerPrefs.DeleteAll();
    }
}
