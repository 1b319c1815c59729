/*
 * Holds the player's upgrade flags, roguelite bonus counters, two held-item slots, spell and
 * resource state, and pet and payoff bookkeeping. It also derives bonus values from them. Held
 * items are stored as an id plus a level per slot. HasHeldItem, HasItem and GetHeldItemLevel gate
 * every item-based bonus, so an item only counts once its level is above zero. Damage bonuses
 * chain: the power item level and the amp items cross-feed the spell and resource bonuses, and the
 * legendary items can double the resource bonus. CaptureRunSaveData snapshots this state.
 * RestoreRunSaveData resets accumulating fields, replays the saved upgrades through ApplyUpgrade,
 * then overwrites core values from the save before rebuilding item effects and pets.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;


public partial class PlayerController : MonoBehaviour
{
    public const float RangedAutoAttackRange = 15f;
    private const float ShamanChainRange = 50f;
    private const float ArenaProjectileLifetime = 5f;
    private const float DefaultProjectileLifetime = 4f;
    [Header("Data Source")]
    [SerializeField] private CharacterSelectionData selectionData;
    [SerializeField] private GameObject projectilePrefab;
    [SerializeField] private GameObject projectileCirclePrefab;
    
    // --- SPELL DATA ---
    [Header("Spell Settings (Right Click)")]
    [SerializeField]
    private ActiveSpellId activeSpell = ActiveSpellId.Whirlwind;
    /// <summary>
    /// Passed to UpgradeDatabase.GetItemOption alongside the spec, so item text and options can
    /// vary with the chosen spell; saved and restored as an int.
    /// </summary>
    [SerializeField]
    private UpgradeId chosenSpellId = UpgradeId.Spell_Axe_Whirlwind;
    /// <summary>
    /// Both spell bonuses are zeroed at the start of RestoreRunSaveData, before the saved upgrades
    /// are replayed, so that replaying does not add on top of the current values.
    /// </summary>
    [SerializeField] private float spellDurationBonus = 0f;
    [SerializeField] private float spellAoeBonus = 0f;
    /// <summary>
    /// Saved and restored verbatim; SpellCooldown reports the floored cooldown, not this timer.
    /// </summary>
    [SerializeField] private float spellCooldownTimer;

    [Header("Resource System")]
    [SerializeField] private int currentResource;
    /// <summary>
    /// Each flag unlocks one talent. HasDurationSpell, HasAoeSpell and HasSecondaryAttack read
    /// several of them to classify the current spell and attacks.
    /// </summary>
    [HideInInspector] public bool hasAxeOverflowRetain;
    [HideInInspector] public bool hasAxeSecondaryHandaxe;
    [HideInInspector] public bool hasBowSecondaryArrow;
    [HideInInspector] public bool hasAxeCooldownOnCast;
    [HideInInspector] public bool hasAxeOverflowHandaxes;
    [HideInInspector] public bool hasAxeTwister;
    [HideInInspector] public bool hasAxeTornado;
    [HideInInspector] public bool hasAxeBerserk;
    [HideInInspector] public bool hasAxeRampage;
    [HideInInspector] public bool hasShieldSecondary;
    [HideInInspector] public bool hasShieldCrippleDamage;
    [HideInInspector] public bool hasShieldBlockCooldown;
    [HideInInspector] public bool hasShieldBlockRetaliate;
    [HideInInspector] public bool hasShieldWall;
    [HideInInspector] public bool hasShieldBash;
    [HideInInspector] public bool hasLastStand;
    [HideInInspector] public bool hasBattleShout;
    bool canDealBlockDmgWithoutBlockOncePerEnemyPerSec = false;
    float blockInvulnerableTimer = 0f;
    [HideInInspector] public bool hasBowFocusRetain;
    [HideInInspector] public bool hasBowFocusDoubleCripple;
    [HideInInspector] public bool hasBowFocusCooldownAndGain;
    [HideInInspector] public bool hasBowHeavyShot;
    [HideInInspector] public bool hasBowSnareShot;
    [HideInInspector] public bool hasBowFlurryShot;
    [HideInInspector] public bool hasBowAutoShot;
    [HideInInspector] public bool hasDaggerPermanentMaxPoison;
    [HideInInspector] public bool hasDaggerShuriken;
    [HideInInspector] public bool hasDaggerMaxPoisonAttack;
    [HideInInspector] public bool hasDaggerMaxPoisonCooldown;
    [HideInInspector] public bool hasDaggerAcidRain;
    [HideInInspector] public bool hasDaggerCausticGas;
    [HideInInspector] public bool hasDaggerBackstab;
    [HideInInspector] public bool hasDaggerShadowStep;
    [HideInInspector] public bool hasFireCrippleBurn;
    [HideInInspector] public bool hasFireCrippleEmber;
    [HideInInspector] public bool hasFireMaxBurnBurst;
    [HideInInspector] public bool hasFireMaxBurnCooldown;
    [HideInInspector] public bool hasFireFireballGround;
    [HideInInspector] public bool hasFireAsteroid;
    [HideInInspector] public bool hasFireLavaSpawn;
    [HideInInspector] public bool hasFireChimera;
    [HideInInspector] public bool hasFrostSnowball;
    [HideInInspector] public bool hasFrostColdSlowFreezeCripple;
    [HideInInspector] public bool hasFrostFreezeCooldown;
    [HideInInspector] public bool hasFrostFreezeIcicle;
    [HideInInspector] public bool hasFrostFimbulwinter;
    [HideInInspector] public bool hasFrostBlizzard;
    [HideInInspector] public bool hasFrostGlacierNova;
    [HideInInspector] public bool hasFrostIceStep;
    bool nextAttackThrowsIcicle = false;
    [HideInInspector] public bool hasShamanSecondarySpark;
    [HideInInspector] public bool hasShamanShockSpread;
    [HideInInspector] public bool hasShamanOverloadSparks;
    [HideInInspector] public bool hasShamanShockDamage;
    [HideInInspector] public bool hasShamanOvercharge;
    [HideInInspector] public bool hasShamanDischarge;
    [HideInInspector] public bool hasShamanMaelstromTotem;
    [HideInInspector] public bool hasShamanPowerTotem;
    bool shamanDischargeAttackPrimed;

    // Roguelite Bonuses
    [HideInInspector] public int rogueliteBonusDamage = 0;
    [HideInInspector] public float rogueliteAttackSpeedBonus = 0f;
    /// <summary>
    /// Compared against GetMaxAllowedResourceBonus to decide whether further resource-bonus
    /// upgrades are offered.
    /// </summary>
    [HideInInspector] public int rogueliteResourceBonus = 0;
    [HideInInspector] public float rogueliteCooldownReduction = 0f;
    /// <summary>
    /// This field and the next are the raw spell and resource damage picks; the Amp properties read
    /// these raw fields rather than the totals.
    /// </summary>
    [HideInInspector] public int rogueliteBonusSpellDamage = 0;
    [HideInInspector] public int rogueliteResourceDamageBonus = 0;
    [HideInInspector] public int rogueliteCleave = 0;
    [HideInInspector] public int rogueliteSecondaryDamage = 0;
    [HideInInspector] public int rogueliteSecondaryChain = 0;
    [HideInInspector] public int lesserAttackAmount = 0;
    [HideInInspector] public int lesserEffect = 0;
    [HideInInspector] public int lesserAttackChain = 0;
    [HideInInspector] public bool hasLesserAttack = false;
    [HideInInspector] public int rogueliteAutoStreams = 0;
    [HideInInspector] public bool hasRogueliteAutoAttack = false;
    
    /// <summary>
    /// Of the immolate fields, only immolateAoe is zeroed on restore before upgrades are replayed.
    /// </summary>
    [HideInInspector] public bool hasImmolate = false;
    [HideInInspector] public int immolateDamage = 0;
    [HideInInspector] public float immolateFrequency = 0f;
    [HideInInspector] public float immolateAoe = 0f;

    /// <summary>
    /// All barricade values, including the private timer, are zeroed on restore before the upgrade
    /// replay.
    /// </summary>
    [HideInInspector] public bool hasBarricade = false;
    [HideInInspector] public int barricadeDamage = 0;
    [HideInInspector] public int barricadeHp = 0;
    [HideInInspector] public int barricadeSpeedLevel = 0;
    private float barricadeTimer = 0f;
    private const float BarricadeBaseInterval = 1f;
    private const float BarricadeDuration = 5f;

    private float immolateTimer = 0f;

    // Lesser Attack Logic
    private int lesserAttackQueue = 0;
    private float lesserAttackTimer = 0f;
    private float lesserAttackInterval = 0f;

    /// <summary>
    /// Stream, chain and damage are written to the save as castleRelicStreams, castleRelicChain and
    /// castleRelicDamage, and read back after the upgrade replay.
    /// </summary>
    [HideInInspector] public int rogueliteCastleStream = 0;
    [HideInInspector] public int rogueliteCastleChain = 0;
    [HideInInspector] public int rogueliteCastleDamage = 0;
    [HideInInspector] public int rogueliteCastleArrowSpeed = 0;
    /// <summary>
    /// Set by GrantRandomSecondaryAttack. On restore it becomes true if the saved general flag or
    /// any of the five specific secondary flags was set.
    /// </summary>
    [HideInInspector]
    public bool hasRogueliteSecondaryAttack = false;
    [HideInInspector] public bool hasRogueliteCastleAttack = false;
    [HideInInspector] public bool hasRogueliteCastleCripple = false;
    [HideInInspector] public int rogueliteCastleCrippleDamage = 0;
    [HideInInspector] public int rogueliteCastleCrippleSpeed = 0;
    [HideInInspector] public int rogueliteCastleCrippleDuration = 0;
    [HideInInspector] public bool hasRogueliteCastleLaser = false;
    [HideInInspector] public int rogueliteCastleLaserDamage = 0;
    [HideInInspector] public int rogueliteCastleLaserSpeed = 0;
    [HideInInspector] public int rogueliteCastleLaserChain = 0;
    [HideInInspector] public bool hasRogueliteCastleBomb = false;
    [HideInInspector] public int rogueliteCastleBombDamage = 0;
    [HideInInspector] public int rogueliteCastleBombSpeed = 0;
    [HideInInspector] public int rogueliteCastleBombAoe = 0;
    
    private int hitCounter = 0;
    /// <summary>
    /// These five flags drive PayoffStatusText: when any of them is true, the status reads "Primed"
    /// for whichever hit item is held.
    /// </summary>
    bool splitPrimed = false;
    bool chainPrimed = false;
    bool splashPrimed = false;
    bool critPrimed = false;
    bool piercePrimed = false;
    int lastAttackDamage = 0;
    bool rangedRageOverflowPrimed = false;
    bool rangedForkedLightningPrimed = false;
    bool rangedStancePrimed = false;
    bool rangedBattleShoutPrimed = false;
    bool rangedSplitPrimed = false;
    bool rangedChainPrimed = false;
    bool rangedSplashPrimed = false;
    bool rangedCritPrimed = false;
    bool rangedFrenzyRampagePrimed = false;
    bool autoMovePausedAfterTeleport = false;

    [HideInInspector] public bool hasRogueliteSecondaryAxe = false;
    [HideInInspector] public bool hasRogueliteSecondaryShuriken = false;
    [HideInInspector] public bool hasRogueliteSecondaryEmber = false;
    [HideInInspector] public bool hasRogueliteSecondarySnowball = false;
    [HideInInspector] public bool hasRogueliteSecondaryIcicle = false;

    [HideInInspector] public bool hasTreeGate = false;
    /// <summary>
    /// Starting term of TreesPerLevel, before the tree relic level and the tree item doubling are
    /// applied.
    /// </summary>
    [HideInInspector] public int extraTreesPerLevel = 0;
    /// <summary>
    /// Total pet count in the save. On restore it is combined with roguelitePetGobboCount and the
    /// held pet item to work out how many roguelite pets to spawn.
    /// </summary>
    [HideInInspector] public int petGobboCount = 0;
    [HideInInspector] public int roguelitePetGobboCount = 0;
    [HideInInspector] public int petGobboBonusDamage = 0;
    [HideInInspector] public int petSpeedLevel = 0; // 0=base, 1=+50%, 2=+100%
    /// <summary>
    /// Restored after the upgrade replay, so the saved count overrides any value the replay set.
    /// </summary>
    [HideInInspector] public int killAllGobbosCharges = 0;

    /// <summary>
    /// A slot counts as held only when its id is not None and its level is above zero. Levels are
    /// clamped to 0..2 on restore.
    /// </summary>
    [HideInInspector] public UpgradeId heldItemId = UpgradeId.None;
    [HideInInspector] public int heldItemLevel = 0;
    /// <summary>
    /// Reset to 0 on every restore.
    /// </summary>
    [HideInInspector] public int heldItemStatus = 0;
    [HideInInspector] public UpgradeId heldItem2Id = UpgradeId.None;
    [HideInInspector] public int heldItem2Level = 0;
    /// <summary>
    /// Counts toward the payoff interval, which is 5 seconds, or 3 seconds at item level 2. A
    /// payoffType of 2 is shown as a ready focus shot, and the type is clamped to 0..3 on restore.
    /// </summary>
    float payoffTimer = 0f;
    int payoffType = 0;
    int payoffBlock = 0;
    Enemy payoffAttacker;
    /// <summary>
    /// While above zero, PayoffStatusText shows payoffNotificationText instead of the regular
    /// payoff status.
    /// </summary>
    float payoffNotificationTimer = 0f;
    /// <summary>
    /// Not saved; zeroed on restore.
    /// </summary>
    float bombTimer = 0f;
    /// <summary>
    /// Both copy-spell timers are clamped on restore to GetCopySpellInterval for the item's level,
    /// and zeroed when the item is not held. The spellthief timer is stored under the save field
    /// siblingspellTimer.
    /// </summary>
    float twinspellTimer;
    float spellthiefTimer;
    bool useSpellCopyTarget = false;
    Vector3 spellCopyTargetPosition;
    /// <summary>
    /// Points at the pet spawned for the held pet item. After a restore it is the last entry of
    /// activePetGobbos, because roguelite pets are spawned first.
    /// </summary>
    PetGobbo heldItemPetGobbo;
    [SerializeField] private GameObject petGobboPrefab;

    // TreeGate Visual State
    float wobbleTimer = 0f;

    // Item Primed States
    bool stancePrimedAttack = false;
    bool battleShoutPrimedAttack = false;
    bool shieldBashPrimedAttack = false;
    int daggerShurikenPrimedCount = 0;

    // Frenzy State
    bool isFrenzyActive = false;
    float frenzyTimer = 0f;

    // --- COMPONENTS ---
    [Header("Components")]
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private Rigidbody2D rb;

    // --- INTERNAL STATE ---
    private Vector2 movementInput;
    private Camera mainCam;

    // Resource System.
    private GameObject resourceDisplayRoot;
    private TMPro.TextMeshPro resourceNameTmp;
    private GameObject resourceBarBox;
    private Transform resourceBarSegmentsParent;
    private Sprite whiteBoxSprite;
    private bool lastDisplayedNumberOnly;

    public Sprite circle, shield, axe, dagger, bow, frost, fire, shaman, glacier, smokescreen;
    public Sprite whirlwind, volley, meteor, hail, icicle, shuriken, handaxe, ember, snowball, arrow, firebolt, bombSprite, shieldSecondary;
    public Sprite spark, spark2;
    public Sprite axeattack, shieldattack, daggerattack;

    int autoDetourKills;
    Enemy currentAutoTarget;
    bool isChasingDetour;

    // --- PROPERTIES ---
    public CharacterSelectionData SelectionData { get => selectionData; set => selectionData = value; }
    public float EnemyTargetEdgeDistance => enemyTargetEdgeDistance;
    public bool IsAutoMode 
    { 
        // Plain accessor. ToggleAutoMode flips the value and logs the new state; SetAutoMode
        // assigns it without logging.
        get => isAutoMode; 
        set => isAutoMode = value;
    }

    public void ToggleAutoMode()
    {
        isAutoMode = !isAutoMode;
        Debug.Log($"Auto Mode toggled: {(isAutoMode ? "ON" : "OFF")}");
    }

    public void SetAutoMode(bool enabled)
    {
        isAutoMode = enabled;
    }

    public int AttackDamage => attackDamage;
    public ActiveSpellId ActiveSpell => activeSpell;
    public UpgradeId ChosenSpellId => chosenSpellId;
    public float SpellCooldownTimer => spellCooldownTimer;
    /// <summary>
    /// Goes through GetEffectiveSpellCooldown, so it never reports less than one second.
    /// </summary>
    public float SpellCooldown => GetEffectiveSpellCooldown();
    public float BaseSpellCooldown => baseSpellCooldown;
    public int CurrentSpellCharges => currentSpellCharges;
    public int MaxSpellCharges => maxSpellCharges;
    public int CurrentResource => currentResource;
    public int MaxResource => maxResource;
    public string ResourceName => resourceName;
    
    // Defense State
    public bool IsDefensiveStance => isDefensiveStance;

    // Held Item Properties
    public bool HasHeldItem => heldItemId != UpgradeId.None && heldItemLevel > 0;
    /// <summary>
    /// An id with level 0 counts as empty, so HasFreeItemSlot is true while either slot has level
    /// 0.
    /// </summary>
    public bool HasHeldItem2 => heldItem2Id != UpgradeId.None && heldItem2Level > 0;
    public bool HasFreeItemSlot => !HasHeldItem || !HasHeldItem2;
    /// <summary>
    /// True when either held slot is at level 2 or higher; RestoreRunSaveData keeps at most one
    /// slot at level 2.
    /// </summary>
    public bool HasLevel2Item => (HasHeldItem && heldItemLevel >= 2) || (HasHeldItem2 && heldItem2Level >= 2);

    /// <summary>
    /// Checks both slots. None always yields false, and an id held in both slots still just yields
    /// true.
    /// </summary>
    public bool HasItem(UpgradeId id)
    {
        return id != UpgradeId.None && ((HasHeldItem && heldItemId == id) || (HasHeldItem2 && heldItem2Id == id));
    }

    /// <summary>
    /// Any slot value other than 0 (1, -1, 5 and so on) reads the second slot; an empty slot
    /// returns None.
    /// </summary>
    public UpgradeId GetItemIdInSlot(int slot)
    {
        if (slot == 0) return HasHeldItem ? heldItemId : UpgradeId.None;
        return HasHeldItem2 ? heldItem2Id : UpgradeId.None;
    }

    /// <summary>
    /// Uses the same slot mapping as GetItemIdInSlot; an empty slot returns 0.
    /// </summary>
    public int GetItemLevelInSlot(int slot)
    {
        if (slot == 0) return HasHeldItem ? heldItemLevel : 0;
        return HasHeldItem2 ? heldItem2Level : 0;
    }

    public int RoguelitePetGobboCount => roguelitePetGobboCount;

    /// <summary>
    /// Always slot 0; the second slot is only reachable through GetHeldItemOption(1).
    /// </summary>
    public UpgradeOption HeldItemOption => GetHeldItemOption(0);
    
    /// <summary>
    /// Returns null for an empty slot; otherwise looks up the option by item id, the selected spec
    /// (defaulting to "Axe") and chosenSpellId.
    /// </summary>
    public UpgradeOption GetHeldItemOption(int slot)
    {
        UpgradeId id = GetItemIdInSlot(slot);
        if (id == UpgradeId.None) return null;
        string spec = selectionData != null && selectionData.HasSelection ? selectionData.SelectedSpec : "Axe";
        return UpgradeDatabase.GetItemOption(id, spec, chosenSpellId);
    }

    /// <summary>
    /// Yields "None" for an empty slot, otherwise the title and level, for example "Title (Lv.2)".
    /// </summary>
    public string GetHeldItemDisplayName(int slot)
    {
        UpgradeOption option = GetHeldItemOption(slot);
        if (option == null) return "None";
        int level = GetItemLevelInSlot(slot);
        return $"{option.title} (Lv.{level})";
    }

    public string HeldItemDisplayName => GetHeldItemDisplayName(0);

    /// <summary>
    /// The power item level, 0 to 2, is added to both the spell damage total and the resource
    /// damage total.
    /// </summary>
    public int PowerDamageBonus => GetHeldItemLevel(UpgradeId.Item_Power);
    public int SpellDamageBonus => rogueliteBonusSpellDamage + PowerDamageBonus + AmpSpellDamageBonus;
    public int ResourceDamageBonus => rogueliteResourceDamageBonus + PowerDamageBonus + AmpResourceDamageBonus;

    /// <summary>
    /// Half of rogueliteBonusDamage, rounded down by integer division, for example 5 becomes 2.
    /// </summary>
    private int PickedAttackDamageUpgrades => rogueliteBonusDamage / 2;

    /// <summary>
    /// The 2f and 0.5f factors cancel out, so the result is the raw spell picks plus, at level 2,
    /// the raw resource picks. For example, spell 3 and resource 4 give 7 at level 2 and 3 at level
    /// 1.
    /// </summary>
    public int AmpAttackDamageBonus
    {
        get
        {
            if (!HasItem(UpgradeId.Item_AttackAmp)) return 0;
            int lv = GetHeldItemLevel(UpgradeId.Item_AttackAmp);
            return Mathf.RoundToInt(2f * (rogueliteBonusSpellDamage + (lv >= 2 ? rogueliteResourceDamageBonus : 0)) * 0.5f);
        }
    }

    /// <summary>
    /// Reads the raw rogueliteResourceDamageBonus rather than ResourceDamageBonus, so
    /// SpellDamageBonus and ResourceDamageBonus do not loop through each other. Halves are rounded
    /// by Mathf.RoundToInt to the nearest even number: resource 3 gives 1.5 and then 2, resource 5
    /// gives 2.5 and then 2.
    /// </summary>
    public int AmpSpellDamageBonus
    {
        get
        {
            if (!HasItem(UpgradeId.Item_SpellAmp)) return 0;
            int lv = GetHeldItemLevel(UpgradeId.Item_SpellAmp);
            return Mathf.RoundToInt((rogueliteResourceDamageBonus + (lv >= 2 ? PickedAttackDamageUpgrades : 0)) * 0.5f);
        }
    }

    /// <summary>
    /// Half of PickedAttackDamageUpgrades, plus the raw spell picks at level 2. For example,
    /// rogueliteBonusDamage 6 gives 3 picks, then 1.5, which rounds to 2.
    /// </summary>
    public int AmpResourceDamageBonus
    {
        get
        {
            if (!HasItem(UpgradeId.Item_ResourceAmp)) return 0;
            int lv = GetHeldItemLevel(UpgradeId.Item_ResourceAmp);
            return Mathf.RoundToInt((PickedAttackDamageUpgrades + (lv >= 2 ? rogueliteBonusSpellDamage : 0)) * 0.5f);
        }
    }

    /// <summary>
    /// Doubles ResourceDamageBonus when any legendary item is held at level 2 or more, for example
    /// 5 becomes 10. At level 1, or with no legendary held, the value passes through unchanged.
    /// </summary>
    public int LegendaryResourceDamageBonus
    {
        get
        {
            bool hasLeg = HasItem(UpgradeId.Item_Legendary_Axe) || HasItem(UpgradeId.Item_Legendary_Shield) || HasItem(UpgradeId.Item_Legendary_Bow) || HasItem(UpgradeId.Item_Legendary_Dagger) || HasItem(UpgradeId.Item_Legendary_Fire) || HasItem(UpgradeId.Item_Legendary_Frost) || HasItem(UpgradeId.Item_Legendary_Shaman);
            int lv = Mathf.Max(GetHeldItemLevel(UpgradeId.Item_Legendary_Axe), GetHeldItemLevel(UpgradeId.Item_Legendary_Shield), GetHeldItemLevel(UpgradeId.Item_Legendary_Bow), GetHeldItemLevel(UpgradeId.Item_Legendary_Dagger), GetHeldItemLevel(UpgradeId.Item_Legendary_Fire), GetHeldItemLevel(UpgradeId.Item_Legendary_Frost), GetHeldItemLevel(UpgradeId.Item_Legendary_Shaman));
            
            return ResourceDamageBonus * (hasLeg && lv >= 2 ? 2 : 1);
        }
    }

    /// <summary>
    /// The tree relic level is added to the extra trees. Holding the tree item at any level then
    /// adds 1 and doubles the total: 2 extra plus relic 1 gives 3, and (3+1)*2 gives 8.
    /// </summary>
    public int TreesPerLevel
    {
        get
        {
            int trees = extraTreesPerLevel;
            if (GameManager.Instance != null) trees += GameManager.Instance.GetCastleRelicLevel(UpgradeId.Relic_Tree);
            if (HasItem(UpgradeId.Item_Tree)) { trees += 1; trees *= 2; }
            return trees;
        }
    }
    /// <summary>
    /// Adds 5 per tree relic level, and doubles only when the tree item is at level 2. For example,
    /// base 10 with relic 2 gives 20, then 40.
    /// </summary>
    public int TreeDamageOnDestroy
    {
        get
        {
            int dmg = treeDamageOnDestroy;
            if (GameManager.Instance != null) dmg += GameManager.Instance.GetCastleRelicLevel(UpgradeId.Relic_Tree) * 5;
            if (GetHeldItemLevel(UpgradeId.Item_Tree) >= 2) dmg *= 2;
            return dmg;
        }
    }

    public int GetPetGobboDamageBonus()
    {
        return petGobboBonusDamage;
    }

    /// <summary>
    /// Maps pet speed levels 0, 1 and 2 to multipliers of 1, 1.5 and 2.
    /// </summary>
    public float GetPetAttackSpeedMultiplier()
    {
        return 1f + 0.5f * petSpeedLevel;
    }

    /// <summary>
    /// Floors the cooldown at one second, so 0.4 is reported as 1.
    /// </summary>
    public float GetEffectiveSpellCooldown()
    {
        return Mathf.Max(1f, spellCooldown);
    }

    public float GetSpellAoeBonus()
    {
        return spellAoeBonus;
    }

    /// <summary>
    /// Meteor counts as a duration spell only with the ground fireball or asteroid talent; the
    /// other listed spells always count.
    /// </summary>
    public bool HasDurationSpell()
    {
        return activeSpell == ActiveSpellId.Whirlwind
            || activeSpell == ActiveSpellId.Volley
            || activeSpell == ActiveSpellId.Smokescreen
            || activeSpell == ActiveSpellId.Hydra
            || activeSpell == ActiveSpellId.Hail
            || activeSpell == ActiveSpellId.Totem
            || (activeSpell == ActiveSpellId.Meteor && (hasFireFireballGround || hasFireAsteroid));
    }

    /// <summary>
    /// Several spells qualify only with a talent. Glacier qualifies with any positive
    /// SpellDamageBonus, which includes power item and amp contributions.
    /// </summary>
    public bool HasAoeSpell()
    {
        return activeSpell == ActiveSpellId.Whirlwind
            || activeSpell == ActiveSpellId.Volley
            || activeSpell == ActiveSpellId.Smokescreen
            || activeSpell == ActiveSpellId.Hail
            || activeSpell == ActiveSpellId.Meteor
            || (activeSpell == ActiveSpellId.Vanish && hasDaggerBackstab)
            || (activeSpell == ActiveSpellId.Hydra && hasFireLavaSpawn && !hasFireChimera)
            || (activeSpell == ActiveSpellId.StormStrike && hasShamanOvercharge)
            || (activeSpell == ActiveSpellId.Totem && hasShamanMaelstromTotem)
            || (activeSpell == ActiveSpellId.Glacier && (SpellDamageBonus > 0 || hasFrostGlacierNova));
    }

    /// <summary>
    /// Describes slot 0 only, and returns an empty string when that slot is empty.
    /// </summary>
    public string HeldItemDescription
    {
        get
        {
            UpgradeOption option = HeldItemOption;
            return option == null ? "" : option.description;
        }
    }

    public int PayoffType => payoffType;
    public float PayoffTimer => payoffTimer;
    public int PayoffBlock => payoffBlock;
    /// <summary>
    /// With the payoff item held, status priority runs notification, then block, then focus shot,
    /// then countdown. The countdown rounds up, so a 5-second interval with a timer of 1.2 shows
    /// 4s, and it never goes below 0. Otherwise the first held hit item in the order split, chain,
    /// splash, crit, pierce names the status. The highest level among those five items sets a cycle
    /// of 3 hits, or 2 at level 2: an attackCounter of 7 in a 3-hit cycle shows "1st", and 6 maps
    /// its 0 remainder to "3rd".
    /// </summary>
    public string PayoffStatusText
    {
        get
        {
            if (GetHeldItemLevel(UpgradeId.Item_Payoff) > 0)
            {
                if (payoffNotificationTimer > 0f) return payoffNotificationText;
                if (payoffBlock > 0) return $"<align=center><color=#B8FF66>PAYOFF: {payoffBlock} BLOCK</color>";
                if (payoffType == 2) return "<align=center><color=#66CCFF>PAYOFF: FOCUS SHOT READY</color>";
                float interval = GetHeldItemLevel(UpgradeId.Item_Payoff) >= 2 ? 3f : 5f;
                return $"<align=center><color=#CCCCCC>PAYOFF: {Mathf.Max(0, Mathf.CeilToInt(interval - payoffTimer))}s</color>";
            }
            else
            {
                string itemName = "";
                if (HasItem(UpgradeId.Item_Split)) itemName = "SPLIT";
                else if (HasItem(UpgradeId.Item_Chain)) itemName = "CHAIN";
                else if (HasItem(UpgradeId.Item_Splash)) itemName = "SPLASH";
                else if (HasItem(UpgradeId.Item_Crit)) itemName = "CRIT";
                else if (HasItem(UpgradeId.Item_Pierce)) itemName = "PIERCE";

                if (!string.IsNullOrEmpty(itemName))
                {
                    if (splitPrimed || chainPrimed || splashPrimed || critPrimed || piercePrimed) return $"<align=center>{itemName}: Primed</align>";
                    int maxLv = Mathf.Max(
                        GetHeldItemLevel(UpgradeId.Item_Split),
                        GetHeldItemLevel(UpgradeId.Item_Chain),
                        GetHeldItemLevel(UpgradeId.Item_Splash),
                        GetHeldItemLevel(UpgradeId.Item_Crit),
                        GetHeldItemLevel(UpgradeId.Item_Pierce)
                    );
                    int numHits = maxLv >= 2 ? 2 : 3;
                    int hitIndex = attackCounter % numHits;
                    if (hitIndex == 0) hitIndex = numHits;
                    return $"<align=center>{itemName}: {hitIndex}{GetOrdinalSuffix(hitIndex)}</align>";
                }
                return "";
            }
        }
    }

    /// <summary>
    /// 11, 12 and 13 take "th" even within larger numbers, so 112 gives "th" while 22 gives "nd".
    /// </summary>
    private string GetOrdinalSuffix(int number)
    {
        if (number % 100 >= 11 && number % 100 <= 13) return "th";
        switch (number % 10)
        {
            case 1: return "st";
            case 2: return "nd";
            case 3: return "rd";
            default: return "th";
        }
    }

    /// <summary>
    /// Slot 0 is checked first, so if the same id is in both slots, the first slot's level is
    /// returned.
    /// </summary>
    public int GetHeldItemLevel(UpgradeId itemId)
    {
        if (itemId == UpgradeId.None) return 0;
        if (HasHeldItem && heldItemId == itemId) return heldItemLevel;
        if (HasHeldItem2 && heldItem2Id == itemId) return heldItem2Level;
        return 0;
    }

    /// <summary>
    /// Builds a value snapshot of spell, resource, combat, pet, held item, castle and payoff state,
    /// plus the world position and every applied upgrade.
    /// </summary>
    public PlayerRunSaveData CaptureRunSaveData()
    {
        PlayerRunSaveData data = new PlayerRunSaveData();

        data.activeSpell = (int)activeSpell;
        data.chosenSpellId = (int)chosenSpellId;
        data.spellCooldown = spellCooldown;
        data.baseSpellCooldown = baseSpellCooldown;
        data.spellCooldownTimer = spellCooldownTimer;
        data.currentSpellCharges = currentSpellCharges;
        data.maxSpellCharges = maxSpellCharges;

        data.currentResource = currentResource;
        data.maxResource = maxResource;
        data.resourceName = resourceName;

        data.isDefensiveStance = isDefensiveStance;
        data.isAutoMode = isAutoMode;

        data.attackDamage = attackDamage;
        data.attackCooldown = attackCooldown;

        data.hasRogueliteSecondaryAttack = hasRogueliteSecondaryAttack;
        data.hasRogueliteSecondaryAxe = hasRogueliteSecondaryAxe;
        data.hasRogueliteSecondaryShuriken = hasRogueliteSecondaryShuriken;
        data.hasRogueliteSecondaryEmber = hasRogueliteSecondaryEmber;
        data.hasRogueliteSecondarySnowball = hasRogueliteSecondarySnowball;
        data.hasRogueliteSecondaryIcicle = hasRogueliteSecondaryIcicle;

        data.petGobboCount = petGobboCount;
        data.roguelitePetGobboCount = roguelitePetGobboCount;
        data.petGobboBonusDamage = petGobboBonusDamage;
        data.killAllGobbosCharges = killAllGobbosCharges;
        data.heldItemId = (int)heldItemId;
        data.heldItemLevel = heldItemLevel;
        data.heldItem2Id = (int)heldItem2Id;
        data.heldItem2Level = heldItem2Level;
        
        // Without a GameManager, the packed relic levels fall back to 0, an empty string and an
        // empty secondary-attack list; the schema tag is still written as 3.
        data.castleRelicLevels = GameManager.Instance != null ? GameManager.Instance.PackedCastleRelicLevels : 0;
        data.castleRelicLevelsV3 = GameManager.Instance != null ? GameManager.Instance.PackedCastleRelicLevelsV3 : "";
        data.castleRelicSchema = 3;
        data.castleRelicStreams = rogueliteCastleStream;
        data.castleRelicChain = rogueliteCastleChain;
        data.castleRelicDamage = rogueliteCastleDamage;
        data.castleSecondaryAttacks = GameManager.Instance != null ? GameManager.Instance.GetCastleSecondaryAttacks() : new List<int>();

        data.payoffTimer = payoffTimer;
        data.payoffType = payoffType;
        data.payoffBlock = payoffBlock;
        data.twinspellTimer = twinspellTimer;
        data.siblingspellTimer = spellthiefTimer;

        data.position = transform.position;

        // Each upgrade is copied into a RunSaveUpgradeData in list order, so the restore replays
        // upgrades in the same order they were applied.
        foreach (UpgradeOption opt in appliedUpgradesList)
        {
            RunSaveUpgradeData upgData = new RunSaveUpgradeData();
            upgData.category = (int)opt.category;
            upgData.id = (int)opt.id;
            upgData.title = opt.title;
            upgData.description = opt.description;
            upgData.level = opt.level;
            upgData.isMaxLevel = opt.isMaxLevel;
            data.appliedUpgrades.Add(upgData);
        }

        return data;
    }

    /// <summary>
    /// A null save returns with nothing changed. The order matters: first clear pets and zero
    /// accumulating fields, then replay the upgrades, then overwrite core values from the save so
    /// the saved values win over whatever ApplyUpgrade set. Held items and their timers are
    /// restored after that, and RebuildHeldItemEffects and pet spawning run last.
    /// </summary>
    public void RestoreRunSaveData(PlayerRunSaveData data)
    {
        if (data == null) return;

        // Iterates backwards and skips null entries; the list is cleared once afterwards.
        for (int i = activePetGobbos.Count - 1; i >= 0; i--)
        {
            if (activePetGobbos[i] != null) Destroy(activePetGobbos[i].gameObject);
        }
        activePetGobbos.Clear();
        petGobboCount = 0;
        roguelitePetGobboCount = 0;
        spellDurationBonus = 0f;
        spellAoeBonus = 0f;
        petSpeedLevel = 0;
        immolateAoe = 0f;
        hasBarricade = false;
        barricadeDamage = 0;
        barricadeHp = 0;
        barricadeSpeedLevel = 0;
        barricadeTimer = 0f;

        appliedUpgradesList.Clear();
        if (data.appliedUpgrades != null)
        {
            foreach (RunSaveUpgradeData upgData in data.appliedUpgrades)
            {
                // An entry saved with the Item_CastleBomb id and the title "Spell AoE" is replayed
                // as Roguelite_SpellAoe; every other id is cast back directly.
                UpgradeId restoredId = upgData.id == (int)UpgradeId.Item_CastleBomb && upgData.title == "Spell AoE" ? UpgradeId.Roguelite_SpellAoe : (UpgradeId)upgData.id;
                UpgradeOption opt = new UpgradeOption((UpgradeCategory)upgData.category, restoredId, upgData.title, upgData.description);
                opt.level = upgData.level;
                opt.isMaxLevel = upgData.isMaxLevel;
                ApplyUpgrade(opt);
            }
        }
        killAllGobbosCharges = data.killAllGobbosCharges;

        if (GameManager.Instance != null)
        {
            GameManager.Instance.RestoreCastleSecondaryAttacks(data.castleSecondaryAttacks);
        }

        // Assigned after the replay so these saved values replace anything ApplyUpgrade computed.
        activeSpell = (ActiveSpellId)data.activeSpell;
        chosenSpellId = (UpgradeId)data.chosenSpellId;
        spellCooldown = data.spellCooldown;
        baseSpellCooldown = data.baseSpellCooldown;
        spellCooldownTimer = data.spellCooldownTimer;
        currentSpellCharges = data.currentSpellCharges;
        maxSpellCharges = data.maxSpellCharges;

        currentResource = data.currentResource;
        maxResource = data.maxResource;
        resourceName = data.resourceName;

        isDefensiveStance = data.isDefensiveStance;
        isAutoMode = data.isAutoMode;

        attackDamage = data.attackDamage;
        attackCooldown = data.attackCooldown;
        rogueliteCastleStream = data.castleRelicStreams;
        rogueliteCastleDamage = data.castleRelicDamage;
        rogueliteCastleChain = data.castleRelicChain;
        hasRogueliteSecondaryAttack = data.hasRogueliteSecondaryAttack || data.hasRogueliteSecondaryAxe || data.hasRogueliteSecondaryShuriken || data.hasRogueliteSecondaryEmber || data.hasRogueliteSecondarySnowball || data.hasRogueliteSecondaryIcicle;
        hasRogueliteSecondaryAxe = data.hasRogueliteSecondaryAxe;
        hasRogueliteSecondaryShuriken = data.hasRogueliteSecondaryShuriken;
        hasRogueliteSecondaryEmber = data.hasRogueliteSecondaryEmber;
        hasRogueliteSecondarySnowball = data.hasRogueliteSecondarySnowball;
        hasRogueliteSecondaryIcicle = data.hasRogueliteSecondaryIcicle;

        petGobboBonusDamage = data.petGobboBonusDamage;
        UpgradeId restoredHeldItemId = NormalizeHeldItemId((UpgradeId)data.heldItemId);
        UpgradeId restoredHeldItem2Id = NormalizeHeldItemId((UpgradeId)data.heldItem2Id);
        // 1 when either saved slot holds the pet item with a level above zero; this pet is
        // excluded from the roguelite pet target below.
        int legacyHeldPetCount = (restoredHeldItemId == UpgradeId.Item_Pet && data.heldItemLevel > 0 || restoredHeldItem2Id == UpgradeId.Item_Pet && data.heldItem2Level > 0) ? 1 : 0;
        int currentRoguelitePets = roguelitePetGobboCount;
        // A positive saved roguelite count is capped by the saved total. Otherwise the total minus
        // the held pet is used, but never less than the current count. For example, a roguelite
        // count of 0 with a total of 3 and a held pet gives max(current, 2).
        int targetRoguelitePets = data.roguelitePetGobboCount > 0 ? Mathf.Min(data.roguelitePetGobboCount, data.petGobboCount) : Mathf.Max(currentRoguelitePets, data.petGobboCount - legacyHeldPetCount);
        roguelitePetGobboCount = currentRoguelitePets;
        heldItemId = restoredHeldItemId;
        // Levels are clamped to 0..2. If both slots end up at level 2, the second slot is lowered
        // to 1.
        heldItemLevel = Mathf.Clamp(data.heldItemLevel, 0, 2);
        heldItem2Id = restoredHeldItem2Id;
        heldItem2Level = Mathf.Clamp(data.heldItem2Level, 0, 2);
        if (heldItemLevel >= 2 && heldItem2Level >= 2) heldItem2Level = 1;
        heldItemStatus = 0;
        spellItemStatus = -1;
        // Reads the held item levels restored just above, so it must stay after the slot
        // assignments. The timer is clamped to 0..5, or 0..3 at payoff level 2.
        payoffTimer = Mathf.Clamp(data.payoffTimer, 0f, GetHeldItemLevel(UpgradeId.Item_Payoff) >= 2 ? 3f : 5f);
        // Without the payoff item, the type is forced to 0; with it, the type is clamped to 0..3.
        payoffType = HasItem(UpgradeId.Item_Payoff) ? Mathf.Clamp(data.payoffType, 0, 3) : 0;
        payoffBlock = data.payoffBlock;
        bombTimer = 0f;
        twinspellTimer = HasItem(UpgradeId.Item_Twinspell) ? Mathf.Clamp(data.twinspellTimer, 0f, GetCopySpellInterval(GetHeldItemLevel(UpgradeId.Item_Twinspell))) : 0f;
        spellthiefTimer = HasItem(UpgradeId.Item_Spellthief) ? Mathf.Clamp(data.siblingspellTimer, 0f, GetCopySpellInterval(GetHeldItemLevel(UpgradeId.Item_Spellthief))) : 0f;

        transform.position = data.position;

        // Runs after both slots are restored, so the rebuild sees the final items.
        RebuildHeldItemEffects();
        // Spawns only the difference between the count left by the replay and the target. For
        // example, 1 current and a target of 3 spawns 2.
        for (int i = currentRoguelitePets; i < targetRoguelitePets; i++)
        {
            SpawnPetGobbo(true);
        }
        if (GetHeldItemLevel(UpgradeId.Item_Pet) > 0)
        {
            // Spawned after the roguelite pets, so the last list entry is the held item's pet.
            SpawnPetGobbo(false);
            heldItemPetGobbo = activePetGobbos.Count > 0 ? activePetGobbos[activePetGobbos.Count - 1] : null;
        }
        UpdatePlayerResourceDisplay();
    }

    /// <summary>
    /// True if any talent secondary flag or the general roguelite secondary flag is set.
    /// </summary>
    public bool HasSecondaryAttack()
    {
        return hasAxeOverflowHandaxes || hasDaggerShuriken || hasFireCrippleEmber || hasFrostSnowball || hasFrostFreezeIcicle || hasShamanSecondarySpark || hasRogueliteSecondaryAttack;
    }

    /// <summary>
    /// Sets only the general flag; none of the specific secondary types is chosen here.
    /// </summary>
    public void GrantRandomSecondaryAttack()
    {
        hasRogueliteSecondaryAttack = true;
    }

    /// <summary>
    /// With a maximum of 5, a bonus of 4 is not yet at the maximum, but
    /// WillReachMaxResourceBonusWithNextUpgrade returns true.
    /// </summary>
    public bool ReachedMaxResourceBonus()
    {
        return rogueliteResourceBonus >= GetMaxAllowedResourceBonus();
    }

    public bool WillReachMaxResourceBonusWithNextUpgrade()
    {
        return rogueliteResourceBonus + 1 >= GetMaxAllowedResourceBonus();
    }
}
