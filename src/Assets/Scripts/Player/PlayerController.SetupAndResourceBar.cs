/*
 * Gives the player a sprite, scale, tint and resource (name, maximum, starting amount) based on
 * the selected spec. It also manages two held-item slots and their levels, along with the side
 * effects items have on pets, the castle and the lesser attack. It finds or builds a resource bar
 * in world space above the player and redraws it. Awake finds the components, then
 * ApplySelectionVisuals sets the resource fields and calls UpdatePlayerResourceDisplay, which
 * calls EnsureResourceBar before laying anything out. Specs are matched by lowercase substring in
 * a fixed order, so a spec containing two keywords takes the first one tested. The number-only
 * display choice is stored in PlayerPrefs and read on every redraw.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

/// <summary>
/// Handles player auto-shoot, left-click swing, right-click spell, and upgrade bonuses.
/// Attach to Player GameObject.
/// </summary>
public partial class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Runs after Awake, so the white colour set here replaces the class tint that
    /// ApplySelectionVisuals(true) gave the sprite in Awake. It also resets the lesser attack
    /// interval to its base value.
    /// </summary>
    public void Start(){
        ApplySelectedSprite();
        spriteRenderer.color = Color.white;
        lesserAttackInterval = lesserAttackBaseInterval;
    }

    /// <summary>
    /// Returns early with no renderer, no selection data or no selection, leaving the current
    /// sprite in place.
    /// </summary>
    private void ApplySelectedSprite()
    {
        if (spriteRenderer == null || selectionData == null || !selectionData.HasSelection) return;
        string lowerSpec = selectionData.SelectedSpec.ToLowerInvariant();
        // The first keyword found wins, so a spec containing both "frost" and "fire" gets the
        // frost sprite. A spec matching none of the keywords sets the sprite to null.
        spriteRenderer.sprite =
            lowerSpec.Contains("shield") ? shield :
            lowerSpec.Contains("axe") ? axe :
            lowerSpec.Contains("dagger") ? dagger :
            lowerSpec.Contains("bow") ? bow :
            lowerSpec.Contains("frost") ? frost :
            lowerSpec.Contains("fire") ? fire :
            lowerSpec.Contains("shaman") ? shaman : null;
    }

    /// <summary>
    /// Stored as 1 or 0 under "ResourceNumberOnly". A missing key reads as 0, which means bar mode.
    /// </summary>
    public static bool UseNumberOnlyResource
    {
        get => PlayerPrefs.GetInt("ResourceNumberOnly", 0) == 1;
        set
        {
            PlayerPrefs.SetInt("ResourceNumberOnly", value ? 1 : 0);
            // The setter saves at once, then redraws the first PlayerController found so the
            // change shows immediately.
            PlayerPrefs.Save();
            PlayerController player = FindFirstObjectByType<PlayerController>();
            if (player != null) player.UpdatePlayerResourceDisplay();
        }
    }

    /// <summary>
    /// Picks a cap per spec, with some values depending on upgrade flags or the active spell. For
    /// example, axe gives 4 with hasAxeOverflowRetain and 6 without, and shield gives 5 only while
    /// Stance is the active spell. A spec matching no keyword gives 0.
    /// </summary>
    private int GetMaxAllowedResourceBonus()
    {
        string spec = selectionData.SelectedSpec.ToLowerInvariant();
        int cap = 0;
        if (spec.Contains("axe"))         cap = hasAxeOverflowRetain ? 4 : 6;
        else if (spec.Contains("shield")) cap = activeSpell == ActiveSpellId.Stance ? 5 : 4;
        else if (spec.Contains("bow"))    cap = hasBowFocusRetain ? 3 : 5;
        else if (spec.Contains("dagger")) cap = 2;
        else if (spec.Contains("fire"))   cap = hasFireCrippleBurn ? 0 : 1;
        else if (spec.Contains("frost"))  cap = hasFrostSnowball ? 2 : 3;
        else if (spec.Contains("shaman")) cap = 7;
        return cap;
    }

    // ==================== ITEM API ====================

    public void ApplyHeldItem(UpgradeOption item, int replaceSlot = 0)
    {
        // Only options in the Item category are accepted. Anything else, including null, does
        // nothing.
        if (item == null || item.category != UpgradeCategory.Item) return;
        // Legacy ids become Item_Power before the ownership test, so picking Item_Resource while
        // holding Item_Attack counts as stacking the same item.
        UpgradeId normalizedItemId = NormalizeHeldItemId(item.id);

        // For an owned item, slot 0's level is raised if slot 0 holds it, otherwise slot 1's level
        // is raised. The level is capped at 2, so a level 2 item stays at 2.
        bool alreadyOwned = HasItem(normalizedItemId);
        if (alreadyOwned)
        {
            // Stacking an already-owned item raises its level up to 2.
            if (HasHeldItem && heldItemId == normalizedItemId)
                heldItemLevel = Mathf.Min(2, heldItemLevel + 1);
            else
                heldItem2Level = Mathf.Min(2, heldItem2Level + 1);
        }
        else
        {
            // Any slot index below 0 goes to slot 0 and any above 1 goes to slot 1; for example, 5
            // becomes slot 1.
            int targetSlot = Mathf.Clamp(replaceSlot, 0, 1);
            // The pet tied to a Pet item is destroyed before its slot is overwritten, so the
            // replaced item does not leave its pet behind.
            if (GetItemIdInSlot(targetSlot) == UpgradeId.Item_Pet) RemoveHeldItemPet();

            // Only slot 0 has its status reset here. Both new items start at level 1.
            if (targetSlot == 0)
            {
                heldItemId = normalizedItemId;
                heldItemLevel = 1;
                heldItemStatus = 0;
            }
            else
            {
                heldItem2Id = normalizedItemId;
                heldItem2Level = 1;
            }

            // A new item clears the spell item status and every primed flag. Stacking an owned
            // item keeps them.
            spellItemStatus = -1;
            splitPrimed = chainPrimed = splashPrimed = critPrimed = piercePrimed = false;
        }

        // Pet Companion gets a newly summoned dedicated Gobbo instance.
        if (normalizedItemId == UpgradeId.Item_Pet && !alreadyOwned)
        {
            // The held pet is taken to be the last entry of activePetGobbos after spawning, or
            // null if the list is empty.
            SpawnPetGobbo(false);
            heldItemPetGobbo = activePetGobbos.Count > 0 ? activePetGobbos[activePetGobbos.Count - 1] : null;
        }

        // Castle adds a secondary tower attack.
        if (normalizedItemId == UpgradeId.Item_Castle && !alreadyOwned && GameManager.Instance != null)
            GameManager.Instance.AddCastleSecondaryAttack();

        // Auto gives one extra lesser attack amount and stream only when first acquired, so
        // stacking it to level 2 adds no further stream.
        if (normalizedItemId == UpgradeId.Item_Auto && !alreadyOwned)
        { hasLesserAttack = true; lesserAttackAmount++; lesserAttackStreams++; }

        // Reset payoff state when items change
        payoffTimer = 0f; payoffType = 0; payoffBlock = 0;
        // These payoff resets and the timer resets on the next line run on every accepted call,
        // including stacks.
        payoffNotificationTimer = 0f; payoffNotificationText = "";
        bombTimer = 0f; twinspellTimer = 0f; spellthiefTimer = 0f;

        // Attack speed and the resource display are refreshed after the item set changes.
        RecalculateAttackSpeed();
        UpdatePlayerResourceDisplay();
        Debug.Log("Held item selected: " + HeldItemDisplayName);
    }
    /// <summary>
    /// Any id other than the three legacy ones is returned unchanged.
    /// </summary>
    private static UpgradeId NormalizeHeldItemId(UpgradeId itemId)
    {
        // Legacy item ids map to Item_Power.
        if (itemId == UpgradeId.Item_Attack || itemId == UpgradeId.Item_Spell || itemId == UpgradeId.Item_Resource) return UpgradeId.Item_Power;
        return itemId;
    }
    /// <summary>
    /// Re-links the held pet to the last active pet while a Pet item is held at level 1 or more.
    /// Otherwise the link is cleared.
    /// </summary>
    private void RebuildHeldItemEffects()
    {
        heldItemPetGobbo = null;
        if (GetHeldItemLevel(UpgradeId.Item_Pet) > 0 && activePetGobbos.Count > 0)
            heldItemPetGobbo = activePetGobbos[activePetGobbos.Count - 1];
    }

    public bool IsBigHeldPet(PetGobbo pet)
    {
        // True only for the held-item pet while the Pet item is at level 2 or more.
        return pet != null && pet == heldItemPetGobbo && GetHeldItemLevel(UpgradeId.Item_Pet) >= 2;
    }

    public bool IsFastHeldPet(PetGobbo pet)
    {
        // True only for the held-item pet at exactly level 1, so a given pet is never both fast
        // and big. At level 0 both tests are false.
        return pet != null && pet == heldItemPetGobbo && GetHeldItemLevel(UpgradeId.Item_Pet) == 1;
    }

    public int GetOtherPetGobboCount()
    {
        // The pet count minus one, never negative: 3 pets give 2, and 0 pets give 0.
        return Mathf.Max(0, activePetGobbos.Count - 1);
    }

    /// <summary>
    /// Does nothing when no held pet is linked. Otherwise it takes the pet out of the list and
    /// lowers petGobboCount without going below 0.
    /// </summary>
    private void RemoveHeldItemPet()
    {
        if (heldItemPetGobbo == null) return;
        activePetGobbos.Remove(heldItemPetGobbo);
        if (petGobboCount > 0) petGobboCount--;
        if (heldItemPetGobbo != null) Destroy(heldItemPetGobbo.gameObject);
        // Clearing the link lets a later call return early.
        heldItemPetGobbo = null;
    }
    // ==================== VISUAL / RESOURCE HELPERS ====================

    private Sprite GetBoxSprite()
    {
        // The sprite is built once and cached. Its pixelsPerUnit equals the texture width, so it
        // is one world unit square and the localScale values below work directly as sizes in
        // units.
        if (whiteBoxSprite == null)
        {
            Texture2D whiteTex = Texture2D.whiteTexture;
            whiteBoxSprite = Sprite.Create(whiteTex, new Rect(0f, 0f, whiteTex.width, whiteTex.height), new Vector2(0.5f, 0.5f), whiteTex.width);
        }
        return whiteBoxSprite;
    }

    private float GetResourceDisplayOffsetY()
    {
        // Uses exact string comparisons, unlike the lowercase substring tests elsewhere. Shaman
        // Overload gets 0.45 and every other case gets 0.35.
        return (resourceName == "Overload" && selectionData != null && selectionData.SelectedSpec == "Shaman") ? 0.45f : 0.35f;
    }

    /// <summary>
    /// Idempotent: each child is first looked up in the cached field, then by name under its
    /// parent, and is created only if both lookups fail. It can therefore be called before every
    /// redraw without duplicating objects.
    /// </summary>
    private void EnsureResourceBar()
    {
        if (resourceDisplayRoot == null)
        {
            // Re-find existing spawned objects or create them
            Transform existingRoot = transform.Find("ResourceDisplay");
            // A root found under the older name is renamed, so later lookups by "ResourceDisplay"
            // find it.
            if (existingRoot == null) existingRoot = transform.Find("ResourceBar"); // backwards-compat with old scenes
            if (existingRoot != null)
            {
                resourceDisplayRoot = existingRoot.gameObject;
                resourceDisplayRoot.name = "ResourceDisplay";
            }
            else
            {
                resourceDisplayRoot = new GameObject("ResourceDisplay");
                resourceDisplayRoot.transform.SetParent(transform, false);
                // The half scale is applied only to a newly created root. A root found by name
                // keeps its scale.
                resourceDisplayRoot.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
            }
        }

        // Always sync the root transform in case offset changed or Shaman selected after init
        if (resourceDisplayRoot != null)
            resourceDisplayRoot.transform.position = new Vector3(0f, GetResourceDisplayOffsetY(), 0f);

        // Font settings are applied only when the text reference is first acquired. Later calls
        // only reset its position.
        if (resourceNameTmp == null && resourceDisplayRoot != null)
        {
            Transform existingName = resourceDisplayRoot.transform.Find("ResourceNameText");
            if (existingName == null)
            {
                GameObject textObj = new GameObject("ResourceNameText");
                textObj.transform.SetParent(resourceDisplayRoot.transform, false);
                textObj.transform.localPosition = new Vector3(0f, 0.97f, 0f);
                resourceNameTmp = textObj.AddComponent<TextMeshPro>();
            }
            else
            {
                resourceNameTmp = existingName.GetComponent<TextMeshPro>();
                if (resourceNameTmp == null) resourceNameTmp = existingName.gameObject.AddComponent<TextMeshPro>();
                existingName.localPosition = new Vector3(0f, 0.97f, 0f); // keep synced with code
            }
            resourceNameTmp.fontSize = 2.5f;
            resourceNameTmp.fontStyle = FontStyles.Bold;
            resourceNameTmp.alignment = TextAlignmentOptions.Center;
            resourceNameTmp.sortingOrder = 30;
            // The outline is applied only while playing, so in edit mode the text keeps whatever
            // outline it already had.
            if (Application.isPlaying)
            {
                resourceNameTmp.outlineWidth = 0.22f;
                resourceNameTmp.outlineColor = new Color32(0, 0, 0, 220);
            }
        }
        else if (resourceNameTmp != null)
        {
            // Keep synced with code for existing references
            resourceNameTmp.transform.localPosition = new Vector3(0f, 0.97f, 0f);
        }

        // The box scale of 1.5 by 2 is forced on every call, whether the box was found, created or
        // already cached.
        if (resourceBarBox == null && resourceDisplayRoot != null)
        {
            Transform existingBox = resourceDisplayRoot.transform.Find("ResourceBarBox");
            if (existingBox == null)
            {
                resourceBarBox = new GameObject("ResourceBarBox");
                resourceBarBox.transform.SetParent(resourceDisplayRoot.transform, false);
                resourceBarBox.transform.localPosition = new Vector3(0f, 0.72f, 0f);
                resourceBarBox.transform.localScale = new Vector3(1.5f, 2f, 1f);
            }
            else
            {
                resourceBarBox = existingBox.gameObject;
                resourceBarBox.transform.localScale = new Vector3(1.5f, 2f, 1f);
            }
        }
        else if (resourceBarBox != null)
        {
            resourceBarBox.transform.localScale = new Vector3(1.5f, 2f, 1f);
        }

        if (resourceBarBox != null)
        {
            // Indices 0 to 3 are top, bottom, left and right, and UpdatePlayerResourceDisplay
            // places each array entry by that order.
            string[] lineNames = { "BorderTop", "BorderBottom", "BorderLeft", "BorderRight" };
            for (int i = 0; i < 4; i++)
            {
                // Only empty entries are filled. Sorting order 29 keeps the black borders under
                // the segments and text, which use 30.
                if (resourceBarBorderLines[i] == null)
                {
                    Transform existingLine = resourceBarBox.transform.Find(lineNames[i]);
                    if (existingLine == null)
                    {
                        GameObject line = new GameObject(lineNames[i]);
                        line.transform.SetParent(resourceBarBox.transform, false);
                        resourceBarBorderLines[i] = line.AddComponent<SpriteRenderer>();
                    }
                    else
                    {
                        resourceBarBorderLines[i] = existingLine.GetComponent<SpriteRenderer>();
                        if (resourceBarBorderLines[i] == null) resourceBarBorderLines[i] = existingLine.gameObject.AddComponent<SpriteRenderer>();
                    }
                    resourceBarBorderLines[i].sprite = GetBoxSprite();
                    resourceBarBorderLines[i].color = Color.black;
                    resourceBarBorderLines[i].sortingOrder = 29;
                }
            }

            // Segment children live under this one parent so their count can be compared with the
            // maximum and they can be rebuilt together.
            if (resourceBarSegmentsParent == null)
            {
                Transform existingSegments = resourceBarBox.transform.Find("Segments");
                if (existingSegments == null)
                {
                    GameObject segmentsParent = new GameObject("Segments");
                    segmentsParent.transform.SetParent(resourceBarBox.transform, false);
                    segmentsParent.transform.localPosition = Vector3.zero;
                    resourceBarSegmentsParent = segmentsParent.transform;
                }
                else
                {
                    resourceBarSegmentsParent = existingSegments;
                }
            }
        }
    }

    /// <summary>
    /// Shows only Rage, Block, Focus and the shaman's Overload. Poison, Burn and Cold keep the
    /// display hidden.
    /// </summary>
    public void UpdatePlayerResourceDisplay()
    {
        EnsureResourceBar();

        bool isShamanResourceOrb = resourceName == "Overload" && selectionData != null && selectionData.SelectedSpec == "Shaman";
        // Requiring maxResource above 0 also keeps the segment width division below from dividing
        // by zero.
        bool displayResource = (resourceName == "Rage" || resourceName == "Block" || resourceName == "Focus" || isShamanResourceOrb) && maxResource > 0 && VisualSettings.ShowStatusNumbers;
        if (resourceDisplayRoot != null)
        {
            resourceDisplayRoot.SetActive(displayResource);
            // This sets localPosition, which replaces the world position EnsureResourceBar has
            // just set on the root.
            resourceDisplayRoot.transform.localPosition = new Vector3(0f, GetResourceDisplayOffsetY(), 0f);
        }

        if (!displayResource) return;

        // Cache what is currently displayed
        lastDisplayedResource    = currentResource;
        // Records the values now drawn.
        lastDisplayedMaxResource = maxResource;
        lastDisplayedResourceName = resourceName;

        bool numberOnly = UseNumberOnlyResource;
        lastDisplayedNumberOnly = numberOnly;

        // Text color follows the chosen spec color when selected; otherwise falls back to legacy resource colors.
        Color resourceColor = Color.white;
        // Colour priority is the shaman theme first, then the selected class colour, then a fixed
        // colour per resource.
        if (isShamanResourceOrb)
            resourceColor = CharacterSelectionData.ShamanThemeColor;
        else if (selectionData != null && selectionData.HasSelection)
            resourceColor = selectionData.SelectedColor;
        else if (resourceName == "Rage")
            resourceColor = Color.black;
        else if (resourceName == "Block")
            resourceColor = Color.white;
        else if (resourceName == "Focus")
            resourceColor = new Color(0f, 0.82f, 0.25f, 1f);

        if (numberOnly)
        {
            // Number-only mode: hide box, show big centered number
            if (resourceBarBox != null) resourceBarBox.SetActive(false);
            if (resourceNameTmp != null)
            {
                resourceNameTmp.text = currentResource.ToString();
                resourceNameTmp.fontSize = 5f;
                resourceNameTmp.color = resourceColor;
                resourceNameTmp.transform.localPosition = new Vector3(0f, 0.97f, 0f);
                if (Application.isPlaying)
                {
                    // An outline is white only when all three channels are below 0.25. Black Rage
                    // text gets a white edge, while Focus green (0, 0.82, 0.25) gets a black one.
                    if (resourceColor.r < 0.25f && resourceColor.g < 0.25f && resourceColor.b < 0.25f)
                    {
                        // Dark number text needs a bright edge behind it.
                        resourceNameTmp.outlineColor = new Color32(255, 255, 255, 220);
                        resourceNameTmp.outlineWidth = 0.22f;
                    }
                    else
                    {
                        resourceNameTmp.outlineColor = new Color32(0, 0, 0, 220);
                        resourceNameTmp.outlineWidth = 0.22f;
                    }
                }
            }
        }
        else
        {
            // ---- Existing bar mode ----
            if (resourceBarBox != null) resourceBarBox.SetActive(true);
            if (resourceNameTmp != null)
            {
                // Bar mode shows the resource name in upper case above the segments at the smaller
                // font size.
                resourceNameTmp.text = resourceName.ToUpperInvariant();
                resourceNameTmp.fontSize = 2.5f; // Set back to small text for names
                resourceNameTmp.color = resourceColor;
                resourceNameTmp.transform.localPosition = new Vector3(0f, 0.97f, 0f);
                if (Application.isPlaying)
                {
                    if (resourceColor.r < 0.25f && resourceColor.g < 0.25f && resourceColor.b < 0.25f)
                    {
                        // Dark text needs a bright edge behind it.
                        resourceNameTmp.outlineColor = new Color32(255, 255, 255, 220);
                        resourceNameTmp.outlineWidth = 0.22f;
                    }
                    else
                    {
                        resourceNameTmp.outlineColor = new Color32(0, 0, 0, 220);
                        resourceNameTmp.outlineWidth = 0.22f;
                    }
                }
            }

            // Sizes are in local units of ResourceBarBox and are further scaled by its own scale
            // and the root's.
            float boxWidth = 0.8f;
            float boxHeight = 0.13f;
            float borderThickness = 0.022f;
            float innerPadding = 0.012f;

            // Top
            if (resourceBarBorderLines[0] != null)
            {
                // Borders sit inside the box edge. The top line's centre is at (0.13 - 0.022) / 2
                // = 0.054, so its outer edge reaches 0.065, which is half the height.
                resourceBarBorderLines[0].transform.localPosition = new Vector3(0f, (boxHeight - borderThickness) * 0.5f, 0f);
                resourceBarBorderLines[0].transform.localScale = new Vector3(boxWidth, borderThickness, 1f);
            }
            // Bottom
            if (resourceBarBorderLines[1] != null)
            {
                resourceBarBorderLines[1].transform.localPosition = new Vector3(0f, -(boxHeight - borderThickness) * 0.5f, 0f);
                resourceBarBorderLines[1].transform.localScale = new Vector3(boxWidth, borderThickness, 1f);
            }
            // Left
            if (resourceBarBorderLines[2] != null)
            {
                resourceBarBorderLines[2].transform.localPosition = new Vector3(-(boxWidth - borderThickness) * 0.5f, 0f, 0f);
                resourceBarBorderLines[2].transform.localScale = new Vector3(borderThickness, boxHeight, 1f);
            }
            // Right
            if (resourceBarBorderLines[3] != null)
            {
                resourceBarBorderLines[3].transform.localPosition = new Vector3((boxWidth - borderThickness) * 0.5f, 0f, 0f);
                resourceBarBorderLines[3].transform.localScale = new Vector3(borderThickness, boxHeight, 1f);
            }

            int displayMax = maxResource;
            // Padding and borders come off both sides: the inner width is 0.8 - 0.044 - 0.024 =
            // 0.732 and the inner height is 0.13 - 0.044 - 0.024 = 0.062.
            float innerWidth = boxWidth - (borderThickness * 2f) - (innerPadding * 2f);
            float innerHeight = boxHeight - (borderThickness * 2f) - (innerPadding * 2f);
            float segmentGap = 0.016f;
            // With Rage's maximum of 7, the width is (0.732 - 6 × 0.016) / 7 ≈ 0.0909 per segment.
            float segmentWidth = (innerWidth - ((displayMax - 1) * segmentGap)) / displayMax;

            if (resourceBarSegmentsParent != null)
            {
                // Rebuilds every segment when the child count differs from the maximum. Destroy is
                // used in play mode and DestroyImmediate outside it, since Destroy is not allowed
                // in edit mode.
                if (resourceBarSegmentsParent.childCount != displayMax)
                {
                    for (int i = resourceBarSegmentsParent.childCount - 1; i >= 0; i--)
                    {
                        Transform child = resourceBarSegmentsParent.GetChild(i);
                        if (Application.isPlaying) Destroy(child.gameObject);
                        else DestroyImmediate(child.gameObject);
                    }
                    resourceBarSegments.Clear();

                    for (int i = 0; i < displayMax; i++)
                    {
                        GameObject seg = new GameObject($"Segment_{i}");
                        seg.transform.SetParent(resourceBarSegmentsParent, false);
                        SpriteRenderer sr = seg.AddComponent<SpriteRenderer>();
                        sr.sprite = GetBoxSprite();
                        sr.sortingOrder = 30;
                        resourceBarSegments.Add(sr);
                    }
                }
                else if (resourceBarSegments.Count != displayMax || resourceBarSegments.Contains(null))
                {
                    // When the count matches but the list is out of step or holds destroyed
                    // renderers, the list is rebuilt from the existing children instead of
                    // recreating them.
                    resourceBarSegments.Clear();
                    for (int i = 0; i < resourceBarSegmentsParent.childCount; i++)
                    {
                        resourceBarSegments.Add(resourceBarSegmentsParent.GetChild(i).GetComponent<SpriteRenderer>());
                    }
                }

                // For the Rage example, startX = -0.366 + 0.0455 = -0.3205. Each segment then
                // steps 0.0909 + 0.016, so segment 6 lands near 0.321, which centres the row.
                float startX = (-innerWidth * 0.5f) + (segmentWidth * 0.5f);
                for (int i = 0; i < displayMax; i++)
                {
                    if (i >= resourceBarSegments.Count) break;
                    SpriteRenderer sr = resourceBarSegments[i];
                    if (sr == null) continue;

                    float xPos = startX + (i * (segmentWidth + segmentGap));
                    sr.transform.localPosition = new Vector3(xPos, 0f, 0f);
                    sr.transform.localScale = new Vector3(segmentWidth, innerHeight, 1f);

                    // The first currentResource segments are shown. Rage at 3 of 7 shows segments
                    // 0 to 2, a value of 0 or below shows none, and a value above the maximum
                    // shows all of them.
                    if (i < currentResource)
                    {
                        sr.gameObject.SetActive(true);
                        sr.color = resourceColor;
                    }
                    else
                    {
                        sr.gameObject.SetActive(false);
                    }
                }
            }
        }
    }

    // ==================== LIFECYCLE ====================

    void Awake()
    {
        // Uses an assigned renderer or rigidbody if there is one, otherwise the first one found.
        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        if (rb == null)
        {
            rb = GetComponent<Rigidbody2D>();
        }

        // The main camera is looked up once and cached.
        mainCam = Camera.main;

        Transform visualsTr = transform.Find("Visuals");
        if (visualsTr != null)
        {
            // A child named Visuals takes precedence, replacing both the assigned renderer and the
            // one found above.
            spriteRenderer = visualsTr.GetComponent<SpriteRenderer>();
        }


        // Sets the resource fields before drawing. The second call also covers the case with no
        // selection, where ApplySelectionVisuals does nothing.
        ApplySelectionVisuals(true);
        UpdatePlayerResourceDisplay();
    }

    /// <summary>
    /// Does nothing without a selection. The sprite is chosen first, then tint, scale and resource
    /// values are set from the same lowercase spec.
    /// </summary>
    public void ApplySelectionVisuals(bool applySelectionColor = true)
    {
        if (selectionData != null && selectionData.HasSelection)
        {
            ApplySelectedSprite();

            string lowerSpec = selectionData.SelectedSpec.ToLowerInvariant();

            // Keep sprite tinted to the selected class color
            if (spriteRenderer != null)
            {
                // The shaman is never tinted, and neither is any spec when applySelectionColor is
                // false.
                spriteRenderer.color = (applySelectionColor && !lowerSpec.Contains("shaman")) ? selectionData.SelectedColor : Color.white;
                spriteRenderer.transform.localScale = Vector3.one;
            }

            // The shaman gets a smaller body scale of 1.6; every other spec gets 2.
            transform.localScale = lowerSpec.Contains("shaman") ? new Vector3(1.6f, 1.6f, 1f) : new Vector3(2f, 2f, 1f);

            // Shield's Block starts full and every other resource starts at 0. A spec matching no
            // keyword keeps the previous resource values.
            if (lowerSpec.Contains("axe"))
            {
                resourceName = "Rage";
                maxResource = 7;
                currentResource = 0;
            }
            else if (lowerSpec.Contains("shield"))
            {
                resourceName = "Block";
                maxResource = 5;
                currentResource = maxResource;
            }
            else if (lowerSpec.Contains("bow"))
            {
                resourceName = "Focus";
                maxResource = 6;
                currentResource = 0;
            }
            else if (lowerSpec.Contains("dagger"))
            {
                resourceName = "Poison";
                maxResource = 3;
                currentResource = 0;
            }
            else if (lowerSpec.Contains("fire"))
            {
                resourceName = "Burn";
                maxResource = 2;
                currentResource = 0;
            }
            else if (lowerSpec.Contains("frost"))
            {
                resourceName = "Cold";
                maxResource = 4;
                currentResource = 0;
            }
            else if (lowerSpec.Contains("shaman"))
            {
                resourceName = "Overload";
                maxResource = 8;
                currentResource = 0;
            }

            UpdatePlayerResourceDisplay();
            Debug.Log($"Player initialized: {selectionData.SelectedClass} - {selectionData.SelectedSpec} ({resourceName})");
        }
    }

    public void SetActiveSpell(ActiveSpellId spell, UpgradeId spellUpgradeId)
    {
        // Learning a spell resets cooldown, charges and timer to their base values. Any charge or
        // cooldown changes made earlier are dropped, and the spell starts with one ready charge.
        activeSpell = spell;
        chosenSpellId = spellUpgradeId;

        // Reset cooldown and charges to the base values.
        spellCooldown = baseSpellCooldown;
        maxSpellCharges = 1;
        currentSpellCharges = maxSpellCharges;
        spellCooldownTimer = 0f;

        Debug.Log($"Learned Active Spell: {activeSpell} (ID: {chosenSpellId})");
    }

    /// <summary>
    /// Returns the list itself, so callers that change it change the applied upgrade record.
    /// </summary>
    public List<UpgradeOption> AppliedUpgrades => appliedUpgradesList;
}
