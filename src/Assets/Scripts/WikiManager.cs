/*
 * Builds and runs an in-game wiki. In Awake it creates any missing Items, Etc and Achievements
 * panels and their nav buttons under the assigned wiki panel. It then turns the ContentArea into a
 * vertical ScrollRect and reparents each panel under one shared scroll content. Start fills each
 * panel with rich text once. Each Show call activates one panel, hides the rest, and resizes the
 * scroll content to that panel's measured text height before scrolling to the top. The pieces are
 * tied together by GameObject names (NavRow, ContentArea, WikiScrollContent), which are found
 * through one recursive name search.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

/// <summary>
/// Expects mainWikiPanel to have descendants named NavRow and ContentArea. When either is missing,
/// the Ensure steps that need it return early and those generated panels, buttons or scrolling are
/// simply absent.
/// </summary>
public class WikiManager : MonoBehaviour
{
    /// <summary>
    /// mainWikiPanel is the root for every name lookup and the source of the font copied onto
    /// generated text. OpenWiki and CloseWiki toggle it directly, without a null check.
    /// </summary>
    [Header("Main Navigation")]
    [SerializeField] private GameObject mainWikiPanel;
    [SerializeField] private GameObject categoryButtonsContainer;
    /// <summary>
    /// Optional. When assigned, Awake wires it to CloseWiki.
    /// </summary>
    [SerializeField] private Button closeWikiButton;

 /// <summary>
 /// Any panel field may be left empty: ShowCategory and SetPanelText skip null panels. When empty,
 /// itemsPanel, etcPanel and achievementsPanel are generated in Awake.
 /// </summary>
 [Header("Category Panels")]
    [SerializeField] private GameObject charactersPanel;
    [SerializeField] private GameObject spellsPanel;
    [SerializeField] private GameObject spellUpgradesPanel;
    [SerializeField] private TextMeshProUGUI spellUpgradesTextLeft;
    [SerializeField] private TextMeshProUGUI spellUpgradesTextRight;
    [SerializeField] private GameObject statusPanel;
    [SerializeField] private GameObject secondaryPanel;
    [SerializeField] private GameObject upgradesPanel;
    [SerializeField] private GameObject classUpgradesPanel;
    [SerializeField] private TextMeshProUGUI classUpgradesTextLeft;
    [SerializeField] private TextMeshProUGUI classUpgradesTextRight;
    [SerializeField] private GameObject mutatorsPanel;
    [SerializeField] private GameObject enemiesPanel;
    [SerializeField] private GameObject itemsPanel;
    [SerializeField] private GameObject relicsPanel;
    [SerializeField] private GameObject etcPanel;
    [SerializeField] private GameObject achievementsPanel;

    /// <summary>
    /// The ScrollRect on ContentArea, set by EnsureWikiScroll. It stays null when ContentArea is
    /// not found, and RefreshWikiScroll then does nothing.
    /// </summary>
    private ScrollRect wikiScrollRect;
    /// <summary>
    /// Child of ContentArea that every panel is reparented under. Its height is rewritten each time
    /// a category is shown.
    /// </summary>
    private RectTransform wikiScrollContent;
    /// <summary>
    /// Snapshot of the panel fields taken once in Awake. Entries may be null, and a panel field
    /// reassigned later is not picked up by this list.
    /// </summary>
    private List<GameObject> allPanels;
    /// <summary>
    /// Row that MoveButtonToSecondaryRow moves buttons into. That method does nothing while this is
    /// null.
    /// </summary>
    private Transform secondaryNavRow;

    /// <summary>
    /// Extra height in pixels added below a panel's measured text. It is public, so it can be tuned
    /// in the inspector.
    /// </summary>
    public float wikiScrollPadding = 200f;

    private void Awake()
    {
        Transform primaryNavRow = FindChildByName(mainWikiPanel != null ? mainWikiPanel.transform : null, "NavRow");
        // Panels and buttons are generated before allPanels is built, because the list copies the
        // field values at that moment. A panel created after this point would never be toggled or
        // reparented into the scroll content.
        EnsureItemsPanel();
        // EnsureItemsButton runs before the Etc and Achievements buttons are created. Its change
        // to the NavRow layout also governs the buttons added after it.
        EnsureItemsButton();
        EnsureEtcPanel();
        EnsureEtcButton();
        EnsureAchievementsPanel();
        EnsureAchievementsButton();
        allPanels = new List<GameObject> {
            charactersPanel, spellsPanel, spellUpgradesPanel, classUpgradesPanel, statusPanel,
            secondaryPanel, upgradesPanel, mutatorsPanel, enemiesPanel, itemsPanel,
            relicsPanel, etcPanel, achievementsPanel
        };
        // Must follow the list construction: EnsureWikiScroll enumerates allPanels to move each
        // panel under the scroll content.
        EnsureWikiScroll();
        if (closeWikiButton != null)
        {
            // Listener is added once per instance, because Awake runs once per component.
            closeWikiButton.onClick.AddListener(CloseWiki);
        }
    }

    /// <summary>
    /// Finds or creates a row named NavRow2 beside the given nav row and forces it into the
    /// horizontal band from 80% to 90% of the parent's height. Returns null when there is no row or
    /// the row has no parent.
    /// </summary>
    private Transform EnsureSecondaryNavRow(Transform navRow)
    {
        if (navRow == null || navRow.parent == null) return null;

        // The search covers the parent itself and all of its descendants, including inactive ones.
        // A NavRow2 nested anywhere below is therefore reused rather than duplicated.
        Transform existing = FindChildByName(navRow.parent, "NavRow2");
        if (existing != null)
        {
            RectTransform rt = existing as RectTransform;
            if (rt != null)
            {
                // Anchors are reapplied to an existing row too, so a row saved in the scene with
                // another placement still ends up in the same band: full width, with zero offsets
                // so it fills its anchors exactly.
                rt.anchorMin = new Vector2(0f, 0.8f);
                rt.anchorMax = new Vector2(1f, 0.9f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }
            // The existing row may lack a layout group. GetComponent then returns null and
            // ConfigureSecondaryNavRow returns without changes.
            ConfigureSecondaryNavRow(existing.GetComponent<HorizontalLayoutGroup>());
            return existing;
        }

        GameObject row = new GameObject("NavRow2", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        // worldPositionStays is false so the anchors below are interpreted relative to the new
        // parent.
        row.transform.SetParent(navRow.parent, false);

        RectTransform rowRt = row.GetComponent<RectTransform>();
        rowRt.anchorMin = new Vector2(0f, 0.8f);
        rowRt.anchorMax = new Vector2(1f, 0.9f);
        rowRt.offsetMin = Vector2.zero;
        rowRt.offsetMax = Vector2.zero;

        HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
        ConfigureSecondaryNavRow(layout);
        return row.transform;
    }

    /// <summary>
    /// Centers the row's children with 10px padding and spacing. The children keep their own sizes,
    /// because the layout neither controls nor expands width or height.
    /// </summary>
    private void ConfigureSecondaryNavRow(HorizontalLayoutGroup layout)
    {
        if (layout == null) return;
        layout.padding = new RectOffset(10, 10, 10, 10);
        layout.spacing = 10f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        // With control and expand off, the group only positions children. A moved button keeps its
        // own sizeDelta, for example 180 by 88.
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.childControlWidth = false;
        layout.childControlHeight = false;
    }

    /// <summary>
    /// Does nothing when either row is missing or no descendant of navRow has the given name.
    /// Because the search is recursive, the button may be nested below navRow.
    /// </summary>
    private void MoveButtonToSecondaryRow(Transform navRow, string buttonName)
    {
        if (navRow == null || secondaryNavRow == null) return;
        Transform button = FindChildByName(navRow, buttonName);
        // worldPositionStays is false, so the button keeps its local size. The secondary row's
        // layout group then positions it.
        if (button != null) button.SetParent(secondaryNavRow, false);
    }

    /// <summary>
    /// Creates a full-size, hidden text panel under ContentArea only when the field is empty and
    /// ContentArea exists.
    /// </summary>
    private void EnsureRelicsPanel()
    {
        if (relicsPanel != null || mainWikiPanel == null) return;

        Transform contentArea = FindChildByName(mainWikiPanel.transform, "ContentArea");
        if (contentArea == null) return;

        relicsPanel = new GameObject("RelicsPanel", typeof(RectTransform));
        relicsPanel.transform.SetParent(contentArea, false);

        RectTransform panelRt = relicsPanel.GetComponent<RectTransform>();
        // Zero-to-one anchors with zero offsets stretch the panel over its parent.
        // MovePanelToScrollContent later replaces this layout once the panel joins the scroll
        // content.
        panelRt.anchorMin = Vector2.zero;
        panelRt.anchorMax = Vector2.one;
        panelRt.offsetMin = Vector2.zero;
        panelRt.offsetMax = Vector2.zero;

        // The text component sits on the panel object itself. SetPanelText's
        // GetComponentInChildren checks the object before its children, so it writes to this
        // component.
        TextMeshProUGUI text = relicsPanel.AddComponent<TextMeshProUGUI>();
        // The true argument includes inactive objects, so the font and material come from the
        // first text found anywhere under the wiki panel, even a hidden one. When none exists,
        // TextMeshPro's defaults stay.
        TextMeshProUGUI sample = mainWikiPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (sample != null)
        {
            text.font = sample.font;
            text.fontMaterial = sample.fontMaterial;
        }
        text.fontSize = 28;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableWordWrapping = true;
        // TextMeshPro margins are left, top, right, bottom: 40px at the sides and 30px at the top
        // and bottom.
        text.margin = new Vector4(40f, 30f, 40f, 30f);
        // Raycasts are off, so the text does not catch pointer events.
        text.raycastTarget = false;

        // Generated panels start hidden; only ShowCategory reveals them.
        relicsPanel.SetActive(false);
    }

    /// <summary>
    /// Makes sure NavRow holds a button named RelicsButton. The button is labeled Castle Upgrades
    /// and opens the relics panel.
    /// </summary>
    private void EnsureRelicsButton()
    {
        if (mainWikiPanel == null) return;

        Transform navRow = FindChildByName(mainWikiPanel.transform, "NavRow");
        if (navRow == null) return;

        // The recursive search can find a RelicsButton nested deeper inside NavRow. Reparenting
        // makes it a direct child so NavRow's layout arranges it. It is then left as is, with no
        // listener added.
        Transform existing = FindChildByName(navRow, "RelicsButton");
        if (existing != null)
        {
            existing.SetParent(navRow, false);
            return;
        }

        if (FindChildByName(navRow, "RelicsButton") != null) return;

        // Image comes first so the Button has a graphic to tint.
        GameObject button = new GameObject("RelicsButton", typeof(RectTransform), typeof(Image), typeof(Button));
        button.transform.SetParent(navRow, false);

        RectTransform buttonRt = button.GetComponent<RectTransform>();
        // The 180 by 88 size holds only while NavRow's layout does not control child width.
        buttonRt.sizeDelta = new Vector2(180f, 88f);

        Image image = button.GetComponent<Image>();
        // Same fill color as the other generated nav buttons.
        image.color = new Color32(0xBF, 0x33, 0x33, 0xFF);

        Button buttonComp = button.GetComponent<Button>();
        // targetGraphic lets the button's color transitions tint this image on hover and press.
        buttonComp.targetGraphic = image;
        buttonComp.onClick.AddListener(ShowRelics);

        // The label is a separate child stretched over the whole button, so its centered text
        // stays centered at whatever width the layout gives.
        GameObject textObj = new GameObject("Text", typeof(RectTransform));
        textObj.transform.SetParent(button.transform, false);
        RectTransform textRt = textObj.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = Vector2.zero;
        textRt.offsetMax = Vector2.zero;

        TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
        TextMeshProUGUI sample = mainWikiPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (sample != null)
        {
            text.font = sample.font;
            text.fontMaterial = sample.fontMaterial;
        }
        text.text = "Castle Upgrades";
        text.fontSize = 22;
        text.fontStyle = FontStyles.Normal;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
    }

    /// <summary>
    /// Same construction as EnsureRelicsPanel, for the Etc panel: only when the field is empty and
    /// ContentArea exists, then stretched, styled and hidden.
    /// </summary>
    private void EnsureEtcPanel()
    {
        if (etcPanel != null || mainWikiPanel == null) return;

        Transform contentArea = FindChildByName(mainWikiPanel.transform, "ContentArea");
        if (contentArea == null) return;

        etcPanel = new GameObject("EtcPanel", typeof(RectTransform));
        etcPanel.transform.SetParent(contentArea, false);

        RectTransform panelRt = etcPanel.GetComponent<RectTransform>();
        panelRt.anchorMin = Vector2.zero;
        panelRt.anchorMax = Vector2.one;
        panelRt.offsetMin = Vector2.zero;
        panelRt.offsetMax = Vector2.zero;

        TextMeshProUGUI text = etcPanel.AddComponent<TextMeshProUGUI>();
        TextMeshProUGUI sample = mainWikiPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (sample != null)
        {
            text.font = sample.font;
            text.fontMaterial = sample.fontMaterial;
        }
        text.fontSize = 28;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableWordWrapping = true;
        text.margin = new Vector4(40f, 30f, 40f, 30f);
        text.raycastTarget = false;

        etcPanel.SetActive(false);
    }

    /// <summary>
    /// Same pattern as EnsureRelicsButton. An existing EtcButton anywhere under NavRow is pulled up
    /// to be its direct child; otherwise a new one is created and wired to ShowEtc.
    /// </summary>
    private void EnsureEtcButton()
    {
        if (mainWikiPanel == null) return;

        Transform navRow = FindChildByName(mainWikiPanel.transform, "NavRow");
        if (navRow == null) return;

        Transform existing = FindChildByName(navRow, "EtcButton");
        if (existing != null)
        {
            existing.SetParent(navRow, false);
            return;
        }

        if (FindChildByName(navRow, "EtcButton") != null) return;

        GameObject button = new GameObject("EtcButton", typeof(RectTransform), typeof(Image), typeof(Button));
        button.transform.SetParent(navRow, false);

        RectTransform buttonRt = button.GetComponent<RectTransform>();
        buttonRt.sizeDelta = new Vector2(180f, 88f);

        Image image = button.GetComponent<Image>();
        image.color = new Color32(0xBF, 0x33, 0x33, 0xFF);

        Button buttonComp = button.GetComponent<Button>();
        buttonComp.targetGraphic = image;
        buttonComp.onClick.AddListener(ShowEtc);

        GameObject textObj = new GameObject("Text", typeof(RectTransform));
        textObj.transform.SetParent(button.transform, false);
        RectTransform textRt = textObj.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = Vector2.zero;
        textRt.offsetMax = Vector2.zero;

        TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
        TextMeshProUGUI sample = mainWikiPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (sample != null)
        {
            text.font = sample.font;
            text.fontMaterial = sample.fontMaterial;
        }
        text.text = "Etc";
        text.fontSize = 22;
        text.fontStyle = FontStyles.Normal;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
    }

    /// <summary>
    /// Same construction as the other generated panels, except that rich text is switched on
    /// explicitly for this one.
    /// </summary>
    private void EnsureAchievementsPanel()
    {
        if (achievementsPanel != null || mainWikiPanel == null) return;

        Transform contentArea = FindChildByName(mainWikiPanel.transform, "ContentArea");
        if (contentArea == null) return;

        achievementsPanel = new GameObject("AchievementsPanel", typeof(RectTransform));
        achievementsPanel.transform.SetParent(contentArea, false);

        RectTransform panelRt = achievementsPanel.GetComponent<RectTransform>();
        panelRt.anchorMin = Vector2.zero;
        panelRt.anchorMax = Vector2.one;
        panelRt.offsetMin = Vector2.zero;
        panelRt.offsetMax = Vector2.zero;

        TextMeshProUGUI text = achievementsPanel.AddComponent<TextMeshProUGUI>();
        TextMeshProUGUI sample = mainWikiPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (sample != null)
        {
            text.font = sample.font;
            text.fontMaterial = sample.fontMaterial;
        }
        text.fontSize = 28;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableWordWrapping = true;
        text.richText = true;
        text.margin = new Vector4(40f, 30f, 40f, 30f);
        text.raycastTarget = false;

        achievementsPanel.SetActive(false);
    }

    /// <summary>
    /// Unlike the Relics, Etc and Items variants, an AchievementsButton found anywhere under NavRow
    /// is left where it is and not reparented.
    /// </summary>
    private void EnsureAchievementsButton()
    {
        if (mainWikiPanel == null) return;
        Transform navRow = FindChildByName(mainWikiPanel.transform, "NavRow");
        if (navRow == null) return;
        if (FindChildByName(navRow, "AchievementsButton") != null) return;

        GameObject button = new GameObject("AchievementsButton", typeof(RectTransform), typeof(Image), typeof(Button));
        button.transform.SetParent(navRow, false);

        RectTransform buttonRt = button.GetComponent<RectTransform>();
        buttonRt.sizeDelta = new Vector2(180f, 88f);

        Image image = button.GetComponent<Image>();
        image.color = new Color32(0xBF, 0x33, 0x33, 0xFF);

        Button buttonComp = button.GetComponent<Button>();
        buttonComp.targetGraphic = image;
        // Clicking goes to ShowAchievements, which rebuilds the achievement text before showing
        // the panel.
        buttonComp.onClick.AddListener(ShowAchievements);

        GameObject textObj = new GameObject("Text", typeof(RectTransform));
        textObj.transform.SetParent(button.transform, false);
        RectTransform textRt = textObj.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = Vector2.zero;
        textRt.offsetMax = Vector2.zero;

        TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
        TextMeshProUGUI sample = mainWikiPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (sample != null)
        {
            text.font = sample.font;
            text.fontMaterial = sample.fontMaterial;
        }
        text.text = "Achievements";
        text.fontSize = 22;
        text.fontStyle = FontStyles.Normal;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
    }

    /// <summary>
    /// Same construction as the other generated panels, for the Items category.
    /// </summary>
    private void EnsureItemsPanel()
    {
        if (itemsPanel != null || mainWikiPanel == null) return;

        Transform contentArea = FindChildByName(mainWikiPanel.transform, "ContentArea");
        if (contentArea == null) return;

        itemsPanel = new GameObject("ItemsPanel", typeof(RectTransform));
        itemsPanel.transform.SetParent(contentArea, false);

        RectTransform panelRt = itemsPanel.GetComponent<RectTransform>();
        panelRt.anchorMin = Vector2.zero;
        panelRt.anchorMax = Vector2.one;
        panelRt.offsetMin = Vector2.zero;
        panelRt.offsetMax = Vector2.zero;

        TextMeshProUGUI text = itemsPanel.AddComponent<TextMeshProUGUI>();
        TextMeshProUGUI sample = mainWikiPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (sample != null)
        {
            text.font = sample.font;
            text.fontMaterial = sample.fontMaterial;
        }
        text.fontSize = 28;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableWordWrapping = true;
        text.margin = new Vector4(40f, 30f, 40f, 30f);
        text.raycastTarget = false;

        itemsPanel.SetActive(false);
    }

    /// <summary>
    /// Same pattern as EnsureRelicsButton, for ItemsButton wired to ShowItems. It also changes the
    /// NavRow layout when it creates the button.
    /// </summary>
    private void EnsureItemsButton()
    {
        if (mainWikiPanel == null) return;

        Transform navRow = FindChildByName(mainWikiPanel.transform, "NavRow");
        if (navRow == null) return;

        Transform existing = FindChildByName(navRow, "ItemsButton");
        if (existing != null)
        {
            existing.SetParent(navRow, false);
            return;
        }

        if (FindChildByName(navRow, "ItemsButton") != null) return;

        GameObject button = new GameObject("ItemsButton", typeof(RectTransform), typeof(Image), typeof(Button));
        button.transform.SetParent(navRow, false);

        RectTransform buttonRt = button.GetComponent<RectTransform>();
        buttonRt.sizeDelta = new Vector2(180f, 88f);

        Image image = button.GetComponent<Image>();
        image.color = new Color32(0xBF, 0x33, 0x33, 0xFF);

        Button buttonComp = button.GetComponent<Button>();
        buttonComp.targetGraphic = image;
        buttonComp.onClick.AddListener(ShowItems);

        GameObject textObj = new GameObject("Text", typeof(RectTransform));
        textObj.transform.SetParent(button.transform, false);
        RectTransform textRt = textObj.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = Vector2.zero;
        textRt.offsetMax = Vector2.zero;

        TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
        TextMeshProUGUI sample = mainWikiPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (sample != null)
        {
            text.font = sample.font;
            text.fontMaterial = sample.fontMaterial;
        }
        text.text = "Items";
        text.fontSize = 22;
        text.fontStyle = FontStyles.Normal;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;

        // Only when the Items button is newly created here: NavRow's layout group takes over child
        // widths and force-expands them. From then on, every direct child of NavRow is sized by
        // the layout rather than by its 180-wide sizeDelta.
        HorizontalLayoutGroup navLayout = navRow.GetComponent<HorizontalLayoutGroup>();
        if (navLayout != null)
        {
            navLayout.childControlWidth = true;
            navLayout.childForceExpandWidth = true;
        }
    }

    /// <summary>
    /// Depth-first search over root and all of its descendants, inactive ones included. Returns the
    /// first Transform whose name matches exactly, so with duplicate names the earlier one in
    /// hierarchy order wins. A null root gives null. Each call collects the whole subtree into a
    /// new array.
    /// </summary>
    private Transform FindChildByName(Transform root, string childName)
    {
        if (root == null) return null;

        Transform[] allChildren = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < allChildren.Length; i++)
        {
            Transform candidate = allChildren[i];
            if (candidate.name == childName) return candidate;
        }

        return null;
    }

    public void OpenWiki()
    {
        mainWikiPanel.SetActive(true);
        // Opening always lands on the Characters category, which also resizes the scroll content
        // for it.
        ShowCharacters();
    }

    public void CloseWiki()
    {
        mainWikiPanel.SetActive(false);
    }

    /// <summary>
    /// Every non-null entry in allPanels is activated only if it is the target. A null target, or a
    /// panel missing from the list, leaves every listed panel hidden.
    /// </summary>
    public void ShowCategory(GameObject targetPanel)
    {
        foreach (GameObject panel in allPanels)
        {
            if (panel != null)
            {
                panel.SetActive(panel == targetPanel);
            }
        }
        // Resizing happens after activation. A null target makes RefreshWikiScroll return early.
        RefreshWikiScroll(targetPanel);
    }

    /// <summary>
    /// Turns ContentArea into a vertical-only, clamped ScrollRect that is its own viewport, clipped
    /// by a RectMask2D. It then creates or reuses a WikiScrollContent child and moves every listed
    /// panel into it. It returns early if mainWikiPanel or ContentArea is missing.
    /// </summary>
    private void EnsureWikiScroll()
    {
        if (mainWikiPanel == null) return;

        Transform contentAreaTransform = FindChildByName(mainWikiPanel.transform, "ContentArea");
        // The as-cast yields null if ContentArea has a plain Transform, and the method stops
        // there.
        RectTransform contentArea = contentAreaTransform as RectTransform;
        if (contentArea == null) return;

        // An existing ScrollRect is reused and reconfigured rather than a second one being added.
        wikiScrollRect = contentArea.GetComponent<ScrollRect>();
        if (wikiScrollRect == null)
        {
            wikiScrollRect = contentArea.gameObject.AddComponent<ScrollRect>();
        }

        wikiScrollRect.horizontal = false;
        wikiScrollRect.vertical = true;
        // Clamped stops the content from being dragged past its top or bottom edge.
        wikiScrollRect.movementType = ScrollRect.MovementType.Clamped;
        wikiScrollRect.inertia = true;
        wikiScrollRect.scrollSensitivity = 30f;
        // ContentArea serves as both the ScrollRect and its viewport. The mask added below clips
        // panels to its rectangle.
        wikiScrollRect.viewport = contentArea;

        if (contentArea.GetComponent<RectMask2D>() == null)
        {
            contentArea.gameObject.AddComponent<RectMask2D>();
        }

        // Reused by name, so running this again does not stack extra content objects.
        Transform scrollContentTransform = FindChildByName(contentArea, "WikiScrollContent");
        if (scrollContentTransform == null)
        {
            GameObject content = new GameObject("WikiScrollContent", typeof(RectTransform));
            content.transform.SetParent(contentArea, false);
            scrollContentTransform = content.transform;
        }

        wikiScrollContent = scrollContentTransform as RectTransform;
        if (wikiScrollContent == null) return;

        // Top-edge anchors spanning the full width, with the pivot at the top center, make the
        // content grow downward from the viewport's top.
        wikiScrollContent.anchorMin = new Vector2(0f, 1f);
        wikiScrollContent.anchorMax = new Vector2(1f, 1f);
        wikiScrollContent.pivot = new Vector2(0.5f, 1f);
        wikiScrollContent.anchoredPosition = Vector2.zero;
        // An x sizeDelta of 0 with full-width anchors means the content has exactly ContentArea's
        // width. Its height starts equal to ContentArea's, for example 600, until a category is
        // shown.
        wikiScrollContent.sizeDelta = new Vector2(0f, contentArea.rect.height);
        wikiScrollRect.content = wikiScrollContent;

        foreach (GameObject panel in allPanels)
        {
            MovePanelToScrollContent(panel);
        }
    }

    /// <summary>
    /// Does nothing for a null panel, a missing scroll content, or a panel without a RectTransform.
    /// </summary>
    private void MovePanelToScrollContent(GameObject panel)
    {
        if (panel == null || wikiScrollContent == null) return;

        RectTransform panelRt = panel.transform as RectTransform;
        if (panelRt == null) return;

        // worldPositionStays is false, so the panel's local layout is rebuilt entirely by the
        // lines below.
        panelRt.SetParent(wikiScrollContent, false);
        panelRt.anchorMin = new Vector2(0f, 1f);
        panelRt.anchorMax = new Vector2(1f, 1f);
        panelRt.pivot = new Vector2(0.5f, 1f);
        panelRt.anchoredPosition = Vector2.zero;
        // With both y anchors at 1, zero offsets give a height of 0. The panel is full width but 0
        // tall until RefreshWikiScroll sets its sizeDelta.
        panelRt.offsetMin = Vector2.zero;
        panelRt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Sizes the shown panel and the scroll content to fit the panel's longest text, never shorter
    /// than the viewport, then scrolls to the top. It returns early if the scroll setup or the
    /// target is missing.
    /// </summary>
    private void RefreshWikiScroll(GameObject targetPanel)
    {
        if (wikiScrollRect == null || wikiScrollContent == null || targetPanel == null) return;

        // Reapplies top anchoring under the scroll content, so the panel is in a known layout
        // before it is measured.
        MovePanelToScrollContent(targetPanel);
        // Forces pending layout to finish, so the text rect widths read below are current.
        Canvas.ForceUpdateCanvases();

        // Falls back to the ScrollRect's own rect when no viewport is set. EnsureWikiScroll sets
        // the viewport to that same ContentArea.
        RectTransform viewport = wikiScrollRect.viewport != null ? wikiScrollRect.viewport : wikiScrollRect.transform as RectTransform;
        if (viewport == null) return;

        // The viewport height is the floor, so short panels fill the view and Clamped leaves
        // nothing to scroll.
        float contentHeight = viewport.rect.height;
        // Includes inactive children, so hidden text inside the panel still counts toward its
        // height.
        TextMeshProUGUI[] panelTexts = targetPanel.GetComponentsInChildren<TextMeshProUGUI>(true);
        for (int i = 0; i < panelTexts.Length; i++)
        {
            TextMeshProUGUI text = panelTexts[i];
            // Empty or null texts are skipped, so a panel with no text keeps the viewport height.
            if (text == null || string.IsNullOrEmpty(text.text)) continue;

            // Clamps the width to at least 1, so a rect not yet laid out still gives a positive
            // wrapping width.
            float textWidth = Mathf.Max(1f, text.rectTransform.rect.width);
            // Asks TextMeshPro how tall the text would be when wrapped at that width; only the y
            // value is used.
            float preferredHeight = text.GetPreferredValues(text.text, textWidth, 0f).y;
            // For example, with a viewport of 600, a preferred height of 1500 and padding of 200,
            // the content becomes 1700. A preferred height of 300 gives 500, so it stays at 600.
            contentHeight = Mathf.Max(contentHeight, preferredHeight + wikiScrollPadding);
        }

        RectTransform targetRt = targetPanel.transform as RectTransform;
        if (targetRt != null)
        {
            // Both the panel and the content get the same height. A generated panel's own text,
            // which sits on the panel itself, therefore gets the full measured area.
            targetRt.sizeDelta = new Vector2(0f, contentHeight);
        }

        wikiScrollContent.sizeDelta = new Vector2(0f, contentHeight);
        // A value of 1 is the top of a vertical ScrollRect, so every category opens scrolled to
        // its start.
        wikiScrollRect.verticalNormalizedPosition = 1f;
        // A second forced update lets the ScrollRect and the text apply the new sizes within the
        // same call.
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Public parameterless wrappers so buttons can target each category. Each one passes its panel
    /// field, which may be null.
    /// </summary>
    public void ShowCharacters() => ShowCategory(charactersPanel);
    public void ShowSpells() => ShowCategory(spellsPanel);
    public void ShowSpellUpgrades() => ShowCategory(spellUpgradesPanel);
    public void ShowClassUpgrades() => ShowCategory(classUpgradesPanel);
    public void ShowStatus() => ShowCategory(statusPanel);
    public void ShowSecondary() => ShowCategory(secondaryPanel);
    public void ShowUpgrades() => ShowCategory(upgradesPanel);
    public void ShowMutators() => ShowCategory(mutatorsPanel);
    public void ShowEnemies() => ShowCategory(enemiesPanel);
    public void ShowItems() => ShowCategory(itemsPanel);
    public void ShowRelics() => ShowCategory(relicsPanel);
    public void ShowEtc() => ShowCategory(etcPanel);
    /// <summary>
    /// Only achievements are rebuilt on every show; every other category keeps the text set in
    /// Start.
    /// </summary>
    public void ShowAchievements() { PopulateAchievements(); ShowCategory(achievementsPanel); }

    /// <summary>
    /// Runs after this component's Awake, so any generated panels already exist and are parented
    /// under the scroll content when their text is written.
    /// </summary>
    void Start()
    {
        PopulateCharacters();
        PopulateSpells();
        PopulateSpellUpgrades();
        PopulateStatus();
        PopulateSecondary();
        PopulateUpgrades();
        PopulateMutators();
        PopulateEnemies();
        PopulateClassUpgrades();
        PopulateItems();
        PopulateRelics();
        PopulateEtc();
        PopulateAchievements();
    }

    /// <summary>
    /// Writes to the first text component in the panel, inactive ones included. For generated
    /// panels that is the component on the panel itself; for inspector panels it is whichever comes
    /// first in hierarchy order. It does nothing for a null panel or a panel with no text.
    /// </summary>
    private void SetPanelText(GameObject panel, string content)
    {
        if (panel == null) return;
        TextMeshProUGUI text = panel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null)
        {
            text.text = content;
        }
    }

    private void PopulateCharacters()
    {
        // Verbatim strings keep their line breaks, and the b, i and u tags are TextMeshPro
        // rich-text markup rendered as styling.
        string content =
@"<b>Classes</b>

• <b>BARBARIAN</b>: 3 Melee damage. 7 Rage. Attacks grant 1 Rage. 10% attack speed per rage and max rage attack deals +2dmg aoe
• <b>WARRIOR</b>: 3 Melee damage. 5 Block. Attacks grant 1 Block. Block deals 1 damage and stops an enemy for 1s.
• <b>HUNTER</b>: 3 Ranged damage. 6 Focus. Attacks grant 1 Focus. Max focus attack shoots a 2dmg and pierce arrow.
• <b>ROGUE</b>: 3 Melee damage. 3 Poison. Attacks applies 1 Poison.
• <b>MAGE</b>: 3 Ranged damage. 2 Burn. Attacks applies 1 Burn.
• <b>WIZARD</b>: 3 Ranged damage. 4 Cold. Attacks applies 1 Cold.
• <b>SHAMAN</b>: 3 Ranged damage. 8 Overload, 3 Shock. Gain 1 Overload on attack and apply 1 Shock on hit. Attacking at 8 Overload triggers Forked Lightning.";
        // A null charactersPanel makes this a no-op.
        SetPanelText(charactersPanel, content);
    }

    private void PopulateSpells()
    {
        // Each class gets one line listing its two spells in the same markup style.
        string content =
@"<b>Active Spells</b>

<b>BARBARIAN:</b> Whirlwind (1 damage / sec, AoE, 10s cooldown, 5s duration), Frenzy (Gain 50% attack speed for 5 seconds, 10s cooldown)
<b>WARRIOR:</b> Charge (2 damage, cripple and block all enemies hit for free, 10s cooldown), Stance (Switch between Defensive (+1 max block, +2 block on switch, switch deals aoe cripple) and Offensive (-1 max block, attacks deal +1 damage, switch deals +2 damage and 2 aoe). 10s cooldown)
<b>HUNTER:</b> Volley (1 damage / sec, AoE, 5s duration, 10s cooldown), Strafe (2 damage/arrow, 3 arrows, 10s cooldown)
<b>ROGUE:</b> Smokescreen (1 Poison/sec, AoE, 10s cooldown, 5s duration), Vanish (teleport to cursor, deal 3 damage and apply 3 Poison to the nearest nearby enemy, then fire a primary projectile at the nearest enemy within attack range, 10s cooldown)
<b>MAGE:</b> Meteor (3 damage and 1 burn, AoE, 10s cooldown), Hydra (1 burn per attack targeting random enemies for 5s, 10s cooldown)
<b>WIZARD:</b> Hail (1 Cold/sec, AoE, 5s duration; applies 1 Cripple on cast, 10s cooldown), Glacier (5 HP barrier, enemies stop and attack it, 5s duration, 10s cooldown)
<b>SHAMAN:</b> Storm Strike (3 damage and 3 Shock, 10s cooldown; Electrocute makes its damage and Shock AoE and lets shocked enemies hit by its Chain Lightning trigger their own chains; Thunder Step halves cooldown, fires Storm Strike before teleporting, and primes the next attack to fire 2 Sparks from its hit enemy), Totem (one-headed summon; attacks for Spell Power damage and applies 1 Shock for 5s, 10s cooldown; duration upgrades extend it).";
        SetPanelText(spellsPanel, content);
    }

    private void PopulateSpellUpgrades()
    {
        // The list is split into two halves, with the first four classes here and the last three
        // below.
        string leftContent =
@"<b>Spell Upgrades</b>

<b>BARBARIAN:</b>
  • <b>Whirlwind</b>
    • <i>Twister:</i> −5s CD, Cripples.
    • <i>Tornado:</i> +1 damage.
  • <b>Frenzy</b>
    • <i>Berserk:</i> Attacks deal +1 damage and 1 aoe.
    • <i>Rampage:</i> Attacks cripple, +1 damage and +10% attack speed.

<b>WARRIOR:</b>
  • <b>Charge</b>
    • <i>Shield Wall:</i> Replenish and lock Block for 1s.
    • <i>Shield Bash:</i> −5s CD, +1 damage.
  • <b>Stance</b>
    • <i>Last Stand:</i> Deal Block damage when you don't have enough Block, once per second per enemy.
    • <i>Battle Shout:</i> −5s CD, switching stance grants both switch attack effects and throws 2 Shields.

<b>HUNTER:</b>
  • <b>Volley</b>
    • <i>Heavy Shot:</i> +1 damage/sec.
    • <i>Snare Shot:</i> −5s CD, applies Cripple.
  • <b>Strafe</b>
    • <i>Multi Shot:</i> +1 arrows, applies cripple and pierces. Fire arrows instantly at 30deg/10deg/-10deg/-30deg.
    • <i>Explosive Shot:</i> −5s, -1 arrow and arrows now deal aoe damage.";

        string rightContent =
@"<b>ROGUE:</b>
  • <b>Smokescreen</b>
    • <i>Acid Rain:</i> +5s Duration.
    • <i>Caustic Gas:</i> +1 damage/sec.
  • <b>Vanish</b>
    • <i>Backstab:</i> Vanish applies 3 Poison to its main target, then deals 3 damage in an area and consumes Poison on enemies hit for 1 + Spell Power extra damage per stack.
    • <i>Shadow Step:</i> −5s CD and primes your next attack to throw 2 Shurikens.

<b>MAGE:</b>
  • <b>Meteor</b>
    • <i>Fireball:</i> Leaves burning ground.
    • <i>Asteroid:</i> Leaves 5 HP asteroid obstacle.
  • <b>Hydra</b>
    • <i>Lava Spawn:</i> −5s CD, attacks deal aoe.
    • <i>Chimera:</i> +1 damage, pierce and Cripple.

<b>WIZARD:</b>
  • <b>Hail</b>
    • <i>Fimbulwinter:</i> +5s Duration.
    • <i>Blizzard:</i> Deal 1 damage/sec.
  • <b>Glacier</b>
    • <i>Frost Nova:</i> Freeze nearby on cast/destroy.
    • <i>Ice Step:</i> −5s CD, teleport to end, next hit throws 2 Icicles.

<b>SHAMAN:</b>
  • <b>Storm Strike</b>
    • <i>Electrocute:</i> Storm Strike damage and 3 Shock are AoE; shocked enemies hit by its Chain Lightning trigger their own Chain Lightning.
    • <i>Thunder Step:</i> Halves cooldown, fires Storm Strike before teleporting to the cursor (or auto-target), and primes the next attack to fire 2 Sparks from its hit enemy.
  • <b>Totem</b>
    • <i>Maelstrom Totem:</i> Totem attacks deal Spell Power damage and apply 1 Shock; its area pulse deals Spell Power damage (0 base) and applies 1 Shock per second.
    • <i>Lightning Totem:</i> Totem attacks deal 1 + 2 x Spell Power damage, apply 1 Shock, and trigger Chain Lightning.";

        // The halves are joined with a blank line into one string in the panel's first text
        // component, so they render as one column.
        SetPanelText(spellUpgradesPanel, leftContent + "\n\n" + rightContent);
    }

    private void PopulateClassUpgrades()
    {
        // Same split as the spell upgrades: four classes in the left half and three in the right.
        string leftContent =
@"<b>Class Upgrades</b>

<b>BARBARIAN:</b>
  • <b>Passive</b>
    • <b>Rage Attack:</b> Overflow cripples and retains 2 rage.
    • <b>Attacks:</b> Attacks throw a secondary Handaxe on hit.
  • <b>Resource</b>
    • <b>Rage Attack:</b> Overflow gives -2s spell CD. Casts give +1 Rage.
    • <b>Rage Attacker:</b> Overflow throws 2 Handaxes.

<b>WARRIOR:</b>
  • <b>Passive</b>
    • <b>Block:</b> Block requirement reduced by 1.
    • <b>Block:</b> Blocking throws a Shield.
  • <b>Resource</b>
    • <b>Block:</b> Block damage is aoe and applies Cripple.
    • <b>Block:</b> -1s cooldown when enemies consume block (can trigger once per second).

<b>HUNTER:</b>
  • <b>Passive</b>
    • <b>Focus Shot:</b> Focus shot cripples and retains 2 focus.
    • <b>Attacks:</b> Attacks fire a secondary Arrow.
  • <b>Resource</b>
    • <b>Focus Shot:</b> Focus Shot fires 2 secondary Arrows.
    • <b>Focus Shot:</b> Reduces cooldown by 2s and spellcasts grant 1 Focus.";

        string rightContent =
@"<b>ROGUE:</b>
  • <b>Passive</b>
    • <b>Poison:</b> Max Poison is permanent and deals 1 per second.
    • <b>Attacks:</b> Attacks throw a Shuriken (1 dmg + 1 Poison).
  • <b>Resource</b>
    • <b>Max-Poison:</b> Attacking max poison now also deals 1 AoE.
    • <b>Max-Poison:</b> -1s ability cooldown when attacking Max-Poison enemy.

<b>MAGE:</b>
  • <b>Passive</b>
    • <b>Burn:</b> Attacks apply +1 burn and max burn burn damage deals 1 burn and 1 cripple to a random nearby enemy.
    • <b>Attacks:</b> Attacks throw a Firebolt.
  • <b>Resource</b>
    • <b>Burn:</b> Burn duration +1s and reaching/attacking max burn deals +1 damage and cripple.
    • <b>Max-Burn:</b> Attacking a max burn enemy grants -1s cooldown.

<b>WIZARD:</b>
  • <b>Passive</b>
    • <b>Attacks:</b> Attacking an enemy without cold applies +1 cold +1 damage. Attacking an enemy with cold throws an Icicle.
    • <b>Cold:</b> Cold applies 10% slow/stack and freeze applies cripple on thaw.
  • <b>Resource</b>
    • <b>Freeze:</b> -1s cooldown when attacking enemies with cold.
    • <b>Freeze:</b> Freeze deals 1 AoE.

<b>SHAMAN:</b>
  • <b>Passive</b>
    • <b>Max Shock:</b> A 3-Shock Chain Lightning retains 1 Shock on its target and adds 1 Shock to its last link (not the main target). If its last link already has 3 Shock, it triggers Chain Lightning.
    • <b>Attacks:</b> Attacks fire a secondary Spark on hit.
  • <b>Resource</b>
    • <b>Overload:</b> Overload attacks fire 2 secondary Sparks from the enemy they hit and trigger a free 3-Shock Chain Lightning.
    • <b>Chain Lightning:</b> Attacks trigger Chain Lightning based on the target's Shock stacks (up to 3 jumps). Jump damage falls by one-third of base damage per jump, with a minimum of 1: at 3 base damage, jumps deal 3, then 2, then 1. At 3 Shock, the main target also takes 1 + Resource Damage and consumes all 3 Shock. Max Shock retains 1 and adds 1 Shock to the last link (not the main target), triggering another Chain Lightning if that link already had 3 Shock.";

        // Joined the same way as PopulateSpellUpgrades.
        SetPanelText(classUpgradesPanel, leftContent + "\n\n" + rightContent);
    }

    private void PopulateStatus()
    {
        // Written once in Start and not refreshed later.
        string content =
@"<b>Status Effects</b>

• <b>CRIPPLE:</b> 20% Slow. 2s duration.
• <b>POISON:</b> 10% Slow per stack (Max 3).
• <b>BURN:</b> Burn is a queue that deals 1 dmg per it decays (Max 2). 1s duration.
• <b>COLD:</b> 5th stack consumes to Freeze. 5s duration.
• <b>FREEZE:</b> Deals 2 damage and stops the enemy for 1s. 1s duration.
• <b>SHOCK:</b> Stacks up to 3 and lasts 5s. .
• <b>Forked Lightning:</b> At 8 Overload, deals 1 + Resource Damage to each shocked enemy, then triggers Chain Lightning on each of them.
• <b>Chain Lightning:</b> Sends Lightning to nearby enemies to deal 1 damage + Resource Damage and chains based on the target's Shock (up to 3 jumps). At 3 Shock, the main target also takes 1 + Resource Damage and consumes all 3 Shock. Chain damage falls by 1/3.";
        SetPanelText(statusPanel, content);
    }

    private void PopulateSecondary()
    {
        // Written once in Start.
        string content =
@"<b>Secondary Attacks</b>

Triggered by specific upgrades or resources:

<b>Secondary Attacks</b>
• <b>Pool:</b> Secondary Attacks can be a Shield, Arrow, Handaxe, Shuriken, Icicle, Firebolt, or Spark.
• <b>Trigger:</b> Secondary Attacks trigger on attack hit and targets an enemy other than the hit enemy.

• <b>HANDAXE:</b> 1 damage + 1 Damage.
• <b>WARRIOR:</b> Cripples origin enemy. 1 damage + 1 Cripple.
• <b>SHURIKEN:</b> 1 damage + 1 Poison.
• <b>FIREBOLT:</b> 1 damage + 1 Burn.
• <b>ARROW:</b> 1 damage + 1 Chain.
• <b>ICICLE:</b> 1 damage + 1 Cold.
• <b>SPARK:</b> 1 damage + 1 Shock.";
        SetPanelText(secondaryPanel, content);
    }

    private void PopulateUpgrades()
    {
        // The u tags underline the GATE and MAX markers inside the text.
        string content =
@"<b>Level Upgrades (Level5+)</b>

<b>Gates:</b> Some upgrades have gates, shown as Lv.<u>GATE</u>. Gates are one-and-done upgrades that unlock other upgrades. Gates can't be drafted after level 50.
<b>MAX:</b> Some upgrades have caps, shown as Lv.<u>MAX</u>. Caps are the maximum level an upgrade can reach.

<b>Level 5+ upgrades:</b>
• <b>Attack Damage:</b> Increases basic attack damage by +2.
• <b>Attack Cleave:</b> Attack hit deals +1 damage + 10% attack damage to ALL nearby enemies.
• <b>Attack Speed:</b> Increases attack speed by 20%.
• <b>Spell Power:</b> Increases spell power by +1x.
• <b>Spell Cooldown (<u>MAX</u>):</b> Reduces spell cooldown by -1 second.
• <b>Spell Duration (<u>MAX</u>):</b> +1 second per pick (capped at Lv.5).
• <b>Spell AoE (<u>MAX</u>):</b> +0.5 radius per pick (capped at Lv.5).
• <b>Resource Damage:</b> Increases resource damage by +1x.
• <b>Attack Resource (<u>MAX</u>):</b> Increases resource gained and applied by +1.
• <b>BOOM button:</b> Click the BOOM button to kill all non-boss Gobbos on screen.
• <b>Secondary Attack (<u>GATE</u>):</b> Gain 1 secondary attack: axe, shield, shuriken, firebolt, arrow, or icicle.
  • <b>Secondary Damage:</b> Secondary attacks deal +1x damage.
  • <b>Secondary Chain:</b> Secondary attacks chain +1 times.
• <b>Castle Arrow (<u>GATE</u>):</b> The Castle fires an arrow dealing 2 damage to the first enemy hit.
  • <b>Castle Arrow Damage:</b> The Castle attacks deal +2 damage.
  • <b>Castle Arrow Speed:</b> +50% attack speed per upgrade.
  • <b>Castle Arrow Stream:</b> The Castle fires +1 stream of projectiles.
• <b>Castle Snowball (<u>GATE</u>):</b> A piercing snowball flies in a high arc from the Castle Wall, dealing 1 damage and Crippling enemies it hits for 1 second.
  • <b>Castle Snowball Damage:</b> +1 attack damage.
  • <b>Castle Snowball Speed:</b> +50% attack speed per upgrade.
  • <b>Castle Snowball Duration:</b> +1 second Cripple duration.
• <b>Castle Laser (<u>GATE</u>):</b> An instant laser deals 2 damage to its target.
  • <b>Castle Laser Damage:</b> +2 attack damage.
  • <b>Castle Laser Speed:</b> +50% attack speed per upgrade.
  • <b>Castle Laser Chain:</b> +1 additional chained target.
• <b>Castle Bomb (<u>GATE</u>):</b> A bomb arcs from the Castle Wall and explodes at the first enemy it hits (or at its target), dealing 1 damage in a 2.5-unit radius.
  • <b>Castle Bomb Damage:</b> +1 attack damage.
  • <b>Castle Bomb Speed:</b> +30% attack speed per upgrade.
  • <b>Castle Bomb AoE:</b> +0.5 blast radius.
• <b>Immolate (<u>GATE</u>):</b> Triggers an immolate effect dealing 1 damage every 1 second.
  • <b>Immolate Damage:</b> Increases Immolate damage by +1.
  • <b>Immolate Speed:</b> +30% Immolate attack speed per upgrade.
  • <b>Immolate AoE:</b> Increases Immolate radius by +0.5.
• <b>Barricade (<u>GATE</u>):</b> Spawns a 1 HP Barricade in front of a random enemy every second. It lasts 5s. Bosses walk through and destroy it in 1 hit.
  • <b>Barricade Damage:</b> +1 damage to attackers.
  • <b>Barricade HP:</b> +1 HP.
  • <b>Barricade Speed:</b> +30% spawn rate per upgrade.
• <b>Pet Gobbo (<u>GATE</u>):</b> Spawn a Pet Gobbo.
  • <b>Pet Damage:</b> Increases Pet Gobbo damage by +2.
  • <b>Pet Amount:</b> Increases the number of Pet Gobbos by +1.
  • <b>Pet Speed:</b> +50% Pet Gobbo attack speed per upgrade.
";
        // This is the longest static body. Its measured height decides how far the Upgrades
        // category scrolls.
        SetPanelText(upgradesPanel, content);
    }

    private void PopulateMutators()
    {
        // The trailing blank lines are part of the string and add to the measured height.
        string content =
@"<b>Mutators</b>

• <b>Normal amount:</b> Adds 10% amount to Normal Gobbos.
• <b>Fast/Slow amount:</b> Adds 10% amount to Fast and Slow Gobbos.
• <b>Boss HP:</b> Adds 20% hp to Boss Gobbos.
• <b>Normal HP:</b> Adds 10% hp to Normal Gobbos.
• <b>Fast/Slow HP:</b> Adds 10% hp to Fast and Slow Gobbos.
• <b>Boss amount:</b> Adds +1 Boss.

";
        SetPanelText(mutatorsPanel, content);
    }

    private void PopulateEnemies()
    {
        // Written once in Start.
        string content =
@"<b>Enemies</b>

<b>Base amount:</b>
• <b>Normal:</b> 10 base amount.
• <b>Fast:</b> 0 base amount.
• <b>Slow:</b> 0 base amount.
• <b>Boss:</b> 1 base amount.

<b>Base stats:</b>
• <b>Normal:</b> Basic unit (10 HP, 1 Dmg).
• <b>Fast:</b> High speed (10 HP, 1 Dmg).
• <b>Slow:</b> Tanky (20 HP, 1 Dmg).
• <b>Boss:</b> Massive health and damage (100+ HP, 5 Dmg).

<b>Scaling</b>
• <b>HP Scaling:</b> +2 Normal, +2 Fast, +4 Slow, +50 Boss, HP per 5 levels.
• <b>Amount Scaling:</b> +1 Normal every level, +1 Fast every 4 levels, +1 Slow every 4 levels.
• <b>Boss amount:</b> +1 Boss every 100 levels.
• <b>HP Scaling:</b> Every 10 levels, normal/fast/slow/boss gobbo hpscaling += baseHpScaling.
• <b>HP Scaling:</b> Every 100 levels, normal/fast/slow/boss gobbo baseHpScaling gets +1x.
• <b>Damage Scaling:</b> Every 5 levels, Boss Gobbos gets +1 damage.
";
        SetPanelText(enemiesPanel, content);
    }

    private void PopulateItems()
    {
        // Written once in Start.
        string content =
@"<b>Items</b>

Item drafts offer 4 choices every 10th level.
Only one item can be held. Choosing a new item replaces your current one.
Drafting your current item again upgrades it to Lv.2. A Lv.2 item is removed from future drafts.

• <b>Chain:</b> Every 3rd Normal attack on hit chain twice to a nearby enemy. Lv.2: Every 2nd.
• <b>Split:</b> Every 3rd Normal attack shoot two additional attacks at 30° and -30deg. Lv.2: Every 2nd.
• <b>Pierce:</b> Every 3rd Normal attack pierces through enemies. Lv.2: Every 2nd.
• <b>Splash:</b> Every 3rd attack primes the next hit to deal normal attack damage as AoE. Lv.2: every 2nd attack.
• <b>Crit:</b> Every 3rd attack primes the next attack to deal 2x damage. Lv.2: every 2nd attack.
• <b>Secondary:</b> Attacks gain +1 secondary attack Lv.2: +1 chain.
• <b>Castle Arrow:</b> Castle Arrow gains +1 attack +1 chain dealing 50% dmg. Lv.2: +1 chain.
• <b>Castle Snowball:</b> Castle Snowball attacks gain +1 stream dealing 50% dmg. Lv.2: +1 stream.
• <b>Castle Laser:</b> Castle Laser attacks gain +1 stream dealing 50% dmg. Lv.2: +1 stream.
• <b>Castle Bomb:</b> Castle Bomb attacks gain +1 stream dealing 50% dmg. Lv.2: +1 stream.
• <b>Immolate:</b> Immolate applies cripple. Lv.2: Your attacks also trigger an Immolate pulse.
• <b>Barricade:</b> Barricade attackers are crippled. Lv.2: Barricades deal AoE damage when destroyed.
• <b>Pet:</b> +1 Pet Gobbo. Pet Gobbos attack twice as fast. Lv.2: Pet Gobbos becomes a Big-Ass Pet Gobbo.
• <b>Status:</b> Attacks apply a random status each attack. Lv.2: spells apply the same random status for their duration.
• <b>Payoff:</b> Every 5s gain a randomly chosen Overflow, Focus Shot or 2 Block. Lv.2: every 3s.
• <b>Twinspell:</b> Cast a copy of your spell every 10s. Lv.2: every 5s.
• <b>Spellthief:</b> Cast the spell you did not pick every 10s. Lv.2: every 5s.
• <b>Attack Amp:</b> Spell Power upgrades count as 50% of their value toward Attack Damage. Lv.2: Resource Damage upgrades also count at 50%.
• <b>Spell Amp:</b> Resource Damage upgrades count as 50% of their value toward Spell Power. Lv.2: Attack Damage upgrades also count at 50%.
• <b>Resource Amp:</b> Attack Damage upgrades count as 50% of their value toward Resource Damage. Lv.2: Spell Power upgrades also count at 50%.
• <b>Power:</b> +2 attack damage, +1 spell power, and +1 resource damage. Lv.2: 2x these bonuses.

<b>LEGENDARY ITEMS</b>
Legendary Items are spec-specific. Only the matching spec can draft them, and they cannot be chosen as a starting item. Only one Item can be held at a time.

• <b>Rage Attack:</b> Rage Attacks chain twice. Lv.2: Resource damage is doubled.
• <b>Block:</b> Blocking fires a piercing Sword at the attacker, dealing 1 resource damage and Crippling. Lv.2: Resource damage is doubled.
• <b>Focus Shot:</b> Focus Shot also fires two 50% damage copies at +30° and -30°. Lv.2: Resource damage is doubled.
• <b>Poison:</b> Attacks deal extra aoe damage and apply aoe Poison. Lv.2: Resource damage is doubled.
• <b>Burn:</b> Attacks deal extra aoe damage and apply aoe Burn. Lv.2: Resource damage is doubled.
• <b>Freeze:</b> Attacks deal extra aoe damage and apply aoe Cold. Lv.2: Resource damage is doubled.
• <b>Lightning:</b> Attacks deal extra aoe damage and apply aoe Shock. Lv.2: Resource damage is doubled.";
        // A null itemsPanel, which happens when ContentArea is missing, makes this a no-op.
        SetPanelText(itemsPanel, content);
    }

    private void PopulateRelics()
    {
        // Titled Castle Upgrades, matching the label of the generated RelicsButton.
        string content =
@"<b>Castle Upgrades</b>

Castle upgrade drafts are offered every 5th level.
Lv.2+ castle upgrades can continue to be upgraded above level 2.

<b>CASTLE DEFENSE</b>
• <b>Regen:</b> The Castle regenerates 2 HP after every boss level. Lv.2+: +2 HP.
• <b>Health:</b> +5 maximum Castle HP. Lv.2+: +5 maximum Castle HP.
• <b>Freeze:</b> When a Gobbo reaches the Castle, Freeze then Cripple all Gobbos once per level. Lv.2+: +1 damage +1 duration.
";
        // A null relicsPanel makes this a no-op.
        SetPanelText(relicsPanel, content);
    }

    private void PopulateAchievements()
    {
        // The text is built by AchievementManager at call time. It runs in Start and again on
        // every ShowAchievements.
        SetPanelText(achievementsPanel, AchievementManager.BuildWikiText());
    }

    private void PopulateEtc()
    {
        // Written once in Start.
        string content =
@"<b>Etc</b>

<b>Controls</b>
• <b>Move:</b> W, A, S, D
• <b>Attack:</b> Left Mouse Button / Space(Hold or Click)
• <b>Cast Spell:</b> Right Mouse Button
• <b>Pause / Menu:</b> Escape / In-game Menu Button

<b>Auto Mode</b>
• <b>Auto:</b> Player picks upgrades, but character moves, attacks and casts spells autonomously.
• <b>AI Logic:</b>
  • <b>Primary:</b> Targets the enemy closest to the castle wall.
  • <b>Commitment:</b>
    • Finishes current target before targeting Primary.
    • If current is Slow or Boss, skip current.
    • If current is normal and Primary is Fast, skip current.
  • <b>Detours:</b>
    • Target up to 2 nearby Normal or Fast Gobbos before targeting Primary.
    • Skip detours if Primary is Fast.
    • Only targets enemies near the Player or near the path to Primary.

<b>Levels</b>
• <b>Spawning:</b> Each section of 5 levels continuously spawn Normal/Fast/Slow Gobbos equal to their amount, spread out across the 30 second level timer during each level.
• <b>Boss Levels:</b> Every 5th level contains Bosses, that spawns when the level timer hits 0. Killing a boss offers a mutator draft.
• <b>Level Progression:</b> Each level progresses to the next level when the level timer hits 0, but pauses when the Boss of each 5 level section spawns.
• <b>Rewards:</b>
  • <b>Class Upgrades</b> are offered after level 1-2-3-4.
  • <b>New Systems</b> are offered after level 6-7-8-9 (7 and 9: the 4 Tower systems, 6 and 8: the other systems). You can skip 2 of the 4 drafts. 
  • <b>Level Upgrades</b> are offered after every non-boss level, starting after level 11. 
  • <b>Items, upgrades and mutators</b> stop being offered after level 100, where the run becomes endless endurance with your current build. 
• <b>Loot gobbo:</b>
  • The loot gobbo spawn on level 1 and after every 10th level. Rewards are given if you kill the Loot gobbo.
  • You get to choose 1 of 4 items.
  • After level 10, your castle will receive +5 max hp and restore full health.
<b>Progress</b>
• <b>Save:</b> Killing the loot gobbo saves your progress.
• <b>Load:</b> You can load your progress from the main menu.
• <b>Best:</b> After a run you can 'Retry' to load from your save or 'End run' to add your score to your personal best and delete your save data.

<b>Etc</b>
• <b>Obstacles:</b> An obstacle deals 1 damage to attackers. Glacier/Asteroid/Barricade.
• <b>Primed attacks:</b> Primed attacks are activated on attack hits, or on attack if the effect does not require a hit.";
        // Like every other populate call, this writes only to the panel's first text component.
        SetPanelText(etcPanel, content);
    }
}
