/*
 * Runs the popup in which the player picks upgrades from up to six card slots. Every public Show
 * method passes its options to ShowChoicesInternal, which stores them with one callback, clamps
 * how many picks are required, sizes the grid and builds the header from the first option's
 * category. It then binds each visible card to its option. Card clicks update two parallel
 * selection lists, then refresh the confirm button and, in item drafts, two slot buttons cloned
 * from skip that take the place of confirm. Confirm, a slot button or the warning popup's Yes each
 * end in CompleteSelection, which hides the panel, clears state and hands the picks to the stored
 * callback. ReplaceSlot tells the caller which item slot was chosen.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manages the level-up selection popup.
/// Supports dynamic grids scaling from 2 to 6 cards, item-slot replace/upgrade confirmation,
/// and multi-selection boss rewards.
/// </summary>
public class UpgradeUI : MonoBehaviour
{
    /// <summary>
    /// One card slot's widgets, assigned in the Inspector; root is what gets shown or hidden per
    /// option, and a card whose root is unassigned is left out of the slot list entirely.
    /// </summary>
    [System.Serializable]
    public class UpgradeCard
    {
        public GameObject root;
        public Button button;
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI descriptionText;
        /// <summary>
        /// Outline and backgroundImage may be left empty; SetupCard fills them from the button's
        /// own components the first time the card is set up.
        /// </summary>
        public Outline outline;
        public Image backgroundImage;
    }

    [Header("UI References")]
    [SerializeField] private GameObject panelRoot;         // Main popup panel
    [SerializeField] private TextMeshProUGUI headerText;     // e.g. "CLASS DRAFT (LEVEL X)" or "BOSS DEFEATED (LEVEL X)!"
    [SerializeField] private GridLayoutGroup gridLayout;     // Layout grid of cards
    
    /// <summary>
    /// RefreshCardsList takes these slots in order card1 to card6, and option i goes to the i-th
    /// assigned slot, so an unassigned slot shifts later options up rather than leaving a gap.
    /// </summary>
    [SerializeField] private UpgradeCard card1;
    [SerializeField] private UpgradeCard card2;
    [SerializeField] private UpgradeCard card3;
    [SerializeField] private UpgradeCard card4;
    [SerializeField] private UpgradeCard card5;
    [SerializeField] private UpgradeCard card6;

    [SerializeField] private Button confirmButton;
    [SerializeField] private TextMeshProUGUI confirmButtonText;
    [SerializeField] private Button skipButton;
    [SerializeField] private TextMeshProUGUI skipButtonText;
    private Button autoSkipItemToggleButton;
    private TextMeshProUGUI autoSkipItemToggleButtonText;

    // Warning popup when replacing or upgrading a held item
    [SerializeField] private GameObject replaceItemPopup;
    [SerializeField] private TextMeshProUGUI replaceItemPopupText;
    [SerializeField] private Button replaceItemNoButton;
    [SerializeField] private Button replaceItemYesButton;

    // Item draft: choosing where the selected item goes
    private Button replaceButton1;
    private Button replaceButton2;
    public int ReplaceSlot { get; private set; }  // Item slot index chosen in an item draft (0 or 1); 0 in the normal flow
    /// <summary>
    /// Slot remembered while the warning popup is open; OnReplaceItemYesClicked copies it into
    /// ReplaceSlot, while No leaves it unused.
    /// </summary>
    private int pendingReplaceSlot;
    /// <summary>
    /// Set per draft from the first option's category; it hides the confirm button and shows the
    /// slot buttons.
    /// </summary>
    private bool itemDraftActive;
    /// <summary>
    /// One-shot flag: ShowSystemChoices raises it just before ShowChoicesInternal, which copies it
    /// into systemDraftActive and clears it, so the next draft goes back to category-based headers.
    /// </summary>
    private bool pendingSystemDraft;
    private bool systemDraftActive;
    private bool itemDraftAllowSkip;

    /// <summary>
    /// Uses activeInHierarchy, so it also reads false when a parent of the panel is inactive.
    /// </summary>
    public bool IsDraftActive
    {
        get { return panelRoot != null && panelRoot.activeInHierarchy; }
    }

    /// <summary>
    /// Options of the draft on screen; option i is bound to slot i of allCardsList.
    /// </summary>
    private List<UpgradeOption> currentOptions = new List<UpgradeOption>();
    /// <summary>
    /// Parallel lists: position k in selectedIndices holds the card index of selectedOptions[k],
    /// and every add or remove touches both at the same position so they stay aligned.
    /// </summary>
    private List<int> selectedIndices = new List<int>();
    private List<UpgradeOption> selectedOptions = new List<UpgradeOption>();
    /// <summary>
    /// Number of cards that must be selected before confirm turns green; clamped in
    /// ShowChoicesInternal.
    /// </summary>
    private int requiredSelections = 1;

    /// <summary>
    /// A draft stores only one of the two callbacks; both are cleared when the draft ends so a
    /// later click cannot fire them again.
    /// </summary>
    private System.Action<UpgradeOption> onSingleSelectedCallback;
    private System.Action<List<UpgradeOption>> onMultiSelectedCallback;

    /// <summary>
    /// Outline colors for unselected and selected cards, applied by SetCardSelectedVisual.
    /// </summary>
    private readonly Color normalOutlineColor = new Color(0.30f, 0.30f, 0.35f, 0.6f);
    private readonly Color selectedOutlineColor = new Color(1f, 0.85f, 0.15f, 1f);
    private readonly Color normalCardBgColor = new Color(0.12f, 0.12f, 0.16f, 0.95f);
    private readonly Color selectedCardBgColor = new Color(0.20f, 0.22f, 0.30f, 0.98f);

    /// <summary>
    /// Rebuilt in Awake and at the start of every draft; it holds only slots whose root is
    /// assigned.
    /// </summary>
    private List<UpgradeCard> allCardsList = new List<UpgradeCard>();
    /// <summary>
    /// Color of the current header, reused to tint card backgrounds; ShowChoicesInternal sets it in
    /// every header branch.
    /// </summary>
    private string draftTitleHex = "#FFFFFF";
    /// <summary>
    /// Built lazily by SetLevelUpTitleVisible as a sibling placed above the header.
    /// </summary>
    private TextMeshProUGUI levelUpTitleText;

    private void Awake()
    {
        // Without an assigned panel the component's own object serves as the panel, so the hide at
        // the end of Awake hides this object until a draft reactivates it.
        if (panelRoot == null)
        {
            panelRoot = gameObject;
        }

        if (gridLayout == null)
        {
            gridLayout = GetComponentInChildren<GridLayoutGroup>(true);
        }

        if (confirmButton != null)
        {
            // Clearing first means a click runs this handler once, even if the Inspector also
            // wired it.
            confirmButton.onClick.RemoveAllListeners();
            confirmButton.onClick.AddListener(OnConfirmClicked);
            if (confirmButtonText != null)
            {
                // Auto-sizing between 14 and 22 lets long labels such as "UPGRADE" plus an item
                // title fit the button.
                confirmButtonText.enableAutoSizing = true;
                confirmButtonText.fontSizeMin = 14f;
                confirmButtonText.fontSizeMax = 22f;
            }
        }

        if (skipButton != null)
        {
            skipButton.onClick.RemoveAllListeners();
            skipButton.onClick.AddListener(OnSkipClicked);
            if (skipButtonText != null)
            {
                skipButtonText.enableAutoSizing = true;
                skipButtonText.fontSizeMin = 14f;
                skipButtonText.fontSizeMax = 22f;
            }
            // Skip stays hidden until a draft offers it.
            skipButton.gameObject.SetActive(false);
        }

        if (replaceItemPopup != null) replaceItemPopup.SetActive(false);
        if (replaceItemNoButton != null)
        {
            replaceItemNoButton.onClick.RemoveAllListeners();
            replaceItemNoButton.onClick.AddListener(OnReplaceItemNoClicked);
        }
        if (replaceItemYesButton != null)
        {
            replaceItemYesButton.onClick.RemoveAllListeners();
            replaceItemYesButton.onClick.AddListener(OnReplaceItemYesClicked);
        }

        // Build the two item-slot buttons (cloned from skip), one above the skip button
        EnsureReplaceButtons();

        // Slots are gathered before the panel hides; ShowChoicesInternal gathers them again for
        // each draft.
        RefreshCardsList();
        panelRoot.SetActive(false);
    }

    /// <summary>
    /// Only RogueliteUpgrade reads "UPGRADE DRAFT"; every other category, including ones not
    /// listed, reads "CLASS DRAFT".
    /// </summary>
    private static string GetUpgradeDraftName(UpgradeCategory category)
    {
        switch (category)
        {
            case UpgradeCategory.ActiveSpell:      return "CLASS DRAFT";
            case UpgradeCategory.SpellUpgrade:     return "CLASS DRAFT";
            case UpgradeCategory.RogueliteUpgrade: return "UPGRADE DRAFT";
            default:                               return "CLASS DRAFT";
        }
    }

    /// <summary>
    /// On the first visible request it builds a TextMeshPro object as a sibling of the header,
    /// copying its anchors and pivot and lifting it by half the header height plus 70; a
    /// 100-unit-tall header puts the title 120 units higher. A hide request before anything exists
    /// does nothing, and the title is never built without a header.
    /// </summary>
    private void SetLevelUpTitleVisible(bool visible, string title = "Level up!")
    {
        if (levelUpTitleText == null)
        {
            if (!visible || headerText == null) return;
            GameObject titleObj = new GameObject("LevelUpTitle", typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform titleRect = titleObj.GetComponent<RectTransform>();
            RectTransform headerRect = headerText.rectTransform;
            titleRect.SetParent(headerRect.parent, false);
            titleRect.anchorMin = headerRect.anchorMin;
            titleRect.anchorMax = headerRect.anchorMax;
            titleRect.pivot = headerRect.pivot;
            titleRect.sizeDelta = new Vector2(headerRect.sizeDelta.x, 80f);
            titleRect.anchoredPosition = headerRect.anchoredPosition + new Vector2(0f, headerRect.rect.height * 0.5f + 70f);
            levelUpTitleText = titleObj.GetComponent<TextMeshProUGUI>();
            // If these Resources assets are not found, the text keeps its default font and
            // material.
            TMP_FontAsset font = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            Material outline = Resources.Load<Material>("Fonts & Materials/LiberationSans SDF - Outline");
            if (font != null) levelUpTitleText.font = font;
            if (outline != null) levelUpTitleText.fontSharedMaterial = outline;
            levelUpTitleText.text = "Level up!";
            levelUpTitleText.alignment = TextAlignmentOptions.Center;
            levelUpTitleText.fontSize = 64f;
            levelUpTitleText.fontStyle = FontStyles.Bold;
            levelUpTitleText.color = new Color(1f, 0.85f, 0.15f, 1f);
            levelUpTitleText.raycastTarget = false;
        }

        // Runs on every call, so later calls only retext and toggle the object already built.
        levelUpTitleText.text = title;
        levelUpTitleText.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Keeps only slots with both a card and a root, in card1 to card6 order.
    /// </summary>
    private void RefreshCardsList()
    {
        allCardsList.Clear();
        if (card1 != null && card1.root != null) allCardsList.Add(card1);
        if (card2 != null && card2.root != null) allCardsList.Add(card2);
        if (card3 != null && card3.root != null) allCardsList.Add(card3);
        if (card4 != null && card4.root != null) allCardsList.Add(card4);
        if (card5 != null && card5.root != null) allCardsList.Add(card5);
        if (card6 != null && card6.root != null) allCardsList.Add(card6);
    }

    /// <summary>
    /// Displays the selection popup with up to two options.
    /// </summary>
    public void ShowChoices(int completedLevel, UpgradeOption opt1, UpgradeOption opt2, System.Action<UpgradeOption> callback)
    {
        // Null options are dropped, so one null gives a single-card draft laid out in the
        // two-column grid.
        List<UpgradeOption> opts = new List<UpgradeOption>();
        if (opt1 != null) opts.Add(opt1);
        if (opt2 != null) opts.Add(opt2);
        ShowChoicesInternal(completedLevel, opts, callback, null, false, 1, false, "Skip");
    }

    /// <summary>
    /// Dynamically displays a selection popup scaling grid and cards from 2 to 6 options.
    /// </summary>
    public void ShowChoices(int completedLevel, List<UpgradeOption> options, System.Action<UpgradeOption> callback, bool isBossReward = false)
    {
        // Boss rewards ask for two picks; CompleteSelection then invokes this single-option
        // callback once per pick, in the order picked.
        int required = isBossReward ? 2 : 1;
        ShowChoicesInternal(completedLevel, options, callback, null, isBossReward, required, false, "Skip");
    }

    /// <summary>
    /// Caller-chosen pick count, later clamped between 1 and the option count; each pick reaches
    /// the callback separately.
    /// </summary>
    public void ShowRequiredChoices(int completedLevel, List<UpgradeOption> options, System.Action<UpgradeOption> callback, int requiredCount)
    {
        ShowChoicesInternal(completedLevel, options, callback, null, false, requiredCount, false, "Skip");
    }

    public void ShowItemChoices(int completedLevel, List<UpgradeOption> options, System.Action<UpgradeOption> callback, bool allowSkip = true)
    {
        // With skipping allowed and the game manager asking for auto-skip, no popup appears; the
        // callback at once gets the same "Skip" placeholder with id None that the skip button
        // sends.
        if (allowSkip && GameManager.Instance != null && GameManager.Instance.ShouldAutoSkipItemDraft())
        {
            callback?.Invoke(new UpgradeOption(UpgradeCategory.Item, UpgradeId.None, "Skip", "Keep your current item."));
            return;
        }

        ShowChoicesInternal(completedLevel, options, callback, null, false, 1, allowSkip, "Skip");
    }

    public void ShowSystemChoices(int completedLevel, List<UpgradeOption> options, System.Action<UpgradeOption> callback, int skipsLeft)
    {
        pendingSystemDraft = true;
        // Skip is offered only while skipsLeft is above 0; with 3 left the button reads "SKIP
        // DRAFT (3 LEFT)" after ToUpper.
        ShowChoicesInternal(completedLevel, options, callback, null, false, 1, skipsLeft > 0, "Skip draft (" + skipsLeft + " left)");
        if (headerText != null)
        {
            // Overwrites whatever header ShowChoicesInternal chose, item, relic and mutator ones
            // included, and retints the cards to match.
            headerText.text = "<color=#FF9A9A>SYSTEM DRAFT (LEVEL " + completedLevel + ")</color>\nCHOOSE A SYSTEM";
            ApplyCardTitleColor("#FF9A9A");
        }
    }

    public void ShowRelicChoices(int completedLevel, List<UpgradeOption> options, System.Action<UpgradeOption> callback)
    {
        // Relic drafts are recognised later from the first option's category, so this is a
        // single-pick draft with no skip.
        ShowChoicesInternal(completedLevel, options, callback, null, false, 1, false, "Skip");
    }

    /// <summary>
    /// Presents multi-selection list when bosses award chest rewards (e.g. pick 2 from 6).
    /// </summary>
    public void ShowChoices(int completedLevel, List<UpgradeOption> options, System.Action<List<UpgradeOption>> callback, bool isBossReward = false, int requiredSelections = 1)
    {
        // isBossReward overrides requiredSelections with 2; the picks reach the callback as one
        // list in selection order.
        int required = isBossReward ? 2 : requiredSelections;
        ShowChoicesInternal(completedLevel, options, null, callback, isBossReward, required, false, "Skip");
    }

    /// <summary>
    /// Call this only with options of one category, since the draft type, header and colors come
    /// from the first option alone.
    /// </summary>
    private void ShowChoicesInternal(int completedLevel, List<UpgradeOption> options, System.Action<UpgradeOption> singleCb, System.Action<List<UpgradeOption>> multiCb, bool isBossReward, int requiredCount, bool allowSkip = false, string skipTitle = "Skip")
    {
        RefreshCardsList();
        // A null list is treated as empty, so every card hides.
        currentOptions = options ?? new List<UpgradeOption>();
        onSingleSelectedCallback = singleCb;
        onMultiSelectedCallback = multiCb;
        // A boss reward with 6 options requires 2, but with only 1 option the clamp lowers it to 1
        // so confirm is still reachable.
        requiredSelections = Mathf.Clamp(requiredCount, 1, currentOptions.Count);
        selectedIndices.Clear();
        selectedOptions.Clear();

        bool isItemDraft = currentOptions.Count > 0 && currentOptions[0].category == UpgradeCategory.Item;
        itemDraftActive = isItemDraft;
        // Consumes the one-shot flag here, before the header is built.
        systemDraftActive = pendingSystemDraft;
        pendingSystemDraft = false;
        itemDraftAllowSkip = allowSkip;
        if (autoSkipItemToggleButton != null)
        {
            autoSkipItemToggleButton.gameObject.SetActive(false);
            UpdateAutoSkipItemToggleButtonUI();
        }

        if (skipButton != null)
        {
            // In item drafts skip is always shown but only clickable when allowSkip; other drafts
            // show it only when allowSkip is set.
            skipButton.gameObject.SetActive(allowSkip || isItemDraft);
            skipButton.interactable = allowSkip || !isItemDraft;
            if ((allowSkip || isItemDraft) && skipButtonText != null)
            {
                skipButtonText.text = skipTitle.ToUpper();
            }
        }

        if (gridLayout != null)
        {
            // Tiers: 1 or 2 options give two columns of 520×380, 3 a row of 370×380, 4 a 2×2 of
            // shorter 400×200 cards, and 5 or more three columns of 370×200.
            if (currentOptions.Count <= 2)
            {
                gridLayout.cellSize = new Vector2(520f, 380f);
                gridLayout.spacing = new Vector2(50f, 20f);
                gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gridLayout.constraintCount = 2;
                gridLayout.childAlignment = TextAnchor.MiddleCenter;
            }
            else if (currentOptions.Count == 3)
            {
                gridLayout.cellSize = new Vector2(370f, 380f);
                gridLayout.spacing = new Vector2(25f, 20f);
                gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gridLayout.constraintCount = 3;
                gridLayout.childAlignment = TextAnchor.MiddleCenter;
            }
            else if (currentOptions.Count == 4)
            {
                gridLayout.cellSize = new Vector2(400f, 200f);
                gridLayout.spacing = new Vector2(40f, 30f);
                gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gridLayout.constraintCount = 2;
                gridLayout.childAlignment = TextAnchor.MiddleCenter;
            }
            else
            {
                gridLayout.cellSize = new Vector2(370f, 200f);
                gridLayout.spacing = new Vector2(24f, 18f);
                gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                gridLayout.constraintCount = 3;
                gridLayout.childAlignment = TextAnchor.MiddleCenter;
            }
        }

        if (headerText != null)
        {
            bool isRelicDraft = currentOptions.Count > 0 && currentOptions[0].category == UpgradeCategory.Relic;
            bool isMutatorDraft = currentOptions.Count > 0 && currentOptions[0].category == UpgradeCategory.Mutator;
            // Branch order matters: item, relic and mutator categories win over isBossReward, so a
            // boss reward made of relics still reads CASTLE DRAFT.
            if (isItemDraft)
            {
                draftTitleHex = "#55FFAA";
                headerText.text = allowSkip
                    ? $"<color=#55FFAA>ITEM DRAFT</color>\nREPLACE, UPGRADE OR SKIP"
                    : $"<color=#55FFAA>ITEM DRAFT</color>\nCHOOSE AN ITEM";
            }
            else if (isRelicDraft)
            {
                draftTitleHex = "#FFCC55";
                headerText.text = $"<color=#FFCC55>CASTLE DRAFT (LEVEL {completedLevel})</color>" + $"\nCHOOSE AN UPGRADE";
            }
            else if (isMutatorDraft)
            {
                draftTitleHex = "#BB88FF";
                headerText.text = $"<color=#BB88FF>MUTATOR DRAFT (LEVEL {completedLevel})</color>" + $"\nCHOOSE A DISADVANTAGE";
            }
            else if (isBossReward)
            {
                draftTitleHex = "#FF8800";
                headerText.text = $"<color=#FF8800>BOSS DEFEATED (LEVEL {completedLevel})!</color>" + $"\nCHOOSE 2 UPGRADES";
            }
            else
            {
                bool isSpellOnly = currentOptions.Count > 0 && currentOptions[0].category == UpgradeCategory.ActiveSpell;
                // systemDraftActive outranks the category-based name; system and roguelite drafts
                // are blue, the rest gold.
                string draftName = systemDraftActive ? "SYSTEM DRAFT" : GetUpgradeDraftName(currentOptions.Count > 0 ? currentOptions[0].category : UpgradeCategory.SpellUpgrade);
                string color = systemDraftActive || (currentOptions.Count > 0 && currentOptions[0].category == UpgradeCategory.RogueliteUpgrade) ? "#55CCFF" : "#FFCC55";
                draftTitleHex = color;
                headerText.text = $"<color={color}>{draftName} (LEVEL {completedLevel})</color>" +
                                  $"\nCHOOSE {(isSpellOnly ? "A SPELL" : "AN UPGRADE")}";
            }
            ApplyCardTitleColor(draftTitleHex);
            // Item drafts read "Loot found!", the rest "Level up!"; the title appears only when
            // headerText is assigned, since this block depends on it.
            SetLevelUpTitleVisible(true, isItemDraft ? "Loot found!" : "Level up!");
        }

        for (int i = 0; i < allCardsList.Count; i++)
        {
            UpgradeCard card = allCardsList[i];
            if (card == null || card.root == null) continue;

            if (i < currentOptions.Count)
            {
                card.root.SetActive(true);
                UpgradeOption opt = currentOptions[i];
                SetupCard(card, opt, currentOptions.Count);
                SetCardSelectedVisual(card, false);

                // Copied into a local so each lambda captures its own index rather than the loop
                // variable, which is shared across iterations.
                int cardIdx = i;
                if (card.button != null)
                {
                    // Clearing keeps a card from also reporting the option it held in an earlier
                    // draft.
                    card.button.onClick.RemoveAllListeners();
                    card.button.onClick.AddListener(() => OnCardClicked(cardIdx, opt));
                }
            }
            else
            {
                // Slots past the option count are hidden.
                card.root.SetActive(false);
            }
        }

        // Runs after the cards are bound, so the label and slot buttons reflect the new draft's
        // empty selection.
        UpdateConfirmButtonState();

        if (panelRoot != null)
        {
            panelRoot.SetActive(true);
        }
        MenuGoblinRain.SetDraftActive(true);
        gameObject.SetActive(true);
        // Applies skip visibility again after the panel and this object are activated.
        if (skipButton != null) skipButton.gameObject.SetActive(allowSkip || isItemDraft);
        if (autoSkipItemToggleButton != null)
        {
            autoSkipItemToggleButton.gameObject.SetActive(false);
            UpdateAutoSkipItemToggleButtonUI();
        }
    }

    private void EnsureAutoSkipItemToggleButton()
    {
        if (autoSkipItemToggleButton != null || skipButton == null) return;

        autoSkipItemToggleButton = Instantiate(skipButton, skipButton.transform.parent, false);
        autoSkipItemToggleButton.name = "AutoSkipItemToggleButton";
        autoSkipItemToggleButton.onClick.RemoveAllListeners();
        autoSkipItemToggleButton.onClick.AddListener(ToggleAutoSkipItemLevel2);
        autoSkipItemToggleButtonText = autoSkipItemToggleButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (autoSkipItemToggleButtonText != null)
        {
            autoSkipItemToggleButtonText.enableAutoSizing = true;
            autoSkipItemToggleButtonText.fontSizeMin = 14f;
            autoSkipItemToggleButtonText.fontSizeMax = 22f;
        }
        autoSkipItemToggleButton.gameObject.SetActive(false);
    }

    public void UpdateAutoSkipItemToggleButtonUI()
    {
        if (autoSkipItemToggleButton == null) return;
        bool on = GameManager.Instance != null && GameManager.Instance.AutoSkipItemLevel2;
        if (autoSkipItemToggleButtonText != null) autoSkipItemToggleButtonText.text = on ? "<b>AUTO SKIP ITEM LV2: ON</b>" : "<b>AUTO SKIP ITEM LV2: OFF</b>";
        Outline outline = autoSkipItemToggleButton.GetComponent<Outline>();
        if (outline != null)
        {
            outline.enabled = on;
            outline.effectColor = new Color(0f, 1f, 0.5f, 1f);
        }
    }

    private void ToggleAutoSkipItemLevel2()
    {
        GameManager gm = GameManager.Instance;
        if (gm == null) return;
        bool newState = gm.ToggleAutoSkipItemLevel2();
        UpdateAutoSkipItemToggleButtonUI();
        if (newState && skipButton != null && skipButton.gameObject.activeSelf && gm.ShouldAutoSkipItemDraft())
        {
            OnSkipClicked();
        }
    }

    /// <summary>
    /// Tints each card's background, the assigned image or else the button's Image, to the parsed
    /// color; title text is not touched, and an unparsable hex changes nothing.
    /// </summary>
    private void ApplyCardTitleColor(string hex)
    {
        Color color;
        if (!ColorUtility.TryParseHtmlString(hex, out color)) return;
        for (int i = 0; i < allCardsList.Count; i++)
        {
            UpgradeCard card = allCardsList[i];
            if (card == null) continue;
            Image bg = card.backgroundImage != null ? card.backgroundImage : (card.button != null ? card.button.GetComponent<Image>() : null);
            if (bg != null) bg.color = color;
        }
    }

    /// <summary>
    /// Fills one card's texts from its option and caches the outline and background components that
    /// later highlight and tint calls use.
    /// </summary>
    private void SetupCard(UpgradeCard card, UpgradeOption option, int totalOptionsCount)
    {
        if (card == null || option == null) return;

        // Two or fewer options get larger cards, so description text may grow to 20 instead of 16.
        bool scaleTextUp = totalOptionsCount <= 2;

        if (card.titleText != null)
        {
            string levelSuffix = "";
            // Only these four categories get a level suffix; spell categories show the bare title.
            if (option.category == UpgradeCategory.Mutator || option.category == UpgradeCategory.RogueliteUpgrade || option.category == UpgradeCategory.Item || option.category == UpgradeCategory.Relic)
            {
                // These ids never show a level number or MAX.
                bool isPrimaryUnique =
                    option.id == UpgradeId.Roguelite_SecondaryAttack ||
                    option.id == UpgradeId.Roguelite_PetCount ||
                    option.id == UpgradeId.Roguelite_LesserAttack ||
                    option.id == UpgradeId.Roguelite_CastleAttack ||
                    option.id == UpgradeId.Roguelite_CastleCripple ||
                    option.id == UpgradeId.Roguelite_CastleLaser ||
                    option.id == UpgradeId.Roguelite_CastleBomb ||
                    option.id == UpgradeId.Roguelite_Immolate ||
                    option.id == UpgradeId.Roguelite_Barricade ||
                    option.id == UpgradeId.Roguelite_TreeGate;

                // Checks run in order: None gets nothing; items show the level clamped to 1–2
                // (level 3 reads "(Lv.2)", 0 reads "(Lv.1)"); relics show at least 1; the rest
                // show an underlined MAX when maxed and their level otherwise, except the ids
                // above, which stay bare.
                if (option.id == UpgradeId.None)
                {
                    levelSuffix = "";
                }
                else if (option.category == UpgradeCategory.Item) levelSuffix = " (Lv." + Mathf.Clamp(option.level, 1, 2) + ")";
                else if (option.category == UpgradeCategory.Relic) levelSuffix = " (Lv." + Mathf.Max(1, option.level) + ")";
                else if (option.isMaxLevel) levelSuffix = isPrimaryUnique ? "" : " (Lv.<u>MAX</u>)";
                else if (!isPrimaryUnique) levelSuffix = " (Lv." + option.level + ")";
            }
            card.titleText.text = option.title + levelSuffix;
        }

        if (card.descriptionText != null)
        {
            card.descriptionText.text = option.description;
            card.descriptionText.enableAutoSizing = true;
            card.descriptionText.fontSizeMin = 12f;
            card.descriptionText.fontSizeMax = scaleTextUp ? 20f : 16f;
        }

        if (card.outline == null && card.button != null)
        {
            // When the button has no Outline one is added; its 4-unit offset is replaced by
            // SetCardSelectedVisual.
            card.outline = card.button.GetComponent<Outline>() ?? card.button.gameObject.AddComponent<Outline>();
            card.outline.effectDistance = new Vector2(4f, -4f);
        }
        if (card.backgroundImage == null && card.button != null)
            card.backgroundImage = card.button.GetComponent<Image>();
    }

    /// <summary>
    /// Single-pick drafts replace the current choice. Multi-pick drafts toggle the card and, when
    /// full, drop the oldest pick: with 2 required and cards 0 and 2 chosen, clicking 4 gives [2,
    /// 4], and clicking 2 again deselects it.
    /// </summary>
    private void OnCardClicked(int cardIndex, UpgradeOption option)
    {
        if (requiredSelections == 1)
        {
            selectedIndices.Clear();
            selectedOptions.Clear();
            selectedIndices.Add(cardIndex);
            selectedOptions.Add(option);
        }
        else
        {
            if (selectedIndices.Contains(cardIndex))
            {
                int removeIdx = selectedIndices.IndexOf(cardIndex);
                selectedIndices.RemoveAt(removeIdx);
                selectedOptions.RemoveAt(removeIdx);
            }
            else
            {
                if (selectedIndices.Count >= requiredSelections)
                {
                    selectedIndices.RemoveAt(0);
                    selectedOptions.RemoveAt(0);
                }
                selectedIndices.Add(cardIndex);
                selectedOptions.Add(option);
            }
        }

        // Every slot is repainted, since the previous pick may be on any card.
        for (int i = 0; i < allCardsList.Count; i++)
        {
            SetCardSelectedVisual(allCardsList[i], selectedIndices.Contains(i));
        }

        UpdateConfirmButtonState();
    }

    private void SetCardSelectedVisual(UpgradeCard card, bool isSelected)
    {
        if (card == null) return;
        if (card.outline != null)
        {
            // The outline stays on for all cards; selection shows only through color and a thicker
            // 5-unit offset instead of 2.
            card.outline.enabled = true;
            card.outline.effectColor = isSelected ? selectedOutlineColor : normalOutlineColor;
            card.outline.effectDistance = isSelected ? new Vector2(5f, -5f) : new Vector2(2f, -2f);
        }
    }

    private void UpdateConfirmButtonState()
    {
        // Confirm is usable only when exactly the required number of cards is chosen.
        bool canConfirm = selectedOptions.Count == requiredSelections;
        UpdateItemSlotButtons();

        // In item drafts the normal confirm is replaced by the two item-slot buttons.
        if (confirmButton != null)
        {
            // Hidden in item drafts, yet its state and label are still kept current below.
            confirmButton.gameObject.SetActive(!itemDraftActive);
            confirmButton.interactable = canConfirm;
            Image bg = confirmButton.GetComponent<Image>();
            if (bg != null)
            {
                bg.color = canConfirm ? new Color(0.18f, 0.72f, 0.28f, 1f) : new Color(0.35f, 0.35f, 0.35f, 0.6f);
            }
        }

        if (confirmButtonText != null)
        {
            if (requiredSelections == 1)
            {
                if (selectedOptions.Count == 1)
                {
                    string verb = "PICK";
                    UpgradeOption chosen = selectedOptions[0];
                    if (chosen != null && chosen.category == UpgradeCategory.Item && chosen.id != UpgradeId.None)
                    {
                        // A pick the player already holds turns the label into "UPGRADE" plus the
                        // title; a non-item pick reads just "PICK".
                        PlayerController player = Object.FindFirstObjectByType<PlayerController>(FindObjectsInactive.Include);
                        if (player != null && player.HasItem(chosen.id)) verb = "UPGRADE";
                    }
                    bool isItemDraft = chosen != null && chosen.category == UpgradeCategory.Item;
                    confirmButtonText.text = isItemDraft ? verb + " " + selectedOptions[0].title.ToUpper() : "PICK";
                    confirmButtonText.color = Color.white;
                }
                else
                {
                    bool isItemDraft = currentOptions.Count > 0 && currentOptions[0].category == UpgradeCategory.Item;
                    bool isMutatorDraft = currentOptions.Count > 0 && currentOptions[0].category == UpgradeCategory.Mutator;
                    confirmButtonText.text = isItemDraft ? "SELECT AN ITEM" : isMutatorDraft ? "SELECT A MUTATOR" : systemDraftActive ? "SELECT A SYSTEM" : (currentOptions.Count > 0 && currentOptions[0].category == UpgradeCategory.ActiveSpell ? "SELECT A SPELL" : "SELECT AN UPGRADE");
                    confirmButtonText.color = new Color(0.7f, 0.7f, 0.7f, 0.8f);
                }
            }
            else
            {
                if (selectedOptions.Count == requiredSelections)
                {
                    // Lists every pick in selection order, for example "PICK A & B".
                    confirmButtonText.text = "PICK " + string.Join(" & ", selectedOptions.ConvertAll(o => o.title.ToUpper()));
                    confirmButtonText.color = Color.white;
                }
                else if (selectedOptions.Count > 0)
                {
                    // With 2 required and 1 chosen, remaining is 1 and the label reads "SELECT 1
                    // MORE UPGRADE (1/2)"; the plural S appears only when more than one remains.
                    int remaining = requiredSelections - selectedOptions.Count;
                    confirmButtonText.text = $"SELECT {remaining} MORE UPGRADE{(remaining > 1 ? "S" : "")} ({selectedOptions.Count}/{requiredSelections})";
                    confirmButtonText.color = new Color(0.95f, 0.85f, 0.4f, 0.95f);
                }
                else
                {
                    confirmButtonText.text = $"SELECT {requiredSelections} UPGRADES (0/{requiredSelections})";
                    confirmButtonText.color = new Color(0.7f, 0.7f, 0.7f, 0.8f);
                }
            }
        }
    }

    /// <summary>
    /// Ends the draft without a choice: a single-option callback receives the "Skip" placeholder
    /// with id None, while a list callback is dropped without being called.
    /// </summary>
    private void OnSkipClicked()
    {
        MenuGoblinRain.SetDraftActive(false);
        if (panelRoot != null)
        {
            panelRoot.SetActive(false);
        }

        selectedIndices.Clear();
        selectedOptions.Clear();

        // Callbacks are cleared before invoking, so a callback that opens the next draft keeps the
        // callbacks it just stored.
        System.Action<UpgradeOption> cbSingle = onSingleSelectedCallback;
        onSingleSelectedCallback = null;
        onMultiSelectedCallback = null;

        if (cbSingle != null)
        {
            // Cancel chosen selection entirely
            cbSingle.Invoke(new UpgradeOption(UpgradeCategory.Item, UpgradeId.None, "Skip", "Keep your current item."));
        }
    }

    private void OnConfirmClicked()
    {
        // Needs a full selection; extra clicks before that do nothing.
        if (selectedOptions.Count < requiredSelections) return;

        PlayerController player;
        // A brand-new item while both slots are full must go through a slot button, so confirming
        // does nothing.
        if (NeedsReplaceSelection(out player))
        {
            return;
        }

        // Reset so a slot chosen in an earlier item draft does not carry into this result.
        ReplaceSlot = 0;
        CompleteSelection();
    }

    /// <summary>Player is at capacity and the pick is a brand-new item: it must go through an item-slot button instead of confirming.</summary>
    private bool NeedsReplaceSelection(out PlayerController player)
    {
        // Set first so every early return leaves it assigned; a player is looked up only for a
        // single real item pick.
        player = null;
        if (requiredSelections != 1 || selectedOptions.Count != 1) return false;
        UpgradeOption opt = selectedOptions[0];
        if (opt == null || opt.category != UpgradeCategory.Item || opt.id == UpgradeId.None) return false;
        player = Object.FindFirstObjectByType<PlayerController>(FindObjectsInactive.Include);
        // True only when both slots are full and the item is not already held, as when holding two
        // items and picking a third.
        return player != null && player.HasHeldItem && player.HasHeldItem2 && !player.HasItem(opt.id);
    }

    /// <summary>
    /// Writes the first TextMeshPro label under the button, inactive children included.
    /// </summary>
    private static void SetButtonLabel(Button button, string label)
    {
        if (button == null) return;
        TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null) text.text = label;
    }

    /// <summary>
    /// Clones the skip button as a green slot button that starts hidden and reports its slot to
    /// OnItemSlotClicked.
    /// </summary>
    private Button CreateReplaceButton(string objectName, int slot)
    {
        Button newBtn = Instantiate(skipButton, skipButton.transform.parent);
        newBtn.name = objectName;
        Image bg = newBtn.GetComponent<Image>();
        if (bg != null) bg.color = new Color(0.18f, 0.72f, 0.28f, 1f);
        // The clone inherits the skip button's position, which under a VerticalLayoutGroup
        // ignores anchored position. Only free-positioned clones (no layout) get offset.
        RectTransform skipRect = skipButton.GetComponent<RectTransform>();
        RectTransform rt = newBtn.GetComponent<RectTransform>();
        if (rt != null && skipRect != null && skipButton.transform.parent.GetComponent<LayoutGroup>() == null)
        {
            // Free-positioned clones stack above skip, slot 1 one step up and slot 0 two; with a
            // 60-unit skip button they sit 70 and 140 units higher.
            rt.anchoredPosition = skipRect.anchoredPosition + new Vector2(0f, (slot == 0 ? 2 : 1) * (skipRect.rect.height + 10f));
        }
        newBtn.onClick.RemoveAllListeners();
        // Each lambda captures its own slot parameter, so the two buttons report 0 and 1.
        newBtn.onClick.AddListener(() => OnItemSlotClicked(slot));
        newBtn.gameObject.SetActive(false);
        return newBtn;
    }

    /// <summary>
    /// The skip button is the template, so without it no slot buttons exist and
    /// UpdateItemSlotButtons returns early; buttons already built are kept.
    /// </summary>
    private void EnsureReplaceButtons()
    {
        if (skipButton == null) return;

        if (replaceButton1 == null)
        {
            replaceButton1 = CreateReplaceButton("ReplaceItem1Button", 0);
        }
        if (replaceButton2 == null)
        {
            replaceButton2 = CreateReplaceButton("ReplaceItem2Button", 1);
        }
    }

    /// <summary>Refresh the two item-slot buttons shown above the skip button during an item draft.</summary>
    private void UpdateItemSlotButtons()
    {
        // Called on every refresh; only missing buttons get built.
        EnsureReplaceButtons();
        if (replaceButton1 == null || replaceButton2 == null) return;

        bool active = itemDraftActive;
        replaceButton1.gameObject.SetActive(active);
        replaceButton2.gameObject.SetActive(active);
        // Keeps skip after the two clones among its siblings, so a layout group places it last.
        skipButton.transform.SetAsLastSibling();
        if (!active) return;

        PlayerController player = Object.FindFirstObjectByType<PlayerController>(FindObjectsInactive.Include);
        if (player == null) return;

        UpgradeOption chosen = selectedOptions.Count == 1 ? selectedOptions[0] : null;
        // Only a real item pick counts; the placeholder or a non-item pick leaves every slot
        // button disabled.
        if (chosen != null && (chosen.category != UpgradeCategory.Item || chosen.id == UpgradeId.None)) chosen = null;

        bool atCapacity = player.HasHeldItem && player.HasHeldItem2;
        bool isUpgrade = chosen != null && player.HasItem(chosen.id);

        for (int slot = 0; slot < 2; slot++)
        {
            Button btn = slot == 0 ? replaceButton1 : replaceButton2;
            bool occupied = player.GetItemLevelInSlot(slot) > 0;
            bool canClick;
            string label;

            // For an upgrade, only the slot holding that id is clickable. For a new item, an empty
            // slot is clickable, and when both slots are full each becomes "Replace". With one
            // item in slot 0 and a new pick, slot 0 shows "Slot 1:" plus its name, disabled, and
            // slot 1 shows "Pick in slot 2", enabled.
            if (isUpgrade && player.GetItemIdInSlot(slot) == chosen.id)
            {
                canClick = true;
                label = "Upgrade: " + chosen.title;
            }
            else
            {
                // An upgrade pick disables every slot except the one holding that id.
                canClick = chosen != null && !isUpgrade && (!occupied || atCapacity);
                if (atCapacity)
                {
                    label = "Replace: " + player.GetHeldItemDisplayName(slot);
                }
                else if (occupied)
                {
                    label = "Slot " + (slot + 1) + ": " + player.GetHeldItemDisplayName(slot);
                }
                else
                {
                    label = "Pick in slot " + (slot + 1);
                }
            }

            btn.interactable = canClick;
            SetButtonLabel(btn, label);
            Image bg = btn.GetComponent<Image>();
            if (bg != null) bg.color = canClick ? new Color(0.18f, 0.72f, 0.28f, 1f) : new Color(0.35f, 0.35f, 0.35f, 0.6f);
        }
    }

    /// <summary>
    /// Upgrading a held item shows the level-2 notice, a new item with both slots full shows the
    /// loss warning, and anything else commits straight to the clicked slot.
    /// </summary>
    private void OnItemSlotClicked(int slot)
    {
        if (selectedOptions.Count != 1) return;

        PlayerController player = Object.FindFirstObjectByType<PlayerController>(FindObjectsInactive.Include);

        // Upgrading a held item -> warn about holding a level 2 item first
        if (player != null && player.HasItem(selectedOptions[0].id) && (selectedOptions[0].category == UpgradeCategory.Item))
        {
            ShowUpgradeWarning(slot);
            return;
        }

        // Clicked a slot that holds a different item -> confirm replacement
        if (player != null && player.HasHeldItem && player.HasHeldItem2 && !player.HasItem(selectedOptions[0].id))
        {
            ShowReplaceWarning(slot);
            return;
        }

        ReplaceSlot = slot;
        CompleteSelection();
    }

    /// <summary>
    /// Reuses the replace popup and then swaps its text for the level-2 notice; Yes still commits
    /// the remembered slot.
    /// </summary>
    private void ShowUpgradeWarning(int slot)
    {
        ShowReplaceWarning(slot);
        if (replaceItemPopupText != null) replaceItemPopupText.text = "WARNING\n\nWhile you hold a level 2 item, you will not roll any other level 2 items.";
    }

    /// <summary>
    /// Remembers the slot, relabels and recolors Yes and No, and names the held item in upper case,
    /// or "THIS ITEM" when no player is found.
    /// </summary>
    private void ShowReplaceWarning(int slot)
    {
        pendingReplaceSlot = slot;
        SetButtonLabel(replaceItemYesButton, "I understand");
        SetButtonLabel(replaceItemNoButton, "No");
        Image yesBg = replaceItemYesButton != null ? replaceItemYesButton.GetComponent<Image>() : null;
        if (yesBg != null) yesBg.color = new Color(0.15f, 0.45f, 0.25f, 0.9f);
        Image noBg = replaceItemNoButton != null ? replaceItemNoButton.GetComponent<Image>() : null;
        if (noBg != null) noBg.color = new Color(0.45f, 0.15f, 0.15f, 0.9f);

        PlayerController player = Object.FindFirstObjectByType<PlayerController>(FindObjectsInactive.Include);
        string heldName = player != null ? player.GetHeldItemDisplayName(slot) : "this item";
        if (replaceItemPopupText != null)
        {
            replaceItemPopupText.text = "WARNING\n\nYour " + heldName.ToUpper() + " will be lost permanently.";
        }

        if (replaceItemPopup != null) replaceItemPopup.SetActive(true);
    }

    /// <summary>
    /// Only the popup closes; the draft and its selection stay, so another slot can be chosen.
    /// </summary>
    private void OnReplaceItemNoClicked()
    {
        if (replaceItemPopup != null) replaceItemPopup.SetActive(false);
    }

    private void OnReplaceItemYesClicked()
    {
        if (replaceItemPopup != null) replaceItemPopup.SetActive(false);
        // Commits the slot remembered when the popup opened.
        ReplaceSlot = pendingReplaceSlot;
        CompleteSelection();
    }

    /// <summary>
    /// Every path that commits a choice ends here: a list callback gets all picks at once, and a
    /// single-option callback is invoked once per pick in selection order.
    /// </summary>
    private void CompleteSelection()
    {
        MenuGoblinRain.SetDraftActive(false);
        if (panelRoot != null)
        {
            panelRoot.SetActive(false);
        }

        // The copy is needed because the selection lists are cleared next and a callback that
        // opens the next draft refills them.
        List<UpgradeOption> chosen = new List<UpgradeOption>(selectedOptions);
        selectedIndices.Clear();
        selectedOptions.Clear();

        System.Action<UpgradeOption> cbSingle = onSingleSelectedCallback;
        System.Action<List<UpgradeOption>> cbMulti = onMultiSelectedCallback;
        onSingleSelectedCallback = null;
        onMultiSelectedCallback = null;

        if (cbMulti != null)
        {
            cbMulti.Invoke(chosen);
        }
        else if (cbSingle != null)
        {
            foreach (var opt in chosen)
            {
                cbSingle.Invoke(opt);
            }
        }
    }
}
