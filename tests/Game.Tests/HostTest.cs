using System;
using System.IO;
using UnityEngine;
using Xunit;

// A test that plays the game from the start through the host's scenes, as a player types commands.
public abstract class HostTest : GameTest, IDisposable
{
    protected HostTest()
    {
        UnityEngine.Random.InitState(1);
        Host.Start();
    }

    protected string Run(params string[] commands)
    {
        var output = new StringWriter();
        foreach (string command in commands) Host.Run(command, output);
        return output.ToString();
    }

    protected void StartRun(string spec = "Axe") => Run("click newRunButton", "click SpecButton_" + spec, "click readyButton");

    protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);

    public void Dispose() => Assert.Empty(Engine.Exceptions);
}
