/*
 * Drives one enemy from its spawn on the right to the grey line on the left, and handles stuns,
 * barricades, taunts, damage, death and its health bar. EnemyRegistry calls Tick each frame, which
 * runs UpdateMovement and then the StatusEffectManager. UpdateMovement checks, in order: death,
 * block stun, barricade stun, a blocking barricade, a taunt toward a Glacier, the loot enemy's
 * fall animation, and last the path to the door. Contact with the player can restart the block
 * stun, either through the physics callbacks or through the check made when a stun ends. Die and
 * ReachLine each set isDead once and report to GameManager before the object is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using TMPro;

public class Enemy : MonoBehaviour
{
    [Header("Movement & Traversal")]
    [Tooltip("Stat speed: 2 speed = 30s traversal, 1 speed = 60s, 4 speed = 15s")]
    [SerializeField] private float statSpeed = 2f;
    [SerializeField] private float spawnX = 18.5f;
    [SerializeField] private float greyLineX = -17.2f;
    /// <summary>
    /// Units per second before speedModifier; Awake and Setup recompute it from statSpeed. With the
    /// defaults, 35.7 / 60 × 2 = 1.19.
    /// </summary>
    [SerializeField] private float calculatedSpeed = 1.19f;
    [SerializeField] private GobboType gobboType = GobboType.Normal;

    [Header("Stats")]
    [SerializeField] private int maxHealth = 5;
    [SerializeField] private int damageToPlayer = 1;

    [Header("Health Bar Visuals")]
    [SerializeField] private GameObject healthBarContainer;
    [SerializeField] private Image healthFillImage;
    [SerializeField] private SpriteRenderer healthFillSprite;
    [SerializeField] private TextMeshPro currentHealthText;
    [SerializeField] private Transform fillTransform;
    [SerializeField] private float initialFillWidth = 1.2f;

    [Header("Wobble Animation")]
    [SerializeField] private float wobbleFrequency = 14f;
    [SerializeField] private float wobbleAngle = 9f;
    private float wobbleTimer;
    private float wobblePhase;

    private int currentHealth;
    private bool isDead;
    private StatusEffectManager statusManager;
    private PlayerController cachedPlayer;
    /// <summary>
    /// Kept squared so it can be compared with sqrMagnitude without a square root: a 1.8 unit range
    /// gives 3.24.
    /// </summary>
    private const float PlayerContactRangeSquared = 1.8f * 1.8f;

    private enum LootGobboState
    {
        Running,
        Falling,
        Down,
        GettingUp,
        Standing
    }

    /// <summary>
    /// Seconds left of a block stun on a non-boss. While it is positive the enemy stands still, and
    /// HandlePlayerContact will not consume another block.
    /// </summary>
    private float stopOnBlockTimer;
    private float speedModifier = 1f;
    public const float BossCrippleDuration = 2f;
    public const float BossBlockImmunityDuration = 1f;
    /// <summary>
    /// While positive, CanBeFrozenOrBlocked returns false for a boss; UpdateMovement counts it down
    /// even while the boss is dead or stunned.
    /// </summary>
    private float bossFreezeBlockImmunityTimer;
    /// <summary>
    /// Set to 1 second after each barricade hit, so a barricade that keeps blocking is struck once
    /// per second.
    /// </summary>
    private float barricadeStopTimer;
    /// <summary>
    /// Set once when the enemy first crosses the halfway x; from then on it steers toward a door at
    /// (greyLineX, targetDoorY).
    /// </summary>
    private bool hasReachedHalfway = false;
    private float targetDoorY = 0f;
    /// <summary>
    /// Starts at negative infinity so the first call always succeeds.
    /// </summary>
    private float lastFreeBlockDamageTime = float.NegativeInfinity;
    /// <summary>
    /// One bit per DamageSource, so each source is counted in RunStats at most once per enemy; the
    /// wave mask is cleared by ResetWaveCCTracking so each source can count again in the next wave.
    /// </summary>
    private int ccSourcesMask;
    private int waveCcSourcesMask;

    /// <summary>
    /// Returns true at most once per second of game time per enemy, and records the time of each
    /// success.
    /// </summary>
    public bool TryConsumeFreeBlockDamageCooldown()
    {
        if (Time.time < lastFreeBlockDamageTime + 1f) return false;
        lastFreeBlockDamageTime = Time.time;
        return true;
    }
    
    private LootGobboState lootGobboState = LootGobboState.Running;
    private float lootGobboStateTimer;
    private float lootGobboBaseRotation;
    /// <summary>
    /// SetupBossName picks one of these at random; an empty array would make that lookup throw.
    /// </summary>
    private static readonly string[] BossNames =
        {
            "Goblord the Chunky",
            "Chunkotron 4000",
            "The Chunkynator",
            "Gobfried Fatteus",
            "Sir Chunkinald Gobsworth III",
            "Gobert Chunky Jr.",
            "Gobbodict Chunkybatch",
            "Mr. Chunkster",
            "Chunkzilla",
            "Chunky McGobface",
            "Lord Chunkington",
            "Gobbokin Skychunker",
            "The Gobfather",
            "Gob Marley",
            "Notorious G.O.B.",
            "His Chunkiness",
            "Gobwig von Chunkenstein",
            "Chunk Norris",
            "Jackie Chunk",
            "Gobbodalf the Chunk",
            "Monsieur Le Chunk"
        };

    public int MaxHealth => maxHealth;
    public int CurrentHealth => currentHealth;
    public bool IsDead => isDead;
    public float StatSpeed => statSpeed;
    /// <summary>
    /// The multiplier set by SetSpeedModifier applies to all movement, including movement toward a
    /// taunt target.
    /// </summary>
    public float CalculatedSpeed => calculatedSpeed * speedModifier;
    public int DamageToPlayer => damageToPlayer;
    public StatusEffectManager StatusEffects => statusManager;
    public GobboType GobboType { get => gobboType; set => gobboType = value; }

    /// <summary>
    /// A boss is never halted here: it gets a fixed 2 second cripple instead, whatever duration is
    /// passed. For others, Max keeps a shorter call from cutting a longer stun short, and the
    /// source is counted for crowd control.
    /// </summary>
    public void StopForSeconds(float duration, DamageSource source = DamageSource.Other)
    {
        if (gobboType == GobboType.Boss)
        {
            StatusEffects.ApplyCripple(BossCrippleDuration, source);
        }
        else
        {
            stopOnBlockTimer = Mathf.Max(stopOnBlockTimer, duration);
            RegisterCC(source);
        }
    }

    /// <summary>
    /// Records that this enemy was crowd-controlled by a source, once per run and once per wave.
    /// The shift needs the resolved source value to be below 32 to fit the int masks.
    /// </summary>
    public void RegisterCC(DamageSource source)
    {
        source = RunStats.Resolve(source);
        if (source == DamageSource.None) return;

        int bit = 1 << (int)source;
        if ((ccSourcesMask & bit) == 0)
        {
            ccSourcesMask |= bit;
            RunStats.AddCC(source);
        }

        if ((waveCcSourcesMask & bit) == 0)
        {
            waveCcSourcesMask |= bit;
            RunStats.AddWaveCC(source);
        }
    }

    internal void ResetWaveCCTracking()
    {
        waveCcSourcesMask = 0;
    }

    public bool CanBeFrozenOrBlocked()
    {
        return gobboType != GobboType.Boss || bossFreezeBlockImmunityTimer <= 0f;
    }

    public void StartFreezeBlockImmunity()
    {
        if (gobboType == GobboType.Boss)
        {
            bossFreezeBlockImmunityTimer = BossBlockImmunityDuration;
        }
    }

    /// <summary>
    /// Replaces the serialized stats with spawn values and refills health. Speed is recomputed
    /// because Awake already ran with the old statSpeed.
    /// </summary>
    public void Setup(int hp, int dmg, float speedMultiplier, GobboType type = GobboType.Normal)
    {
        maxHealth = hp;
        currentHealth = maxHealth;
        damageToPlayer = dmg;
        statSpeed = speedMultiplier;
        gobboType = type;

        if (gobboType == GobboType.Boss)
        {
            SetupBossName();
        }
        
        // Recalculate calculatedSpeed based on tiles/sec
        float dist = Mathf.Abs(spawnX - greyLineX);
        // The full spawn-to-line distance takes 60 / statSpeed seconds: 35.7 units at statSpeed 2
        // moves 1.19 units/s and arrives in 30 s.
        calculatedSpeed = dist / 60f * statSpeed;

        if (healthBarContainer != null)
        {
            healthBarContainer.SetActive(false);
        }

        UpdateHealthBar();
    }

    private void SetupBossName()
    {
        // Places the name 0.30 above the health bar in the enemy's local space, or at 1.3 when
        // there is no bar.
        float overheadY = healthBarContainer != null
            ? transform.InverseTransformPoint(healthBarContainer.transform.position).y + 0.30f
            : 1.0f + 0.30f;

        // Reuses an existing name child, so a second Setup only changes the text and does not
        // stack labels.
        Transform existingName = transform.Find("BossNameText");
        TextMeshPro nameText = existingName != null ? existingName.GetComponent<TextMeshPro>() : null;
        if (nameText == null)
        {
            GameObject nameObj = new GameObject("BossNameText");
            nameObj.transform.SetParent(transform, false);
            nameText = nameObj.AddComponent<TextMeshPro>();
            nameText.fontSize = 2.5f;
            nameText.fontStyle = FontStyles.Bold;
            nameText.alignment = TextAlignmentOptions.Center;
            nameText.textWrappingMode = TextWrappingModes.NoWrap;
            nameText.sortingOrder = 176;
            nameText.color = Color.white;
            nameText.outlineWidth = 0.18f;
            nameText.outlineColor = new Color32(0, 0, 0, 190);
        }

        nameText.text = BossNames[Random.Range(0, BossNames.Length)];
        nameText.transform.localPosition = new Vector3(0f, overheadY, 0f);

        // Moves any status label 0.40 above the name so the two do not overlap.
        Transform statusText = transform.Find("StatusText");
        if (statusText != null)
        {
            statusText.localPosition = new Vector3(0f, overheadY + 0.40f, 0f);
        }
    }

    /// <summary>
    /// Overwrites, not multiplies, any earlier modifier.
    /// </summary>
    public void SetSpeedModifier(float mod)
    {
        speedModifier = mod;
    }

    void Awake()
    {
        currentHealth = maxHealth;
        // Adds a StatusEffectManager when none is attached, so later code can use statusManager.
        statusManager = GetComponent<StatusEffectManager>() ?? gameObject.AddComponent<StatusEffectManager>();
        EnsureHealthText();
        // A random phase keeps enemies spawned together from wobbling in step.
        wobblePhase = Random.Range(0f, Mathf.PI * 2f);

        float dist = Mathf.Abs(spawnX - greyLineX);
        calculatedSpeed = dist / 60f * statSpeed;
        
        // Ensure health bar is initially disabled
        if (healthBarContainer != null)
        {
            healthBarContainer.SetActive(false);
        }
    }

    void OnEnable()
    {
        EnemyRegistry.Register(this);
        // Refills health that reached zero without death being recorded, so a re-enabled enemy
        // does not start with zero health.
        if (currentHealth <= 0 && !isDead) currentHealth = maxHealth;
        // Restarts the loot fall sequence and takes the current z rotation as the upright pose.
        if (gobboType == GobboType.Loot)
        {
            lootGobboState = LootGobboState.Running;
            lootGobboStateTimer = 0f;
            lootGobboBaseRotation = transform.localEulerAngles.z;
        }
    }

    void OnDisable()
    {
        EnemyRegistry.Unregister(this);
    }

    /// <summary>
    /// Movement runs before status effects tick, so effects that end this frame still affect this
    /// frame's movement.
    /// </summary>
    internal void Tick(float deltaTime)
    {
        UpdateMovement(deltaTime);
        if (statusManager != null) statusManager.Tick(deltaTime);
    }

    /// <summary>
    /// Each early return below ends the frame's movement, so the order of the checks sets priority:
    /// a dead enemy ignores everything, and a stunned one ignores barricades and taunts.
    /// </summary>
    void UpdateMovement(float deltaTime)
    {
        if (!VisualSettings.ShowAnimations) transform.localRotation = Quaternion.identity;
        // Counts down before the death check, so a boss's block immunity keeps running even while
        // it is dead or stunned.
        if (bossFreezeBlockImmunityTimer > 0f)
        {
            bossFreezeBlockImmunityTimer -= deltaTime;
        }

        if (isDead)
        {
            if (VisualSettings.ShowAnimations) transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.identity, deltaTime * 15f);
            return; // Do not move when dead, let fade coroutine run
        }

        if (stopOnBlockTimer > 0f)
        {
            if (VisualSettings.ShowAnimations) transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.identity, deltaTime * 15f);
            stopOnBlockTimer -= deltaTime;

            if (stopOnBlockTimer <= 0f) // Just unblocked, check if touching shield to immediately re-block
            {
                PlayerController p = GetPlayerController();
                // The enemy may still be pressed against the player's shield, and no new contact
                // event fires for it, so this checks the distance directly; if no block is
                // consumed, the enemy moves on in this same frame.
                if (p != null && ((Vector2)transform.position - (Vector2)p.transform.position).sqrMagnitude <= PlayerContactRangeSquared)
                {
                    HandlePlayerContact(p);
                    if (stopOnBlockTimer > 0f) return; // Officially restunned
                }
            }
            else
            {
                return; // Still stunned
            }
        }

        if (barricadeStopTimer > 0f)
        {
            barricadeStopTimer -= deltaTime;
            if (VisualSettings.ShowAnimations) transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.identity, deltaTime * 15f);
            return;
        }

        // Only a non-boss is stopped by a barricade. A boss destroys it and goes on moving in the
        // same frame.
        Barricade blockingBarricade = Barricade.FindBlocking(this);
        if (blockingBarricade != null)
        {
            if (gobboType == GobboType.Boss)
            {
                using (RunStats.Scope(DamageSource.Barricade))
                    blockingBarricade.DestroyByBoss(this);
            }
            else
            {
                using (RunStats.Scope(DamageSource.Barricade))
                    blockingBarricade.TakeHit(this);
                // After this second passes, FindBlocking runs again and, if the barricade is still
                // there, strikes it again.
                barricadeStopTimer = 1f;
                RegisterCC(DamageSource.Barricade);
                if (VisualSettings.ShowAnimations) transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.identity, deltaTime * 15f);
                return;
            }
        }

        if (statusManager != null && statusManager.TauntTarget != null)
        {
            Glacier g = statusManager.TauntTarget.GetComponent<Glacier>();
            // A taunt target without a Glacier is dropped, and the enemy falls through to its
            // normal path in the same frame.
            if (g == null)
            {
                statusManager.ClearTauntTarget();
            }
            else
            {
                Vector3 dir = (statusManager.TauntTarget.position - transform.position);
                // Moves toward the glacier until within about 1.1 units, because 1.2 is compared
                // against the squared distance.
                if (dir.sqrMagnitude > 1.2f)
                {
                    transform.position += dir.normalized * ((calculatedSpeed * speedModifier * deltaTime));
                    if (VisualSettings.ShowAnimations) ApplyMovingWobble(deltaTime);
                }
                else
                {
                    // Reached glacier, attack it!
                    if (VisualSettings.ShowAnimations) transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.identity, deltaTime * 15f);
                    PlayerController p = GetPlayerController();
                    // Scaled by deltaTime, so the glacier takes damageToPlayer × 2 per second;
                    // with 1 damage that is 2 per second.
                    g.TakeDamage(damageToPlayer * deltaTime * 2f, this, p != null ? p.SpellDamageBonus : 0); // Damage it over time
                }
                return;
            }
        }

        // While the fall sequence runs the enemy stays in place, and it moves again in the frame
        // the sequence returns to Running.
        if (gobboType == GobboType.Loot)
        {
            if (lootGobboState != LootGobboState.Running)
            {
                UpdateLootGobboAnimation(deltaTime);
                if (!VisualSettings.ShowAnimations)
                {
                    transform.localRotation = Quaternion.identity;
                }

                if (lootGobboState != LootGobboState.Running)
                {
                    return;
                }
            }
        }

        Vector3 dirToTarget = Vector3.left;
        // The midpoint of spawn and line; with the defaults, (18.5 + −17.2) / 2 = 0.65.
        float halfway = (spawnX + greyLineX) / 2f;
        
        if (transform.position.x <= halfway)
        {
            if (!hasReachedHalfway)
            {
                hasReachedHalfway = true;
                // Chosen once per enemy, so enemies spread across doors between y −1.2 and 1.2.
                targetDoorY = Random.Range(-1.2f, 1.2f);

                if (gobboType == GobboType.Loot)
                {
                    lootGobboBaseRotation = transform.localEulerAngles.z;
                    lootGobboState = LootGobboState.Falling;
                    lootGobboStateTimer = 0f;
                    UpdateLootGobboAnimation(0f);
                    if (!VisualSettings.ShowAnimations)
                    {
                        transform.localRotation = Quaternion.identity;
                    }

                    // A loot enemy starts its fall in the frame it crosses halfway and does not
                    // move that frame.
                    return;
                }
            }
            
            Vector3 doorPos = new Vector3(greyLineX, targetDoorY, 0);
            Vector3 dToDoor = doorPos - transform.position;
            // Skips normalizing a near-zero vector; in that case the enemy keeps heading straight
            // left.
            if (dToDoor.sqrMagnitude > 0.001f)
            {
                dirToTarget = dToDoor.normalized;
            }
        }

        Vector3 translation = dirToTarget * ((calculatedSpeed * speedModifier) * deltaTime);
        transform.position += translation;
        if (VisualSettings.ShowAnimations) ApplyMovingWobble(deltaTime);
        else transform.localRotation = Quaternion.identity;

        // Reaching the line this way works even when no trigger or collision callback fires.
        if (transform.position.x <= greyLineX)
        {
            ReachLine();
        }
    }

    /// <summary>
    /// The Unity null check means a destroyed player is looked up again. The scene search is only
    /// the fallback when GameManager has no player.
    /// </summary>
    private PlayerController GetPlayerController()
    {
        if (cachedPlayer == null)
        {
            cachedPlayer = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (cachedPlayer == null)
            {
                cachedPlayer = FindFirstObjectByType<PlayerController>();
            }
        }

        return cachedPlayer;
    }

    void ApplyMovingWobble(float deltaTime)
    {
        // Faster enemies wobble faster, but never below 0.6 of the base: statSpeed 2 gives 14 ×
        // 1.4 = 19.6 rad/s, and statSpeed 0.5 gives 14 × 0.6 = 8.4.
        wobbleTimer += deltaTime * (wobbleFrequency * Mathf.Max(0.6f, statSpeed * 0.7f));
        float z = Mathf.Sin(wobbleTimer + wobblePhase) * wobbleAngle;
        transform.localRotation = Quaternion.Euler(0f, 0f, z);
    }

    /// <summary>
    /// Steps the fall pose by dt. Falling tips 90° over 0.25 s, Down holds 1 s, GettingUp rights
    /// over 1 s and Standing holds 1 s, so the enemy pauses 3.25 s before it runs again.
    /// </summary>
    void UpdateLootGobboAnimation(float dt)
    {
        lootGobboStateTimer += dt;
        switch (lootGobboState)
        {
            case LootGobboState.Falling:
                {
                    float progress = Mathf.Clamp01(lootGobboStateTimer / 0.25f);
                    transform.localRotation = Quaternion.Euler(0f, 0f, lootGobboBaseRotation + 90f * progress);
                    // A state change resets the timer, so any leftover time does not carry into
                    // the next state.
                    if (progress >= 1f)
                    {
                        lootGobboState = LootGobboState.Down;
                        lootGobboStateTimer = 0f;
                    }

                    break;
                }

            case LootGobboState.Down:
                {
                    transform.localRotation = Quaternion.Euler(0f, 0f, lootGobboBaseRotation + 90f);
                    if (lootGobboStateTimer >= 1f)
                    {
                        lootGobboState = LootGobboState.GettingUp;
                        lootGobboStateTimer = 0f;
                    }

                    break;
                }

            case LootGobboState.GettingUp:
                {
                    float progress = Mathf.Clamp01(lootGobboStateTimer / 1f);
                    transform.localRotation = Quaternion.Euler(0f, 0f, lootGobboBaseRotation + 90f * (1f - progress));
                    if (progress >= 1f)
                    {
                        lootGobboState = LootGobboState.Standing;
                        lootGobboStateTimer = 0f;
                    }

                    break;
                }

            case LootGobboState.Standing:
                {
                    transform.localRotation = Quaternion.Euler(0f, 0f, lootGobboBaseRotation);
                    if (lootGobboStateTimer >= 1f)
                    {
                        lootGobboState = LootGobboState.Running;
                        lootGobboStateTimer = 0f;
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Does nothing without a health bar. It finds the text only as a direct child of the enemy,
    /// otherwise creates it under the container, and reapplies the styling on every call.
    /// </summary>
    private void EnsureHealthText()
    {
        if (healthBarContainer == null) return;

        if (currentHealthText == null)
        {
            Transform existing = transform.Find("CurrentHealthText");
            if (existing != null) currentHealthText = existing.GetComponent<TextMeshPro>();

            if (currentHealthText == null)
            {
                GameObject txtObj = new GameObject("CurrentHealthText");
                txtObj.transform.SetParent(healthBarContainer.transform, false);
                currentHealthText = txtObj.AddComponent<TextMeshPro>();
            }
        }

        currentHealthText.fontSize = 2.0f;
        currentHealthText.fontStyle = FontStyles.Bold;
        currentHealthText.alignment = TextAlignmentOptions.Center; 
        currentHealthText.sortingOrder = 176;
        currentHealthText.color = Color.white;
        currentHealthText.outlineWidth = 0.18f;
        currentHealthText.outlineColor = new Color32(0, 0, 0, 190);
        
        // Fill the container bounds
        currentHealthText.rectTransform.anchorMin = Vector2.zero;
        currentHealthText.rectTransform.anchorMax = Vector2.one;
        currentHealthText.rectTransform.offsetMin = Vector2.zero;
        currentHealthText.rectTransform.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Ignores hits on a dead enemy and hits of zero or less. A health of zero or below on a living
    /// enemy is first refilled to maxHealth.
    /// </summary>
    public void TakeDamage(int damage, Vector3? hitPosition = null, DamageSource source = DamageSource.Other)
    {
        if (isDead) return;
        if (damage <= 0) return;

        if (currentHealth <= 0)
            currentHealth = maxHealth;

        // Records only the health actually removed: a 5 damage hit on 3 health counts 3.
        RunStats.AddDamage(source, Mathf.Min(damage, currentHealth));
        currentHealth -= damage;

        // The damage number shows the full hit, overkill included.
        DamageNumber.Spawn(hitPosition.HasValue ? hitPosition.Value : transform.position, damage);

        if (healthBarContainer != null && VisualSettings.ShowHealthBars)
        {
            healthBarContainer.SetActive(true);
        }

        UpdateHealthBar();

        if (currentHealth <= 0)
        {
            Die();
        }
    }

    private void UpdateHealthBar()
    {
        // When health bars are turned off, this hides a bar that TakeDamage may have shown.
        if (healthBarContainer != null && !VisualSettings.ShowHealthBars)
        {
            healthBarContainer.SetActive(false);
        }

        // Clamped so negative health after a killing blow still gives an empty bar.
        float ratio = Mathf.Clamp01((float)currentHealth / maxHealth);

        EnsureHealthText(); 
        if (currentHealthText != null)
        {
            currentHealthText.text = currentHealth.ToString();
        }

        if (healthFillImage != null)
        {
            healthFillImage.fillAmount = ratio;
        }

        if (fillTransform != null)
        {
            // Shrink visually from the left side (pivot at left)
            float targetWidth = initialFillWidth * ratio;
            Vector3 scale = fillTransform.localScale;
            scale.x = targetWidth;
            fillTransform.localScale = scale;

            // Shift position so the left edge stays fixed relative to container
            Vector3 pos = fillTransform.localPosition;
            // Keeps the left edge in place as the fill shrinks: at ratio 0.5, scale.x is 0.6 and x
            // is −0.3, so the center moves left by half the lost width.
            pos.x = -0.5f * (initialFillWidth * (1f - ratio));
            fillTransform.localPosition = pos;
        }
    }

    /// <summary>
    /// Shows the bar only for a living enemy that has taken damage, under the current setting.
    /// </summary>
    public void RefreshHealthBarVisibility()
    {
        if (healthBarContainer != null)
        {
            healthBarContainer.SetActive(VisualSettings.ShowHealthBars && currentHealth < maxHealth && currentHealth > 0);
        }
    }

    /// <summary>
    /// Reports castle arrival before isDead is set, then damages the player and counts the enemy as
    /// defeated without a kill.
    /// </summary>
    private void ReachLine()
    {
        if (isDead) return;

        // The isDead guard here and in Die means that whichever happens first, arrival or death,
        // is the only one reported.
        GameManager.Instance?.OnEnemyReachedCastle(this);

        isDead = true;

        if (GameManager.Instance != null)
        {
            GameManager.Instance.TakePlayerDamage(damageToPlayer, this);
            GameManager.Instance.OnEnemyDefeated(this, false);
        }

        SafeDestroy();
    }

    /// <summary>
    /// Reports a kill and a defeat once, then destroys the object either after a fade or right
    /// away.
    /// </summary>
    private void Die()
    {
        if (isDead) return;
        isDead = true;

        if (GameManager.Instance != null)
        {
            GameManager.Instance.OnEnemyKilled(this);
            GameManager.Instance.OnEnemyDefeated(this, true);
        }

        // Turn off colliders immediately so no new collisions occur during the visually fade-out
        Collider2D[] cols = GetComponentsInChildren<Collider2D>();
        foreach (var c in cols) if (c != null) c.enabled = false;

        // Turn off health bar immediately
        if (healthBarContainer != null)
        {
            healthBarContainer.SetActive(false);
        }

        // A coroutine needs an active object in play mode, so in any other case the object is
        // destroyed immediately.
        if (Application.isPlaying && gameObject.activeInHierarchy)
        {
            if (VisualSettings.ShowAnimations)
            {
                StartCoroutine(FadeOutAndDestroy());
                return;
            }

            SafeDestroy();
        }
        else
        {
            SafeDestroy();
        }
    }

    /// <summary>
    /// Fades alpha to zero and shrinks the object to 80% of its scale over 0.35 s. It stops early
    /// and destroys the object if animations are turned off partway.
    /// </summary>
    private IEnumerator FadeOutAndDestroy()
    {
        float fadeDuration = 0.35f;
        float elapsed = 0f;

        SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>();
        TextMeshPro[] textMeshes = GetComponentsInChildren<TextMeshPro>();
        // Each frame's alpha is applied to these saved colors, so the fade does not compound
        // across frames.
        Color[] origSpriteColors = new Color[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
            if (renderers[i] != null) origSpriteColors[i] = renderers[i].color;
            
        Color[] origTextColors = new Color[textMeshes.Length];
        for (int i = 0; i < textMeshes.Length; i++)
            if (textMeshes[i] != null) origTextColors[i] = textMeshes[i].color;

        Vector3 startScale = transform.localScale;

        while (elapsed < fadeDuration && VisualSettings.ShowAnimations)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / fadeDuration);
            float currentAlpha = 1f - t;

            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    Color c = origSpriteColors[i];
                    c.a *= currentAlpha;
                    renderers[i].color = c;
                }
            }

            for (int i = 0; i < textMeshes.Length; i++)
            {
                if (textMeshes[i] != null)
                {
                    Color c = origTextColors[i];
                    c.a *= currentAlpha;
                    textMeshes[i].color = c;
                }
            }

            transform.localScale = startScale * (1f - (t * 0.2f)); 
            yield return null;
        }

        SafeDestroy();
    }

    /// <summary>
    /// Play mode defers destruction to the end of the frame, while edit mode needs
    /// DestroyImmediate.
    /// </summary>
    private void SafeDestroy()
    {
        if (Application.isPlaying)
        {
            Destroy(gameObject);
        }
        else
        {
            DestroyImmediate(gameObject);
        }
    }

    /// <summary>
    /// Tries the payoff block first and the plain block only if that fails. Either success stops
    /// the enemy for 1 s, credited to the resource source, and gives a boss 1 s of immunity. A boss
    /// is crippled rather than stopped, so for a boss only that immunity keeps the per-frame stay
    /// callbacks from using up more blocks.
    /// </summary>
    private void HandlePlayerContact(PlayerController player)
    {
        if (isDead || player == null) return;

        // Stay callbacks fire every frame, so this check keeps a stopped enemy from using up more
        // blocks.
        if (stopOnBlockTimer <= 0f)
        {
            if (CanBeFrozenOrBlocked() && player.TryConsumePayoffBlock(damageToPlayer, this))
            {
                StopForSeconds(1f, DamageSource.Resource);
                StartFreezeBlockImmunity();
            }
            else if (CanBeFrozenOrBlocked() && player.TryConsumeBlock(damageToPlayer, this))
            {
                StopForSeconds(1f, DamageSource.Resource);
                StartFreezeBlockImmunity();
            }
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (isDead) return;
        // Either the named line object or a Finish tag counts as the castle line.
        if (collision.gameObject.name == "GreyLineLeft" || collision.CompareTag("Finish"))
        {
            ReachLine();
            return;
        }

        PlayerController player = collision.GetComponent<PlayerController>();
        HandlePlayerContact(player);
    }

    /// <summary>
    /// Lets an enemy still touching the player be blocked again once its stun ends.
    /// </summary>
    private void OnTriggerStay2D(Collider2D collision)
    {
        if (isDead) return;
        PlayerController player = collision.GetComponent<PlayerController>();
        HandlePlayerContact(player);
    }

    /// <summary>
    /// Same handling as the trigger callbacks, for non-trigger colliders.
    /// </summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (isDead) return;
        if (collision.gameObject.name == "GreyLineLeft" || collision.gameObject.CompareTag("Finish"))
        {
            ReachLine();
            return;
        }

        PlayerController player = collision.gameObject.GetComponent<PlayerController>();
        HandlePlayerContact(player);
    }

    private void OnCollisionStay2D(Collision2D collision)
    {
        if (isDead) return;
        PlayerController player = collision.gameObject.GetComponent<PlayerController>();
        HandlePlayerContact(player);
    }
}
