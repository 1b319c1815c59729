// The host: does what the Unity player does for this game (loads the scenes, runs the frames, feeds the
// input devices) and reads typed commands, one a line, from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// Each step simulates one sixtieth of a second, so wait 0.5 runs Mathf.RoundToInt(30) = 30
    /// frames.
    /// </summary>
    const float Frame = 1f / 60f;
    /// <summary>
    /// The sceneLoaded handler sets loaded and Step reads it. listening makes sure the handler is
    /// added only once if Start runs again, since Boot does not clear that event.
    /// </summary>
    static bool loaded, listening;

    public static void Start()
    {
        Engine.Boot(typeof(GameManager).Assembly);
        if (!listening) SceneManager.sceneLoaded += (scene, mode) => loaded = true;
        listening = true;
        Scenes.Register();
        // LoadScene only marks the scene as pending. The Step after it builds Menu at the end of
        // its frame and then runs one more frame, so Menu's Start methods have run.
        SceneManager.LoadScene("Menu");
        Step();
    }

    public static void Run(string commandLine, TextWriter output)
    {
        // A null separator splits on any whitespace and empty entries are dropped, so "  press
        // Space " gives the two words press and Space.
        string[] words = (commandLine ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        string arg = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            // These frames are stepped directly, with no extra frame after a scene load. wait 0.01
            // rounds 0.6 to one frame, and a zero or negative time runs none.
            case "wait" when Number(arg, out float seconds):
                for (int i = Mathf.RoundToInt(seconds * 60f); i > 0; i--) Engine.Step(Frame);
                break;
            // If the key name is unknown, Key prints an error and the guard fails. The command
            // then falls to the empty press/hold/release case below, so nothing more is printed.
            case "press" when Key(arg, output) is KeyControl key: Tap(key); break;
            case "hold" when Key(arg, output) is KeyControl key: key.SetPressed(true); break;
            case "release" when Key(arg, output) is KeyControl key: key.SetPressed(false); break;
            // The numbers are world coordinates, turned into screen pixels by the main camera.
            // With Field's camera at (0, 0, -10) and size 10, mouse 0 0 puts the pointer at (960,
            // 540). Only Field builds a camera.
            case "mouse" when words.Length > 2 && Number(words[1], out float x) && Number(words[2], out float y):
                if (Camera.main == null) output.WriteLine("no main camera in " + SceneManager.GetActiveScene().name);
                else Mouse.current.position.SetValue((Vector2)Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f)));
                break;
            case "lmb": Tap(Mouse.current.leftButton); break;
            case "rmb": Tap(Mouse.current.rightButton); break;
            case "click":
                // The first match by object name among active objects wins. It must be enabled and
                // interactable, and its onClick is invoked directly, with no pointer event.
                Button button = Find<Button>(arg, b => b.interactable);
                if (button == null) { output.WriteLine("no active, interactable button named '" + arg + "'"); break; }
                Guard(() => button.onClick.Invoke());
                Step();
                break;
            // If the value is missing or unreadable, the guard fails and the line falls to the
            // unknown-command message.
            case "slide" when words.Length > 2 && Number(words[2], out float value):
                Slider slider = Find<Slider>(arg, s => s.interactable);
                if (slider == null) { output.WriteLine("no active slider named '" + arg + "'"); break; }
                Guard(() => slider.value = value);
                Step();
                break;
            case "show":
                output.WriteLine("scene: " + SceneManager.GetActiveScene().name);
                foreach (TextMeshProUGUI text in Walk().Select(t => t.GetComponent<TextMeshProUGUI>()))
                    if (text != null && text.enabled && !string.IsNullOrEmpty(text.text)) output.WriteLine(text.name + ": " + text.text);
                break;
            case "press": case "hold": case "release": break;
            default:
                output.WriteLine("unknown command: " + commandLine.Trim());
                break;
        }
    }

    static bool Number(string s, out float value) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    static KeyControl Key(string name, TextWriter output)
    {
        KeyControl key = Keyboard.current.FindKey(name);
        if (key == null) output.WriteLine("unknown key '" + name + "'");
        return key;
    }

    /// <summary>
    /// The press and the release each get their own frame, so the game sees the button down in one
    /// frame and up in the next.
    /// </summary>
    static void Tap(ButtonControl control)
    {
        control.SetPressed(true);
        Step();
        control.SetPressed(false);
        Step();
    }

    // One frame; when it loads a scene, one more, so the new scene's Start has run before the next input, as in a player.
    static void Step()
    {
        loaded = false;
        Engine.Step(Frame);
        if (loaded) Engine.Step(Frame);
    }

    // A listener's exception is logged and the game goes on, as in Unity.
    static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { Engine.Exceptions.Add(e); Console.Error.WriteLine(e); }
    }

    // Active objects in hierarchy order.
    static IEnumerable<Transform> Walk() => Engine.Roots.ToList().SelectMany(r => Walk(r.transform));

    static IEnumerable<Transform> Walk(Transform t)
    {
        if (!t.gameObject.activeInHierarchy) yield break;
        yield return t;
        for (int i = 0; i < t.childCount; i++)
            foreach (Transform c in Walk(t.GetChild(i))) yield return c;
    }

    /// <summary>
    /// With several matches, the first in hierarchy order wins.
    /// </summary>
    static T Find<T>(string name, Func<T, bool> usable) where T : Behaviour
        => Walk().Where(t => t.name == name).Select(t => t.GetComponent<T>()).FirstOrDefault(c => c != null && c.enabled && usable(c));
}

static class Program
{
    static void Main()
    {
        Host.Start();
        string line;
        while ((line = Console.ReadLine()) != null) Host.Run(line, Console.Out);
    }
}
