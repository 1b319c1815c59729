/*
 * Drives the character select screen. Awake wires the mode, spec and volume controls and makes
 * sure a Shaman spec card and a Mystic class entry exist, cloning the last spec button if the
 * scene has no Shaman. Clicking a spec card sets both selection indices, writes the choice into
 * the shared CharacterSelectionData asset and enables Ready. Ready clears the run save, writes the
 * selection again and loads the next scene. The class row is kept hidden, and SelectSpec derives
 * the class index from the chosen spec. selectedClassIndex and selectedSpecIndex are the shared
 * state, with -1 meaning nothing is chosen.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

// CharacterSelect.cs owns menu spec selection, the visible Shaman card, mode/spec visuals, and ready handoff to the Field.
public class CharacterSelect : MonoBehaviour
{
    /// <summary>
    /// Shared asset that carries the chosen class, spec, color and run mode into the next scene;
    /// every write to it here is null-guarded, so without it the screen still works but hands
    /// nothing on.
    /// </summary>
    [Header("Data Storage")]
    [SerializeField] CharacterSelectionData selectionData;
    /// <summary>
    /// Sprite given to the Shaman button only when EnsureShamanSelection has to clone one.
    /// </summary>
    [SerializeField] Sprite shamanSprite;
    /// <summary>
    /// When set, UpdateClassSectionLabel switches the picked-spec label to this font material.
    /// </summary>
    [SerializeField] Material outlinedLabelMaterial;

    [Header("Run Mode")]
    [SerializeField] GameObject modeRow;
    [SerializeField] TextMeshProUGUI modeSectionLabelText;
    [SerializeField] Button normalModeButton;
    [SerializeField] Outline normalModeOutline;
    [SerializeField] Button insaneModeButton;
    [SerializeField] Outline insaneModeOutline;

    [Header("Class Selection (4 Classes)")]
    [SerializeField] GameObject classSectionLabel;
    [SerializeField] GameObject classRow;
    /// <summary>
    /// Can grow at runtime: EnsureMysticClassEntry appends a Mystic entry with no button when none
    /// is assigned.
    /// </summary>
    [SerializeField] ClassButtonEntry[] classButtons;

    [Header("Spec Selection (7 Specs)")]
    [SerializeField] GameObject specSectionLabel;
    /// <summary>
    /// Can grow at runtime when EnsureShamanSelection appends a cloned Shaman card;
    /// selectedSpecIndex indexes this array.
    /// </summary>
    [SerializeField] SpecButtonEntry[] specButtons;
    /// <summary>
    /// Parent of the cloned Shaman button; the clone's anchored position is measured from this
    /// container's top-left corner.
    /// </summary>
    [SerializeField] GameObject specContainer;

    [Header("Ready Button")]
    [SerializeField] Button readyButton;

    [Header("Audio Settings")]
    [SerializeField] Slider volumeSlider;
    [SerializeField] TextMeshProUGUI volumeValueText;

    [Header("Colors & Styling")]
    [SerializeField] Color activeOutlineColor = new Color(1f, 0.85f, 0.1f, 1f);
    [SerializeField] Color normalClassButtonColor = new Color(0.9f, 0.9f, 0.93f, 1f);
    [SerializeField] Color selectedClassButtonColor = new Color(0.8f, 0.85f, 0.95f, 1f);

    /// <summary>
    /// Scene loaded by OnReadyClicked; an empty name leaves the player on this screen after the
    /// save has been cleared.
    /// </summary>
    [SerializeField] string nextSceneName = "Field";

    /// <summary>
    /// -1 means no class is chosen; SelectClass resets the spec to -1 whenever the class changes.
    /// </summary>
    int selectedClassIndex = -1;
    int selectedSpecIndex = -1;

    public int SelectedClassIndex => selectedClassIndex;
    public int SelectedSpecIndex => selectedSpecIndex;
    /// <summary>
    /// Returns an empty string while no spec is selected or the index is out of range.
    /// </summary>
    public string SelectedSpecName => (selectedSpecIndex >= 0 && selectedSpecIndex < specButtons.Length)
        ? specButtons[selectedSpecIndex].specName
        : "";
    public CharacterSelectionData SelectionData => selectionData;

    /// <summary>
    /// The Shaman card and Mystic entry are ensured before the class and spec loops, so the
    /// appended entries also receive click listeners, display names and initial visuals.
    /// </summary>
    void Awake()
    {
        // Each visit to this screen starts in Insane mode, overwriting whatever mode the asset
        // held.
        if (selectionData != null)
            selectionData.SetRunMode(CharacterSelectionData.RunMode.Insane);

        if (normalModeButton)
        {
            TMP_Text label = normalModeButton.GetComponentInChildren<TMP_Text>(true);
            if (label) label.text = "Normal";
        }
        if (insaneModeButton)
        {
            TMP_Text label = insaneModeButton.GetComponentInChildren<TMP_Text>(true);
            if (label) label.text = "Insane";
        }
        if (modeSectionLabelText)
            modeSectionLabelText.text = "Pick Mode";
        if (normalModeButton)
            normalModeButton.onClick.AddListener(OnNormalModeClicked);
        if (insaneModeButton)
            insaneModeButton.onClick.AddListener(OnInsaneModeClicked);
        UpdateRunModeVisuals();
        EnsureShamanSelection();

        if (modeRow)
            modeRow.SetActive(false);
        if (readyButton)
        {
            // Ready stays disabled until SelectSpec has recorded both a class and a spec.
            readyButton.interactable = false;
            readyButton.onClick.AddListener(OnReadyClicked);
        }

        if (classButtons != null)
        {
            for (int i = 0; i < classButtons.Length; i++)
            {
                // Copies the loop variable so each lambda captures its own index rather than the
                // final loop value.
                int index = i;
                if (classButtons[i].button != null)
                {
                    classButtons[i].button.onClick.AddListener(() => SelectClass(index));
                }
                UpdateClassVisual(i, false);
            }
        }

        if (specButtons != null)
        {
            for (int i = 0; i < specButtons.Length; i++)
            {
                int index = i;
                if (specButtons[i].button != null)
                {
                    specButtons[i].button.onClick.AddListener(() => SelectSpec(index));
                }
                if (specButtons[i].nameText != null)
                {
                    // Shows the display name for the internal spec key; for example, "Frost"
                    // becomes "Wizard".
                    specButtons[i].nameText.text = CharacterSelectionData.GetSpecDisplayName(specButtons[i].specName);
                }
                UpdateSpecVisual(i, false);
            }
        }

        UpdateVisibleSteps();
        UpdateVisibleSpecs();
        UpdateClassSectionLabel();

        if (volumeSlider != null)
        {
            volumeSlider.minValue = 0;
            volumeSlider.maxValue = 100;
            volumeSlider.wholeNumbers = true;
            // The value is set before the handler is attached, so initialising the slider doesn't
            // write the volume back.
            volumeSlider.value = AudioManager.VolumePercent;
            UpdateVolumeLabel(AudioManager.VolumePercent);
            // Drops any runtime listeners already on the slider so that only OnVolumeSliderChanged
            // handles changes.
            volumeSlider.onValueChanged.RemoveAllListeners();
            volumeSlider.onValueChanged.AddListener(OnVolumeSliderChanged);
        }
        // Applies the stored volume on entry, whether or not a slider is assigned.
        AudioManager.ApplyVolumeToAllSources();
    }

    /// <summary>
    /// When a spec entry is already named Shaman, this only fixes its class and color. Otherwise it
    /// clones the last spec button into specContainer as a Shaman card and appends it. If cloning
    /// isn't possible, the Mystic entry is still added but no Shaman card appears.
    /// </summary>
    void EnsureShamanSelection()
    {
        if (specButtons == null || specButtons.Length == 0)
            return;

        foreach (SpecButtonEntry entry in specButtons)
        {
            if (entry != null && entry.specName == "Shaman")
            {
                EnsureShamanSpecClassEntry();
                EnsureMysticClassEntry();
                return;
            }
        }

        SpecButtonEntry template = specButtons[specButtons.Length - 1];
        if (specContainer == null || template == null || template.button == null)
        {
            EnsureShamanSpecClassEntry();
            EnsureMysticClassEntry();
            return;
        }

        // The clone carries the template's children and components, which the lookups below find
        // by child name.
        GameObject shamanObject = Instantiate(template.button.gameObject, specContainer.transform, false);
        shamanObject.name = "SpecButton_Shaman";

        RectTransform rect = shamanObject.GetComponent<RectTransform>();
        if (rect != null)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Fixed placement in the container's top-left anchored space: 820 right, 23 down, 120
            // by 170 in size.
            rect.anchoredPosition = new Vector2(820f, -23f);
            rect.sizeDelta = new Vector2(120f, 170f);
        }

        Image buttonImage = shamanObject.GetComponent<Image>();
        if (buttonImage != null)
        {
            buttonImage.sprite = shamanSprite;
            buttonImage.preserveAspect = true;
        }

        TextMeshProUGUI nameText = shamanObject.transform.Find("SpecNameText")?.GetComponent<TextMeshProUGUI>();
        if (nameText != null)
        {
            nameText.text = "Shaman";
            nameText.enabled = true;
        }

        // Null if the template has no SpecCircle child; the entry then stores null.
        Image circleImage = shamanObject.transform.Find("SpecCircle")?.GetComponent<Image>();

        int oldLength = specButtons.Length;
        // Grows the array by one; for example, seven serialized specs become eight, with the
        // Shaman at index 7.
        Array.Resize(ref specButtons, oldLength + 1);
        specButtons[oldLength] = new SpecButtonEntry
        {
            characterClass = CharacterSelectionData.CharacterClass.Mystic,
            specName = "Shaman",
            circleColor = CharacterSelectionData.ShamanThemeColor,
            button = shamanObject.GetComponent<Button>(),
            outline = shamanObject.GetComponent<Outline>(),
            buttonImage = buttonImage,
            circleImage = circleImage,
            nameText = nameText
        };

        EnsureShamanSpecClassEntry();
        EnsureMysticClassEntry();
    }

    /// <summary>
    /// Forces every Shaman entry, including one set in the inspector, onto the Mystic class and the
    /// Shaman theme color, so SelectSpec can map it to the Mystic class entry.
    /// </summary>
    void EnsureShamanSpecClassEntry()
    {
        if (specButtons == null)
            return;

        foreach (SpecButtonEntry entry in specButtons)
        {
            if (entry != null && entry.specName == "Shaman")
            {
                entry.characterClass = CharacterSelectionData.CharacterClass.Mystic;
                entry.circleColor = CharacterSelectionData.ShamanThemeColor;
            }
        }
    }

    /// <summary>
    /// Appends a bare Mystic entry with no button, outline or image when none exists, so SelectSpec
    /// has a class index for the Shaman; a null array becomes a one-element array.
    /// </summary>
    void EnsureMysticClassEntry()
    {
        if (classButtons != null)
        {
            foreach (ClassButtonEntry entry in classButtons)
            {
                if (entry != null && entry.characterClass == CharacterSelectionData.CharacterClass.Mystic)
                    return;
            }
        }

        int oldLength = classButtons?.Length ?? 0;
        Array.Resize(ref classButtons, oldLength + 1);
        classButtons[oldLength] = new ClassButtonEntry
        {
            characterClass = CharacterSelectionData.CharacterClass.Mystic
        };
    }

    void OnDestroy()
    {
        if (normalModeButton)
            normalModeButton.onClick.RemoveListener(OnNormalModeClicked);
        if (insaneModeButton)
            insaneModeButton.onClick.RemoveListener(OnInsaneModeClicked);
    }

    /// <summary>
    /// Does nothing without a data asset, so the outlines keep showing the earlier mode.
    /// </summary>
    void SelectRunMode(CharacterSelectionData.RunMode mode)
    {
        if (selectionData == null) return;
        selectionData.SetRunMode(mode);
        UpdateRunModeVisuals();
    }

    void OnNormalModeClicked()  => SelectRunMode(CharacterSelectionData.RunMode.Normal);
    void OnInsaneModeClicked()  => SelectRunMode(CharacterSelectionData.RunMode.Insane);

    void UpdateRunModeVisuals()
    {
        // A missing data asset counts as Normal here, so the Normal outline shows.
        bool isInsane = selectionData != null && selectionData.SelectedRunMode == CharacterSelectionData.RunMode.Insane;

        if (normalModeOutline)  normalModeOutline.enabled = !isInsane;
        if (insaneModeOutline)  insaneModeOutline.enabled = isInsane;
    }

    void OnVolumeSliderChanged(float val)
    {
        // The slider uses whole numbers from 0 to 100, so 42.0 becomes 42 and is shown as "42%".
        int percent = Mathf.RoundToInt(val);
        AudioManager.VolumePercent = percent;
        UpdateVolumeLabel(percent);
    }

    void UpdateVolumeLabel(int percent)
    {
        if (volumeValueText)
            volumeValueText.text = $"{percent}%";
    }

    // === Class Selection ===
    public void SelectClass(int classIndex)
    {
        // Negative or out-of-range indices are ignored and leave the current selection untouched.
        if (classButtons == null || classIndex < 0 || classIndex >= classButtons.Length) return;

        selectedClassIndex = classIndex;
        // Changing class clears the spec, so Ready stays disabled until a spec is picked again.
        selectedSpecIndex = -1;
        UpdateClassSectionLabel();

        for (int i = 0; i < classButtons.Length; i++)
        {
            UpdateClassVisual(i, i == selectedClassIndex);
        }

        if (readyButton != null)
            readyButton.interactable = false;

        UpdateVisibleSteps();
        UpdateVisibleSpecs();
        Debug.Log($"Selected Class: {classButtons[classIndex].characterClass}");
    }

    // === Spec Selection ===
    public void SelectSpec(int specIndex)
    {
        if (specButtons == null || specIndex < 0 || specIndex >= specButtons.Length) return;

        selectedSpecIndex = specIndex;

        if (classButtons != null)
        {
            for (int i = 0; i < classButtons.Length; i++)
            {
                // The first class entry whose class matches wins. With Warrior, Rogue, Mage and
                // the appended Mystic at index 3, picking Shaman sets the class index to 3. If
                // nothing matches, the previous class index is kept.
                if (classButtons[i].characterClass == specButtons[specIndex].characterClass)
                {
                    selectedClassIndex = i;
                    break;
                }
            }
            for (int i = 0; i < classButtons.Length; i++)
            {
                UpdateClassVisual(i, i == selectedClassIndex);
            }
        }

        for (int i = 0; i < specButtons.Length; i++)
        {
            UpdateSpecVisual(i, i == selectedSpecIndex);
        }

        // Written at once, so the data asset holds the spec from the moment it is clicked, not
        // only on Ready.
        SaveCurrentSelection();
        UpdateClassSectionLabel();

        if (readyButton != null)
            readyButton.interactable = (selectedClassIndex >= 0 && selectedSpecIndex >= 0);

        Debug.Log($"Selected Spec: {specButtons[specIndex].specName} ({specButtons[specIndex].characterClass})");
    }

    /// <summary>
    /// Fixed layout regardless of selection: class label shown, class row hidden, spec label
    /// hidden, spec cards shown.
    /// </summary>
    void UpdateVisibleSteps()
    {
        if (classSectionLabel) classSectionLabel.SetActive(true);
        if (classRow) classRow.SetActive(false);

        if (specSectionLabel) specSectionLabel.SetActive(false);
        if (specContainer)    specContainer.SetActive(true);
    }

    void UpdateClassSectionLabel()
    {
        TMP_Text labelText = null;
        // Searches every child, inactive ones included, by object name on each call; returns
        // quietly if no PickedClassLabel exists.
        foreach (TMP_Text text in GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.gameObject.name == "PickedClassLabel")
            {
                labelText = text;
                break;
            }
        }
        if (labelText == null) return;

        bool hasSelection = specButtons != null && selectedSpecIndex >= 0 && selectedSpecIndex < specButtons.Length;
        labelText.text  = hasSelection ? CharacterSelectionData.GetSpecDisplayName(specButtons[selectedSpecIndex].specName) : "";
        // The label takes the spec's circle color, such as the Shaman blue; with nothing selected
        // the text is empty and the color falls back to white.
        labelText.color = hasSelection ? specButtons[selectedSpecIndex].circleColor : Color.white;
        // Assigned only when the material differs, so it isn't reset on each refresh.
        if (outlinedLabelMaterial != null && labelText.fontSharedMaterial != outlinedLabelMaterial)
            labelText.fontSharedMaterial = outlinedLabelMaterial;
    }

    void SaveCurrentSelection()
    {
        // Writes nothing when no spec is selected, leaving the asset's earlier selection in place.
        if (selectionData != null && selectedSpecIndex >= 0 && selectedSpecIndex < specButtons.Length)
        {
            SpecButtonEntry spec = specButtons[selectedSpecIndex];
            selectionData.SetSelection(spec.characterClass, spec.specName, spec.circleColor);
        }
    }

    /// <summary>
    /// Turns every spec button on, then refreshes the outlines so only the selected card, if any,
    /// is outlined.
    /// </summary>
    void UpdateVisibleSpecs()
    {
        if (specButtons == null) return;

        for (int i = 0; i < specButtons.Length; i++)
        {
            SpecButtonEntry spec = specButtons[i];
            if (spec.button != null)
            {
                spec.button.gameObject.SetActive(true);
            }
            UpdateSpecVisual(i, i == selectedSpecIndex);
        }
    }

    void UpdateClassVisual(int index, bool isSelected)
    {
        // The bounds check lets callers pass any index; an entry without outline or image, like
        // the appended Mystic one, changes nothing.
        if (index < 0 || index >= classButtons.Length) return;

        ClassButtonEntry entry = classButtons[index];
        if (entry == null) return;

        if (entry.outline != null)
        {
            entry.outline.enabled = isSelected;
            // Color and offset are reapplied on each call, replacing whatever the outline
            // component had in the scene.
            entry.outline.effectColor = activeOutlineColor;
            entry.outline.effectDistance = new Vector2(5f, -5f);
        }

        if (entry.buttonImage != null)
        {
            entry.buttonImage.color = isSelected ? selectedClassButtonColor : normalClassButtonColor;
        }
    }

    /// <summary>
    /// Spec cards show selection only through the outline; unlike class buttons, their image color
    /// is left alone.
    /// </summary>
    void UpdateSpecVisual(int index, bool isSelected)
    {
        if (index < 0 || index >= specButtons.Length) return;

        SpecButtonEntry entry = specButtons[index];
        if (entry == null) return;

        if (entry.outline != null)
        {
            entry.outline.enabled = isSelected;
            entry.outline.effectColor = activeOutlineColor;
            entry.outline.effectDistance = new Vector2(5f, -5f);
        }
    }

    public void OnReadyClicked()
    {
        // Checks both indices again because the method is public and a disabled button doesn't
        // stop direct calls.
        if (selectedClassIndex < 0 || selectedSpecIndex < 0)
        {
            Debug.LogWarning("Cannot proceed: Must select Class and Spec!");
            return;
        }

        // Clears the previous run save before writing the selection and loading the scene.
        RunSaveManager.ClearSave();
        SaveCurrentSelection();

        // With no data asset, Normal is used only for the log line.
        CharacterSelectionData.RunMode mode = selectionData != null
            ? selectionData.SelectedRunMode
            : CharacterSelectionData.RunMode.Normal;
        Debug.Log($"Ready clicked! Selected Spec: {specButtons[selectedSpecIndex].specName}, Mode: {mode}. Loading: {nextSceneName}");

        if (!string.IsNullOrEmpty(nextSceneName))
        {
            SceneManager.LoadScene(nextSceneName);
        }
    }

    public void OnBackClicked()
    {
        // Leaves without clearing anything; a spec already clicked stays written in the data asset
        // by SelectSpec.
        SceneManager.LoadScene("Menu");
    }

    [Serializable]
    public class ClassButtonEntry
    {
        public CharacterSelectionData.CharacterClass characterClass;
        public Button button;
        public Outline outline;
        public Image buttonImage;
        public TextMeshProUGUI nameText;
    }

    [Serializable]
    public class SpecButtonEntry
    {
        public CharacterSelectionData.CharacterClass characterClass;
        public string specName;
        public Color circleColor;
        public Button button;
        public Outline outline;
        public Image buttonImage;
        public Image circleImage;
        public TextMeshProUGUI nameText;
    }
}
