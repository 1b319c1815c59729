/*
 * A ScriptableObject asset that carries the player's class, spec, color and run mode from the
 * selection screen into later scenes, and maps internal spec keys to display names. SetSelection
 * and SetRunMode write it, Clear resets it, and the read-only properties expose it to readers.
 */
using UnityEngine;

// CharacterSelectionData stores menu/run setup, including Mystic->Shaman spec routing.
[CreateAssetMenu(fileName = "CharacterSelectionData", menuName = "Project/Character Selection Data")]
public class CharacterSelectionData : ScriptableObject
{
    public enum CharacterClass { Warrior, Rogue, Mage, Mystic }

    /// <summary>"66CCFF" — light sky blue, visibly distinct on dark forest floor.</summary>
    public const string ShamanThemeColorHex = "66CCFF";
    /// <summary>Runtime constant so CharacterSelect.cs can reference the color without a scene asset.</summary>
    public static readonly Color ShamanThemeColor = new Color32(0x66, 0xCC, 0xFF, 0xFF);

    [Header("Selected Character Data")]
    [SerializeField] bool hasSelection;
    [SerializeField] CharacterClass selectedClass;
    [SerializeField] string selectedSpec = "";
    [SerializeField] Color selectedColor = Color.white;
    public bool HasSelection => hasSelection;
    public CharacterClass SelectedClass => selectedClass;
    public string SelectedSpec => selectedSpec;
    public Color SelectedColor => selectedColor;

    public void SetSelection(CharacterClass charClass, string specName, Color specColor)
    {
        hasSelection = true;
        selectedClass = charClass;
        selectedSpec = specName;
        // Mystic class is represented by the visible "Shaman" spec card.
        selectedColor = (specName == "Shaman") ? ShamanThemeColor : specColor;
    }

    /// <summary>
    /// An unlisted key is returned unchanged, and a null key also comes back as null through the
    /// default branch.
    /// </summary>
    public static string GetSpecDisplayName(string specName)
    {
        switch (specName)
        {
            case "Axe": return "Barbarian";
            case "Shield": return "Warrior";
            case "Dagger": return "Rogue";
            case "Bow": return "Hunter";
            case "Fire": return "Mage";
            case "Frost": return "Wizard";
            case "Shaman": return "Shaman";
            default: return specName;
        }
    }

    public enum RunMode { Normal, Insane }

    /// <summary>
    /// Not serialized, so the mode lives only in memory and returns to Insane whenever the asset is
    /// reloaded.
    /// </summary>
    RunMode selectedRunMode = RunMode.Insane;
    public RunMode SelectedRunMode => selectedRunMode;

    public void SetRunMode(RunMode mode) => selectedRunMode = mode;

    /// <summary>
    /// Resets to the same values as the field initialisers, Insane mode included.
    /// </summary>
    public void Clear()
    {
        hasSelection = false;
        selectedClass = CharacterClass.Warrior;
        selectedSpec = "";
        selectedColor = Color.white;
        selectedRunMode = RunMode.Insane;
    }
}
