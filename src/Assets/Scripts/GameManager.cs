/*
 * Runs a wave-based castle defence run: it spawns enemies from a time-sorted queue, counts kills
 * and experience, levels the player up, pauses the game for upgrade, mutator, item and relic
 * drafts, and fires the castle's own automatic attacks. Update moves enemies and projectiles
 * through their registries, ticks castle attacks, releases queued spawns as the wave timer passes
 * their times, and starts the next wave when spawning ends. Enemy death callbacks add experience
 * and call TryLevelUp, which leads to OnLevelCompleted and a draft whose callback calls StartLevel
 * for the next level. The wave number and the level number advance separately: waves follow the
 * spawn clock, and levels follow experience. Insane runs can be saved through RunSaveManager and
 * restored one frame after scene start. Health, HUD text, the damage meter, the FPS counter and
 * the game-over panel are all drawn from the same fields.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Singleton handle. It is set in Awake, and any later instance destroys its own GameObject, so
    /// other scripts reach the live manager through this property.
    /// </summary>
    public static GameManager Instance { get; private set; }

    [Header("Player Health")]
    [SerializeField] private int maxHealth = 10;
    /// <summary>
    /// The serialized value is overwritten in Awake with maxHealth, and RestoreRun overwrites it
    /// again from a save, so the Inspector value only matters before Awake runs.
    /// </summary>
    [SerializeField] private int currentHealth = 10;
    [SerializeField] private TextMeshProUGUI healthText;

    [Header("Level State")]
    [SerializeField] private int currentLevel = 1;
    /// <summary>
    /// A value of -1 means unset. In Insane mode it captures the shown level number when wave 101
    /// first starts, then grows by one for each later single-step level change. UpdateLevelUI shows
    /// it instead of currentLevel from wave 101 onward.
    /// </summary>
    private int levelTextValueAtWave100Completion = -1;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private TextMeshProUGUI waveStatusText;
    [SerializeField] private TextMeshProUGUI spawnTimerText;
    [SerializeField] private TextMeshProUGUI totalTimeText;

    [SerializeField] private TextMeshProUGUI gobbosKilledText;
    [SerializeField] private TextMeshProUGUI resourceStatusText;
    [SerializeField] private TextMeshProUGUI castleBlockText;
    [SerializeField] private TextMeshProUGUI spellStatusText;
    [SerializeField] private TextMeshProUGUI damageMeterText;
    /// <summary>
    /// The FPS readout averages frames over windows of at least this many unscaled seconds, so it
    /// keeps updating while the game is paused.
    /// </summary>
    private const float FpsUpdateInterval = 0.25f;
    [SerializeField] private TextMeshProUGUI fpsText;
    [SerializeField] private GameObject counterObject;
    private float fpsSampleTime;
    private int fpsSampleFrames;
    /// <summary>
    /// PlayerPrefs key for the FPS toggle. A missing key reads as 1, so the counter is shown by
    /// default.
    /// </summary>
    private const string FpsEnabledPreferenceKey = "ShowFpsCounter";
    private bool showFpsCounter = true;
    /// <summary>
    /// Non-boss enemies are spread evenly over this many seconds of wave time, and bosses spawn
    /// exactly at its end. A wave's spawning cannot finish before waveTimer reaches it, even if the
    /// queue empties earlier.
    /// </summary>
    [SerializeField] private float spawnDuration = 30f;
    /// <summary>
    /// Enemy count of the current wave from BuildSpawnQueueForLevel, plus one for each loot gobbo
    /// spawned. SkipLevelRoutine copies it into defeatedEnemiesCount to mark the wave as cleared.
    /// </summary>
    private int totalEnemiesInLevel = 0;
    private int spawnedEnemiesCount = 0;
    private int defeatedEnemiesCount = 0;
    /// <summary>
    /// Number of the wave being spawned. It is distinct from currentLevel: AdvanceWave raises it
    /// whenever spawning ends, while currentLevel rises only when enough experience is earned.
    /// </summary>
    private int waveLevel = 0;
    private bool waveActive = false;
    /// <summary>
    /// One point per non-loot enemy defeated. OnLevelCompleted subtracts the threshold and keeps
    /// the rest, so it can already cover the next threshold right after a level-up.
    /// </summary>
    private int expCurrent = 0;
    /// <summary>
    /// Experience threshold per wave number, equal to that wave's spawned enemy count including
    /// bosses. It is filled by BuildSpawnQueueForLevel, saved by ExportExpRequirements and refilled
    /// in RestoreRun.
    /// </summary>
    private readonly Dictionary<int, int> waveExpTotals = new Dictionary<int, int>();
    private bool isSpawningActive = false;
    private bool hasHadFirstRelicDraft = false;
    /// <summary>
    /// Pick counts per mutator. BuildSpawnQueueForLevel turns them into percentage or flat
    /// increases the next time a queue is built, so a mutator taken after a draft affects the
    /// following wave, not the one already queued.
    /// </summary>
    private int mutatorMoreGobbos = 0;
    private int mutatorFastSlowAmount = 0;
    private int mutatorExtraBoss = 0;
    private int mutatorBossAmount = 0;
    private int mutatorNormalGobboHp = 0;
    private int mutatorFastSlowHp = 0;
    /// <summary>
    /// False from OnLevelCompleted until the next StartLevel, while a draft is open. It gates
    /// spawning, experience, castle attacks and saving.
    /// </summary>
    private bool isLevelInProgress = false;
    private bool isGameOver = false;
    /// <summary>
    /// Limits loot gobbos to one per level outside the final Insane one. StartLevel clears it.
    /// </summary>
    private bool lootGobboSpawnedThisBossLevel = false;
    /// <summary>
    /// Skips left in the first roguelite draft. Choosing the None option uses one, and the count is
    /// passed to the draft UI.
    /// </summary>
    private int newSystemSkipsLeft = 2;
    /// <summary>
    /// Wave number that was current when the loot gobbo spawned. Its value picks the reward on
    /// kill: 1 gives the starting item choice, multiples of 10 give an item choice, and 101 marks
    /// the final Insane gobbo.
    /// </summary>
    private int lootGobboBossLevel = 0;
    /// <summary>
    /// Wave number set by RestoreRun. The next StartLevel takes it, resets it to 0 and forces a
    /// fresh wave at that number.
    /// </summary>
    private int pendingResumeWaveLevel = 0;
    /// <summary>
    /// True only during the StartLevel call that resumes a save. It lets that call respawn a final
    /// Insane loot gobbo that was alive when the run was saved.
    /// </summary>
    private bool restoringRun = false;
    /// <summary>
    /// The three final loot gobbo flags are saved and restored together. Spawned blocks a second
    /// spawn, killed stops further experience gain, and reward-pending makes a restored run offer
    /// the reward item again.
    /// </summary>
    private bool finalInsaneLootGobboSpawned = false;
    private bool finalInsaneLootGobboKilled = false;
    private bool finalInsaneLootGobboRewardPending = false;
    /// <summary>
    /// HP scaling points from the most recent queue build. The loot gobbo reads them so its HP
    /// tracks the current wave.
    /// </summary>
    private int currentHpScalingPoints = 0;

    private float waveTimer = 0f;
    private float totalGameTime = 0f;
    private float damageMeterRefreshTimer = 0f;
    /// <summary>
    /// Seconds left before a frozen end-of-wave damage summary gives way to the live meter.
    /// UpdateDamageMeter counts it down with scaled time, so it does not run while the game is
    /// paused.
    /// </summary>
    private float damageMeterFreezeTimer = 0f;
    private bool isDamageMeterShowingLevelSummary = false;
    private bool isDamageMeterVisible = true;
    /// <summary>
    /// Set when a summary is frozen. While it is set the countdown does not run. AdvanceWave clears
    /// it right away and starts the 5-second countdown, and StartLevel does the same if it finds
    /// the flag still set.
    /// </summary>
    private bool damageMeterFreezePending = false;
    private string frozenDamageMeterSummary = null;
    private int frozenDamageMeterWave = 0;
    /// <summary>
    /// Bosses spawned but not yet killed or arrived at the castle. A boss wave can only complete
    /// when this is 0 and no non-loot enemy is alive.
    /// </summary>
    private int bossesRemainingInLevel = 0;
    private bool isBossLevel = false;
    /// <summary>
    /// Set at the start of OnLevelCompleted so that kills and TryLevelUp calls arriving while the
    /// draft opens cannot complete the same level twice.
    /// </summary>
    private bool isCompletingLevel = false;
    private RunSaveData pendingRunLoad;

    public int CurrentLevel => currentLevel;
    public float TotalGameTime => totalGameTime;
    /// <summary>
    /// Whole minutes and seconds of scaled play time, with minutes not capped. For example, 125.7 s
    /// gives "02:05" and 3725 s gives "62:05".
    /// </summary>
    public string FormattedTotalTime => string.Format("{0:00}:{1:00}", (int)(totalGameTime / 60f), (int)(totalGameTime % 60f));
    public bool IsGameOver => isGameOver;
    public bool IsCheatUnlocked => isCheatUnlocked;
    public bool AutoSkipItemLevel2 => autoSkipItemLevel2;

    /// <summary>
    /// Flips the auto-skip preference, refreshes its button if the upgrade UI is known, and returns
    /// the new state.
    /// </summary>
    public bool ToggleAutoSkipItemLevel2()
    {
        autoSkipItemLevel2 = !autoSkipItemLevel2;
        if (upgradeUI != null)
        {
            upgradeUI.UpdateAutoSkipItemToggleButtonUI();
        }
        return autoSkipItemLevel2;
    }

    /// <summary>
    /// Auto-skip applies only when the toggle is on and the player already holds a level 2 item.
    /// The player reference is looked up lazily if it has not been found yet.
    /// </summary>
    public bool ShouldAutoSkipItemDraft()
    {
        if (!autoSkipItemLevel2)
            return false;

        if (player == null)
            player = FindFirstObjectByType<PlayerController>();

        return player != null && player.HasLevel2Item;
    }
    public int TotalGobbosKilled => totalGobbosKilled;
    public int NormalGobbosKilled => normalGobbosKilled;
    public int FastGobbosKilled => fastGobbosKilled;
    public int SlowGobbosKilled => slowGobbosKilled;
    public int BossGobbosKilled => bossGobbosKilled;
    /// <summary>
    /// False when no selection data is assigned, so all Insane-only branches (saving, wave 101
    /// handling, the level cap) are off in that case.
    /// </summary>
    public bool IsInsaneMode => selectionData != null && selectionData.SelectedRunMode == CharacterSelectionData.RunMode.Insane;

    private bool isDamageMeterFullyClosed = false;

    /// <summary>
    /// Enforces the singleton before anything else. It then resets the static RunStats and every
    /// castle relic timer and queue, so a reloaded scene does not inherit state from the previous
    /// run.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        showFpsCounter = PlayerPrefs.GetInt(FpsEnabledPreferenceKey, 1) != 0;
        RunStats.Reset();
        currentHealth = maxHealth;
        castleRelicLevels.Clear();
        castleRelicTimer = 0f;
        castleCrippleTimer = 0f;
        castleLaserTimer = 0f;
        castleBombTimer = 0f;
        castleArrowTimer = 0f;
        castleShotTimer = 0f;
        castleShotInterval = 0f;
        castleShotQueue.Clear();
        castleShotIsArsenal.Clear();
        castleSecondaryAttacks.Clear();
        castleRelicTriggeredThisLevel = false;

        // Falls back to a scene lookup by object name when the reference is not assigned. Turning
        // off raycastTarget keeps the meter from blocking clicks on what is behind it.
        if (damageMeterText == null)
            damageMeterText = GameObject.Find("DamageMeterText")?.GetComponent<TextMeshProUGUI>();
        if (damageMeterText != null)
            damageMeterText.raycastTarget = false;
        // The damage meter's visibility is kept in PlayerPrefs and defaults to shown.
        isDamageMeterVisible = PlayerPrefs.GetInt("DamageMeterVisible", 1) != 0;
        damageMeterRefreshTimer = 0f;
    }




    /// <summary>
    /// Runs after every Awake. It finds the player and upgrade UI, wires the buttons, and then
    /// either restores a pending save or starts level 1. RemoveAllListeners before AddListener
    /// ensures each button calls its handler exactly once.
    /// </summary>
    private void Start()
    {
        if (player == null)
            player = FindFirstObjectByType<PlayerController>();

        if (upgradeUI == null)
        {
            upgradeUI = FindFirstObjectByType<UpgradeUI>(FindObjectsInactive.Include);
        }

        if (gameOverPanel != null)
            gameOverPanel.SetActive(false);

        // Must run while the stats text is still in its scene layout, because the scroll viewport
        // is sized from the text's current rect and from the button positions.
        SetupGameOverStatsScroll();

        if (restartButton != null)
        {
            restartButton.onClick.RemoveAllListeners();
            restartButton.onClick.AddListener(RestartGame);
            SetButtonLabel(restartButton, "RETRY");
        }

        if (returnToMenuButton != null)
        {
            returnToMenuButton.onClick.RemoveAllListeners();
            returnToMenuButton.onClick.AddListener(ReturnToMainMenu);
            SetButtonLabel(returnToMenuButton, "END RUN");
        }

        if (skipLevelButton != null)
        {
            skipLevelButton.onClick.RemoveAllListeners();
            skipLevelButton.onClick.AddListener(SkipLevel);
            // The skip button stays hidden until the cheat is unlocked or a restored save says it
            // was used.
            skipLevelButton.gameObject.SetActive(isCheatUnlocked);
        }

        if (autoModeToggleButton != null)
        {
            autoModeToggleButton.onClick.RemoveAllListeners();
            autoModeToggleButton.onClick.AddListener(ToggleAutoMode);
            UpdateAutoModeButtonUI();
        }

        if (gameSpeedToggleButton != null)
        {
            gameSpeedToggleButton.onClick.RemoveAllListeners();
            gameSpeedToggleButton.onClick.AddListener(CycleGameSpeed);
            UpdateGameSpeedButtonUI();
        }

        UpdateHealthUI();
        UpdateKillsUI();
        // When RunSaveManager hands over a pending load, the restore is deferred by one frame, and
        // the early return keeps a fresh level 1 from starting on top of it.
        pendingRunLoad = RunSaveManager.TakePendingLoad();
        if (pendingRunLoad != null)
        {
            StartCoroutine(RestoreRunAfterInitialization(pendingRunLoad));
            return;
        }

        // On a fresh run waveLevel is still 0, so this sets it to currentLevel (1 by default)
        // before the first queue is built.
        waveLevel = Mathf.Max(waveLevel, currentLevel);

        StartLevel(currentLevel);
        // waveLevel is 1 at this point, so this gobbo's lootGobboBossLevel is 1, and killing it
        // opens the starting item choice in OnEnemyKilled.
        SpawnLootGobbo();
    }

    /// <summary>
    /// Walks the registry backwards because Unregister removes entries from the same list being
    /// iterated. It also clears the per-level loot flags so a new gobbo may spawn.
    /// </summary>
    private void ClearLootGobbos()
    {
        var enemies = EnemyRegistry.ActiveEnemies;
        for (int i = enemies.Count - 1; i >= 0; i--)
        {
            Enemy enemy = enemies[i];
            if (enemy != null && enemy.GobboType == GobboType.Loot)
            {
                EnemyRegistry.Unregister(enemy);
                Destroy(enemy.gameObject);
            }
        }
        lootGobboSpawnedThisBossLevel = false;
        lootGobboBossLevel = 0;
    }

    /// <summary>
    /// Cycles the speed 1 → 2 → 3 → 1. It is ignored while time is stopped or the pause menu is
    /// open, so it cannot unpause a draft or menu by changing Time.timeScale.
    /// </summary>
    private void CycleGameSpeed()
    {
        if (Time.timeScale <= 0f) return;
        if (PauseMenu.Instance != null && PauseMenu.Instance.IsPaused) return;

        gameSpeedMultiplier = gameSpeedMultiplier >= 3 ? 1 : gameSpeedMultiplier + 1;
        ApplySelectedGameSpeed();
        UpdateGameSpeedButtonUI();
    }

    /// <summary>
    /// Colours follow the speed: red for 1x, yellow for 2x and green for 3x. The outline stays
    /// enabled at every speed.
    /// </summary>
    private void UpdateGameSpeedButtonUI()
    {
        if (gameSpeedToggleButton == null) return;

        Color bgColor = new Color(0.45f, 0.15f, 0.15f, 0.9f);
        Color outlineColor = Color.red;
        bool showOutline = true;

        if (gameSpeedMultiplier == 2)
        {
            bgColor = new Color(0.45f, 0.45f, 0.15f, 0.9f);
            outlineColor = Color.yellow;
            showOutline = true;
        }
        else if (gameSpeedMultiplier == 3)
        {
            bgColor = new Color(0.15f, 0.45f, 0.25f, 0.9f);
            outlineColor = new Color(0f, 1f, 0.5f, 1f);
            showOutline = true;
        }

        Image img = gameSpeedToggleButton.GetComponent<Image>();
        if (img != null)
        {
            img.color = bgColor;
        }

        Outline outline = gameSpeedToggleButton.GetComponent<Outline>();
        if (outline != null)
        {
            outline.enabled = showOutline;
            outline.effectColor = outlineColor;
        }

        SetButtonLabel(gameSpeedToggleButton, string.Format("<b>SPEED: {0}x</b>", gameSpeedMultiplier));
    }

    /// <summary>
    /// Draft callbacks call this to resume play, because each draft sets Time.timeScale to 0 while
    /// it is open.
    /// </summary>
    public void ApplySelectedGameSpeed()
    {
        Time.timeScale = gameSpeedMultiplier;
    }

    /// <summary>
    /// Blocked while paused, like CycleGameSpeed. The mode itself lives on the player, and this
    /// only relays the toggle and repaints the button.
    /// </summary>
    public void ToggleAutoMode()
    {
        if (Time.timeScale <= 0f) return;
        if (PauseMenu.Instance != null && PauseMenu.Instance.IsPaused) return;

        if (player == null)
            player = FindFirstObjectByType<PlayerController>();

        if (player != null)
        {
            player.ToggleAutoMode();
            UpdateAutoModeButtonUI();
        }
    }

    /// <summary>
    /// Reads the state from the player every time, so the button reflects changes made elsewhere,
    /// such as RestoreRun applying saved player state.
    /// </summary>
    public void UpdateAutoModeButtonUI()
    {
        if (player == null)
            player = FindFirstObjectByType<PlayerController>();

        bool isOn = player != null && player.IsAutoMode;

        // 1. Update Text
        if (autoModeToggleText != null)
        {
            autoModeToggleText.text = isOn ? "<b>AUTO: ON</b>" : "<b>AUTO: OFF</b>";
        }

        // 2. Update Background Color
        if (autoModeToggleImage != null)
        {
            autoModeToggleImage.color = isOn ? new Color(0.15f, 0.45f, 0.25f, 0.9f) : new Color(0.45f, 0.15f, 0.15f, 0.9f);
        }

        // 3. Update Outline Color
        if (autoModeToggleOutline != null)
        {
            autoModeToggleOutline.enabled = true; // Keep enabled to see OFF state border too
            autoModeToggleOutline.effectColor = isOn ? new Color(0f, 1f, 0.5f, 1f) : Color.red;
        }
    }



    /// <summary>
    /// Retry is for Insane runs only. It reloads the scene only when RunSaveManager could prepare a
    /// pending load, which Start then picks up. Time.timeScale is reset because game over left it
    /// at 0.
    /// </summary>
    public void RestartGame()
    {
        if (!IsInsaneMode)
            return;

        if (!RunSaveManager.TryPreparePendingLoad())
            return;

        Time.timeScale = 1f;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    public void ReturnToMainMenu()
    {
        EndRunAndRecordScore();
    }

    /// <summary>
    /// Searches inactive children too, so labels can be set before the button's panel is shown.
    /// </summary>
    private void SetButtonLabel(Button button, string label)
    {
        TextMeshProUGUI labelText = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (labelText != null)
            labelText.text = label;
    }

    /// <summary>
    /// Wraps the game-over stats text in a ScrollRect built at runtime. The viewport's top edge
    /// sits at the text's current top edge, and its bottom sits 20 units above the highest top edge
    /// among the retry and menu buttons, with a minimum height of 100. For example, with statsTop
    /// 250 and a button top at -150, the height is 250 + 150 - 20 = 380.
    /// </summary>
    private void SetupGameOverStatsScroll()
    {
        if (gameOverPanel == null || gameOverStatsText == null)
            return;

        RectTransform statsRect = gameOverStatsText.rectTransform;
        RectTransform panelRect = statsRect.parent as RectTransform;
        if (panelRect == null)
            return;

        float statsTop = panelRect.rect.yMax + statsRect.anchoredPosition.y + statsRect.rect.height * (1f - statsRect.pivot.y);
        float statsBottom = float.NegativeInfinity;
        foreach (Button gameOverButton in new Button[] { restartButton, returnToMenuButton })
        {
            if (gameOverButton == null)
                continue;
            RectTransform buttonRect = gameOverButton.GetComponent<RectTransform>();
            if (buttonRect == null)
                continue;
            Bounds buttonBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(panelRect, buttonRect);
            statsBottom = Mathf.Max(statsBottom, buttonBounds.max.y);
        }
        // With no usable button, the panel's bottom edge serves as the lower limit.
        if (float.IsNegativeInfinity(statsBottom))
            statsBottom = panelRect.rect.yMin;
        float viewportHeight = Mathf.Max(100f, statsTop - statsBottom - 20f);

        GameObject viewport = new GameObject("GameOverStatsViewport", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
        RectTransform viewportRect = viewport.GetComponent<RectTransform>();
        viewportRect.SetParent(panelRect, false);
        viewportRect.anchorMin = new Vector2(statsRect.anchorMin.x, statsRect.anchorMax.y);
        viewportRect.anchorMax = viewportRect.anchorMin;
        viewportRect.pivot = new Vector2(statsRect.pivot.x, 1f);
        viewportRect.anchoredPosition = new Vector2(statsRect.anchoredPosition.x, statsRect.anchoredPosition.y + statsRect.rect.height * (1f - statsRect.pivot.y));
        viewportRect.sizeDelta = new Vector2(statsRect.sizeDelta.x, viewportHeight);
        // Puts the viewport at sibling index 1 in the panel, which sets where it draws relative to
        // the panel's other children.
        viewportRect.SetSiblingIndex(1);

        Image viewportImage = viewport.GetComponent<Image>();
        viewportImage.color = Color.clear;
        // The image is fully transparent but still a raycast target, so wheel and drag events land
        // on the ScrollRect.
        viewportImage.raycastTarget = true;

        GameObject content = new GameObject("GameOverStatsContent", typeof(RectTransform));
        gameOverStatsScrollContent = content.GetComponent<RectTransform>();
        gameOverStatsScrollContent.SetParent(viewportRect, false);
        gameOverStatsScrollContent.anchorMin = new Vector2(0f, 1f);
        gameOverStatsScrollContent.anchorMax = new Vector2(1f, 1f);
        gameOverStatsScrollContent.pivot = new Vector2(0.5f, 1f);
        gameOverStatsScrollContent.anchoredPosition = Vector2.zero;
        gameOverStatsScrollContent.sizeDelta = new Vector2(0f, viewportHeight);

        // Moves the stats text into the scroll content, anchored to the top and stretched
        // horizontally, so its height can grow with its text.
        statsRect.SetParent(gameOverStatsScrollContent, false);
        statsRect.anchorMin = new Vector2(0f, 1f);
        statsRect.anchorMax = new Vector2(1f, 1f);
        statsRect.pivot = new Vector2(0.5f, 1f);
        statsRect.anchoredPosition = Vector2.zero;
        statsRect.sizeDelta = new Vector2(0f, viewportHeight);

        gameOverStatsScrollRect = viewport.GetComponent<ScrollRect>();
        gameOverStatsScrollRect.content = gameOverStatsScrollContent;
        gameOverStatsScrollRect.viewport = viewportRect;
        gameOverStatsScrollRect.horizontal = false;
        gameOverStatsScrollRect.vertical = true;
        gameOverStatsScrollRect.movementType = ScrollRect.MovementType.Clamped;
        gameOverStatsScrollRect.scrollSensitivity = 30f;
    }

    /// <summary>
    /// Forces layout and the text mesh so preferredHeight reflects the newly set text. It then
    /// gives the text and the content that height, but never less than the viewport, and scrolls
    /// back to the top (1 is the top in normalized position).
    /// </summary>
    private void UpdateGameOverStatsScroll()
    {
        if (gameOverStatsText == null || gameOverStatsScrollRect == null || gameOverStatsScrollContent == null)
            return;

        Canvas.ForceUpdateCanvases();
        gameOverStatsText.ForceMeshUpdate();
        float contentHeight = Mathf.Max(gameOverStatsText.preferredHeight, gameOverStatsScrollRect.viewport.rect.height);
        gameOverStatsText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
        gameOverStatsScrollContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
        Canvas.ForceUpdateCanvases();
        gameOverStatsScrollRect.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Serves two cases. When no wave is active, or when a save is being resumed, it begins a wave:
    /// it resets counters, builds the spawn queue and decides whether this is a boss wave.
    /// Otherwise the wave keeps running, and only the level number, the castle timers and the
    /// barricade are refreshed after a draft. In that case it also finishes a boss wave that was
    /// cleared during the draft and checks whether carried experience already completes this level.
    /// </summary>
    public void StartLevel(int level)
    {
        bool startedNewWave = !waveActive;
        int previousLevel = currentLevel;
        // A restore forces a new wave at the saved wave number, even though waveActive may still
        // be true from the scene's own Start.
        if (pendingResumeWaveLevel > 0)
        {
            waveLevel = pendingResumeWaveLevel;
            pendingResumeWaveLevel = 0;
            startedNewWave = true;
            waveActive = false;
            restoringRun = true;
        }

        // A one-step increase is how every draft callback advances the level. The Insane display
        // value grows only for such steps.
        bool levelAdvancesDuringWave = level == currentLevel + 1;
        if (IsInsaneMode && levelTextValueAtWave100Completion >= 0 && levelAdvancesDuringWave)
            levelTextValueAtWave100Completion++;

        currentLevel = level;

        if (startedNewWave)
        {
            // Covers the first wave of a fresh run, where waveLevel has not been set yet.
            if (waveLevel < 1) waveLevel = currentLevel;
            waveTimer = 0f;
            RunStats.BeginWave();
            ResetEnemyWaveCCTracking();
        }

        // If a summary freeze is still armed, this starts its 5-second countdown. Otherwise a
        // stale frozen summary is dropped, unless one is being shown right now.
        damageMeterRefreshTimer = 0f;
        if (damageMeterFreezePending)
        {
            damageMeterFreezePending = false;
            damageMeterFreezeTimer = 5f;
        }
        else if (!isDamageMeterShowingLevelSummary)
        {
            frozenDamageMeterSummary = null;
        }
        if (startedNewWave)
        {
            bossesRemainingInLevel = 0;

            // Every fifth wave is a boss wave: 5, 10, 15 and so on.
            isBossLevel = waveLevel >= 5 && waveLevel % 5 == 0;
            spawnedEnemiesCount = 0;
            defeatedEnemiesCount = 0;
            isSpawningActive = true;

            // Records the level shown when an Insane run first reaches wave 101. The -1 check
            // keeps later calls from overwriting it.
            if (IsInsaneMode && waveLevel == 101 && levelTextValueAtWave100Completion < 0)
                levelTextValueAtWave100Completion = previousLevel;

            waveActive = true;
        }

        isLevelInProgress = true;
        isCompletingLevel = false;
        // The castle attack timers and relic shot queue restart at every level start, so no
        // partial cooldown carries across a draft.
        lootGobboSpawnedThisBossLevel = false;
        castleRelicTimer = 0f;
        castleCrippleTimer = 0f;
        castleLaserTimer = 0f;
        castleBombTimer = 0f;
        castleArrowTimer = 0f;
        castleShotTimer = 0f;
        castleShotInterval = 0f;
        castleShotQueue.Clear();
        castleRelicTriggeredThisLevel = false;

        // A held barricade relic respawns or refills the barricade at each level start.
        if (GetCastleRelicLevel(UpgradeId.Relic_Barricade) > 0)
        {
            SpawnBarricade();
        }

        if (startedNewWave)
        {
            // The queue is built only when it is empty, so a queue that still holds entries is
            // kept as it is.
            if (spawnQueue.Count == 0 || !isSpawningActive)
                BuildSpawnQueueForLevel(waveLevel);

            // After a restore, a final Insane gobbo that was alive when saved no longer exists in
            // the new scene. Clearing its spawned flag lets the check below spawn it again.
            if (restoringRun &&
                IsInsaneMode &&
                waveLevel == 101 &&
                finalInsaneLootGobboSpawned &&
                !finalInsaneLootGobboKilled)
                finalInsaneLootGobboSpawned = false;

            restoringRun = false;
        }

        if (IsInsaneMode && waveLevel >= 101 && !finalInsaneLootGobboKilled && !finalInsaneLootGobboSpawned)
            SpawnFinalInsaneLootGobbo();

        UpdateLevelUI();
        UpdateDamageMeterText();

        // This branch runs only when the level changed while a wave was still running. A boss wave
        // whose bosses and non-loot enemies all died during the draft advances now, and TryLevelUp
        // can chain into another completion if enough experience was carried over.
        if (!startedNewWave)
        {
            if (isBossLevel && !isSpawningActive && spawnQueue.Count == 0 && bossesRemainingInLevel == 0 && GetAliveNonLootEnemyCount() == 0)
                AdvanceWave();

            TryLevelUp();
        }
    }

    /// <summary>
    /// Saving needs an Insane run, selection data, a level in progress and a player, so nothing is
    /// saved while a draft is open.
    /// </summary>
    public bool CanSaveRun =>
        IsInsaneMode &&
        selectionData != null &&
        isLevelInProgress &&
        player != null;

    /// <summary>
    /// Returns whether RunSaveManager reports a saved run after the write, not merely that a write
    /// was attempted.
    /// </summary>
    public bool SaveOngoingRun()
    {
        if (!CanSaveRun)
            return false;

        RunSaveData data = CreateRunSaveData();
        if (data == null)
            return false;

        RunSaveManager.Save(data);
        return RunSaveManager.HasSavedRun;
    }

    /// <summary>
    /// Builds a snapshot of the run from this manager's counters, mutators, experience table and
    /// final gobbo flags, plus RunStats damage and CC exports, a build summary and the player's own
    /// captured state. It returns null without a player.
    /// </summary>
    private RunSaveData CreateRunSaveData()
    {
        if (player == null)
            return null;

        return new RunSaveData
        {
            resumeLevel = currentLevel,
            waveLevel = waveLevel,
            expRequiredByLevel = ExportExpRequirements(),
            expCurrent = expCurrent,
            hasLevelTextValueAtWave100Completion = levelTextValueAtWave100Completion >= 0,
            levelTextValueAtWave100Completion = levelTextValueAtWave100Completion,
            finalInsaneLootGobboSpawned = finalInsaneLootGobboSpawned,
            finalInsaneLootGobboKilled = finalInsaneLootGobboKilled,
            finalInsaneLootGobboRewardPending = finalInsaneLootGobboRewardPending,
            selectedClass = selectionData != null ? (int)selectionData.SelectedClass : 0,
            selectedSpec = selectionData != null ? selectionData.SelectedSpec : "",
            selectedColor = selectionData != null ? selectionData.SelectedColor : Color.white,
            isInsaneMode = IsInsaneMode,
            usedHax = isCheatUnlocked,
            totalGameTime = totalGameTime,
            totalGobbosKilled = totalGobbosKilled,
            normalGobbosKilled = normalGobbosKilled,
            fastGobbosKilled = fastGobbosKilled,
            slowGobbosKilled = slowGobbosKilled,
            bossGobbosKilled = bossGobbosKilled,
            currentHealth = currentHealth,
            maxHealth = maxHealth,
            mutatorMoreGobbos = mutatorMoreGobbos,
            mutatorFastSlowAmount = mutatorFastSlowAmount,
            mutatorExtraBoss = mutatorExtraBoss,
            mutatorBossAmount = mutatorBossAmount,
            mutatorNormalGobboHp = mutatorNormalGobboHp,
            mutatorFastSlowHp = mutatorFastSlowHp,
            damageBySource = RunStats.ExportDamage(),
            ccBySource = RunStats.ExportCC(),
            buildSummary = RunBuildSummary.BuildRunSnapshot(player, selectionData, this),
            playerState = player.CaptureRunSaveData()
        };
    }

    /// <summary>
    /// Flattens the experience table into 100 slots indexed by wave minus one. For example, entry
    /// {7: 17} lands in result[6] = 17. Waves above 100 are dropped, and unknown waves stay 0.
    /// </summary>
    private int[] ExportExpRequirements()
    {
        int[] result = new int[100];
        foreach (KeyValuePair<int, int> entry in waveExpTotals)
        {
            int index = entry.Key - 1;
            if (index >= 0 && index < result.Length)
                result[index] = entry.Value;
        }
        return result;
    }

    /// <summary>
    /// Applies a saved run in a fixed order: counters, the experience table, stats, health and
    /// mutators, then castle relic levels, selection data and player state. It then calls
    /// StartLevel, which consumes pendingResumeWaveLevel and rebuilds the wave. Finally it reopens
    /// a final reward that was still pending when the run was saved.
    /// </summary>
    private void RestoreRun(RunSaveData data)
    {
        currentLevel = data.resumeLevel;
        pendingResumeWaveLevel = Mathf.Max(data.resumeLevel, data.waveLevel);
        waveExpTotals.Clear();
        if (data.expRequiredByLevel != null)
        {
            // Zero slots are skipped, so those waves are recomputed by GetExpRequired when needed.
            for (int i = 0; i < data.expRequiredByLevel.Length && i < 100; i++)
            {
                if (data.expRequiredByLevel[i] > 0)
                    waveExpTotals[i + 1] = data.expRequiredByLevel[i];
            }
        }
        expCurrent = Mathf.Max(0, data.expCurrent);
        levelTextValueAtWave100Completion = data.hasLevelTextValueAtWave100Completion ? data.levelTextValueAtWave100Completion : -1;
        finalInsaneLootGobboSpawned = data.finalInsaneLootGobboSpawned;
        finalInsaneLootGobboKilled = data.finalInsaneLootGobboKilled;
        finalInsaneLootGobboRewardPending = data.finalInsaneLootGobboRewardPending;
        // A run resumed at level 12 has completed level 11, and that value goes into score
        // records.
        highestCompletedLevel = Mathf.Max(0, data.resumeLevel - 1);
        isCheatUnlocked = data.usedHax;
        cheatSequenceStep = 0;
        cheatSequenceTimer = 0f;
        totalGameTime = data.totalGameTime;
        totalGobbosKilled = data.totalGobbosKilled;
        normalGobbosKilled = data.normalGobbosKilled;
        fastGobbosKilled = data.fastGobbosKilled;
        slowGobbosKilled = data.slowGobbosKilled;
        bossGobbosKilled = data.bossGobbosKilled;
        RunStats.Restore(data.damageBySource, data.ccBySource);
        currentHealth = data.currentHealth;
        maxHealth = data.maxHealth;
        mutatorMoreGobbos = data.mutatorMoreGobbos;
        mutatorFastSlowAmount = data.mutatorFastSlowAmount;
        mutatorExtraBoss = data.mutatorExtraBoss;
        mutatorBossAmount = data.mutatorBossAmount;
        mutatorNormalGobboHp = data.mutatorNormalGobboHp;
        mutatorFastSlowHp = data.mutatorFastSlowHp;
        castleRelicLevels.Clear();
        // Relic levels come in one of two formats. Schema 3 and later store a comma-separated
        // string in CastleRelicIds order. Older saves pack one decimal digit per relic, least
        // significant digit first, in the order of the matching legacy array. For example, 21
        // under the compact schema decodes to Arsenal 1 and Barricade 2.
        if (data.playerState != null && (!string.IsNullOrEmpty(data.playerState.castleRelicLevelsV3) || data.playerState.castleRelicLevels != 0))
        {
            if (data.playerState.castleRelicSchema >= 3 && !string.IsNullOrEmpty(data.playerState.castleRelicLevelsV3))
            {
                RestorePackedCastleRelicLevels(data.playerState.castleRelicLevelsV3);
            }
            else
            {
                int packedLevels = data.playerState.castleRelicLevels;
                UpgradeId[] relicIds = data.playerState.castleRelicSchema >= 2 ? CompactLegacyCastleRelicIds : LegacyCastleRelicIds;
                for (int i = 0; i < relicIds.Length; i++)
                {
                    int level = packedLevels % 10;
                    packedLevels /= 10;
                    if (level <= 0)
                        continue;

                    // Legacy digit levels are clamped to 1..2, and zero digits are skipped.
                    level = Mathf.Clamp(level, 1, 2);
                    // The legacy Arsenal relic is mapped onto the Arrow relic. If Arrow already
                    // has a higher level, that level is kept.
                    if (relicIds[i] == UpgradeId.Relic_Arsenal)
                        castleRelicLevels[UpgradeId.Relic_Arrow] = Mathf.Max(GetCastleRelicLevel(UpgradeId.Relic_Arrow), level);
                    else
                        castleRelicLevels[relicIds[i]] = level;
                }
            }
        }

        if (skipLevelButton != null)
            skipLevelButton.gameObject.SetActive(isCheatUnlocked);

        if (selectionData != null)
        {
            selectionData.SetSelection((CharacterSelectionData.CharacterClass)data.selectedClass, data.selectedSpec, data.selectedColor);
            selectionData.SetRunMode(data.isInsaneMode ? CharacterSelectionData.RunMode.Insane : CharacterSelectionData.RunMode.Normal);
        }

        if (player != null)
        {
            player.ApplySelectionVisuals(false);
            player.RestoreRunSaveData(data.playerState);
        }

        UpdateAutoModeButtonUI();
        UpdateHealthUI();
        UpdateKillsUI();

        // This final value is what StartLevel resumes from: the saved wave number, never below 1.
        pendingResumeWaveLevel = Mathf.Max(1, data.waveLevel);
        StartLevel(currentLevel);
        // The final Insane reward is offered again with completedLevel 100. If no upgrade UI
        // exists, nothing can show the reward, so the pending flag is cleared.
        if (finalInsaneLootGobboRewardPending)
        {
            OfferItemChoices(100, false, false, true);
            if (upgradeUI == null)
                finalInsaneLootGobboRewardPending = false;
        }
    }

    /// <summary>
    /// Yielding once delays the restore to the next frame, after other objects in the freshly
    /// loaded scene have run their Start methods.
    /// </summary>
    private System.Collections.IEnumerator RestoreRunAfterInitialization(RunSaveData data)
    {
        yield return null;
        RestoreRun(data);
    }

    /// <summary>
    /// Scales a value by percentPerMutator times the pick count and floors the result. For example,
    /// 20 enemies with 3 picks at 0.1 gives 20 + 6 = 26, and 15 HP with 1 pick gives 16.5, floored
    /// to 16. A count of zero or less returns the value unchanged.
    /// </summary>
    private int ApplyMutatorPercent(int value, int mutatorCount, float percentPerMutator)
    {
        if (mutatorCount <= 0) return value;
        float totalPercent = percentPerMutator * mutatorCount;
        return Mathf.FloorToInt(value + (value * totalPercent));
    }

    /// <summary>
    /// Builds a shuffled spawn schedule for one wave and records its enemy count as that wave's
    /// experience threshold. HP grows in five-wave tiers and counts grow per wave, and mutators are
    /// applied last. With the default settings, wave 16 has 3 HP tiers giving 6 scaling points, so
    /// normals get 10 + 2·6 = 22 HP, slows 44 and bosses 400.
    /// </summary>
    private void BuildSpawnQueueForLevel(int level)
    {
        spawnQueue.Clear();

        int currentHpScalingLevel = Mathf.Max(0, (level - 1) / 5);
        int scalingPoints = 0;

        // Each tier adds one more step than the last, so points form triangular numbers: tiers 1,
        // 2, 3 add 1, 2, 3 for a total of 6. From tier 21 onward each tier also adds
        // floor(tier/20) extra steps. The doubling option doubles the running step at tiers 10,
        // 20, 30 and so on, and that raise carries into later tiers.
        if (exponentialHpScalingEveryTen)
        {
            int stepIncrement = normalEnemyScalingHp;
            int currentIntervalScaling = stepIncrement;
            for (int tier = 1; tier <= currentHpScalingLevel; tier++)
            {
                if (tier > 1)
                {
                    currentIntervalScaling += stepIncrement;
                    if (tier > 20)
                    {
                        currentIntervalScaling += Mathf.FloorToInt(tier / 20f) * stepIncrement;
                    }
                }

                if (doubleHpScalingEvery50)
                {
                    int startLevel = tier * 5 + 1;
                    if (startLevel > 1 && (startLevel - 1) % 50 == 0)
                    {
                        currentIntervalScaling *= 2;
                    }
                }
                scalingPoints += currentIntervalScaling / stepIncrement;
            }
        }
        else
        {
            scalingPoints = currentHpScalingLevel;
        }

        // Splits the zero-based wave into tens. In the exponential count mode, tier n adds n+1 per
        // wave on top of 10·n(n+1)/2. For example, wave 16 is 15 zero-based, which is tier 1 plus
        // 5, giving 10 + 2·5 = 20 effective levels instead of 15.
        int lvlZeroBased = level - 1;
        int tierNum = lvlZeroBased / 10;
        int subLvlInTier = lvlZeroBased % 10;

        float effectiveLvlForAmount = lvlZeroBased;
        if (exponentialAmountScaling)
        {
            int triangularSum = 10 * (tierNum * (tierNum + 1) / 2);
            int subLoopSum = (tierNum + 1) * subLvlInTier;
            effectiveLvlForAmount = triangularSum + subLoopSum;
        }

        currentHpScalingPoints = scalingPoints;
        // When both HP scaling flags are off, every enemy keeps its base HP.
        int scaledHpLevel = normalHpScaling || exponentialHpScalingEveryTen ? scalingPoints : 0;

        int normalHp = normalEnemyBaseHp + (normalEnemyScalingHp * scaledHpLevel);
        int fastHp = fastEnemyBaseHp + (fastEnemyScalingHp * scaledHpLevel);
        int slowHp = slowEnemyBaseHp + (slowEnemyScalingHp * scaledHpLevel);
        // The normal count increment is floored before use, so an increment of 1.5 behaves as 1.
        // Fast and slow counts use their fractional rates directly. With defaults, wave 16 gives
        // 10 + 15 = 25 normals and floor(0.25·15) = 3 each of fast and slow.
        int normalIncrement = Mathf.FloorToInt(normalEnemyScalingAmount);
        int normalCount = Mathf.FloorToInt(normalEnemyBaseAmount + (normalIncrement * effectiveLvlForAmount));
        int fastCount = Mathf.FloorToInt(fastEnemyBaseAmount + (fastEnemyScalingAmount * effectiveLvlForAmount));
        int slowCount = Mathf.FloorToInt(slowEnemyBaseAmount + (slowEnemyScalingAmount * effectiveLvlForAmount));

        bool isBossLvl = level >= 5 && level % 5 == 0;
        int bossHp = bossEnemyBaseHp + (bossEnemyScalingHp * scaledHpLevel);
        // Boss waves get the base count plus one extra boss per full 100 waves when that option is
        // on. For example, wave 200 gives 1 + 2 = 3. Non-boss waves get none.
        int bossCount = isBossLvl ? bossEnemyBaseAmount + (extraBossAmountEvery100 && level > 2 ? Mathf.FloorToInt(level / 100f) : 0) : 0;

        normalCount = ApplyMutatorPercent(normalCount, mutatorMoreGobbos, mutatorEnemyAmountPercent);
        fastCount = ApplyMutatorPercent(fastCount, mutatorFastSlowAmount, mutatorEnemyAmountPercent);
        slowCount = ApplyMutatorPercent(slowCount, mutatorFastSlowAmount, mutatorEnemyAmountPercent);

        normalHp = ApplyMutatorPercent(normalHp, mutatorNormalGobboHp, mutatorEnemyHpPercent);
        fastHp = ApplyMutatorPercent(fastHp, mutatorFastSlowHp, mutatorEnemyHpPercent);
        slowHp = ApplyMutatorPercent(slowHp, mutatorFastSlowHp, mutatorEnemyHpPercent);

        // The ExtraBoss pick count scales boss HP, while the BossAmount pick count adds flat
        // bosses, and only on waves that already have a boss.
        bossHp = ApplyMutatorPercent(bossHp, mutatorExtraBoss, mutatorBossHpPercent);
        if (bossCount > 0)
            bossCount += mutatorBossAmount;

        int normalAndFastAndSlowCount = normalCount + fastCount + slowCount;
        totalEnemiesInLevel = normalAndFastAndSlowCount + bossCount;
        // The threshold counts bosses but not loot gobbos, because loot kills never grant
        // experience.
        waveExpTotals[level] = totalEnemiesInLevel;

        List<SpawnEvent> normalAndFastAndSlowSpawns = new List<SpawnEvent>();

        for (int i = 0; i < normalCount; i++)
        {
            normalAndFastAndSlowSpawns.Add(new SpawnEvent { prefab = goblinPrefab, hp = normalHp, dmg = 1, speed = 2f, gobboType = GobboType.Normal });
        }

        for (int i = 0; i < fastCount; i++)
        {
            normalAndFastAndSlowSpawns.Add(new SpawnEvent { prefab = cartGoblinPrefab, hp = fastHp, dmg = 1, speed = 4f, gobboType = GobboType.Fast });
        }

        for (int i = 0; i < slowCount; i++)
        {
            normalAndFastAndSlowSpawns.Add(new SpawnEvent { prefab = ogreGoblinPrefab, hp = slowHp, dmg = 2, speed = 1f, gobboType = GobboType.Slow });
        }

        // shuffle
        for (int i = 0; i < normalAndFastAndSlowSpawns.Count; i++)
        {
            int randomIndex = UnityEngine.Random.Range(i, normalAndFastAndSlowSpawns.Count);
            SpawnEvent temp = normalAndFastAndSlowSpawns[i];
            normalAndFastAndSlowSpawns[i] = normalAndFastAndSlowSpawns[randomIndex];
            normalAndFastAndSlowSpawns[randomIndex] = temp;
        }

        for (int i = 0; i < normalAndFastAndSlowSpawns.Count; i++)
        {
            SpawnEvent spawnItem = normalAndFastAndSlowSpawns[i];
            // Spawns are spaced evenly starting at 0. For example, 31 spawns over 30 s come about
            // 0.97 s apart, with the last one before spawnDuration. A single spawn happens at 0.
            spawnItem.spawnTime = normalAndFastAndSlowSpawns.Count > 1 ? i * (spawnDuration / normalAndFastAndSlowSpawns.Count) : 0f;
            // SpawnEvent is a struct, so spawnItem is a copy, and the copy holding the new time is
            // what goes into the queue.
            spawnQueue.Add(spawnItem);
        }

        // Boss damage is 5 and, when the option is on, rises by one per five waves. For example,
        // wave 20 gives 5 + 3 = 8.
        int bossDmg = doubleBossDamageScalingEveryFive ? 5 + Mathf.FloorToInt((level - 1) / 5f) : 5;

        for (int i = 0; i < bossCount; i++)
        {
            spawnQueue.Add(new SpawnEvent { spawnTime = spawnDuration, prefab = bossPrefab, hp = bossHp, dmg = bossDmg, speed = 1f, gobboType = GobboType.Boss });
        }

        // Sorting by time lets Update release spawns from the front of the list.
        spawnQueue.Sort((a, b) => a.spawnTime.CompareTo(b.spawnTime));
    }

    /// <summary>
    /// Registries, the FPS counter and the damage meter run every frame, even after game over. The
    /// registries use scaled time, so they halt while Time.timeScale is 0. Cheat input is read
    /// before the game-over return. Play time and castle attacks stop at game over, and wave timing
    /// and spawning run only while a level is in progress.
    /// </summary>
    private void Update()
    {
        UpdateFpsCounter();
        EnemyRegistry.UpdateAll(Time.deltaTime);
        ProjectileRegistry.UpdateAll(Time.deltaTime);

        // Uses unscaled time so the meter keeps refreshing while the game is paused.
        UpdateDamageMeter(Time.unscaledDeltaTime);

        CheckCheatInput();
        if (isGameOver) return;
        totalGameTime += Time.deltaTime;
        // Runs even between levels so attack markers stay current. The attacks themselves only
        // fire while a level is in progress.
        UpdateCastleRelics(Time.deltaTime);
        if (!isLevelInProgress) return;

        waveTimer += Time.deltaTime;

        if (isSpawningActive)
        {
            bool anySpawnOccurred = false;
            // A long frame or a 3x speed can pass several spawn times at once, so the loop
            // releases every spawn that is due.
            while (spawnQueue.Count > 0 && spawnQueue[0].spawnTime <= waveTimer)
            {
                SpawnEvent nextSpawn = spawnQueue[0];
                spawnQueue.RemoveAt(0);
                SpawnEnemy(nextSpawn);
                spawnedEnemiesCount++;
                anySpawnOccurred = true;
            }

            if (anySpawnOccurred)
                UpdateLevelUI();

            // Spawning ends only when the queue is empty and the timer has reached spawnDuration.
            // A normal wave then advances at once, without waiting for its enemies to die. A boss
            // wave waits until no boss or non-loot enemy remains, and OnEnemyDefeated and
            // StartLevel repeat that check for later kills.
            if (spawnQueue.Count == 0 && waveTimer >= spawnDuration)
            {
                isSpawningActive = false;
                UpdateLevelUI();
                if (!isBossLevel)
                    AdvanceWave();
                else if (bossesRemainingInLevel == 0 && GetAliveNonLootEnemyCount() == 0)
                {
                    CompleteBossWave();
                    // CompleteBossWave has already refreshed the HUD through AdvanceWave, so the
                    // final refresh below is skipped.
                    return;
                }
            }
        }
        UpdateLevelUI();
    }

    /// <summary>
    /// Moves to the next wave number without touching the level: it resets the per-wave counters,
    /// clears RunStats for the new wave, and builds the next queue. Through wave 100 the finished
    /// wave's damage summary is frozen on the meter for 5 seconds.
    /// </summary>
    private void AdvanceWave()
    {
        int nextWaveLevel = waveLevel + 1;
        bool newIsBossLevel = nextWaveLevel >= 5 && nextWaveLevel % 5 == 0;

        if (waveLevel <= 100)
        {
            // Freeze arms the pending flag, and clearing it here starts the 5-second countdown
            // right away instead of waiting for the next StartLevel.
            FreezeDamageMeterForCompletedWave();
            damageMeterFreezePending = false;
            damageMeterFreezeTimer = 5f;
        }

        waveLevel = nextWaveLevel;
        waveTimer = 0f;
        RunStats.BeginWave();
        ResetEnemyWaveCCTracking();
        bossesRemainingInLevel = 0;

        isBossLevel = newIsBossLevel;
        spawnedEnemiesCount = 0;
        defeatedEnemiesCount = 0;
        isSpawningActive = true;

        BuildSpawnQueueForLevel(waveLevel);

        // In Insane mode the final loot gobbo appears when wave 101 starts, unless it has already
        // been spawned or killed.
        if (IsInsaneMode && waveLevel == 101 && !finalInsaneLootGobboKilled && !finalInsaneLootGobboSpawned)
            SpawnFinalInsaneLootGobbo();

        UpdateLevelUI();
    }

    /// <summary>
    /// Returns the experience needed for a level, at least 1. Levels above 100 need int.MaxValue,
    /// so they can never be completed through experience. An unknown level is computed by building
    /// its queue for real, then restoring every wave field and the live queue. Only the threshold
    /// written into waveExpTotals is kept.
    /// </summary>
    private int GetExpRequired(int level)
    {
        if (level > 100) return int.MaxValue;
        if (!waveExpTotals.TryGetValue(level, out int requiredExp))
        {
            int savedTotalEnemiesInLevel = totalEnemiesInLevel;
            int savedCurrentHpScalingPoints = currentHpScalingPoints;
            int savedSpawnedEnemiesCount = spawnedEnemiesCount;
            int savedDefeatedEnemiesCount = defeatedEnemiesCount;
            int savedBossesRemainingInLevel = bossesRemainingInLevel;
            int savedWaveLevel = waveLevel;
            bool savedWaveActive = waveActive;
            bool savedIsBossLevel = isBossLevel;
            bool savedIsSpawningActive = isSpawningActive;
            float savedWaveTimer = waveTimer;
            // The live queue is copied because BuildSpawnQueueForLevel clears and refills the same
            // list.
            List<SpawnEvent> savedSpawnQueue = new List<SpawnEvent>(spawnQueue);

            BuildSpawnQueueForLevel(level);
            waveExpTotals.TryGetValue(level, out requiredExp);

            spawnQueue.Clear();
            spawnQueue.AddRange(savedSpawnQueue);
            totalEnemiesInLevel = savedTotalEnemiesInLevel;
            currentHpScalingPoints = savedCurrentHpScalingPoints;
            spawnedEnemiesCount = savedSpawnedEnemiesCount;
            defeatedEnemiesCount = savedDefeatedEnemiesCount;
            bossesRemainingInLevel = savedBossesRemainingInLevel;
            waveLevel = savedWaveLevel;
            waveActive = savedWaveActive;
            isBossLevel = savedIsBossLevel;
            isSpawningActive = savedIsSpawningActive;
            waveTimer = savedWaveTimer;
        }
        return Mathf.Max(1, requiredExp);
    }

    /// <summary>
    /// Boss waves need both steps: the next wave starts spawning, and then TryLevelUp checks
    /// whether the bosses' experience completed the level.
    /// </summary>
    private void CompleteBossWave()
    {
        AdvanceWave();
        TryLevelUp();
    }

    /// <summary>
    /// Completes the level when experience meets the threshold. For example, wave 16's threshold
    /// with defaults is 25 + 3 + 3 = 31, so 33 experience completes it and carries 2 over. It does
    /// nothing between levels, while a completion is running, or above level 100.
    /// </summary>
    private void TryLevelUp()
    {
        if (!isLevelInProgress || isCompletingLevel) return;
        if (currentLevel > 100) return;

        if (expCurrent >= GetExpRequired(currentLevel))
        {
            OnLevelCompleted();
        }
    }

    /// <summary>
    /// Stores the choice in PlayerPrefs and saves immediately, so it survives a crash. The text
    /// object is looked up if needed so it can be hidden or shown at once.
    /// </summary>
    public void SetDamageMeterVisible(bool visible)
    {
        isDamageMeterVisible = visible;
        PlayerPrefs.SetInt("DamageMeterVisible", visible ? 1 : 0);
        PlayerPrefs.Save();

        if (damageMeterText == null)
            damageMeterText = GameObject.Find("DamageMeterText")?.GetComponent<TextMeshProUGUI>();

        UpdateDamageMeterText();
    }

    /// <summary>
    /// First, a frozen summary counts down and then returns to live data. Second, while visible and
    /// not frozen, the live meter is redrawn every 0.25 unscaled seconds. The countdown runs even
    /// when the meter is hidden, so a hidden summary still expires.
    /// </summary>
    private void UpdateDamageMeter(float unscaledDeltaTime)
    {
        if (isDamageMeterShowingLevelSummary && !damageMeterFreezePending)
        {
            damageMeterFreezeTimer -= Time.deltaTime;
            if (damageMeterFreezeTimer <= 0f)
            {
                isDamageMeterShowingLevelSummary = false;
                damageMeterFreezePending = false;
                frozenDamageMeterSummary = null;
                damageMeterRefreshTimer = 0f;
                UpdateDamageMeterText();
            }
        }

        if (!isDamageMeterVisible)
            return;

        if (isDamageMeterShowingLevelSummary)
            return;

        if (damageMeterText == null)
            damageMeterText = GameObject.Find("DamageMeterText")?.GetComponent<TextMeshProUGUI>();

        if (damageMeterText == null)
            return;

        damageMeterRefreshTimer -= unscaledDeltaTime;
        if (damageMeterRefreshTimer <= 0f)
        {
            damageMeterRefreshTimer = 0.25f;
            UpdateDamageMeterText();
        }
    }

    /// <summary>
    /// Shows either the frozen summary with its wave number or a live summary from RunStats for the
    /// current wave time. An empty summary gets a table header with a placeholder line.
    /// </summary>
    private void UpdateDamageMeterText()
    {
        if (damageMeterText == null)
        {
            return;
        }

        if (!isDamageMeterVisible)
        {
            damageMeterText.gameObject.SetActive(false);
            return;
        }

        damageMeterText.gameObject.SetActive(true);

        string summary = isDamageMeterShowingLevelSummary ? frozenDamageMeterSummary : RunStats.BuildWaveSummary(waveTimer);
        int displayedWave = isDamageMeterShowingLevelSummary ? frozenDamageMeterWave : waveLevel;

        if (string.IsNullOrEmpty(summary))
        {
            damageMeterText.text = string.Format("<align=center><b><size=22>WAVE {0} DAMAGE</size></b>{1}</align>", displayedWave, "\n\n<size=22><align=left><b>SOURCE</b><pos=25%><b>DPS</b><pos=44%><b>DMG</b><pos=62%><b>DMG%</b><pos=84%><b>CC</b>\nNo damage dealt yet.</align></size>");
            return;
        }

        damageMeterText.text = string.Format("<align=center><b><size=22>WAVE {0} DAMAGE</size></b>{1}</align>", displayedWave, summary);
    }

    /// <summary>
    /// Captures the finished wave's summary and wave number. It is skipped if that wave is already
    /// frozen, or if no level is in progress, which covers waves ending during a draft.
    /// </summary>
    private void FreezeDamageMeterForCompletedWave()
    {
        if (isDamageMeterShowingLevelSummary && frozenDamageMeterWave == waveLevel)
        {
            return;
        }

        if (!isLevelInProgress)
        {
            return;
        }

        frozenDamageMeterSummary = RunStats.BuildWaveSummary(waveTimer);
        frozenDamageMeterWave = waveLevel;
        isDamageMeterShowingLevelSummary = true;
        damageMeterFreezePending = true;
        damageMeterFreezeTimer = 0f;
        UpdateDamageMeterText();
    }

    /// <summary>
    /// Persists the choice in PlayerPrefs. UpdateFpsCounter also re-syncs fpsText.enabled every
    /// frame, so the two stay aligned.
    /// </summary>
    public void SetFpsCounterVisible(bool visible)
    {
        showFpsCounter = visible;
        PlayerPrefs.SetInt(FpsEnabledPreferenceKey, visible ? 1 : 0);
        PlayerPrefs.Save();
        if (visible)
        {
            fpsText.enabled = true;
        }
        else
        {
            fpsText.enabled = false;
        }
    }

    public bool IsFpsCounterVisible => showFpsCounter;

    /// <summary>
    /// Averages frames over an unscaled window of at least 0.25 s. For example, 15 frames in 0.26 s
    /// gives 57.7, shown as "FPS: 58". The sample counters reset after each display.
    /// </summary>
    private void UpdateFpsCounter()
    {
        if (fpsText == null)
            return;

        if (fpsText.enabled != showFpsCounter)
            fpsText.enabled = showFpsCounter;

        if (!showFpsCounter)
            return;

        fpsSampleTime += Time.unscaledDeltaTime;
        fpsSampleFrames++;
        if (fpsSampleTime < FpsUpdateInterval)
            return;

        fpsText.SetText("FPS: {0:0}", fpsSampleFrames / fpsSampleTime);
        fpsSampleTime = 0f;
        fpsSampleFrames = 0;
    }

    /// <summary>
    /// Spawns one tree per player tree-per-level stat. It does nothing if the tree spawner or the
    /// player is missing.
    /// </summary>
    private void SpawnTreesAfterLevel()
    {
        if (treespawner.Instance != null && player != null && player.TreesPerLevel > 0)
        {
            for (int i = 0; i < player.TreesPerLevel; i++)
            {
                treespawner.Instance.SpawnRandomInsideTree();
            }
        }
    }

    /// <summary>
    /// Unlocks the skip cheat when H, A and X are pressed in order, each within 3 unscaled seconds
    /// of the one before. An A or X pressed out of order resets the sequence. Once unlocked, Q
    /// skips the current level.
    /// </summary>
    private void CheckCheatInput()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;

        if (isCheatUnlocked && keyboard.qKey.wasPressedThisFrame)
        {
            SkipLevel();
            return;
        }

        if (cheatSequenceTimer > 0f)
        {
            cheatSequenceTimer -= Time.unscaledDeltaTime;
            if (cheatSequenceTimer <= 0f)
            {
                cheatSequenceStep = 0;
            }
        }

        if (keyboard.hKey.wasPressedThisFrame)
        {
            cheatSequenceStep = 1;
            cheatSequenceTimer = 3f;
        }
        else if (keyboard.aKey.wasPressedThisFrame)
        {
            if (cheatSequenceStep == 1)
            {
                cheatSequenceStep = 2;
                cheatSequenceTimer = 3f;
            }
            else
            {
                cheatSequenceStep = 0;
            }
        }
        else if (keyboard.xKey.wasPressedThisFrame)
        {
            if (cheatSequenceStep == 2)
            {
                cheatSequenceStep = 0;
                cheatSequenceTimer = 0f;
                UnlockSkipLevelCheat();
            }
            else
            {
                cheatSequenceStep = 0;
            }
        }
    }

    /// <summary>
    /// Marks the run as cheated. Score and achievement recording skip such runs, and the flag is
    /// saved as usedHax.
    /// </summary>
    public void UnlockSkipLevelCheat()
    {
        isCheatUnlocked = true;
        if (skipLevelButton != null)
        {
            skipLevelButton.gameObject.SetActive(true);
        }
        Debug.Log("<color=#00FF88>HAX CHEAT ACTIVATED: Skip Level button is now visible!</color>");
    }

    /// <summary>
    /// Stops spawning and clears the queue before the re-entry check, so a repeated press still
    /// clears anything queued since. Only one skip routine runs at a time.
    /// </summary>
    public void SkipLevel()
    {
        if (!isLevelInProgress)
            return;

        isSpawningActive = false;
        spawnQueue.Clear();
        bossesRemainingInLevel = 0;

        if (isSkippingLevel)
            return;

        StartCoroutine(SkipLevelRoutine());
    }

    /// <summary>
    /// Clears the field, waits a frame and then for any pause to end, then advances the wave and
    /// forces level completion whatever the experience. Loot gobbos are damaged to death so their
    /// kill rewards still run. All other enemies are destroyed without kill credit.
    /// </summary>
    private System.Collections.IEnumerator SkipLevelRoutine()
    {
        isSkippingLevel = true;

        var enemies = EnemyRegistry.ActiveEnemies;
        for (int i = enemies.Count - 1; i >= 0; i--)
        {
            // TakeDamage can remove enemies from the registry during the loop, so the index is
            // checked against the current count.
            if (i >= enemies.Count) continue;
            Enemy enemy = enemies[i];
            if (enemy == null) continue;
            if (enemy.GobboType == GobboType.Loot)
            {
                enemy.TakeDamage(int.MaxValue / 2, null, DamageSource.Other);
            }
            else
            {
                Destroy(enemy.gameObject);
            }
        }

        yield return null;

        while (Time.timeScale <= 0f && !isGameOver)
        {
            yield return null;
        }

        isSkippingLevel = false;

        // Mirrors the boss-kill loot rule: every tenth wave yields a loot gobbo, except in Insane
        // mode from wave 100 on.
        if (waveLevel % 10 == 0)
        {
            if (!IsInsaneMode || waveLevel < 100)
                SpawnLootGobbo();
        }

        AdvanceWave();
        // Marks the new wave as fully defeated for the HUD. OnLevelCompleted then subtracts the
        // threshold from experience, with a floor of 0.
        defeatedEnemiesCount = totalEnemiesInLevel;

        UpdateLevelUI();
        OnLevelCompleted();
    }

    /// <summary>
    /// Spawns a loot gobbo at a random height on the spawn line, with the HP of a slow enemy at the
    /// current scaling. Normal calls are refused after one per level, or in Insane mode from wave
    /// 100. The final-mutator call is refused unless an Insane run is at wave 101 or beyond with no
    /// final gobbo spawned or killed yet, and it clears existing loot gobbos first.
    /// </summary>
    private void SpawnLootGobbo(bool afterFinalMutator = false)
    {
        if (lootGobboPrefab == null ||
            (lootGobboSpawnedThisBossLevel && !afterFinalMutator) ||
            (IsInsaneMode && waveLevel >= 100 && !afterFinalMutator) ||
            ((IsInsaneMode && afterFinalMutator) && (waveLevel < 101 || finalInsaneLootGobboSpawned || finalInsaneLootGobboKilled)))
            return;

        if (afterFinalMutator)
            ClearLootGobbos();

        int lootGobboHp = slowEnemyBaseHp + (slowEnemyScalingHp * currentHpScalingPoints);
        Vector3 spawnPos = new Vector3(spawnX, UnityEngine.Random.Range(minY, maxY), 0f);
        GameObject lootGobboObj = Instantiate(lootGobboPrefab, spawnPos, Quaternion.identity);

        Enemy lootGobbo = lootGobboObj.GetComponent<Enemy>();

        if (lootGobbo != null)
        {

            // The gobbo deals 1 damage and moves at speed 4, twice a normal enemy's speed.
            lootGobbo.Setup(lootGobboHp, 1, 4f, GobboType.Loot);
            lootGobboSpawnedThisBossLevel = true;
            lootGobboBossLevel = (IsInsaneMode && afterFinalMutator) ? 101 : waveLevel;
            if (IsInsaneMode && afterFinalMutator)
                finalInsaneLootGobboSpawned = true;
            // Counted as spawned so the HUD includes it. OnEnemyDefeated returns before granting
            // experience for loot, so it never affects level thresholds.
            spawnedEnemiesCount++;
            totalEnemiesInLevel++;
            UpdateLevelUI();

        }
        else
        {
            Destroy(lootGobboObj);
        }
    }

    private void SpawnFinalInsaneLootGobbo()
    {
        SpawnLootGobbo(true);
    }

    /// <summary>
    /// Marks the reward pending before showing it, so a save made while the choice is open still
    /// carries the reward into a restored run.
    /// </summary>
    private void ApplyFinalLootGobboReward()
    {
        finalInsaneLootGobboRewardPending = true;
        OfferItemChoices(100, false, false, true);
    }

    private int GetCurrentWaveEnemyCount()
    {
        return totalEnemiesInLevel;
    }

    /// <summary>
    /// A missing prefab falls back to the normal goblin. Bosses spawn in the middle half of the
    /// lane: with minY -8 and maxY 8 they appear between -4 and 4.
    /// </summary>
    private void SpawnEnemy(SpawnEvent ev)
    {
        GameObject prefabToSpawn = ev.prefab != null ? ev.prefab : goblinPrefab;
        if (prefabToSpawn == null) return;

        // Adjust spawn Y location if it's a boss
        float spawnY = (ev.prefab == bossPrefab) ? UnityEngine.Random.Range(Mathf.Lerp(minY, maxY, 0.25f), Mathf.Lerp(minY, maxY, 0.75f)) : UnityEngine.Random.Range(minY, maxY);

        Vector3 spawnPos = new Vector3(spawnX, spawnY, 0f);
        GameObject enemyObj = Instantiate(prefabToSpawn, spawnPos, Quaternion.identity);
        Enemy enemy = enemyObj.GetComponent<Enemy>();
        if (enemy != null)
        {
            // The boss counter rises only when the Enemy component exists, so a boss without one
            // can never hold the wave open.
            if (isBossLevel && ev.gobboType == GobboType.Boss)
                bossesRemainingInLevel++;
            enemy.Setup(ev.hp, ev.dmg, ev.speed, ev.gobboType);
        }
        else if (isBossLevel && ev.gobboType == GobboType.Boss)
        {
            bossesRemainingInLevel = Mathf.Max(0, bossesRemainingInLevel - 1);
        }
    }

    /// <summary>
    /// Kill-side bookkeeping: the boss count, kill totals, loot rewards and loot spawns. Experience
    /// and wave completion are handled separately in OnEnemyDefeated.
    /// </summary>
    public void OnEnemyKilled(Enemy enemy)
    {
        if (enemy == null)
            return;

        if (isBossLevel && enemy.GobboType == GobboType.Boss)
            bossesRemainingInLevel = Mathf.Max(0, bossesRemainingInLevel - 1);
        totalGobbosKilled++;
        bool killedFinalInsaneLootGobbo = IsInsaneMode && enemy.GobboType == GobboType.Loot && lootGobboBossLevel == 101;
        if (killedFinalInsaneLootGobbo)
            finalInsaneLootGobboKilled = true;
        if (enemy.GobboType == GobboType.Loot)
        {
            // A loot kill gives +5 maximum health and a full heal in normal runs above level 10,
            // and for the final Insane gobbo.
            if ((!IsInsaneMode && currentLevel > 10) || killedFinalInsaneLootGobbo)
            {
                AddMaxHealth(5);
                HealCastleToFull();
            }
        }

        // A boss killed on a wave divisible by 10 spawns a loot gobbo. The per-level flag limits
        // this to one even when there are several bosses.
        if (enemy.GobboType == GobboType.Boss && waveLevel % 10 == 0)
        {
            if (!IsInsaneMode || waveLevel < 100)
                SpawnLootGobbo();
        }

        if (enemy.GobboType == GobboType.Loot && isLevelInProgress)
        {
            // Only gobbos from wave 1, from multiples of 10, or the final Insane one give an item
            // choice. Wave 1 gives the starting choice, which excludes gate items.
            if (killedFinalInsaneLootGobbo || lootGobboBossLevel == 1 || (lootGobboBossLevel >= 10 && lootGobboBossLevel % 10 == 0))
            {
                bool isStartingChoice = (lootGobboBossLevel == 1);
                int offeredLevel = lootGobboBossLevel;
                lootGobboBossLevel = 0; // Reset so it acts as a single item choice
                if (killedFinalInsaneLootGobbo)
                    finalInsaneLootGobboRewardPending = true;
                if (IsInsaneMode && killedFinalInsaneLootGobbo)
                    ApplyFinalLootGobboReward();
                else
                    OfferItemChoices(offeredLevel, false, isStartingChoice);
            }
        }

        // Loot gobbos fall through the switch, so they count only toward the total.
        switch (enemy.GobboType)
        {
            case GobboType.Normal: normalGobbosKilled++; break;
            case GobboType.Fast: fastGobbosKilled++; break;
            case GobboType.Slow: slowGobbosKilled++; break;
            case GobboType.Boss: bossGobbosKilled++; break;
        }

        UpdateKillsUI();
    }

    public void UpdateKillsUI()
    {
        if (gobbosKilledText != null)
        {
            gobbosKilledText.text = string.Format("GOBBOS KILLED: {0}", totalGobbosKilled);
        }
    }

    /// <summary>
    /// Ignored between levels and during a completion. Each non-loot defeat grants one experience
    /// point, unless the final Insane gobbo has been killed or an Insane run is above level 100. It
    /// then checks for a level-up and, on boss waves, whether the wave is now clear.
    /// </summary>
    public void OnEnemyDefeated(Enemy enemy, bool grantExperience = true)
    {
        if (!isLevelInProgress || isCompletingLevel)
            return;
        defeatedEnemiesCount++;
        UpdateLevelUI();

        // Loot goblins are bonus drops and do not count toward level completion
        if (enemy != null && enemy.GobboType == GobboType.Loot)
        {
            return;
        }

        if (grantExperience && !finalInsaneLootGobboKilled && (!IsInsaneMode || currentLevel <= 100))
            expCurrent++;
        UpdateLevelUI();
        TryLevelUp();

        // In effect it checks that spawning has ended, the queue is empty, no non-loot enemy is
        // alive and no boss is outstanding.
        if (isBossLevel && isLevelInProgress && spawnQueue.Count == 0 && !isSpawningActive && GetAliveNonLootEnemyCount() == 0 &&
            (!isBossLevel || bossesRemainingInLevel == 0))
        {
            CompleteBossWave();
        }
    }

    /// <summary>
    /// Counts living, active enemies including loot gobbos. The HUD shows it as the first number of
    /// the wave status.
    /// </summary>
    public int GetAliveEnemyCount()
    {
        var enemies = EnemyRegistry.ActiveEnemies;
        int alive = 0;
        foreach (Enemy enemy in enemies)
        {
            if (enemy == null) continue;
            if (enemy.IsDead) continue;
            if (!enemy.gameObject.activeInHierarchy) continue;
            alive++;
        }
        return alive;
    }

    /// <summary>
    /// Same filter as GetAliveEnemyCount but without loot gobbos, so a loose loot gobbo never holds
    /// a boss wave open.
    /// </summary>
    private int GetAliveNonLootEnemyCount()
    {
        var enemies = EnemyRegistry.ActiveEnemies;
        int alive = 0;
        foreach (Enemy enemy in enemies)
        {
            if (enemy == null) continue;
            if (enemy.IsDead) continue;
            if (!enemy.gameObject.activeInHierarchy) continue;
            if (enemy.GobboType == GobboType.Loot) continue;
            alive++;
        }
        return alive;
    }

    /// <summary>
    /// Called at each wave start so every enemy still alive begins the new wave with fresh CC
    /// tracking.
    /// </summary>
    private void ResetEnemyWaveCCTracking()
    {
        foreach (Enemy enemy in EnemyRegistry.ActiveEnemies)
        {
            if (enemy == null) continue;
            if (enemy.IsDead) continue;
            if (!enemy.gameObject.activeInHierarchy) continue;
            enemy.ResetWaveCCTracking();
        }
    }

    /// <summary>
    /// Ends a level: subtracts experience, records progress, spawns trees, heals on multiples of 5,
    /// and opens the matching draft. Levels 1–4 get fixed upgrade drafts. From level 5, multiples
    /// of 5 get mutators and other levels get roguelite drafts. Insane runs at level 100 or above
    /// always get mutators.
    /// </summary>
    private void OnLevelCompleted()
    {
        if (!isLevelInProgress || isCompletingLevel)
            return;

        isCompletingLevel = true;
        // This carries over excess EXP beyond the required threshold to the next level
        if (currentLevel <= 100)
            expCurrent = Mathf.Max(0, expCurrent - GetExpRequired(currentLevel));

        isLevelInProgress = false;
        Debug.Log($"Level {currentLevel} Completed!");

        highestCompletedLevel = Mathf.Max(highestCompletedLevel, currentLevel);

        SpawnTreesAfterLevel();

        if (currentLevel % 5 == 0)
        {
            // The heal amount is doubled inside HealPlayer, so with regen relic level 1 a fifth
            // level restores 2·2 = 4 health.
            HealPlayer(1 + GetCastleRelicLevel(UpgradeId.Relic_CastleRegen));
        }

        if (IsInsaneMode && currentLevel >= 100)
        {
            OfferMutatorChoices(currentLevel);
        }
        else if (currentLevel >= 1 && currentLevel <= 4)
        {
            OfferLevelUpgradeChoices(currentLevel);
        }
        else if (currentLevel >= 5)
        {
            // Rogue-like Lv 5+ Cycle
            if (currentLevel % 5 == 0)
            {
                OfferMutatorChoices(currentLevel);
            }
            else
            {
                OfferRogueliteUpgradeChoices(currentLevel);
            }
        }
        else
        {
            StartCoroutine(AdvanceToNextLevelDelayed(2f));
        }
    }


        /// <summary>
        /// Pauses the game for a roguelite draft. Completed levels 6 to 9 count as first drafts:
        /// they offer only unlocked-once gate options and allow skips. Later drafts offer up to 4
        /// non-gate upgrades whose prerequisites are met, and an upgrade held n times returns only
        /// after level (n+1)·5. For example, one held once needs a completed level of 11 or more.
        /// </summary>
        private void OfferRogueliteUpgradeChoices(int completedLevel)
        {
            if (upgradeUI == null) upgradeUI = FindFirstObjectByType<UpgradeUI>(FindObjectsInactive.Include);

            // With no upgrade UI, the game resumes and the next level starts at once, then the run
            // is saved.
            if (upgradeUI == null)
            {
                ApplySelectedGameSpeed();
                StartLevel(completedLevel + 1);
                SaveOngoingRun();
                return;
            }

            Time.timeScale = 0f;

            string spec = (selectionData != null && selectionData.HasSelection) ? selectionData.SelectedSpec : "Axe";
            UpgradeId spellId = player != null ? player.ChosenSpellId : UpgradeId.None;

            // Fetch all roguelite options from database
            List<UpgradeOption> allOptions = UpgradeDatabase.GetRogueliteOptions(spec, spellId);

            // Filter valid options based on current level milestones and selected spell configurations
            List<UpgradeOption> validOptions = new List<UpgradeOption>();
            bool isFirstRogueliteDraft = completedLevel >= 6 && completedLevel <= 9;
            foreach (UpgradeOption opt in allOptions)
            {
                int currentLevelCount = 0;
                if (player != null)
                {
                    foreach (UpgradeOption applied in player.AppliedUpgrades)
                    {
                        if (applied.id == opt.id) currentLevelCount++;
                    }

                    // If not the first roguelite draft, only show an upgrade again when the level is high enough
                    if (!isFirstRogueliteDraft && completedLevel <= (currentLevelCount + 1) * 5)
                        continue;

                    // Set the proper applied count level
                    opt.level = currentLevelCount + 1;
                }

                // Gates are offered only in the first roguelite draft.
                if (!isFirstRogueliteDraft &&
                    (opt.id == UpgradeId.Roguelite_SecondaryAttack || opt.id == UpgradeId.Roguelite_LesserAttack || opt.id == UpgradeId.Roguelite_Immolate || opt.id == UpgradeId.Roguelite_Barricade || opt.id == UpgradeId.Roguelite_PetCount || opt.id == UpgradeId.Roguelite_CastleAttack || opt.id == UpgradeId.Roguelite_CastleCripple || opt.id == UpgradeId.Roguelite_CastleLaser || opt.id == UpgradeId.Roguelite_CastleBomb || opt.id == UpgradeId.Roguelite_TreeGate))
                    continue;

                // Skip selecting Tree Gate or Pet Count if already unlocked
                if (opt.id == UpgradeId.Roguelite_PetCount && player != null && player.RoguelitePetGobboCount > 0)
                    continue;
                // Skip selecting Secondary Attack or Castle Attack if already unlocked
                if (opt.id == UpgradeId.Roguelite_SecondaryAttack && player != null && player.hasRogueliteSecondaryAttack)
                    continue;
                if (opt.id == UpgradeId.Roguelite_CastleAttack && player != null && player.hasRogueliteCastleAttack)
                    continue;
                if (opt.id == UpgradeId.Roguelite_CastleCripple && player != null && player.hasRogueliteCastleCripple)
                    continue;
                if (opt.id == UpgradeId.Roguelite_CastleLaser && player != null && player.hasRogueliteCastleLaser)
                    continue;
                if (opt.id == UpgradeId.Roguelite_CastleBomb && player != null && player.hasRogueliteCastleBomb)
                    continue;
                if ((opt.id == UpgradeId.Roguelite_CastleDamage || opt.id == UpgradeId.Roguelite_CastleAmount || opt.id == UpgradeId.Roguelite_CastleStream || opt.id == UpgradeId.Roguelite_CastleChain) &&
                    (player == null || !player.hasRogueliteCastleAttack))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_CastleCrippleDamage || opt.id == UpgradeId.Roguelite_CastleCrippleSpeed || opt.id == UpgradeId.Roguelite_CastleCrippleDuration) &&
                    (player == null || !player.hasRogueliteCastleCripple))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_CastleLaserDamage || opt.id == UpgradeId.Roguelite_CastleLaserSpeed || opt.id == UpgradeId.Roguelite_CastleLaserChain) &&
                    (player == null || !player.hasRogueliteCastleLaser))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_CastleBombDamage || opt.id == UpgradeId.Roguelite_CastleBombSpeed || opt.id == UpgradeId.Roguelite_CastleBombAoe) &&
                    (player == null || !player.hasRogueliteCastleBomb))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_SecondaryDamage || opt.id == UpgradeId.Roguelite_SecondaryChain) &&
                    (player == null || !player.hasRogueliteSecondaryAttack))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_LesserEffect || opt.id == UpgradeId.Roguelite_LesserAmount || opt.id == UpgradeId.Roguelite_LesserChain) &&
                    (player == null || !player.hasRogueliteAutoAttack))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_ImmolateDamage || opt.id == UpgradeId.Roguelite_ImmolateFrequency || opt.id == UpgradeId.Roguelite_ImmolateAoe) &&
                    (player == null || !player.hasImmolate))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_BarricadeDamage || opt.id == UpgradeId.Roguelite_BarricadeHp || opt.id == UpgradeId.Roguelite_BarricadeSpeed) &&
                    (player == null || !player.hasBarricade))
                    continue;
                if (opt.id == UpgradeId.Roguelite_Barricade && player != null && player.hasBarricade)
                    continue;
                if (opt.id == UpgradeId.Roguelite_Immolate && player != null && player.hasImmolate)
                    continue;
                if (opt.id == UpgradeId.Roguelite_LesserAttack && player != null && player.hasRogueliteAutoAttack)
                    continue;
                if (opt.id == UpgradeId.Roguelite_TreeGate && player != null && player.hasTreeGate)
                    continue;
                if ((opt.id == UpgradeId.Roguelite_TreeAmount || opt.id == UpgradeId.Roguelite_TreeDamage) &&
                    (player == null || !player.hasTreeGate))
                    continue;
                if (opt.id == UpgradeId.Roguelite_SpellCooldown && player != null && player.SpellCooldown <= 3f)
                    continue;  // max at 3 seconds
                if (opt.id == UpgradeId.Roguelite_ResourceOnAttack && player != null && player.ReachedMaxResourceBonus())
                    continue;
                if ((opt.id == UpgradeId.Roguelite_PetDamage || opt.id == UpgradeId.Roguelite_PetAmount || opt.id == UpgradeId.Roguelite_PetSpeed) &&
                    (player == null || player.RoguelitePetGobboCount == 0))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_SpellDuration) &&
                    (player == null || !player.HasDurationSpell()))
                    continue;
                if ((opt.id == UpgradeId.Roguelite_SpellAoe) &&
                    (player == null || !player.HasAoeSpell()))
                    continue;
                // Cap Duration and AoE upgrades at 5 levels
                if ((opt.id == UpgradeId.Roguelite_SpellDuration || opt.id == UpgradeId.Roguelite_SpellAoe) &&
                    player != null && currentLevelCount >= 5)
                    continue;

                // Marks options whose next pick is their last, so the draft UI can show them as
                // maxed.
                opt.isMaxLevel = IsRogueliteUpgradeAtMaxLevel(opt.id);
                validOptions.Add(opt);
            }

            List<UpgradeOption> choices = new List<UpgradeOption>();
            // First drafts draw only from gates. Later pools are capped at two gates among the
            // picks.
            List<UpgradeOption> choicePool = isFirstRogueliteDraft ? validOptions.FindAll(option => IsRogueliteGate(option.id)) : validOptions;
            int selectedGateCount = 0;

            // Draws without replacement until 4 choices exist or the pool runs out.
            while (choices.Count < 4 && choicePool.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, choicePool.Count);
                UpgradeOption choice = choicePool[index];

                bool isGate = IsRogueliteGate(choice.id);
                if (!isFirstRogueliteDraft && isGate && selectedGateCount >= 2)
                {
                    choicePool.RemoveAt(index);
                    continue;
                }

                choices.Add(choice);
                choicePool.RemoveAt(index);

                if (isGate)
                    selectedGateCount++;
            }

            System.Action<UpgradeOption> onChosen = (UpgradeOption chosenUpgrade) =>
            {
                ApplySelectedGameSpeed();
                // In the first draft, a chosen option with id None is the skip button and uses one
                // of the remaining skips.
                if (isFirstRogueliteDraft && chosenUpgrade != null && chosenUpgrade.id == UpgradeId.None)
                {
                    newSystemSkipsLeft = Mathf.Max(0, newSystemSkipsLeft - 1);
                }
                else if (player != null && chosenUpgrade != null)
                {
                    player.ApplyUpgrade(chosenUpgrade);
                }

                StartLevel(completedLevel + 1);
            };

            if (isFirstRogueliteDraft)
                upgradeUI.ShowSystemChoices(completedLevel, choices, onChosen, newSystemSkipsLeft);
            else
                upgradeUI.ShowChoices(completedLevel, choices, onChosen);
        }

    private static bool IsTowerGate(UpgradeId upgradeId)
    {
        return upgradeId == UpgradeId.Roguelite_CastleAttack ||
               upgradeId == UpgradeId.Roguelite_CastleCripple ||
               upgradeId == UpgradeId.Roguelite_CastleLaser ||
               upgradeId == UpgradeId.Roguelite_CastleBomb;
    }

    /// <summary>
    /// Gates are the one-time unlocks that enable follow-up upgrades: the secondary and lesser
    /// attacks, the four castle tower attacks, trees, pets, immolate and barricade.
    /// </summary>
    private static bool IsRogueliteGate(UpgradeId upgradeId)
    {
        return upgradeId == UpgradeId.Roguelite_SecondaryAttack ||
               upgradeId == UpgradeId.Roguelite_LesserAttack ||
               IsTowerGate(upgradeId) ||
               upgradeId == UpgradeId.Roguelite_TreeGate ||
               upgradeId == UpgradeId.Roguelite_PetCount ||
               upgradeId == UpgradeId.Roguelite_Immolate ||
               upgradeId == UpgradeId.Roguelite_Barricade;
    }

    /// <summary>
    /// Pauses the game and offers up to three mutators: one from the amount group, one random from
    /// whatever remains, and one from the group holding the HP and boss-amount mutators, shown in
    /// that order. The pick raises its counter, which BuildSpawnQueueForLevel applies to later
    /// waves.
    /// </summary>
    private void OfferMutatorChoices(int completedLevel)
    {
        if (upgradeUI == null) upgradeUI = FindFirstObjectByType<UpgradeUI>(FindObjectsInactive.Include);

        if (upgradeUI == null)
        {
            ApplySelectedGameSpeed();
            StartLevel(completedLevel + 1);
            return;
        }

        Time.timeScale = 0f;

        // A new list is made so removing picks here does not change the list the database
        // returned.
        List<UpgradeOption> options = new List<UpgradeOption>(UpgradeDatabase.GetMutatorOptions());

        // Set mutator levels for display
        foreach (var opt in options)
        {
            if (player != null)
            {
                int currentLevelCount = 0;
                foreach (var applied in player.AppliedUpgrades)
                {
                    if (applied.id == opt.id) currentLevelCount++;
                }
                opt.level = currentLevelCount + 1;
            }
        }

        // Separate mutators by type for balancing
        List<UpgradeOption> amountMutators = new List<UpgradeOption>();
        List<UpgradeOption> hpMutators = new List<UpgradeOption>();

        foreach (var opt in options)
        {
            if (opt.id == UpgradeId.Mutator_MoreGobbos || opt.id == UpgradeId.Mutator_FastSlowGobboAmount || opt.id == UpgradeId.Mutator_ExtraBoss)
            {
                amountMutators.Add(opt);
            }
            else if (opt.id == UpgradeId.Mutator_NormalGobboHp || opt.id == UpgradeId.Mutator_FastSlowGobboHp || opt.id == UpgradeId.Mutator_BossAmount)
            {
                hpMutators.Add(opt);
            }
        }

        UpgradeOption selectedAmount = null;
        if (amountMutators.Count > 0)
        {
            int idx = UnityEngine.Random.Range(0, amountMutators.Count);
            selectedAmount = amountMutators[idx];
            options.Remove(selectedAmount);
        }

        UpgradeOption selectedHp = null;
        if (hpMutators.Count > 0)
        {
            int idx = UnityEngine.Random.Range(0, hpMutators.Count);
            selectedHp = hpMutators[idx];
            options.Remove(selectedHp);
        }

        UpgradeOption selectedThird = null;
        if (options.Count > 0)
        {
            int idx = UnityEngine.Random.Range(0, options.Count);
            selectedThird = options[idx];
        }

        List<UpgradeOption> choices = new List<UpgradeOption>();
        if (selectedAmount != null) choices.Add(selectedAmount);
        if (selectedThird != null) choices.Add(selectedThird);
        if (selectedHp != null) choices.Add(selectedHp);

        upgradeUI.ShowChoices(completedLevel, choices, (UpgradeOption chosenMutator) =>
        {
            ApplySelectedGameSpeed();
            if (chosenMutator != null)
            {
                if (player != null)
                {
                    player.ApplyUpgrade(chosenMutator);
                }

                if (chosenMutator.id == UpgradeId.Mutator_MoreGobbos) mutatorMoreGobbos++;
                else if (chosenMutator.id == UpgradeId.Mutator_FastSlowGobboAmount) mutatorFastSlowAmount++;
                else if (chosenMutator.id == UpgradeId.Mutator_ExtraBoss) mutatorExtraBoss++;
                else if (chosenMutator.id == UpgradeId.Mutator_BossAmount) mutatorBossAmount++;
                else if (chosenMutator.id == UpgradeId.Mutator_NormalGobboHp) mutatorNormalGobboHp++;
                else if (chosenMutator.id == UpgradeId.Mutator_FastSlowGobboHp) mutatorFastSlowHp++;
            }

            StartLevel(completedLevel + 1);
        });
    }

    /// <summary>
    /// Pauses for an item draft of up to 4 random items. Items held at level 2 are excluded, and a
    /// level 1 item is excluded once any level 2 item is held. The callback applies the pick and
    /// saves, then either clears the final reward, opens a relic draft, or starts the next level.
    /// It starts the next level only when no level is running, since loot gobbo drafts open
    /// mid-level.
    /// </summary>
    private void OfferItemChoices(int completedLevel, bool offerRelicAfter = false, bool isStartingChoice = false, bool isFinalReward = false)
    {
        // Insane runs above level 100 get no item, only the level advance when it is still due.
        if (IsInsaneMode && completedLevel > 100)
        {
            ApplySelectedGameSpeed();
            if (completedLevel >= currentLevel)
                StartLevel(completedLevel + 1);
            return;
        }

        if (upgradeUI == null) upgradeUI = FindFirstObjectByType<UpgradeUI>(FindObjectsInactive.Include);

        if (upgradeUI == null)
        {
            ApplySelectedGameSpeed();
            if (isFinalReward)
                finalInsaneLootGobboRewardPending = false;
            if (!isFinalReward && completedLevel >= currentLevel)
                StartLevel(completedLevel + 1);
            SaveOngoingRun();
            return;
        }

        Time.timeScale = 0f;

        string spec = (selectionData != null && selectionData.HasSelection) ? selectionData.SelectedSpec : "Axe";
        UpgradeId spellId = player != null ? player.ChosenSpellId : UpgradeId.None;
        List<UpgradeOption> itemPool = UpgradeDatabase.GetItemOptions(spec, spellId);

        // Castle, Immolate and Barricade items need their unlocked gate, legendary items need the matching spec,
        // and Twinspell/Spellthief are left out at the starting choice
        List<UpgradeOption> validItems = new List<UpgradeOption>();
        foreach (var item in itemPool)
        {
            if (item.id == UpgradeId.Item_Castle && (isStartingChoice || player == null || !player.hasRogueliteCastleAttack))
                continue;
            if (item.id == UpgradeId.Item_CastleCripple && (isStartingChoice || player == null || !player.hasRogueliteCastleCripple))
                continue;
            if (item.id == UpgradeId.Item_CastleLaser && (isStartingChoice || player == null || !player.hasRogueliteCastleLaser))
                continue;
            if (item.id == UpgradeId.Item_CastleBomb && (isStartingChoice || player == null || !player.hasRogueliteCastleBomb))
                continue;
            if (item.id == UpgradeId.Item_Immolate && (isStartingChoice || player == null || !player.hasImmolate))
                continue;
            if (item.id == UpgradeId.Item_Barricade && (isStartingChoice || player == null || !player.hasBarricade))
                continue;
            if (isStartingChoice && (item.id == UpgradeId.Item_Twinspell || item.id == UpgradeId.Item_Spellthief))
                continue;
            if (UpgradeDatabase.IsLegendaryItem(item.id) && (isStartingChoice || selectionData == null || !UpgradeDatabase.IsLegendaryItemForSpec(item.id, selectionData.SelectedSpec)))
                continue;

            int heldLevel = player != null ? player.GetHeldItemLevel(item.id) : 0;
            if (heldLevel >= 2) continue;
            // The player is non-null here, because heldLevel is 1 only when it came from the
            // player.
            if (heldLevel == 1 && player.HasLevel2Item) continue;

            item.level = heldLevel + 1;
            validItems.Add(item);
        }

        List<UpgradeOption> choices = new List<UpgradeOption>();
        for (int i = 0; i < 4 && validItems.Count > 0; i++)
        {
            int index = UnityEngine.Random.Range(0, validItems.Count);
            UpgradeOption choice = validItems[index];
            validItems.RemoveAt(index);
            choices.Add(choice);
        }


        // Tells the UI both item slots are full, so it can ask which one to replace. ReplaceSlot
        // is read back when applying.
        bool hasTwoItems = player != null && player.HasHeldItem && player.HasHeldItem2;

        upgradeUI.ShowItemChoices(completedLevel, choices, (UpgradeOption chosenItem) =>
        {
            ApplySelectedGameSpeed();
            if (player != null && chosenItem != null && chosenItem.category == UpgradeCategory.Item && chosenItem.id != UpgradeId.None)
            {
                player.ApplyHeldItem(chosenItem, upgradeUI.ReplaceSlot);
            }

            SaveOngoingRun();

            if (isFinalReward)
            {
                finalInsaneLootGobboRewardPending = false;
                SaveOngoingRun();
            }
            else if (offerRelicAfter)
            {
                OfferRelicChoices(completedLevel);
            }
            else if (!isStartingChoice && completedLevel >= currentLevel && !isLevelInProgress)
            {
                StartLevel(completedLevel + 1);
            }
        }, hasTwoItems);
    }

    /// <summary>
    /// Pauses for a two-option relic draft. Ember, Snowball and Barricade are never offered, and
    /// the castle attack modifiers need at least one offensive relic first. Either choice can be
    /// null when fewer than two relics qualify.
    /// </summary>
    private void OfferRelicChoices(int completedLevel)
    {
        if (upgradeUI == null) upgradeUI = FindFirstObjectByType<UpgradeUI>(FindObjectsInactive.Include);

        if (upgradeUI == null)
        {
            ApplySelectedGameSpeed();
            StartLevel(completedLevel + 1);
            return;
        }

        Time.timeScale = 0f;

        List<UpgradeOption> allRelics = new List<UpgradeOption>();

        bool hasOnePickedOffensive = GetCastleRelicLevel(UpgradeId.Relic_Ember) > 0 ||
            GetCastleRelicLevel(UpgradeId.Relic_Snowball) > 0 ||
            GetCastleRelicLevel(UpgradeId.Relic_Arrow) > 0 ||
            GetCastleRelicLevel(UpgradeId.Relic_Icicle) > 0 ||
            GetCastleRelicLevel(UpgradeId.Relic_Axe) > 0 ||
            GetCastleRelicLevel(UpgradeId.Relic_Shuriken) > 0 ||
            GetCastleRelicLevel(UpgradeId.Relic_Firebolt) > 0;

        foreach (var opt in UpgradeDatabase.GetRelicOptions())
        {
            if (opt.id == UpgradeId.Relic_Ember || opt.id == UpgradeId.Relic_Snowball || opt.id == UpgradeId.Relic_Barricade)
            {
                continue;
            }
            if (!hasOnePickedOffensive &&
                (opt.id == UpgradeId.Relic_CastleAttackDamage || opt.id == UpgradeId.Relic_CastleAttackChain || opt.id == UpgradeId.Relic_CastleAttackStream))
            {
                continue;
            }

            int relicLevel = GetCastleRelicLevel(opt.id);
            opt.level = relicLevel + 1;
            allRelics.Add(opt);
        }

        List<UpgradeOption> choices = new List<UpgradeOption>();
        choices.Add(TakeRandomRelicChoice(allRelics));
        choices.Add(TakeRandomRelicChoice(allRelics));

        upgradeUI.ShowRelicChoices(completedLevel, choices, (UpgradeOption chosenRelic) =>
        {
            ApplySelectedGameSpeed();
            if (chosenRelic != null && chosenRelic.id != UpgradeId.None)
            {
                ApplyCastleRelic(chosenRelic);
            }

            StartLevel(completedLevel + 1);
        });
    }

    private static bool IsCastleOffensiveRelic(UpgradeId relicId)
    {
        return relicId == UpgradeId.Relic_Ember ||
               relicId == UpgradeId.Relic_Snowball ||
               relicId == UpgradeId.Relic_Arrow ||
               relicId == UpgradeId.Relic_Icicle ||
               relicId == UpgradeId.Relic_Axe ||
               relicId == UpgradeId.Relic_Shuriken ||
               relicId == UpgradeId.Relic_Firebolt;
    }

    private static bool IsCastleDefensiveRelic(UpgradeId relicId)
    {
        return relicId == UpgradeId.Relic_CastleRegen ||
               relicId == UpgradeId.Relic_CastleMaxHealth ||
               relicId == UpgradeId.Relic_FreezeCripple ||
               relicId == UpgradeId.Relic_Tree ||
               relicId == UpgradeId.Relic_CastleAttackDamage ||
               relicId == UpgradeId.Relic_CastleAttackStream ||
               relicId == UpgradeId.Relic_CastleAttackChain;
    }

    /// <summary>
    /// Removes the drawn option from the pool, so two calls in a row never return the same relic.
    /// It returns null for an empty or null pool.
    /// </summary>
    private static UpgradeOption TakeRandomRelicChoice(List<UpgradeOption> pool)
    {
        if (pool == null || pool.Count == 0)
            return null;

        int index = UnityEngine.Random.Range(0, pool.Count);
        UpgradeOption choice = pool[index];
        pool.RemoveAt(index);
        return choice;
    }

    public int GetCastleRelicLevel(UpgradeId relicId)
    {
        if (!castleRelicLevels.TryGetValue(relicId, out int level))
            return 0;

        return level;
    }

    /// <summary>
    /// Raises the relic by one level. Max health relics add 5 maximum health per level gained, and
    /// the barricade relic creates or refills the barricade at once.
    /// </summary>
    private void ApplyCastleRelic(UpgradeOption relic)
    {
        if (relic == null || relic.category != UpgradeCategory.Relic)
            return;

        int previousLevel = GetCastleRelicLevel(relic.id);
        int newLevel = previousLevel + 1;
        castleRelicLevels[relic.id] = newLevel;

        if (relic.id == UpgradeId.Relic_CastleMaxHealth && newLevel > previousLevel)
        {
            int levelsGained = newLevel - previousLevel;
            int hpPerLevel = 5;
            AddMaxHealth(levelsGained * hpPerLevel);
        }

        if (relic.id == UpgradeId.Relic_Barricade)
        {
            Debug.Log($"[Relic] Barricade applied. Previous Level: {previousLevel}, New Level: {newLevel}");
            SpawnBarricade();
        }
    }

    /// <summary>
    /// Packs one decimal digit per relic, first relic in the ones place. For example, Arsenal 1,
    /// Barricade 2 and the rest 0 give 1 + 2·10 = 21.
    /// </summary>
    private int PackCastleRelicLevels(UpgradeId[] relicIds)
    {
        int packed = 0;
        int multiplier = 1;
        foreach (UpgradeId relicId in relicIds)
        {
            packed += GetCastleRelicLevel(relicId) * multiplier;
            multiplier *= 10;
        }
        return packed;
    }

    /// <summary>
    /// One level per CastleRelicIds entry, comma-separated in array order.
    /// RestorePackedCastleRelicLevels reads the same order.
    /// </summary>
    private string PackCastleRelicLevelsV3()
    {
        string[] levels = new string[CastleRelicIds.Length];
        for (int i = 0; i < CastleRelicIds.Length; i++)
            levels[i] = GetCastleRelicLevel(CastleRelicIds[i]).ToString();

        return string.Join(",", levels);
    }

    /// <summary>
    /// Skips unparseable and zero entries. Entries past the known relic list are ignored, and
    /// missing trailing entries leave those relics unset.
    /// </summary>
    private void RestorePackedCastleRelicLevels(string packedLevels)
    {
        string[] levels = packedLevels.Split(',');
        for (int i = 0; i < CastleRelicIds.Length && i < levels.Length; i++)
        {
            if (int.TryParse(levels[i], out int level) && level > 0)
                castleRelicLevels[CastleRelicIds[i]] = level;
        }
    }

    /// <summary>
    /// Splits the frame's time across relic shot events, so large steps fire every shot that is
    /// due. Each cycle of CastleOffensiveRelicCooldown seconds fires its queued shots at equal
    /// spacing from the cycle start, then waits out the rest of the cycle. For example, with a 1 s
    /// cycle and three shots they fire at 0, 0.333 and 0.667 s, and a new cycle begins at 1 s.
    /// </summary>
    private void UpdateCastleRelics(float dt)
    {
        UpdateCastleAttackMarkers();

        if (isGameOver || !isLevelInProgress)
            return;

        UpdateCastleGateAttacks(dt);

        float remainingTime = dt;
        while (remainingTime > 0f)
        {
            if (castleShotQueue.Count > 0)
            {
                // Time to the next shot in the current cycle. Right after a cycle begins this is
                // 0, because BeginCastleRelicCycle primes the shot timer to a full interval.
                float timeUntilNextShot = Mathf.Max(0f, castleShotInterval - castleShotTimer);
                if (remainingTime < timeUntilNextShot)
                {
                    castleRelicTimer += remainingTime;
                    castleShotTimer += remainingTime;
                    break;
                }

                castleRelicTimer += timeUntilNextShot;
                castleShotTimer = 0f;
                remainingTime -= timeUntilNextShot;
                FireNextCastleShot();
            }
            else
            {
                float timeUntilBracketComplete = Mathf.Max(0f, CastleOffensiveRelicCooldown - castleRelicTimer);
                if (remainingTime < timeUntilBracketComplete)
                {
                    castleRelicTimer += remainingTime;
                    break;
                }

                remainingTime -= timeUntilBracketComplete;
                castleRelicTimer = 0f;
                castleShotTimer = 0f;
                BeginCastleRelicCycle();
            }
        }
    }

    /// <summary>
    /// Shows a coloured marker on the wall for each unlocked tower attack. The arrow marker also
    /// shows for a queued arrow secondary attack or an Arrow relic.
    /// </summary>
    private void UpdateCastleAttackMarkers()
    {
        if (player == null || player.circle == null)
            return;

        bool hasArrowMarker = player.hasRogueliteCastleAttack || castleSecondaryAttacks.Contains(CastleProjectileType.Arrow) || GetCastleRelicLevel(UpgradeId.Relic_Arrow) > 0;
        UpdateCastleAttackMarker(CastleWallAttackPoint.Arrow, hasArrowMarker, new Color(1f, 0.85f, 0.2f, 0.9f));
        UpdateCastleAttackMarker(CastleWallAttackPoint.Cripple, player.hasRogueliteCastleCripple, new Color(0.35f, 0.8f, 1f, 0.9f));
        UpdateCastleAttackMarker(CastleWallAttackPoint.Laser, player.hasRogueliteCastleLaser, new Color(0.65f, 0.95f, 1f, 0.9f));
        UpdateCastleAttackMarker(CastleWallAttackPoint.Bomb, player.hasRogueliteCastleBomb, new Color(1f, 0.4f, 0.15f, 0.9f));
    }

    /// <summary>
    /// Creates the marker lazily on first unlock, parented to this object and cached by attack
    /// index. It hides the marker while locked and re-places it on every call.
    /// </summary>
    private void UpdateCastleAttackMarker(CastleWallAttackPoint attackPoint, bool unlocked, Color color)
    {
        int attackIndex = (int)attackPoint;
        SpriteRenderer marker = castleAttackMarkers[attackIndex];
        if (!unlocked)
        {
            if (marker != null && marker.gameObject.activeSelf)
                marker.gameObject.SetActive(false);
            return;
        }

        if (marker == null)
        {
            GameObject markerObj = new GameObject($"Castle{attackPoint}AttackMarker");
            markerObj.transform.SetParent(transform, false);
            marker = markerObj.AddComponent<SpriteRenderer>();
            marker.sprite = player.circle;
            marker.color = color;
            marker.sortingOrder = 18;
            markerObj.transform.localScale = Vector3.one * 0.65f;
            castleAttackMarkers[attackIndex] = marker;
        }

        marker.transform.position = GetCastleWallAttackOrigin(attackPoint);
        if (!marker.gameObject.activeSelf)
            marker.gameObject.SetActive(true);
    }

    /// <summary>
    /// Each unlocked tower gate keeps its own timer, so the four attacks fire independently of each
    /// other and of the relic cycle.
    /// </summary>
    private void UpdateCastleGateAttacks(float dt)
    {
        if (player == null)
            return;

        if (player.hasRogueliteCastleCripple)
            UpdateCastleGateTimer(ref castleCrippleTimer, dt, player.rogueliteCastleCrippleSpeed, FireCastleCripple);

        if (player.hasRogueliteCastleLaser)
            UpdateCastleGateTimer(ref castleLaserTimer, dt, player.rogueliteCastleLaserSpeed, FireCastleLaser);

        if (player.hasRogueliteCastleBomb)
            UpdateCastleGateTimer(ref castleBombTimer, dt, player.rogueliteCastleBombSpeed, FireCastleBomb);

        if (player.hasRogueliteCastleAttack)
            UpdateCastleGateTimer(ref castleArrowTimer, dt, player.rogueliteCastleArrowSpeed, FireCastleArrow);
    }

    /// <summary>
    /// The interval shrinks by 30% of the base per speed upgrade. For example, a 1 s cooldown with
    /// 2 upgrades gives 1/1.6 = 0.625 s. Leftover time stays in the timer, and a long frame can
    /// fire several attacks. The ref parameter lets one helper advance whichever timer field is
    /// passed.
    /// </summary>
    private void UpdateCastleGateTimer(ref float timer, float dt, int speedUpgrades, System.Action attack)
    {
        float speedMultiplier = 1f + (speedUpgrades * 0.3f);
        float interval = CastleOffensiveRelicCooldown / speedMultiplier;
        timer += dt;
        while (timer >= interval)
        {
            timer -= interval;
            attack();
        }
    }

    /// <summary>
    /// One shot, plus one more per level of the matching held item.
    /// </summary>
    private int GetCastleGateShotCount(UpgradeId itemId)
    {
        return 1 + (player != null ? player.GetHeldItemLevel(itemId) : 0);
    }

    private int GetCastleArrowItemChain()
    {
        return player != null ? player.GetHeldItemLevel(UpgradeId.Item_Castle) : 0;
    }

    /// <summary>
    /// Shots beyond the first deal half damage, floored. For example, 3 damage gives shots of 3 and
    /// 1. The burst stops at the first shot that finds no target.
    /// </summary>
    private void FireCastleCripple()
    {
        if (player == null)
            return;

        int shotCount = GetCastleGateShotCount(UpgradeId.Item_CastleCripple);
        int damage = 1 + player.rogueliteCastleCrippleDamage;
        float crippleDuration = 1f + player.rogueliteCastleCrippleDuration;
        Vector3 attackOrigin = GetCastleWallAttackOrigin(CastleWallAttackPoint.Cripple);

        for (int shotIndex = 0; shotIndex < shotCount; shotIndex++)
        {
            float shotDamageScale = shotIndex == 0 ? 1f : 0.5f;
            int shotDamage = Mathf.FloorToInt(damage * shotDamageScale);

            Enemy target = FindRandomCastleTarget(attackOrigin);
            if (target == null)
                return;

            SpawnCastleGateProjectile(attackOrigin, target.transform.position, target, player.snowball, shotDamage, false, 0f, crippleDuration);
        }
    }

    /// <summary>
    /// Tower attack points sit on this wall line, spaced 4 units downward from y 6 in enum order:
    /// Laser at 6, Arrow at 2, Bomb at -2, Cripple at -6.
    /// </summary>
    private const float CastleWallX = -16.8f;
    private const float CastleWallAttackTopY = 6f;
    private const float CastleWallAttackSpacing = 4f;
    private const float CastleTowerAttackRange = 33f;

    /// <summary>
    /// The enum order sets both each point's height and its slot in castleAttackMarkers.
    /// </summary>
    private enum CastleWallAttackPoint
    {
        Laser,
        Arrow,
        Bomb,
        Cripple
    }

    /// <summary>
    /// Damage is 2 plus 2 per upgrade, and extra shots deal half. The first beam targets the enemy
    /// closest to the castle front within range, and later beams pick targets as
    /// FindRandomCastleTarget does. Each beam then chains to the nearest enemy within 10 units that
    /// is not in the hit set, up to chainCount hops.
    /// </summary>
    private void FireCastleLaser()
    {
        if (player == null)
            return;

        int shotCount = GetCastleGateShotCount(UpgradeId.Item_CastleLaser);
        int damage = (2 + 2 * player.rogueliteCastleLaserDamage);
        int chainCount = player.rogueliteCastleLaserChain;
        Vector3 attackOrigin = GetCastleWallAttackOrigin(CastleWallAttackPoint.Laser);
        for (int shotIndex = 0; shotIndex < shotCount; shotIndex++)
        {
            float shotDamageScale = shotIndex == 0 ? 1f : 0.5f;
            int shotDamage = Mathf.FloorToInt(damage * shotDamageScale);

            Enemy target = shotIndex == 0
                ? FindClosestTarget(CastleTowerAttackRange, new Vector3(-17f, 0f, 0f))
                : FindRandomCastleTarget(attackOrigin);
            if (target == null)
                return;

            // The hit set is cleared per beam, so one beam's chain may strike enemies that an
            // earlier beam already hit.
            castleLaserHitEnemies.Clear();
            CastleGateProjectile.ShowLaser(attackOrigin, target.transform.position);
            CastleGateProjectile.ApplyLaserHit(target, target.transform.position, shotDamage, castleLaserHitEnemies);

            int chainsDone = 0;
            while (target != null && chainsDone < chainCount)
            {
                Vector3 previousPosition = target.transform.position;
                Enemy nextTarget = FindNearestCastleTarget(previousPosition, castleLaserHitEnemies);
                if (nextTarget == null)
                    break;

                Vector3 segmentOrigin = previousPosition;
                Vector3 segmentTarget = nextTarget.transform.position;
                CastleGateProjectile.ShowLaser(segmentOrigin, segmentTarget);
                CastleGateProjectile.ApplyLaserHit(nextTarget, segmentTarget, shotDamage, castleLaserHitEnemies);
                target = nextTarget;
                chainsDone++;
            }
        }
    }

    /// <summary>
    /// The blast radius grows by 0.5 per AoE upgrade. For example, 3 upgrades give 2.5 + 1.5 = 4.
    /// Extra shots deal half damage, like the other gates.
    /// </summary>
    private void FireCastleBomb()
    {
        if (player == null)
            return;

        int shotCount = GetCastleGateShotCount(UpgradeId.Item_CastleBomb);
        int damage = 1 + player.rogueliteCastleBombDamage;
        float damageRadius = 2.5f + 0.5f * player.rogueliteCastleBombAoe;
        Vector3 attackOrigin = GetCastleWallAttackOrigin(CastleWallAttackPoint.Bomb);

        for (int shotIndex = 0; shotIndex < shotCount; shotIndex++)
        {
            float shotDamageScale = shotIndex == 0 ? 1f : 0.5f;
            int shotDamage = Mathf.FloorToInt(damage * shotDamageScale);

            Enemy target = FindRandomCastleTarget(attackOrigin);
            if (target == null)
                return;

            SpawnCastleGateProjectile(attackOrigin, target.transform.position, target, player.bombSprite, shotDamage, true, damageRadius, 0f);
        }
    }

    /// <summary>
    /// Builds a gate projectile at runtime. A bomb uses a base size of 1.5 and a cripple shot 0.75,
    /// and the sprite is scaled so its larger side spans that many world units. For example, a
    /// sprite 2 units wide with base 1.5 gets scale 0.75. A missing sprite falls back to a plain
    /// white sprite.
    /// </summary>
    private void SpawnCastleGateProjectile(Vector3 origin, Vector3 targetPosition, Enemy target, Sprite sprite, int damage, bool isBomb, float damageRadius, float crippleDuration)
    {
        GameObject projObj = new GameObject(isBomb ? "CastleBombGateProjectile" : "CastleCrippleGateProjectile");
        projObj.transform.position = origin;
        float projectileBaseScale = isBomb ? 1.5f : 0.75f;
        projObj.transform.localScale = Vector3.one * projectileBaseScale;
        SpriteRenderer spriteRenderer = projObj.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = sprite != null ? sprite : CreateRuntimeSprite();
        if (sprite != null)
        {
            Vector3 sourceSize = sprite.bounds.size;
            float sourceLargestSize = Mathf.Max(sourceSize.x, sourceSize.y);
            if (sourceLargestSize > 0f)
                projObj.transform.localScale = Vector3.one * (projectileBaseScale / sourceLargestSize);
        }
        spriteRenderer.sortingOrder = 19;

        CastleGateProjectile projectile = projObj.AddComponent<CastleGateProjectile>();
        projectile.Setup(targetPosition, target, damage, isBomb, damageRadius, crippleDuration, player.circle);
    }

    private Vector3 GetCastleDoorOrigin()
    {
        return new Vector3(CastleWallX, 0f, 0f);
    }

    /// <summary>
    /// Height is the top point minus 4 per enum index, so Laser (0) is at 6 and Cripple (3) at -6.
    /// </summary>
    private Vector3 GetCastleWallAttackOrigin(CastleWallAttackPoint attackPoint)
    {
        float attackY = CastleWallAttackTopY - ((int)attackPoint) * CastleWallAttackSpacing;
        return new Vector3(CastleWallX, attackY, 0f);
    }

    /// <summary>
    /// Finds the nearest living, active enemy within 10 units, in 2D, whose instance ID is not
    /// excluded. It returns null when none qualify.
    /// </summary>
    private Enemy FindNearestCastleTarget(Vector3 position, HashSet<int> excludedEnemies)
    {
        var enemies = EnemyRegistry.ActiveEnemies;
        Enemy nearestEnemy = null;
        float nearestDistance = 10f;

        foreach (Enemy enemy in enemies)
        {
            if (enemy == null) continue;
            if (!enemy.gameObject.activeInHierarchy) continue;
            if (enemy.IsDead || enemy.CurrentHealth <= 0) continue;

            int enemyId = enemy.GetInstanceID();
            if (excludedEnemies.Contains(enemyId)) continue;

            float distance = Vector2.Distance(position, enemy.transform.position);
            if (distance < nearestDistance)
            {
                nearestEnemy = enemy;
                nearestDistance = distance;
            }
        }

        return nearestEnemy;
    }

    /// <summary>
    /// Starts a relic cycle. Shots are spaced evenly over the cycle, and the timer is primed so the
    /// first shot fires immediately. An empty queue leaves the interval at 0 and waits for the next
    /// cycle.
    /// </summary>
    private void BeginCastleRelicCycle()
    {
        BuildCastleShotQueue();
        if (castleShotQueue.Count == 0)
        {
            castleShotInterval = 0f;
            return;
        }

        castleShotInterval = CastleOffensiveRelicCooldown / castleShotQueue.Count;
        castleShotTimer = castleShotInterval;
    }

    /// <summary>
    /// Queues one shot per relic level in a fixed type order, then one per secondary attack. The
    /// parallel boolean queue marks which shots are secondary attacks, and FireNextCastleShot
    /// dequeues both together.
    /// </summary>
    private void BuildCastleShotQueue()
    {
        castleShotQueue.Clear();
        castleShotIsArsenal.Clear();
        EnqueueCastleRelicShots(UpgradeId.Relic_Ember, CastleProjectileType.Ember);
        EnqueueCastleRelicShots(UpgradeId.Relic_Snowball, CastleProjectileType.Snowball);
        EnqueueCastleRelicShots(UpgradeId.Relic_Arrow, CastleProjectileType.Arrow);
        EnqueueCastleRelicShots(UpgradeId.Relic_Icicle, CastleProjectileType.Icicle);
        EnqueueCastleRelicShots(UpgradeId.Relic_Axe, CastleProjectileType.Axe);
        EnqueueCastleRelicShots(UpgradeId.Relic_Shuriken, CastleProjectileType.Shuriken);
        EnqueueCastleRelicShots(UpgradeId.Relic_Firebolt, CastleProjectileType.Firebolt);

        foreach (CastleProjectileType attackType in castleSecondaryAttacks)
        {
            castleShotQueue.Enqueue(attackType);
            castleShotIsArsenal.Enqueue(true);
        }
    }

    private void EnqueueCastleRelicShots(UpgradeId relicId, CastleProjectileType type)
    {
        int shots = GetCastleRelicLevel(relicId);
        for (int i = 0; i < shots; i++)
        {
            castleShotQueue.Enqueue(type);
            castleShotIsArsenal.Enqueue(false);
        }
    }

    /// <summary>
    /// Each queued shot fires 1 + stream bonus projectiles. Arrows leave from the arrow point and
    /// other types from the door. Chains come from the relic and the roguelite upgrade, and arrows
    /// from secondary attacks add the castle item's level on top.
    /// </summary>
    private void FireNextCastleShot()
    {
        if (castleShotQueue.Count == 0)
            return;

        int shotCount = 1 + GetCastleRelicLevel(UpgradeId.Relic_CastleAttackStream) +
                        (player != null ? player.rogueliteCastleStream : 0);

        CastleProjectileType attackType = castleShotQueue.Dequeue();
        bool isArsenalShot = castleShotIsArsenal.Count > 0 && castleShotIsArsenal.Dequeue();
        Vector3 attackOrigin = attackType == CastleProjectileType.Arrow
            ? GetCastleWallAttackOrigin(CastleWallAttackPoint.Arrow)
            : GetCastleDoorOrigin();
        int chainCount = GetCastleRelicLevel(UpgradeId.Relic_CastleAttackChain) +
                         (player != null ? player.rogueliteCastleChain : 0) +
                         (attackType == CastleProjectileType.Arrow && isArsenalShot ? GetCastleArrowItemChain() : 0);

        for (int i = 0; i < shotCount; i++)
            FireCastleProjectile(attackType, attackOrigin, chainCount);
    }

    /// <summary>
    /// Spawns one inside tree per Tree relic level, when a tree spawner exists.
    /// </summary>
    private void SpawnCastleRelicTrees()
    {
        int treeCount = GetCastleRelicLevel(UpgradeId.Relic_Tree);
        if (treeCount <= 0 || treespawner.Instance == null)
            return;

        for (int i = 0; i < treeCount; i++)
            treespawner.Instance.SpawnRandomInsideTree();
    }

    /// <summary>
    /// The tower gate arrow uses the same stream and chain bonuses as relic shots, but never the
    /// item chain bonus.
    /// </summary>
    private void FireCastleArrow()
    {
        if (player == null)
            return;

        int shotCount = 1 + GetCastleRelicLevel(UpgradeId.Relic_CastleAttackStream) + player.rogueliteCastleStream;
        int chainCount = GetCastleRelicLevel(UpgradeId.Relic_CastleAttackChain) + player.rogueliteCastleChain;
        Vector3 attackOrigin = GetCastleWallAttackOrigin(CastleWallAttackPoint.Arrow);
        for (int i = 0; i < shotCount; i++)
            FireCastleProjectile(CastleProjectileType.Arrow, attackOrigin, chainCount);
    }

    /// <summary>
    /// Fires one projectile at a target chosen now from the origin. Damage is base × (1 + the
    /// roguelite damage count). For example, base 2 with 3 upgrades gives 8. The item effect passed
    /// on is the Chain item when held, otherwise the main held item. Snowball damage is recorded as
    /// its own source and every other type as arrow damage.
    /// </summary>
    private void FireCastleProjectile(CastleProjectileType type, Vector3 origin, int chainCount)
    {
        Enemy target = FindRandomCastleTarget(origin);
        if (target == null)
            return;

        Vector3 direction3 = target.transform.position - origin;
        Vector2 direction = direction3.normalized;

        GameObject projObj = new GameObject($"Castle{type}");

        // Set Position and 1.5x scale directly on the dynamically created GameObject
        projObj.transform.position = origin;
        projObj.transform.localScale = Vector3.one * 1.5f;

        // A kinematic body with zero gravity and a trigger collider lets the projectile move
        // itself and detect hits without physics pushing it.
        CircleCollider2D col = projObj.AddComponent<CircleCollider2D>();
        col.isTrigger = true;

        Rigidbody2D rb = projObj.AddComponent<Rigidbody2D>();
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.gravityScale = 0f;

        SpriteRenderer sr = projObj.AddComponent<SpriteRenderer>();
        sr.sprite = GetCastleProjectileSprite(type) ?? CreateRuntimeSprite();
        sr.color = type switch
        {
            CastleProjectileType.Ember => new Color(1f, 0.25f, 0.05f),
            CastleProjectileType.Firebolt => new Color(1f, 0.65f, 0.1f),
            CastleProjectileType.Snowball => new Color(0.85f, 0.95f, 1f),
            CastleProjectileType.Shuriken => new Color(0.8f, 0.6f, 1f),
            CastleProjectileType.Axe => new Color(0.9f, 0.7f, 0.2f),
            CastleProjectileType.Icicle => new Color(0.3f, 0.85f, 1f),
            _ => Color.white,
        };
        sr.sortingOrder = 19;

        CastleProjectile proj = projObj.AddComponent<CastleProjectile>();

        int damage = castleProjectileBaseDamage + (player != null ? castleProjectileBaseDamage * player.rogueliteCastleDamage : 0);
        proj.Setup(direction,
            target.transform,
            damage,
            type == CastleProjectileType.Ember || type == CastleProjectileType.Firebolt,
            type == CastleProjectileType.Snowball || type == CastleProjectileType.Icicle,
            type == CastleProjectileType.Axe,
            type == CastleProjectileType.Shuriken,
            type == CastleProjectileType.Axe || type == CastleProjectileType.Shuriken,
            player.HasItem(UpgradeId.Item_Chain) ? UpgradeId.Item_Chain : player.heldItemId,
            player.HasItem(UpgradeId.Item_Chain) ? player.GetHeldItemLevel(UpgradeId.Item_Chain) : player.heldItemLevel,
            type == CastleProjectileType.Snowball ? DamageSource.CastleSnowball : DamageSource.CastleArrow);
    }

    public void AddCastleSecondaryAttack()
    {
    }

    public void RemoveCastleSecondaryAttack()
    {
    }

    /// <summary>
    /// Converts the secondary attacks to their integer enum values for saving.
    /// </summary>
    public List<int> GetCastleSecondaryAttacks()
    {
        List<int> savedAttacks = new List<int>();
        foreach (CastleProjectileType attackType in castleSecondaryAttacks)
            savedAttacks.Add((int)attackType);
        return savedAttacks;
    }

    /// <summary>
    /// Rebuilds secondary attacks from saved integers. It drops values outside the enum and keeps
    /// at most one Arrow, and only when the castle attack gate is unlocked.
    /// </summary>
    public void RestoreCastleSecondaryAttacks(List<int> savedAttacks)
    {
        castleSecondaryAttacks.Clear();
        if (savedAttacks == null)
            return;

        int maxValue = System.Enum.GetValues(typeof(CastleProjectileType)).Length;
        int allowedArrows = player != null && player.hasRogueliteCastleAttack ? 1 : 0;
        foreach (int value in savedAttacks)
        {
            if (value < 0 || value >= maxValue)
                continue;

            CastleProjectileType attackType = (CastleProjectileType)value;
            if (attackType == CastleProjectileType.Arrow)
            {
                if (allowedArrows <= 0)
                    continue;
                allowedArrows--;
            }
            castleSecondaryAttacks.Add(attackType);
        }
    }

    private Sprite GetCastleProjectileSprite(CastleProjectileType type)
    {
        if (player == null)
            return null;

        return type switch
        {
            CastleProjectileType.Ember => player.ember,
            CastleProjectileType.Snowball => player.snowball,
            CastleProjectileType.Arrow => player.arrow,
            CastleProjectileType.Icicle => player.icicle,
            CastleProjectileType.Axe => player.handaxe,
            CastleProjectileType.Shuriken => player.shuriken,
            CastleProjectileType.Firebolt => player.firebolt,
            _ => null,
        };
    }

    /// <summary>
    /// Picks a uniformly random living enemy within 33 units of the castle door in one pass. The
    /// k-th candidate replaces the current pick with probability 1/k.
    /// </summary>
    public Enemy FindRandomEnemyInCastleRange()
    {
        Vector3 origin = GetCastleDoorOrigin();
        var enemies = EnemyRegistry.ActiveEnemies;
        float maxDistanceSqr = 33f * 33f;

        int seenCandidates = 0;
        Enemy selectedEnemy = null;

        foreach (Enemy enemy in enemies)
        {
            if (enemy == null) continue;
            if (!enemy.gameObject.activeInHierarchy) continue;
            if (enemy.IsDead || enemy.CurrentHealth <= 0) continue;

            Vector2 offset = enemy.transform.position - origin;
            float distanceSqr = offset.sqrMagnitude;
            if (distanceSqr > maxDistanceSqr) continue;

            seenCandidates++;
            if (UnityEngine.Random.Range(0, seenCandidates) == 0)
            {
                selectedEnemy = enemy;
            }
        }

        return selectedEnemy;
    }

    /// <summary>
    /// Same one-pass random pick within tower range of the given origin. When
    /// castleAttacksClosestEnemy is set, it takes the nearest in range instead.
    /// </summary>
    private Enemy FindRandomCastleTarget(Vector3 attackOrigin)
    {
        var enemies = EnemyRegistry.ActiveEnemies;
        float maxDistanceSqr = CastleTowerAttackRange * CastleTowerAttackRange;

        int seenCandidates = 0;
        float closestDistanceSqr = float.PositiveInfinity;
        Enemy selectedEnemy = null;

        foreach (Enemy enemy in enemies)
        {
            if (enemy == null) continue;
            if (!enemy.gameObject.activeInHierarchy) continue;
            if (enemy.IsDead || enemy.CurrentHealth <= 0) continue;

            Vector2 offset = enemy.transform.position - attackOrigin;
            float distanceSqr = offset.sqrMagnitude;
            if (distanceSqr > maxDistanceSqr) continue;

            if (castleAttacksClosestEnemy)
            {
                if (distanceSqr < closestDistanceSqr)
                {
                    selectedEnemy = enemy;
                    closestDistanceSqr = distanceSqr;
                }
            }
            else
            {
                seenCandidates++;
                if (UnityEngine.Random.Range(0, seenCandidates) == 0)
                {
                    selectedEnemy = enemy;
                }
            }
        }

        return selectedEnemy;
    }

    /// <summary>
    /// The closest distance doubles as the search radius, and the comparison is strict, so an enemy
    /// exactly at range is skipped. Without an origin the search starts from this object's
    /// position.
    /// </summary>
    private Enemy FindClosestTarget(float closestDistance = 33f, Vector3? origin = null)
    {
        var enemies = EnemyRegistry.ActiveEnemies;
        Enemy closestTarget = null;
        Vector3 searchOrigin = origin ?? transform.position;

        foreach (Enemy e in enemies)
        {
            if (e == null) continue;
            if (e.IsDead || e.CurrentHealth <= 0) continue;
            if (!e.gameObject.activeInHierarchy) continue;
            float dist = Vector2.Distance(searchOrigin, e.transform.position);
            if (dist < closestDistance)
            {
                closestDistance = dist;
                closestTarget = e;
            }
        }
        return closestTarget;
    }

    /// <summary>
    /// A sprite cut from Unity's built-in white texture, used when no projectile or barricade art
    /// is available.
    /// </summary>
    private Sprite CreateRuntimeSprite()
    {
        return Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Finds the barricade by object name, or builds it once just in front of the wall. Every call
    /// resets it to 2 block per relic level, with a minimum of 2 at level 0.
    /// </summary>
    private void SpawnBarricade()
    {
        GameObject barricadeObj = GameObject.Find("CastleBarricade");
        if (barricadeObj == null)
        {
            barricadeObj = new GameObject("CastleBarricade");
            barricadeObj.transform.position = new Vector3(-15.8f, 0f, 0f);

            SpriteRenderer sr = barricadeObj.AddComponent<SpriteRenderer>();
            sr.sprite = CreateRuntimeSprite();
            sr.color = new Color(0.45f, 0.25f, 0.1f);
            sr.sortingOrder = 18;

            BoxCollider2D collider = barricadeObj.AddComponent<BoxCollider2D>();
            collider.isTrigger = true;

            Rigidbody2D rb = barricadeObj.AddComponent<Rigidbody2D>();
            rb.bodyType = RigidbodyType2D.Kinematic;
            rb.gravityScale = 0f;

            castleBarricade = barricadeObj.AddComponent<CastleBarricade>();
            castleBarricade.Setup(Mathf.Max(1, GetCastleRelicLevel(UpgradeId.Relic_Barricade)) * 2);
        }
        else
        {
            castleBarricade = barricadeObj.GetComponent<CastleBarricade>();
            if (castleBarricade != null)
            {
                castleBarricade.Setup(Mathf.Max(1, GetCastleRelicLevel(UpgradeId.Relic_Barricade)) * 2);
            }
        }
    }

    /// <summary>
    /// Returns false with no barricade. Otherwise the barricade decides whether it absorbs the hit.
    /// </summary>
    public bool TryConsumeCastleBlock(int amount, Enemy enemy = null)
    {
        return castleBarricade != null && castleBarricade.TryConsumeBlock(amount, enemy);
    }

    public void RefreshCastleDefenseUI()
    {
        UpdateResourceStatusUI();
    }

    /// <summary>
    /// Treats a boss that reaches the castle like a boss kill for wave completion and loot
    /// spawning. In auto mode it also spends a Kill All charge if one is available.
    /// </summary>
    public void OnEnemyReachedCastle(Enemy enemy)
    {
        if (isBossLevel && enemy != null && enemy.GobboType == GobboType.Boss)
            bossesRemainingInLevel = Mathf.Max(0, bossesRemainingInLevel - 1);

        if (enemy != null && enemy.GobboType == GobboType.Boss && waveLevel % 10 == 0)
        {
            if (!IsInsaneMode || waveLevel < 100)
                SpawnLootGobbo();
        }

        // Auto-cast Kill All Gobbos when a Gobbo reaches the castle
        if (player != null && player.killAllGobbosCharges > 0 && player.IsAutoMode)
        {
            player.UseKillAllGobbos();
        }
    }

    /// <summary>
    /// Tells the draft UI when the next pick is the last. Gates are one-time, cooldown is last once
    /// the next reduction lands at 3 s or less, duration and AoE are last at their fifth pick, and
    /// the resource bonus asks the player.
    /// </summary>
    private bool IsRogueliteUpgradeAtMaxLevel(UpgradeId upgradeId)
    {
        if (player == null)
        {
            return false;
        }

        switch (upgradeId)
        {
            case UpgradeId.Roguelite_SecondaryAttack:
            case UpgradeId.Roguelite_LesserAttack:
            case UpgradeId.Roguelite_TreeGate:
            case UpgradeId.Roguelite_PetCount:
            case UpgradeId.Roguelite_CastleAttack:
            case UpgradeId.Roguelite_Immolate:
            case UpgradeId.Roguelite_CastleCripple:
            case UpgradeId.Roguelite_CastleLaser:
            case UpgradeId.Roguelite_CastleBomb:
            case UpgradeId.Roguelite_Barricade:
                return true;

            case UpgradeId.Roguelite_SpellCooldown:
                return player.SpellCooldown - 1f <= 3f;

            case UpgradeId.Roguelite_SpellDuration:
            case UpgradeId.Roguelite_SpellAoe:
                int currentLevelCount = 0;
                foreach (UpgradeOption applied in player.AppliedUpgrades)
                {
                    if (applied.id == upgradeId)
                    {
                        currentLevelCount++;
                    }
                }
                return currentLevelCount + 1 >= 5;

            case UpgradeId.Roguelite_ResourceOnAttack:
                return player.WillReachMaxResourceBonusWithNextUpgrade();

            default:
                return false;
        }
    }

    /// <summary>
    /// Level 1 offers the spec's two spells. Levels 2–4 each draw one of three upgrade categories
    /// without repeats, so in a normal run each category appears once. The list refills if it is
    /// empty. If no upgrade UI exists, the next level starts without a draft.
    /// </summary>
    private void OfferLevelUpgradeChoices(int completedLevel)
    {
        if (upgradeUI == null)
            upgradeUI = FindFirstObjectByType<UpgradeUI>(FindObjectsInactive.Include);

        if (upgradeUI == null)
        {
            StartLevel(completedLevel + 1);
            return;
        }

        string spec = (selectionData != null && selectionData.HasSelection) ? selectionData.SelectedSpec.ToLowerInvariant() : "axe";
        UpgradeOption spell1 = null, spell2 = null;

        if (completedLevel == 1)
        {
            UpgradeDatabase.GetSpellOptions(spec, out spell1, out spell2);
            // Lv1: Strictly Spell selection
            Time.timeScale = 0f;
            upgradeUI.ShowChoices(completedLevel, spell1, spell2, (UpgradeOption chosenUpgrade) =>
            {
                ApplySelectedGameSpeed();
                if (player != null)
                {
                    PlayerController.ActiveSpellId chosenSpell = GetSpellIdForChoice(spec, chosenUpgrade.id);
                    player.SetActiveSpell(chosenSpell, chosenUpgrade.id);
                }
                StartLevel(completedLevel + 1);
            });
        }
        else
        {
            // Lv2, Lv3, Lv4 Logic
            if (availableCategoriesForLevel234.Count == 0)
            {
                availableCategoriesForLevel234.Add(UpgradeCategory.PassiveUpgrade);
                availableCategoriesForLevel234.Add(UpgradeCategory.ResourceUpgrade);
                availableCategoriesForLevel234.Add(UpgradeCategory.SpellUpgrade);
            }

            int randomIndex = UnityEngine.Random.Range(0, availableCategoriesForLevel234.Count);
            UpgradeCategory chosenCategory = availableCategoriesForLevel234[randomIndex];
            availableCategoriesForLevel234.RemoveAt(randomIndex);

            // Pick options
            GetOptionsForCategory(spec, chosenCategory, out spell1, out spell2);
            Time.timeScale = 0f;
            upgradeUI.ShowChoices(completedLevel, spell1, spell2, (UpgradeOption chosenUpgrade) =>
            {
                ApplySelectedGameSpeed();
                if (player != null)
                {
                    player.ApplyUpgrade(chosenUpgrade);
                }
                StartLevel(completedLevel + 1);
            });
        }
    }

    /// <summary>
    /// Matches the lowercased spec by substring in a fixed order, and any spec that matches none is
    /// treated as frost. Within a spec, any upgrade id other than the first spell maps to the
    /// second spell.
    /// </summary>
    private PlayerController.ActiveSpellId GetSpellIdForChoice(string spec, UpgradeId id)
    {
        string lowerSpec = spec.ToLowerInvariant();
        if (lowerSpec.Contains("axe"))
        {
            return id == UpgradeId.Spell_Axe_Whirlwind ? PlayerController.ActiveSpellId.Whirlwind : PlayerController.ActiveSpellId.Frenzy;
        }
        else if (lowerSpec.Contains("shield"))
        {
            return id == UpgradeId.Spell_Shield_Charge ? PlayerController.ActiveSpellId.Charge : PlayerController.ActiveSpellId.Stance;
        }
        else if (lowerSpec.Contains("bow"))
        {
            return id == UpgradeId.Spell_Bow_Volley ? PlayerController.ActiveSpellId.Volley : PlayerController.ActiveSpellId.Strafe;
        }
        else if (lowerSpec.Contains("dagger"))
        {
            return id == UpgradeId.Spell_Dagger_Smokescreen ? PlayerController.ActiveSpellId.Smokescreen : PlayerController.ActiveSpellId.Vanish;
        }
        else if (lowerSpec.Contains("fire"))
        {
            return id == UpgradeId.Spell_Fire_Meteor ? PlayerController.ActiveSpellId.Meteor : PlayerController.ActiveSpellId.Hydra;
        }
        else if (lowerSpec.Contains("shaman"))
        {
            return id == UpgradeId.Spell_Shaman_StormStrike ? PlayerController.ActiveSpellId.StormStrike : PlayerController.ActiveSpellId.Totem;
        }
        else
        {
            return id == UpgradeId.Spell_Frost_Hail ? PlayerController.ActiveSpellId.Hail : PlayerController.ActiveSpellId.Glacier;
        }
    }

    private void GetOptionsForCategory(string spec, UpgradeCategory category, out UpgradeOption opt1, out UpgradeOption opt2)
    {
        if (category == UpgradeCategory.PassiveUpgrade)
        {
            UpgradeDatabase.GetPassiveOptions(spec, out opt1, out opt2);
        }
        else if (category == UpgradeCategory.ResourceUpgrade)
        {
            UpgradeDatabase.GetResourceOptions(spec, out opt1, out opt2);
        }
        else
        {
            UpgradeId spellId = player != null ? player.ChosenSpellId : UpgradeId.None;
            UpgradeDatabase.GetSpellUpgradeOptions(spec, spellId, out opt1, out opt2);
        }
    }

    private System.Collections.IEnumerator AdvanceToNextLevelDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);
        StartLevel(currentLevel + 1);
    }

    /// <summary>
    /// Absorbs damage first with a payoff block, then with a normal block, before touching health.
    /// Health is floored at 0, and reaching 0 ends the game.
    /// </summary>
    public void TakePlayerDamage(int amount, Enemy attackingEnemy = null)
    {
        if (isGameOver) return;

        if (player != null && player.TryConsumePayoffBlock(amount, attackingEnemy))
        {
            UpdateHealthUI();
            return;
        }

        if (player != null && player.TryConsumeBlock(amount, attackingEnemy))
        {
            UpdateHealthUI();
            return;
        }



        currentHealth = Mathf.Max(0, currentHealth - amount);
        UpdateHealthUI();

        if (currentHealth <= 0)
        {
            TriggerGameOver();
        }
    }

    /// <summary>
    /// Returns display names indexed by DamageSource for score records. With no selected spec,
    /// every entry stays null.
    /// </summary>
    public string[] GetDamageSourceNames()
    {
        string[] names = new string[12];
        string spec = (selectionData != null && selectionData.HasSelection) ? selectionData.SelectedSpec.ToLowerInvariant() : "";
        if (spec.Length == 0)
        {
            return names;
        }

        string spellName;
        string weaponName;
        if (spec.Contains("axe"))
        {
            spellName = "Rage Attack";
            weaponName = "Handaxe";
        }
        else if (spec.Contains("shield"))
        {
            spellName = "Block";
            weaponName = "Shield";
        }
        else if (spec.Contains("bow"))
        {
            spellName = "Focus Shot";
            weaponName = "Arrow";
        }
        else if (spec.Contains("dagger"))
        {
            spellName = "Max Poison";
            weaponName = "Shuriken";
        }
        else if (spec.Contains("fire"))
        {
            spellName = "Burn";
            weaponName = "Firebolt";
        }
        else if (spec.Contains("shaman"))
        {
            spellName = "Overload";
            weaponName = "Spark";
        }
        else
        {
            spellName = "Freeze";
            weaponName = "Icicle";
        }

        names[(int)DamageSource.Resource] = spellName;
        names[(int)DamageSource.Secondary] = weaponName;

        // The spell name comes from the spec's spell options, matched by the player's chosen spell
        // id.
        if (player != null && player.ChosenSpellId != UpgradeId.None)
        {
            UpgradeDatabase.GetSpellOptions(spec, out var spell1, out var spell2);
            if (spell1.id == player.ChosenSpellId)
                names[(int)DamageSource.Spell] = spell1.title;
            else if (spell2.id == player.ChosenSpellId)
                names[(int)DamageSource.Spell] = spell2.title;
        }

        return names;
    }

    /// <summary>
    /// Records a score only for runs where the cheat was never unlocked, using the highest
    /// completed level.
    /// </summary>
    public void SaveRunIfNoCheat()
    {
        if (!isCheatUnlocked)
        {
            string spec = (selectionData != null && selectionData.HasSelection) ? selectionData.SelectedSpec : "";
            string buildSnapshot = RunBuildSummary.BuildRunSnapshot(player, selectionData, this);
            ScoreManager.RecordRun(highestCompletedLevel, totalGameTime, spec, totalGobbosKilled, normalGobbosKilled, fastGobbosKilled, slowGobbosKilled, bossGobbosKilled, RunStats.ExportDamage(), RunStats.ExportCC(), true, GetDamageSourceNames(), buildSnapshot);
        }
    }

    /// <summary>
    /// Ends the run without a score: it stops spawning, restores normal time and loads the Menu
    /// scene.
    /// </summary>
    public void EndRunWithoutRecordingScore()
    {
        isGameOver = true;
        isLevelInProgress = false;
        isSpawningActive = false;
        Time.timeScale = 1f;
        SceneManager.LoadScene("Menu");
    }

    public void EndInsaneRunFromPause()
    {
        if (!IsInsaneMode || isGameOver)
            return;

        EndRunWithoutRecordingScore();
    }

    /// <summary>
    /// Reports achievements for runs without the cheat, records the score unless game over already
    /// did, deletes an Insane save so it cannot be resumed, then returns to the menu.
    /// </summary>
    public void EndRunAndRecordScore()
    {
        if (!isCheatUnlocked)
        {
            string spec = (selectionData != null && selectionData.HasSelection) ? selectionData.SelectedSpec : "";
            AchievementManager.OnRunEnded(
                highestCompletedLevel,
                spec,
                player,
                totalGobbosKilled,
                normalGobbosKilled,
                bossGobbosKilled,
                fastGobbosKilled + slowGobbosKilled);
        }

        if (!isGameOver) // TriggerGameOver has already recorded the run.
            SaveRunIfNoCheat();
        if (IsInsaneMode)
            RunSaveManager.ClearSave();
        EndRunWithoutRecordingScore();
    }

    /// <summary>
    /// Freezes time, closes the pause menu, records the score, and fills the game-over panel with
    /// level, time, kills, run stats and build summary. Retry is shown only for Insane runs at
    /// level 100 or below, and is clickable only if a save exists. Otherwise the menu button is
    /// centred horizontally.
    /// </summary>
    private void TriggerGameOver()
    {
        isGameOver = true;
        isLevelInProgress = false;
        isSpawningActive = false;
        UpdateDamageMeter(Time.unscaledDeltaTime);
        Time.timeScale = 0f;
        if (PauseMenu.Instance != null)
            PauseMenu.Instance.DismissPauseMenu();
        Debug.Log("GAME OVER: Health reached 0!");

        highestCompletedLevel = Mathf.Max(highestCompletedLevel, currentLevel);
        SaveRunIfNoCheat();

        bool isOngoingInsaneRun = IsInsaneMode && currentLevel <= 100;
        if (restartButton != null)
        {
            restartButton.gameObject.SetActive(isOngoingInsaneRun);
            restartButton.interactable = isOngoingInsaneRun && RunSaveManager.HasSavedRun;
        }

        if (!isOngoingInsaneRun && returnToMenuButton != null)
        {
            RectTransform returnButtonRect = returnToMenuButton.GetComponent<RectTransform>();
            if (returnButtonRect != null)
                returnButtonRect.anchoredPosition = new Vector2(0f, returnButtonRect.anchoredPosition.y);
        }

        if (gameOverPanel != null)
        {
            gameOverPanel.SetActive(true);

            if (gameOverStatsText != null)
            {
                string cheatNotice = isCheatUnlocked ? "\n<color=#FF4444>[HAX ACTIVATED - SCORE NOT SAVED]</color>" : "";
                string gobboKilledText = string.Format(
                    "GOBBOS KILLED: {0}\n<size=18><color=#CCCCCC>(Normal: {1}  |  Fast: {2}  |  Slow: {3}  |  Boss: {4})</color></size>",
                    totalGobbosKilled,
                    normalGobbosKilled,
                    fastGobbosKilled,
                    slowGobbosKilled,
                    bossGobbosKilled);
                string buildSnapshot = RunBuildSummary.BuildRunSnapshot(player, selectionData, this);
                gameOverStatsText.text = string.Format(
                    "LEVEL REACHED: {0}\nTOTAL TIME: {1}\n{2}{3}\n\n{4}{5}",
                    currentLevel,
                    FormattedTotalTime,
                    gobboKilledText,
                    RunStats.BuildSummary(),
                    buildSnapshot,
                    cheatNotice);
                UpdateGameOverStatsScroll();
            }
        }
    }

    /// <summary>
    /// Each unit heals 2 health, capped at the maximum. For example, 2 units at 7/10 reach 10, not
    /// 11.
    /// </summary>
    public void HealPlayer(int amount)
    {
        currentHealth = Mathf.Min(maxHealth, currentHealth + (2 * amount));
        UpdateHealthUI();
    }

    public void HealCastleToFull()
    {
        currentHealth = maxHealth;
        UpdateHealthUI();
    }

    /// <summary>
    /// Raises only the maximum. Callers that want a full heal call HealCastleToFull as well.
    /// </summary>
    public void AddMaxHealth(int amount)
    {
        maxHealth = maxHealth + amount;
        UpdateHealthUI();
    }

    private void UpdateHealthUI()
    {
        if (healthText != null)
        {
            healthText.text = string.Format("HEALTH: {0}/{1}", currentHealth, maxHealth);
        }
    }

    /// <summary>
    /// Builds the experience bar under the level text's parent on first use, then sets the fill's
    /// right anchor to progress. For example, 12 of 30 experience gives 0.4 and "40% EXP". From
    /// half full the text turns black with the default material. Below half it is white with the
    /// outline material when that loaded.
    /// </summary>
    private void UpdateExpBar()
    {
        if (expBarFill == null)
        {
            // Create background container
            GameObject bgObj = new GameObject("ExpBar", typeof(RectTransform), typeof(Image));
            RectTransform bgRect = bgObj.GetComponent<RectTransform>();
            bgRect.SetParent(levelText.rectTransform.parent, false);
            bgRect.anchorMin = new Vector2(0f, 0f);
            bgRect.anchorMax = new Vector2(1f, 0f);
            bgRect.pivot = new Vector2(0.5f, 0.5f);
            bgRect.offsetMin = new Vector2(0f, 0f);
            bgRect.offsetMax = new Vector2(0f, 0f);
            bgRect.anchoredPosition = new Vector2(0f, 14f);
            bgRect.sizeDelta = new Vector2(bgRect.sizeDelta.x, 20f);

            Image bgImage = bgObj.GetComponent<Image>();
            bgImage.color = new Color(0f, 0f, 0f, 0.6f);

            // Create foreground filler
            GameObject fillObj = new GameObject("ExpBarFill", typeof(RectTransform), typeof(Image));
            expBarFill = fillObj.GetComponent<RectTransform>();
            expBarFill.SetParent(bgRect, false);
            expBarFill.anchorMin = new Vector2(0f, 0f);
            expBarFill.anchorMax = new Vector2(0f, 1f);
            expBarFill.offsetMin = new Vector2(0f, 0f);
            expBarFill.offsetMax = new Vector2(0f, 0f);

            Image fillImage = fillObj.GetComponent<Image>();
            fillImage.color = new Color(0.4f, 0.8f, 1f, 1f); // Light blue

            // Create text overlay
            GameObject textObj = new GameObject("ExpBarText", typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform textRect = textObj.GetComponent<RectTransform>();
            textRect.SetParent(bgRect, false);
            textRect.anchorMin = new Vector2(0f, 0f);
            textRect.anchorMax = new Vector2(1f, 1f);
            textRect.offsetMin = new Vector2(0f, 0f);
            textRect.offsetMax = new Vector2(0f, 0f);

            expBarText = textObj.GetComponent<TextMeshProUGUI>();
            expBarText.alignment = TextAlignmentOptions.Center;
            expBarText.fontSize = 16f;
            expBarText.fontStyle = FontStyles.Bold;
            expBarText.color = Color.white;
            expTextDefaultMaterial = expBarText.fontSharedMaterial;
            expTextOutlineMaterial = Resources.Load<Material>("Fonts & Materials/LiberationSans SDF - Outline");
            expBarText.raycastTarget = false;
        }

        int required = GetExpRequired(Mathf.Min(currentLevel, 100));
        float progress = required != int.MaxValue ? Mathf.Clamp01((float)expCurrent / required) : 0f;
        expBarFill.anchorMax = new Vector2(progress, 1f);
        expBarText.text = $"{Mathf.FloorToInt(progress * 100f)}% EXP";

        // Dark text over the filled half, outlined white text over the empty half
        bool overFill = progress >= 0.5f;
        expBarText.color = overFill ? Color.black : Color.white;
        Material textMaterial = overFill || expTextOutlineMaterial == null ? expTextDefaultMaterial : expTextOutlineMaterial;
        if (expBarText.fontSharedMaterial != textMaterial)
            expBarText.fontSharedMaterial = textMaterial;
    }

    /// <summary>
    /// Applies the HUD visibility settings to each text and to the two toggle buttons.
    /// UpdateLevelUI calls it every frame, so settings changes show up on the next frame.
    /// </summary>
    public void ApplyHudVisibility()
    {
        SetTextHud(healthText,         HudElement.Health);
        SetTextHud(totalTimeText,      HudElement.Time);
        SetTextHud(levelText,          HudElement.Level);
        SetTextHud(spawnTimerText,     HudElement.Wave);
        SetTextHud(waveStatusText,     HudElement.GobbosLeft);
        SetTextHud(spellStatusText,    HudElement.Spell);
        SetTextHud(resourceStatusText, HudElement.Item);
        SetTextHud(gobbosKilledText,   HudElement.Kills);

        bool showButtons = VisualSettings.IsHudVisible(HudElement.Buttons);
        if (autoModeToggleButton != null)
            autoModeToggleButton.gameObject.SetActive(showButtons);
        if (gameSpeedToggleButton != null)
            gameSpeedToggleButton.gameObject.SetActive(showButtons);

        if (expBarFill != null)
            expBarFill.parent.gameObject.SetActive(VisualSettings.IsHudVisible(HudElement.ExpBar));
    }

    private static void SetTextHud(TextMeshProUGUI text, HudElement element)
    {
        if (text != null)
            text.enabled = VisualSettings.IsHudVisible(element);
    }

    /// <summary>
    /// Runs every frame from Update. Besides the level text and experience bar, it refreshes time,
    /// alive/queued counts, the spawn countdown, the resource status and the spell status.
    /// </summary>
    private void UpdateLevelUI()
    {
        ApplyHudVisibility();

        if (levelText != null)
        {
            int displayLevel = IsInsaneMode && waveLevel >= 101 && levelTextValueAtWave100Completion >= 0
                ? levelTextValueAtWave100Completion
                : currentLevel;
            levelText.text = string.Format("LEVEL {0}", displayLevel);
            UpdateExpBar();
        }

        if (totalTimeText != null)
        {
            totalTimeText.text = "TIME: " + FormattedTotalTime;
        }

        if (waveStatusText != null)
        {
            // Shows enemies alive over spawns still queued. For example, "7/12".
            waveStatusText.text = string.Format("{0}/{1}", GetAliveEnemyCount(), spawnQueue.Count);
        }

        if (spawnTimerText != null)
        {
            // Shows the countdown while spawning, "BOSS" on a boss wave once spawning has ended,
            // and "DONE" otherwise.
            float timeLeft = Mathf.Max(0f, spawnDuration - waveTimer);

            if (isSpawningActive && timeLeft > 0f)
            {
                spawnTimerText.text = string.Format("NEXT WAVE: {0:F1}s", timeLeft);
            }
            else if (waveLevel >= 5 && waveLevel % 5 == 0 && isLevelInProgress)
            {
                spawnTimerText.text = "BOSS";
            }
            else
            {
                spawnTimerText.text = "DONE";
            }
        }

        if (resourceStatusText != null)
        {
            UpdateResourceStatusUI();
        }

        if (spellStatusText != null && player != null)
        {
            if (player.ActiveSpell == PlayerController.ActiveSpellId.None)
            {
                spellStatusText.text = "SPELL [R-CLICK]: NONE";
            }
            else
            {
                // Multi-charge spells show charges with their cooldown or READY. Single-charge
                // spells show the remaining seconds or READY.
                if (player.MaxSpellCharges > 1)
                {
                    if (player.CurrentSpellCharges >= player.MaxSpellCharges)
                    {
                        spellStatusText.text = string.Format("SPELL [{0}]: {1}/{2} (READY)", player.ActiveSpell, player.CurrentSpellCharges, player.MaxSpellCharges);
                    }
                    else if (player.CurrentSpellCharges > 0)
                    {
                        spellStatusText.text = string.Format("SPELL [{0}]: {1}/{2} ({3:F1}s)", player.ActiveSpell, player.CurrentSpellCharges, player.MaxSpellCharges, player.SpellCooldownTimer);
                    }
                    else
                    {
                        spellStatusText.text = string.Format("SPELL [{0}]: 0/{1} ({2:F1}s)", player.ActiveSpell, player.MaxSpellCharges, player.SpellCooldownTimer);
                    }
                }
                else
                {
                    if (player.SpellCooldownTimer > 0f)
                    {
                        spellStatusText.text = string.Format("SPELL [{0}]: {1:F1}s", player.ActiveSpell, player.SpellCooldownTimer);
                    }
                    else
                    {
                        spellStatusText.text = string.Format("SPELL [{0}]: READY", player.ActiveSpell);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sizes the resource status box and enables auto sizing on every call. The font and outline
    /// material load only once. The object hides when the player has no payoff text.
    /// </summary>
    private void UpdateResourceStatusUI()
    {
        if (resourceStatusText == null) return;

        // Expand container vertically to fit different amounts of upcoming payoffs
        RectTransform rt = resourceStatusText.rectTransform;
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, 80f);

        resourceStatusText.enableAutoSizing = true;
        resourceStatusText.fontSizeMin = 14f;
        resourceStatusText.fontSizeMax = 22f;
        resourceStatusText.alignment = TextAlignmentOptions.Center;

        if (!resourceStatusFontApplied)
        {
            TMP_FontAsset defaultFont = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            Material outlineMaterial = Resources.Load<Material>("Fonts & Materials/LiberationSans SDF - Outline");
            if (defaultFont != null)
                resourceStatusText.font = defaultFont;
            if (outlineMaterial != null)
                resourceStatusText.fontSharedMaterial = outlineMaterial;
            resourceStatusFontApplied = true;
        }

        List<string> lines = new List<string>();

        if (player != null && !string.IsNullOrEmpty(player.PayoffStatusText))
        {
            lines.Add(player.PayoffStatusText);
        }

        resourceStatusText.text = string.Join("\n", lines);
        resourceStatusText.gameObject.SetActive(lines.Count > 0);
    }

    [Header("Cheat / Debug")]
    [SerializeField] private Button skipLevelButton;
    /// <summary>
    /// Position in the H-A-X unlock sequence. CheckCheatInput resets it when the 3-second window
    /// runs out.
    /// </summary>
    private int cheatSequenceStep = 0;
    private float cheatSequenceTimer = 0f;
    private bool isCheatUnlocked = false;

    [Header("Auto Mode UI")]
    [SerializeField] private Button autoModeToggleButton;
    [SerializeField] private TextMeshProUGUI autoModeToggleText;
    [SerializeField] private Image autoModeToggleImage;
    [SerializeField] private Outline autoModeToggleOutline;

    [SerializeField] private Button gameSpeedToggleButton;
    /// <summary>
    /// Always 1, 2 or 3. ApplySelectedGameSpeed writes it to Time.timeScale when play resumes.
    /// </summary>
    private int gameSpeedMultiplier = 1;
    private bool autoSkipItemLevel2 = false;

    [Header("Game Over UI")]
    [SerializeField] private GameObject gameOverPanel;
    [SerializeField] private TextMeshProUGUI gameOverStatsText;
    private ScrollRect gameOverStatsScrollRect;
    private RectTransform gameOverStatsScrollContent;
    [SerializeField] private Button restartButton;
    [SerializeField] private Button returnToMenuButton;

    [Header("Enemy Prefabs")]
    [SerializeField] private GameObject goblinPrefab;
    [SerializeField] private GameObject cartGoblinPrefab;
    [SerializeField] private GameObject ogreGoblinPrefab;
    [SerializeField] private GameObject bossPrefab;
    [SerializeField] private GameObject lootGobboPrefab;

    [Header("Spawn Settings")]
    [SerializeField] private float spawnX = 18.5f;
    [SerializeField] private float minY = -8f;
    [SerializeField] private float maxY = 8f;

    [Header("Upgrade UI")]
    [SerializeField] private UpgradeUI upgradeUI;

    [Header("Player Reference")]
    [SerializeField] private PlayerController player;
    [SerializeField] private CharacterSelectionData selectionData;

    /// <summary>
    /// Base HP and count values are per wave 1. The scaling values are added per HP scaling point
    /// or per effective wave, as BuildSpawnQueueForLevel computes them.
    /// </summary>
    [Header("Gobbo Scaling")]
    [SerializeField] private int normalEnemyBaseHp = 10;
    [SerializeField] private int fastEnemyBaseHp = 10;
    [SerializeField] private int slowEnemyBaseHp = 20;
    [SerializeField] private int bossEnemyBaseHp = 100;

    [SerializeField] private int normalEnemyBaseAmount = 10;
    [SerializeField] private int fastEnemyBaseAmount = 0;
    [SerializeField] private int slowEnemyBaseAmount = 0;
    [SerializeField] private int bossEnemyBaseAmount = 1;

    [SerializeField] private int normalEnemyScalingHp = 2;
    [SerializeField] private int fastEnemyScalingHp = 2;
    [SerializeField] private int slowEnemyScalingHp = 4;
    [SerializeField] private int bossEnemyScalingHp = 50;

    [SerializeField] private float normalEnemyScalingAmount = 1f;
    [SerializeField] private float fastEnemyScalingAmount = 0.25f;
    [SerializeField] private float slowEnemyScalingAmount = 0.25f;

    [SerializeField] private bool normalHpScaling = true;
    [SerializeField] private bool exponentialHpScalingEveryTen = true;
    [SerializeField] private bool exponentialAmountScaling = false;
    [SerializeField] private bool extraBossAmountEvery100 = true;
    [SerializeField] private bool doubleBossDamageScalingEveryFive = true;
    [SerializeField] private bool doubleHpScalingEvery50 = false;

    [Header("Mutator Scaling")]
    [SerializeField] private float mutatorEnemyAmountPercent = 0.1f;
    [SerializeField] private float mutatorEnemyHpPercent = 0.1f;
    [SerializeField] private float mutatorBossHpPercent = 0.2f;

    [Header("Castle setings")]
    [SerializeField] private int castleProjectileBaseDamage = 2;

    /// <summary>
    /// Integer values are saved by GetCastleSecondaryAttacks and checked against the enum's length
    /// on restore, so entry order matters for saved runs.
    /// </summary>
    private enum CastleProjectileType
    {
        Ember,
        Icicle,
        Axe,
        Shuriken,
        Arrow,
        Snowball,
        Firebolt
    }

    /// <summary>
    /// Value type. Editing a copied element and adding the copy is how spawn times are set.
    /// </summary>
    private struct SpawnEvent
    {
        public float spawnTime;
        public GameObject prefab;
        public int hp;
        public int dmg;
        public float speed;
        public GobboType gobboType;
    }

    /// <summary>
    /// Entry order defines each relic's position in the schema 3 comma-separated save string.
    /// </summary>
    private static readonly UpgradeId[] CastleRelicIds = new[]
    {
        UpgradeId.Relic_Ember,
        UpgradeId.Relic_Snowball,
        UpgradeId.Relic_Arrow,
        UpgradeId.Relic_Icicle,
        UpgradeId.Relic_Axe,
        UpgradeId.Relic_Shuriken,
        UpgradeId.Relic_Barricade,
        UpgradeId.Relic_CastleRegen,
        UpgradeId.Relic_CastleMaxHealth,
        UpgradeId.Relic_FreezeCripple,
        UpgradeId.Relic_Tree,
        UpgradeId.Relic_CastleAttackDamage,
        UpgradeId.Relic_CastleAttackChain,
        UpgradeId.Relic_CastleAttackStream,
        UpgradeId.Relic_Firebolt,
    };

    /// <summary>
    /// Digit order for schema 2 saves and for PackedCastleRelicLevels. Arsenal's digit is restored
    /// into the Arrow relic.
    /// </summary>
    private static readonly UpgradeId[] CompactLegacyCastleRelicIds = new[]
    {
        UpgradeId.Relic_Arsenal,
        UpgradeId.Relic_Barricade,
        UpgradeId.Relic_CastleRegen,
        UpgradeId.Relic_CastleMaxHealth,
        UpgradeId.Relic_FreezeCripple,
    };

    /// <summary>
    /// Digit order for saves older than schema 2.
    /// </summary>
    private static readonly UpgradeId[] LegacyCastleRelicIds = new[]
    {
        UpgradeId.Relic_Ember,
        UpgradeId.Relic_Icicle,
        UpgradeId.Relic_Axe,
        UpgradeId.Relic_Shuriken,
        UpgradeId.Relic_Arrow,
        UpgradeId.Relic_Barricade,
        UpgradeId.Relic_CastleRegen,
        UpgradeId.Relic_CastleMaxHealth,
        UpgradeId.Relic_FreezeCripple,
    };

    public int CurrentHealth => currentHealth;
    public int MaxHealth => maxHealth;
    public PlayerController Player => player;
    public IReadOnlyDictionary<UpgradeId, int> CastleRelicLevels => castleRelicLevels;
    public bool IsDamageMeterVisible => isDamageMeterVisible;
    public int PackedCastleRelicLevels => PackCastleRelicLevels(CompactLegacyCastleRelicIds);
    public string PackedCastleRelicLevelsV3 => PackCastleRelicLevelsV3();
    public int CastleBlockRemaining => castleBarricade != null ? castleBarricade.RemainingBlock : 0;
    public int CastleBlockCapacity => castleBarricade != null ? castleBarricade.MaxBlock : 0;
    /// <summary>
    /// Relic levels keyed by id. A missing key counts as level 0 through GetCastleRelicLevel.
    /// </summary>
    private Dictionary<UpgradeId, int> castleRelicLevels = new Dictionary<UpgradeId, int>();
    private float castleRelicTimer = 0f;
    private float castleShotTimer = 0f;
    private float castleShotInterval = 0f;
    private float castleCrippleTimer = 0f;
    private float castleLaserTimer = 0f;
    private float castleBombTimer = 0f;
    private float castleArrowTimer = 0f;
    /// <summary>
    /// Shots still to fire in the current relic cycle. castleShotIsArsenal is filled and drained
    /// alongside it.
    /// </summary>
    private Queue<CastleProjectileType> castleShotQueue = new Queue<CastleProjectileType>();
    private List<CastleProjectileType> castleSecondaryAttacks = new List<CastleProjectileType>();
    private Queue<bool> castleShotIsArsenal = new Queue<bool>();
    /// <summary>
    /// IDs of enemies already struck by the current laser beam's chain. It is cleared for each
    /// beam.
    /// </summary>
    private HashSet<int> castleLaserHitEnemies = new HashSet<int>();
    private bool castleRelicTriggeredThisLevel = false;
    private CastleBarricade castleBarricade;
    /// <summary>
    /// One lazily created marker per wall attack point, indexed by the CastleWallAttackPoint value.
    /// </summary>
    private SpriteRenderer[] castleAttackMarkers = new SpriteRenderer[4];
    /// <summary>
    /// Length of a relic shot cycle, and the base interval of each tower gate before speed
    /// upgrades.
    /// </summary>
    [SerializeField] private float CastleOffensiveRelicCooldown = 1f;
    [SerializeField] private bool castleAttacksClosestEnemy = false;

    private int totalGobbosKilled = 0;
    private int highestCompletedLevel = 0;
    private int normalGobbosKilled = 0;
    private int fastGobbosKilled = 0;
    private int slowGobbosKilled = 0;
    private int bossGobbosKilled = 0;

    /// <summary>
    /// Categories not yet offered in the level 2–4 drafts. Each draft removes the one it uses.
    /// </summary>
    private List<UpgradeCategory> availableCategoriesForLevel234 = new List<UpgradeCategory>
    {
        UpgradeCategory.PassiveUpgrade,
        UpgradeCategory.ResourceUpgrade,
        UpgradeCategory.SpellUpgrade
    };

    /// <summary>
    /// Pending spawns sorted by spawn time. Update removes them from the front as the wave timer
    /// passes them.
    /// </summary>
    private List<SpawnEvent> spawnQueue = new List<SpawnEvent>();

    /// <summary>
    /// True while SkipLevelRoutine runs, so a second skip only clears the queue and does not start
    /// another routine.
    /// </summary>
    private bool isSkippingLevel = false;

    // EXP UI
    private RectTransform expBarFill;
    private TextMeshProUGUI expBarText;
    private Material expTextDefaultMaterial;
    private Material expTextOutlineMaterial;
    private bool resourceStatusFontApplied = false;
}
