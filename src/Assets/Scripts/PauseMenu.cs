/*
 * A singleton that pauses play by setting Time.timeScale to 0 and shows a panel that sums up the
 * current run: spec, active spell, kill counts and upgrades. The same panel holds buttons for
 * volume, music, resource style, visual and HUD options, the FPS counter and item auto-skip. Awake
 * wires the listeners after clearing any earlier ones. It also builds HUD toggles from rows found
 * by name next to the damage meter button. OpenMenu refreshes every label from static settings and
 * GameManager each time the panel opens, and ResumeGame gives the time scale back to GameManager.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

/// <summary>
/// Gère le menu Pause avec reprise du jeu et résumé des choix réalisés pendant la run.
/// </summary>
public class PauseMenu : MonoBehaviour
{
    [Header("UI Roots")]
    [SerializeField] private GameObject pausePanel;
    /// <summary>
    /// Hidden in Awake and shown only by EndRun in Insane mode. Its child buttons named "NoButton"
    /// and "IunderstandButton" get the cancel and confirm listeners. Any other child button has its
    /// runtime listeners cleared and gets nothing new.
    /// </summary>
    [SerializeField] private GameObject endRunConfirmation;

    /// <summary>
    /// The run summary fields are filled by UpdatePauseContent each time the menu opens. Any field
    /// left unassigned is skipped.
    /// </summary>
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI classSpecText;
    [SerializeField] private TextMeshProUGUI difficultyText;
    [SerializeField] private TextMeshProUGUI spellInfoText;
    [SerializeField] private TextMeshProUGUI killStatsText;
    [SerializeField] private TextMeshProUGUI upgradesListText;

    [SerializeField] private Button resumeButton;
    [SerializeField] private Button endRunButton;
    [SerializeField] private Button menuButton;
    /// <summary>
    /// This button is only ever hidden, in Awake, and gets no listener here.
    /// </summary>
    [SerializeField] private Button saveButton;
    [SerializeField] private Button fpsToggleButton;
    [SerializeField] private TextMeshProUGUI fpsToggleButtonText;
    [SerializeField] private Button autoSkipItemToggleButton;
    [SerializeField] private TextMeshProUGUI autoSkipItemToggleButtonText;

    [Header("Audio Settings")]
    [SerializeField] private Slider volumeSlider;
    [SerializeField] private TextMeshProUGUI volumeValueText;
    [SerializeField] private Button switchBgmButton;
    [SerializeField] private TextMeshProUGUI switchBgmButtonText;

    /// <summary>
    /// If unassigned, SwitchBGM uses whatever AudioSource FindFirstObjectByType returns first.
    /// </summary>
    [SerializeField] private AudioSource bgmAudioSource;
    /// <summary>
    /// These three clips form the cycle field, then menu, then dungeon, then field again, which
    /// SwitchBGM steps through.
    /// </summary>
    [SerializeField] private AudioClip fieldBgmClip;
    [SerializeField] private AudioClip menuBgmClip;
    [SerializeField] private AudioClip dungeonBgmClip;

    [Header("Resource Display Settings")]
    [SerializeField] private Button resourceStyleButton;
    [SerializeField] private TextMeshProUGUI resourceStyleButtonText;

    [Header("Visual Settings")]
    [SerializeField] private Button damageNumbersToggleButton;
    [SerializeField] private TextMeshProUGUI damageNumbersToggleButtonText;
    [SerializeField] private Button aoeIndicatorsToggleButton;
    [SerializeField] private TextMeshProUGUI aoeIndicatorsToggleButtonText;
    [SerializeField] private Button healthBarsToggleButton;
    [SerializeField] private TextMeshProUGUI healthBarsToggleButtonText;
    [SerializeField] private Button animationsToggleButton;
    [SerializeField] private TextMeshProUGUI animationsToggleButtonText;
    [SerializeField] private Button statusNumbersToggleButton;
    [SerializeField] private TextMeshProUGUI statusNumbersToggleButtonText;
    [SerializeField] private Button statusColorsToggleButton;
    [SerializeField] private TextMeshProUGUI statusColorsToggleButtonText;
    [SerializeField] private Button damageMeterToggleButton;
    [SerializeField] private TextMeshProUGUI damageMeterToggleButtonText;
    [SerializeField] private Button rainToggleButton;
    [SerializeField] private TextMeshProUGUI rainToggleButtonText;
    [SerializeField] private Button lightningToggleButton;
    [SerializeField] private TextMeshProUGUI lightningToggleButtonText;
    [SerializeField] private Button shadowToggleButton;
    [SerializeField] private TextMeshProUGUI shadowToggleButtonText;
    /// <summary>
    /// Awake turns off raycasting on this image's Image. Its active state then follows
    /// FieldWeather.ShadowEnabled each time UpdateVisualSettingToggleLabels runs.
    /// </summary>
    [SerializeField] private GameObject weatherShadowImage;
    /// <summary>
    /// Each entry maps a HudElement to its label prefix and to the name of a row. CreateHudToggles
    /// searches for that row under the damage meter button's parent, and rows that are not found
    /// are skipped.
    /// </summary>
    private static readonly (HudElement element, string label, string rowName)[] HudToggleDefinitions =
    {
        (HudElement.Health, "Castle Health", "CastleHealthToggle"),
        (HudElement.Time, "Time Counter", "TimeCounterToggle"),
        (HudElement.Level, "Level Counter", "LevelCounterToggle"),
        (HudElement.Wave, "Wave Counter", "WaveCounterToggle"),
        (HudElement.GobbosLeft, "Gobbos Left", "GobbosLeftToggle"),
        (HudElement.Spell, "Spell Cooldown", "SpellCooldownToggle"),
        (HudElement.Item, "Item Status", "ItemStatusToggle"),
        (HudElement.Kills, "Kill Counter", "KillCounterToggle"),
        (HudElement.Buttons, "Auto/Speed/Bomb Buttons", "UiButtonsToggle"),
        (HudElement.ExpBar, "EXP Bar", "ExpBarToggle")
    };

    /// <summary>
    /// Filled once by CreateHudToggles, which refuses to run again once the list is non-empty. The
    /// text entry is null when a row has no TextMeshProUGUI child.
    /// </summary>
    private readonly List<(HudElement element, string label, TextMeshProUGUI text)> hudToggles = new List<(HudElement, string, TextMeshProUGUI)>();

    [Header("Wiki System")]
    [SerializeField] private Button openWikiButton;
    [SerializeField] private WikiManager wikiManager;
    [SerializeField] private Button closeWikiButton;

    [Header("Player & Data References")]
    [SerializeField] private PlayerController player;
    [SerializeField] private CharacterSelectionData selectionData;

    /// <summary>
    /// Set by OpenMenu and cleared by ResumeGame and DismissPauseMenu. TogglePause uses it to pick
    /// which of the two to call.
    /// </summary>
    private bool isPaused;

    /// <summary>
    /// Holds the first PauseMenu to run Awake. Any later one destroys its own GameObject.
    /// </summary>
    public static PauseMenu Instance { get; private set; }
    public bool IsPaused => isPaused;

    private void Awake()
    {
        // Returning right after Destroy keeps a duplicate from wiring listeners or touching shared
        // settings before it goes away.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Ensure that the weather effect image placed in this canvas doesn't intercept any UI/player touches
        if (weatherShadowImage != null)
        {
            Image img = weatherShadowImage.GetComponent<Image>();
            if (img != null)
            {
                img.raycastTarget = false;
            }
        }

        if (pausePanel != null)
        {
            // Hidden at start so the panel matches isPaused, which defaults to false.
            pausePanel.SetActive(false);
        }

        if (resumeButton != null)
        {
            // RemoveAllListeners clears only listeners added at runtime, so calling Awake's wiring
            // again cannot stack duplicates. Listeners set in the inspector still fire.
            resumeButton.onClick.RemoveAllListeners();
            resumeButton.onClick.AddListener(ResumeGame);
        }

        if (endRunButton != null)
        {
            endRunButton.onClick.RemoveAllListeners();
            endRunButton.onClick.AddListener(EndRun);

            TextMeshProUGUI endRunLabel = endRunButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (endRunLabel != null)
            {
                // This is the starting label. OpenMenu rewrites it to "END RUN" on every open
                // while Insane mode is on.
                endRunLabel.text = "EXIT";
            }
        }

        if (endRunConfirmation != null)
        {
            endRunConfirmation.SetActive(false);
            foreach (Button button in endRunConfirmation.GetComponentsInChildren<Button>(true))
            {
                button.onClick.RemoveAllListeners();
                // Buttons are matched by exact GameObject name. A renamed button keeps no listener
                // and gives no error.
                if (button.name == "NoButton")
                {
                    button.onClick.AddListener(CancelEndRun);
                }
                else if (button.name == "IunderstandButton")
                {
                    button.onClick.AddListener(ConfirmEndInsaneRun);
                }
            }
        }

        if (menuButton != null)
        {
            menuButton.onClick.RemoveAllListeners();
            // OpenMenu hides this button while paused and ResumeGame shows it again.
            menuButton.onClick.AddListener(OpenMenu);
        }

        if (resourceStyleButton != null)
        {
            resourceStyleButton.onClick.RemoveAllListeners();
            resourceStyleButton.onClick.AddListener(ToggleResourceStyle);
        }
        // Runs even when the button is missing, because the label method checks only its own text
        // field.
        UpdateResourceStyleButtonLabel();
        // Must run after the damage meter button is assigned, because the HUD rows are located
        // through that button's parent.
        SetupVisualSettingToggles();

        if (openWikiButton != null)
        {
            openWikiButton.onClick.RemoveAllListeners();
            openWikiButton.onClick.AddListener(OpenWiki);
        }

        if (closeWikiButton != null)
        {
            closeWikiButton.onClick.RemoveAllListeners();
            closeWikiButton.onClick.AddListener(CloseWiki);
        }

        if (wikiManager != null)
        {
            wikiManager.CloseWiki(); // Ensures that the UI is fully closed on scene start
        }

        if (volumeSlider != null)
        {
            volumeSlider.minValue = 0f;
            volumeSlider.maxValue = 100f;
            volumeSlider.wholeNumbers = true;
            // The value and label are set before the listener is attached. That way this first
            // assignment does not write back to AudioManager through OnVolumeSliderChanged.
            volumeSlider.value = AudioManager.VolumePercent;
            UpdateVolumeLabel(AudioManager.VolumePercent);
            volumeSlider.onValueChanged.RemoveAllListeners();
            volumeSlider.onValueChanged.AddListener(OnVolumeSliderChanged);
            // Runs only when a slider is assigned.
            AudioManager.ApplyVolumeToAllSources();
        }

        if (switchBgmButton != null)
        {
            switchBgmButton.onClick.RemoveAllListeners();
            switchBgmButton.onClick.AddListener(SwitchBGM);
        }

        if (saveButton != null)
        {
            saveButton.gameObject.SetActive(false);
        }

        // Both calls only refresh labels, and only when pausePanel and resourceStyleButton are
        // both assigned.
        CreateFpsToggle();
        CreateAutoSkipItemToggle();
    }

    private void Start()
    {
        if (player == null)
        {
            // This lookup is repeated in OpenMenu for a player that appears after Start.
            player = FindFirstObjectByType<PlayerController>();
        }
    }

    private void Update()
    {
        // Keyboard.current is null when no keyboard is connected, so Escape handling is skipped
        // entirely.
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            // The scene is searched on every Escape press. Escape does nothing while an upgrade
            // draft is active.
            UpgradeUI upgradeUI = FindFirstObjectByType<UpgradeUI>();
            if (upgradeUI != null && upgradeUI.IsDraftActive)
            {
                return;
            }

            TogglePause();
        }
    }

    /// <summary>
    /// Cache le menu pause.
    /// </summary>
    public void DismissPauseMenu()
    {
        // Unlike ResumeGame, this hides the panels without touching Time.timeScale or the menu
        // button. Those stay as the caller leaves them.
        isPaused = false;
        if (endRunConfirmation != null) endRunConfirmation.SetActive(false);
        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }
    }

    /// <summary>
    /// Bascule entre pause et reprise.
    /// </summary>
    public void TogglePause()
    {
        if (isPaused)
        {
            ResumeGame();
        }
        else
        {
            OpenMenu();
        }
    }

    /// <summary>
    /// Met le jeu en pause et affiche le menu pause.
    /// </summary>
    public void OpenMenu()
    {
        // Once the game is over, opening is refused and isPaused keeps its previous value.
        if (GameManager.Instance != null && GameManager.Instance.IsGameOver)
        {
            return;
        }

        isPaused = true;
        // A time scale of 0 stops scaled time and Time.deltaTime-driven movement. UI button clicks
        // still work.
        Time.timeScale = 0f;

        if (menuButton != null)
        {
            menuButton.gameObject.SetActive(false);
        }

        if (player == null)
        {
            // Catches a player that was not yet present when Start ran.
            player = FindFirstObjectByType<PlayerController>();
        }

        // All content and labels are refreshed before the panel is activated, so it shows current
        // values on its first frame.
        UpdatePauseContent();
        UpdateResourceStyleButtonLabel();
        UpdateFpsToggleLabel();
        UpdateAutoSkipItemToggleLabel();
        UpdateVisualSettingToggleLabels();

        if (volumeSlider != null)
        {
            // If the value differs from the slider's current one, OnVolumeSliderChanged runs and
            // writes the same whole number back to AudioManager.
            volumeSlider.value = AudioManager.VolumePercent;
            UpdateVolumeLabel(AudioManager.VolumePercent);
        }

        if (pausePanel != null)
        {
            pausePanel.SetActive(true);
        }

        if (endRunButton != null)
        {
            TMP_Text endRunLabel = endRunButton.GetComponentInChildren<TMP_Text>(true);
            if (endRunLabel != null)
            {
                // Chosen on every open because Insane mode is read from GameManager at that
                // moment.
                endRunLabel.text = GameManager.Instance != null && GameManager.Instance.IsInsaneMode ? "END RUN" : "EXIT";
            }
        }
    }

    private void SetupVisualSettingToggles()
    {
        if (damageNumbersToggleButton != null)
        {
            damageNumbersToggleButton.onClick.RemoveAllListeners();
            damageNumbersToggleButton.onClick.AddListener(ToggleDamageNumbers);
        }
        if (aoeIndicatorsToggleButton != null)
        {
            aoeIndicatorsToggleButton.onClick.RemoveAllListeners();
            aoeIndicatorsToggleButton.onClick.AddListener(ToggleAoeIndicators);
        }
        if (healthBarsToggleButton != null)
        {
            healthBarsToggleButton.onClick.RemoveAllListeners();
            healthBarsToggleButton.onClick.AddListener(ToggleHealthBars);
        }
        if (animationsToggleButton != null)
        {
            animationsToggleButton.onClick.RemoveAllListeners();
            animationsToggleButton.onClick.AddListener(ToggleAnimations);
        }
        if (statusNumbersToggleButton != null)
        {
            statusNumbersToggleButton.onClick.RemoveAllListeners();
            statusNumbersToggleButton.onClick.AddListener(ToggleStatusNumbers);
        }
        if (statusColorsToggleButton != null)
        {
            statusColorsToggleButton.onClick.RemoveAllListeners();
            statusColorsToggleButton.onClick.AddListener(ToggleStatusColors);
        }
        if (damageMeterToggleButton != null)
        {
            damageMeterToggleButton.onClick.RemoveAllListeners();
            damageMeterToggleButton.onClick.AddListener(ToggleDamageMeter);
        }
        if (rainToggleButton != null)
        {
            rainToggleButton.onClick.RemoveAllListeners();
            rainToggleButton.onClick.AddListener(ToggleRain);
        }
        if (lightningToggleButton != null)
        {
            lightningToggleButton.onClick.RemoveAllListeners();
            lightningToggleButton.onClick.AddListener(ToggleLightning);
        }
        if (shadowToggleButton != null)
        {
            shadowToggleButton.onClick.RemoveAllListeners();
            shadowToggleButton.onClick.AddListener(ToggleShadow);
        }

        // Falls back to the first TMP_Text child when no label was assigned. The as cast gives
        // null if that child is a TMP_Text but not a TextMeshProUGUI.
        TMP_Text damageMeterLabel = damageMeterToggleButton != null
            ? damageMeterToggleButton.GetComponentInChildren<TMP_Text>(true)
            : null;
        if (damageMeterToggleButtonText == null)
        {
            damageMeterToggleButtonText = damageMeterLabel as TextMeshProUGUI;
        }

        // HUD rows must be registered before the label refresh so their labels are written in the
        // same pass.
        CreateHudToggles();
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleRain()
    {
        FieldWeather.RainEnabled = !FieldWeather.RainEnabled;
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleLightning()
    {
        FieldWeather.LightningEnabled = !FieldWeather.LightningEnabled;
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleShadow()
    {
        FieldWeather.ShadowEnabled = !FieldWeather.ShadowEnabled;
        UpdateVisualSettingToggleLabels();
    }

    private void CreateHudToggles()
    {
        // A missing damage meter button means there is no grid to search. A non-empty list means
        // the rows are already wired.
        if (damageMeterToggleButton == null || hudToggles.Count > 0)
        {
            return;
        }

        // Transform.Find with a plain name looks only at direct children, so each row must sit
        // directly under this parent.
        Transform settingsGrid = damageMeterToggleButton.transform.parent;
        foreach ((HudElement element, string label, string rowName) in HudToggleDefinitions)
        {
            Transform row = settingsGrid.Find(rowName);
            if (row == null)
            {
                continue;
            }

            Button button = row.GetComponent<Button>();
            if (button == null)
            {
                continue;
            }

            // Inspector listeners are switched off here because RemoveAllListeners does not remove
            // them. Otherwise they would fire along with the toggle below.
            for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
            {
                button.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
            }

            button.onClick.RemoveAllListeners();
            // Each iteration's deconstructed element is a fresh variable, so each row's lambda
            // toggles its own HudElement.
            button.onClick.AddListener(() =>
            {
                // For example, with Health visible, a click calls SetHudVisible(Health, false),
                // and the refresh then writes "Castle Health: OFF".
                VisualSettings.SetHudVisible(element, !VisualSettings.IsHudVisible(element));
                UpdateVisualSettingToggleLabels();
            });
            // The label may be null here. UpdateVisualSettingToggleLabels skips null entries.
            hudToggles.Add((element, label, button.GetComponentInChildren<TextMeshProUGUI>(true)));
        }
    }

    private void ToggleDamageNumbers()
    {
        VisualSettings.ShowDamageNumbers = !VisualSettings.ShowDamageNumbers;
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleAoeIndicators()
    {
        VisualSettings.ShowAoeIndicators = !VisualSettings.ShowAoeIndicators;
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleHealthBars()
    {
        VisualSettings.ShowHealthBars = !VisualSettings.ShowHealthBars;
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleAnimations()
    {
        VisualSettings.ShowAnimations = !VisualSettings.ShowAnimations;
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleStatusNumbers()
    {
        VisualSettings.ShowStatusNumbers = !VisualSettings.ShowStatusNumbers;
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleStatusColors()
    {
        VisualSettings.ShowStatusColors = !VisualSettings.ShowStatusColors;
        UpdateVisualSettingToggleLabels();
    }

    private void ToggleDamageMeter()
    {
        if (GameManager.Instance != null)
        {
            // Without a GameManager the click only refreshes the label, which then reads OFF.
            GameManager.Instance.SetDamageMeterVisible(!GameManager.Instance.IsDamageMeterVisible);
        }
        UpdateVisualSettingToggleLabels();
    }

    private void UpdateVisualSettingToggleLabels()
    {
        foreach ((HudElement element, string label, TextMeshProUGUI text) in hudToggles)
        {
            if (text != null)
            {
                // For example, the Wave row reads "Wave Counter: ON" while
                // VisualSettings.IsHudVisible(HudElement.Wave) is true.
                text.text = label + (VisualSettings.IsHudVisible(element) ? ": ON" : ": OFF");
            }
        }

        if (damageNumbersToggleButtonText != null)
        {
            damageNumbersToggleButtonText.text = VisualSettings.ShowDamageNumbers ? "Damage Numbers: ON" : "Damage Numbers: OFF";
        }
        if (aoeIndicatorsToggleButtonText != null)
        {
            aoeIndicatorsToggleButtonText.text = VisualSettings.ShowAoeIndicators ? "AoE Visuals: ON" : "AoE Visuals: OFF";
        }
        if (healthBarsToggleButtonText != null)
        {
            healthBarsToggleButtonText.text = VisualSettings.ShowHealthBars ? "Health & Duration Bars: ON" : "Health & Duration Bars: OFF";
        }
        if (animationsToggleButtonText != null)
        {
            animationsToggleButtonText.text = VisualSettings.ShowAnimations ? "Animations: ON" : "Animations: OFF";
        }
        if (statusNumbersToggleButtonText != null)
        {
            statusNumbersToggleButtonText.text = VisualSettings.ShowStatusNumbers ? "Status Numbers: ON" : "Status Numbers: OFF";
        }
        if (statusColorsToggleButtonText != null)
        {
            statusColorsToggleButtonText.text = VisualSettings.ShowStatusColors ? "Status Colors: ON" : "Status Colors: OFF";
        }
        if (damageMeterToggleButtonText != null)
        {
            // Reads OFF whenever GameManager.Instance is null, whatever the setting was.
            damageMeterToggleButtonText.text = GameManager.Instance != null && GameManager.Instance.IsDamageMeterVisible
                ? "Damage Meter: ON"
                : "Damage Meter: OFF";
        }
        if (rainToggleButtonText != null)
        {
            rainToggleButtonText.text = FieldWeather.RainEnabled ? "Weather Rain: ON" : "Weather Rain: OFF";
        }
        if (lightningToggleButtonText != null)
        {
            lightningToggleButtonText.text = FieldWeather.LightningEnabled ? "Weather Lightning: ON" : "Weather Lightning: OFF";
        }
        
        // The shadow overlay is switched here rather than in ToggleShadow, so every label refresh
        // also syncs it. SetActive is called only when the state differs.
        if (weatherShadowImage != null && weatherShadowImage.activeSelf != FieldWeather.ShadowEnabled)
        {
            weatherShadowImage.SetActive(FieldWeather.ShadowEnabled);
        }
        
        if (shadowToggleButtonText != null)
        {
            shadowToggleButtonText.text = FieldWeather.ShadowEnabled ? "Weather Shadow: ON" : "Weather Shadow: OFF";
        }
    }

    /// <summary>
    /// Reprend la partie (timeScale = 1).
    /// </summary>
    public void ResumeGame()
    {
        isPaused = false;
        if (GameManager.Instance != null)
        {
            // Restores the speed chosen in GameManager rather than forcing 1. The value 1 is used
            // only when no GameManager exists.
            GameManager.Instance.ApplySelectedGameSpeed();
        }
        else
        {
            Time.timeScale = 1f;
        }

        if (wikiManager != null)
        {
            // The wiki is closed together with the panel, so it is not left open while play
            // continues.
            wikiManager.CloseWiki();
        }

        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }

        if (menuButton != null)
        {
            menuButton.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Quitte la run (avec confirmation en mode Insane).
    /// </summary>
    public void EndRun()
    {
        // In Insane mode this only shows the confirmation; the run ends in ConfirmEndInsaneRun. If
        // no confirmation panel is assigned, the click does nothing.
        if (GameManager.Instance != null && GameManager.Instance.IsInsaneMode)
        {
            if (endRunConfirmation != null)
            {
                endRunConfirmation.SetActive(true);
                // Moves the confirmation to the end of its parent's children, so it draws above
                // its siblings.
                endRunConfirmation.transform.SetAsLastSibling();
            }
            return;
        }

        if (GameManager.Instance != null)
        {
            // A normal run ends through GameManager without recording a score.
            GameManager.Instance.EndRunWithoutRecordingScore();
            return;
        }

        // Time.timeScale persists across scene loads, so it is reset before the menu scene loads.
        Time.timeScale = 1f;
        SceneManager.LoadScene("Menu");
    }

    private void CancelEndRun()
    {
        if (endRunConfirmation != null)
        {
            endRunConfirmation.SetActive(false);
        }
    }

    private void ConfirmEndInsaneRun()
    {
        if (endRunConfirmation != null)
        {
            endRunConfirmation.SetActive(false);
        }

        if (GameManager.Instance != null)
        {
            // Without a GameManager, only the confirmation closes and the pause panel stays open.
            GameManager.Instance.EndInsaneRunFromPause();
        }
    }

    /// <summary>
    /// Ouvre le Centre de Commandement (Wiki).
    /// </summary>
    public void OpenWiki()
    {
        if (wikiManager != null)
        {
            wikiManager.OpenWiki();
        }
    }

    /// <summary>
    /// Ferme le Centre de Commandement (Wiki).
    /// </summary>
    public void CloseWiki()
    {
        if (wikiManager != null)
        {
            wikiManager.CloseWiki();
        }
    }

    public void ToggleResourceStyle()
    {
        // This is a static flag, so it applies to the resource display wherever PlayerController
        // reads it, not to one instance.
        PlayerController.UseNumberOnlyResource = !PlayerController.UseNumberOnlyResource;
        UpdateResourceStyleButtonLabel();
    }

    public void UpdateResourceStyleButtonLabel()
    {
        if (resourceStyleButtonText != null)
        {
            bool isNumberOnly = PlayerController.UseNumberOnlyResource;
            resourceStyleButtonText.text = isNumberOnly ? "Resource Style: Number Only" : "Resource Style: Bar & Name";
        }
    }

    private void CreateFpsToggle()
    {
        // Both guards return without touching the label.
        if (pausePanel == null || resourceStyleButton == null)
        {
            return;
        }

        UpdateFpsToggleLabel();
    }

    public void ToggleFpsCounter()
    {
        if (GameManager.Instance == null)
        {
            return;
        }

        // The new state is the inverse of the one read from GameManager. The label is then re-read
        // from GameManager.
        GameManager.Instance.SetFpsCounterVisible(!GameManager.Instance.IsFpsCounterVisible);
        UpdateFpsToggleLabel();
    }

    private void UpdateFpsToggleLabel()
    {
        if (fpsToggleButtonText != null)
        {
            bool isVisible = GameManager.Instance != null && GameManager.Instance.IsFpsCounterVisible;
            fpsToggleButtonText.text = isVisible ? "FPS: ON" : "FPS: OFF";
        }
    }

    private void CreateAutoSkipItemToggle()
    {
        if (pausePanel == null || resourceStyleButton == null)
        {
            return;
        }

        UpdateAutoSkipItemToggleLabel();
    }

    public void ToggleAutoSkipItem()
    {
        if (GameManager.Instance == null)
        {
            return;
        }

        // GameManager owns the flip. This method only asks for it and then reads the result back
        // for the label.
        GameManager.Instance.ToggleAutoSkipItemLevel2();
        UpdateAutoSkipItemToggleLabel();
    }

    private void UpdateAutoSkipItemToggleLabel()
    {
        if (autoSkipItemToggleButtonText == null)
        {
            return;
        }

        bool isOn = GameManager.Instance != null && GameManager.Instance.AutoSkipItemLevel2;
        // The bold tags rely on TextMeshPro rich text being enabled on the label.
        autoSkipItemToggleButtonText.text = isOn
            ? "<b>Auto skip item at Lv2: ON</b>"
            : "<b>Auto skip item at Lv2: OFF</b>";
    }

    private void OnVolumeSliderChanged(float val)
    {
        // The slider uses whole numbers, but rounding keeps the stored percent an integer in any
        // case; for example, 42.6 would become 43.
        int rounded = Mathf.RoundToInt(val);
        AudioManager.VolumePercent = rounded;
        UpdateVolumeLabel(rounded);
    }

    private void UpdateVolumeLabel(int percent)
    {
        if (volumeValueText != null)
        {
            volumeValueText.text = $"{percent}%";
        }
    }

    public void SwitchBGM()
    {
        if (bgmAudioSource == null)
        {
            // Used only when no source is assigned. The found source is kept for later calls.
            bgmAudioSource = FindFirstObjectByType<AudioSource>();
        }

        if (bgmAudioSource == null)
        {
            return;
        }

        // A clip matches either by reference or by name. An instance with the same name as
        // fieldBgmClip therefore counts as the field track.
        bool isField = bgmAudioSource.clip == fieldBgmClip || 
                       (fieldBgmClip != null && bgmAudioSource.clip != null && bgmAudioSource.clip.name == fieldBgmClip.name);
        bool isMenu = bgmAudioSource.clip == menuBgmClip || 
                      (menuBgmClip != null && bgmAudioSource.clip != null && bgmAudioSource.clip.name == menuBgmClip.name);

        // Field goes to menu and menu goes to dungeon. Anything else, including the dungeon clip,
        // an unknown clip or no clip, goes to field. If the target clip is unassigned, the current
        // clip is kept and replayed.
        if (isField)
        {
            if (menuBgmClip != null)
            {
                bgmAudioSource.clip = menuBgmClip;
            }
        }
        else if (isMenu)
        {
            if (dungeonBgmClip != null)
            {
                bgmAudioSource.clip = dungeonBgmClip;
            }
        }
        else
        {
            if (fieldBgmClip != null)
            {
                bgmAudioSource.clip = fieldBgmClip;
            }
        }

        // Uses MasterVolume rather than the slider percent, loops, and restarts playback from the
        // start even when the clip did not change.
        bgmAudioSource.volume = AudioManager.MasterVolume;
        bgmAudioSource.loop = true;
        bgmAudioSource.Play();
    }

    /// <summary>
    /// Met à jour les détails de la spécialisation, sort actif, stats de run et upgrades de la classe.
    /// </summary>
    private void UpdatePauseContent()
    {
        // Without a selection, the spec text keeps whatever it showed before.
        if (selectionData != null && selectionData.HasSelection && classSpecText != null)
        {
            string specDisplayName = CharacterSelectionData.GetSpecDisplayName(selectionData.SelectedSpec);
            classSpecText.text = specDisplayName.ToUpper();
            classSpecText.color = selectionData.SelectedColor;
        }

        if (difficultyText != null)
        {
            // The difficulty line is always hidden on open.
            difficultyText.gameObject.SetActive(false);
        }

        if (spellInfoText != null)
        {
            if (player != null && player.ActiveSpell != PlayerController.ActiveSpellId.None)
            {
                // The spell is shown by its enum member name.
                spellInfoText.text = $"<b>ACTIVE SPELL:</b> {player.ActiveSpell}";
            }
            else
            {
                spellInfoText.text = "<b>ACTIVE SPELL:</b> None (Unlocked after Level 1)";
            }
        }

        if (killStatsText != null && GameManager.Instance != null)
        {
            int totalKills = GameManager.Instance.TotalGobbosKilled;
            int normalKills = GameManager.Instance.NormalGobbosKilled;
            int fastKills = GameManager.Instance.FastGobbosKilled;
            int slowKills = GameManager.Instance.SlowGobbosKilled;
            int bossKills = GameManager.Instance.BossGobbosKilled;
            // The total is read from GameManager separately rather than summed from the four
            // counts shown below it. The rich-text tags colour and size the two lines.
            killStatsText.text = $"<b>GOBBOS KILLED:</b> <color=#FFDD55>{totalKills}</color>\n" +
                                 $"<size=16><color=#CCCCCC>Normal: {normalKills}  |  Fast: {fastKills}  |  Slow: {slowKills}  |  Boss: {bossKills}</color></size>";
        }

        if (upgradesListText != null)
        {
            // Either argument may be null here: the player if no PlayerController was found, and
            // GameManager if none exists.
            upgradesListText.text = RunBuildSummary.BuildUpgradeDetails(player, GameManager.Instance);
        }
    }
}
