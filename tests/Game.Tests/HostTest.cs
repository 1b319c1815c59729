using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// A test that plays the game from the start through the host's scenes, as a player types commands.
public abstract class HostTest : GameTest, IDisposable
{
    protected HostTest()
    {
        // Fixed seed so spawns and offered cards come out the same on every run; tests click cards
        // by position.
        UnityEngine.Random.InitState(1);
        Host.Start();
    }

    protected string Run(params string[] commands)
    {
        var output = new StringWriter();
        // Every command writes into one writer, so the result is all their output joined, empty
        // when none reports anything.
        foreach (string command in commands) Host.Run(command, output);
        return output.ToString();
    }

    protected void StartRun(string spec = "Axe") => Run("click newRunButton", "click SpecButton_" + spec, "click readyButton");

    protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);

    /// <summary>
    /// Dead gobbos are left out; so are inactive ones such as the template.
    /// </summary>
    protected static Enemy[] Gobbos() => UnityEngine.Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None).Where(e => !e.IsDead).ToArray();

    protected static string Aim(Enemy e) => string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", e.transform.position.x, e.transform.position.y);

    protected static int Ledger(DamageSource source) => RunStats.ExportDamage()[(int)source] + RunStats.ExportCC()[(int)source];

    // A 100 HP gobbo on a quiet row near the bottom of the field, made from the scene's gobbo template.
    protected static Enemy Gobbo(float x, GobboType type = GobboType.Normal)
    {
        // The template may be inactive, hence the search includes inactive objects.
        Enemy template = UnityEngine.Object.FindObjectsByType<Enemy>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(e => e.name == "Goblin");
        Enemy gobbo = UnityEngine.Object.Instantiate(template, new Vector3(x, -7f, 0f), Quaternion.identity);
        gobbo.Setup(100, 1, 1f, type);
        return gobbo;
    }

    /// <summary>
    /// Empty string when the HUD has no such line.
    /// </summary>
    protected string Hud(string name) => Run("show").Split('\n').FirstOrDefault(l => l.StartsWith(name + ":")) ?? "";

    protected void PlayUntil(string shown)
    {
        // Up to 120 one-second waits, then the assertion fails if the text never appeared.
        for (int second = 0; second < 120 && !Run("show").Contains(shown); second++) Run("wait 1");
        Assert.Contains(shown, Run("show"));
    }

    // Kills the loot gobbo and takes the first offered item that is not a pet into slot 1: a pet would go on
    // killing gobbos, and finishing levels, while a test has auto mode off.
    protected void PickStartingItem()
    {
        PlayUntil("ITEM DRAFT");
        string[] items = Run("show").Split('\n').Where(l => l.StartsWith("titleText:")).ToArray();
        Run("click card" + (1 + Array.FindIndex(items, l => !l.Contains("Pet"))), "click ReplaceItem1Button");
    }

    /// <summary>
    /// Fails the test if the engine recorded any exception during it.
    /// </summary>
    public void Dispose() => Assert.Empty(Engine.Exceptions);
}
