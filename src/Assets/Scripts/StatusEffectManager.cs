/*
 * Tracks the status effects on one enemy (shock, cripple, poison, burn, cold, freeze and taunt)
 * and turns them into damage, slowdown and on-screen feedback. Apply methods raise stack counts up
 * to fixed caps and restart timers. Tick is driven from outside with a delta time: it counts those
 * timers down, deals the periodic poison and burn damage, and expires effects. Every change that
 * can alter speed goes through UpdateMovementSpeedModifier, which pushes GetSpeedMultiplier into
 * the Enemy and redraws the tint and stack numbers. Player perk flags are copied onto this
 * component when an apply call with player modifiers finds them set, and nothing here clears them
 * again.
 */
using System.Text;
using UnityEngine;
using TMPro;

public class StatusEffectManager : MonoBehaviour
{
    /// <summary>
    /// Sibling Enemy fetched in Awake; where it is null, crowd-control registration, speed changes
    /// and freeze damage are skipped.
    /// </summary>
    private Enemy enemy;
    /// <summary>
    /// Resolved lazily by GetPlayerController and reused while it is non-null.
    /// </summary>
    private PlayerController cachedPlayer;
    
    // Cripple (Slow 20%)
    private bool isCrippled = false;
    private float crippleTimer = 0f;
    private const float CRIPPLE_DURATION = 2f;

    // Poison
    private int poisonStacks = 0;
    private DamageSource poisonSource = DamageSource.Other;
    private float poisonTimer = 0f;
    /// <summary>
    /// Countdown to the next permanent-poison damage tick; it only advances while
    /// isPermanentMaxPoison is set and stacks sit at MAX_POISON.
    /// </summary>
    private float maxPoisonDamageTimer = 0f;
    /// <summary>
    /// Set by any apply call made with player modifiers. Once true, poison and burn ticks add the
    /// player's LegendaryResourceDamageBonus.
    /// </summary>
    private bool playerDamageModifiersEnabled = false;
    private const int MAX_POISON = 3;
    private const float MAX_POISON_DAMAGE_INTERVAL = 1f;
    public bool isPermanentMaxPoison = false; // Dagger Legendary tag

    // Burn
    private int burnStacks = 0; // 0 to 2 stacks for thermite
    private DamageSource burnSource = DamageSource.Resource;
    /// <summary>
    /// Counts down to the next burn damage tick and is refilled to 1s after each tick.
    /// </summary>
    private float burnDecayTimer = 0f;
    /// <summary>
    /// Counts down to removing one burn stack; refilled to 1s, or 2s with hasBurnDurationBonus, by
    /// each ApplyBurn and after each stack drop.
    /// </summary>
    private float burnDurationTimer = 0f;
    private const int MAX_BURN = 2;
    public bool hasBurnDurationBonus = false; // Fire Legendary Max Burn bonus

    // Cold / Freeze
    private int coldStacks = 0;
    /// <summary>
    /// Restarted at 5s by each ApplyCold. On expiry every cold stack is cleared at once.
    /// </summary>
    private float coldTimer = 0f;
    /// <summary>
    /// Cold stacks cap here; an ApplyCold arriving when already at this cap freezes instead of
    /// stacking.
    /// </summary>
    private const int MAX_COLD_BEFORE_FREEZE = 4;
    public bool extraColdSlowAndThawCripple = false; // Frost Legendary 2nd Perk

    // Shock
    private int shockStacks = 0;
    private float shockTimer = 0f;
    private DamageSource shockSource = DamageSource.Resource;
    private const int MAX_SHOCK = 3;
    private const float SHOCK_DURATION = 5f;

    // Freeze State
    private bool isFrozen = false;
    private DamageSource freezeSource = DamageSource.Other;
    private float freezeTimer = 0f;
    /// <summary>
    /// Freeze damage when there is no override is base plus base times the player's
    /// LegendaryResourceDamageBonus; e.g. 2 + 2*1 = 4 with a bonus of 1.
    /// </summary>
    public int freezeBaseDmg = 2;
    // Center Defense
    private Transform tauntTarget = null;

    // Visual Feedback
    private SpriteRenderer enemySpriteRenderer;
    private TextMeshPro statusText;
    /// <summary>
    /// Tint restored when status colors are turned off or no effect is active; captured in Awake
    /// before any effect tints the sprite.
    /// </summary>
    private Color originalSpriteColor = Color.white;

    // Public API
    public int PoisonStacks => poisonStacks;
    public int BurnStacks => burnStacks;
    public int ColdStacks => coldStacks;
    public int ShockStacks => shockStacks;
    public bool IsFrozen => isFrozen;
    public bool IsCrippled => isCrippled;
    public Transform TauntTarget => tauntTarget;

    /// <summary>
    /// Reuses an existing child named StatusText before creating one 1.25 units above the enemy, so
    /// repeated calls never add a second label.
    /// </summary>
    private void EnsureStatusText()
    {
        if (statusText == null)
        {
            if (statusText == null)
            {
                Transform existing = transform.Find("StatusText");
                if (existing != null)
                {
                    statusText = existing.GetComponent<TextMeshPro>();
                    return;
                }
                GameObject go = new GameObject("StatusText");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 1.25f, 0f);
                statusText = go.AddComponent<TextMeshPro>();
                statusText.fontSize = 5f;
                statusText.alignment = TextAlignmentOptions.Center;
                statusText.sortingOrder = 25;
                statusText.text = string.Empty;
            }
        }
    }

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        enemySpriteRenderer = GetComponent<SpriteRenderer>();
        // Capture original enemy sprite color for baseline resets.
        if (enemySpriteRenderer != null)
        {
            originalSpriteColor = enemySpriteRenderer.color;
        }
        EnsureStatusText();
    }

    /// <summary>
    /// Prefers GameManager's Player and falls back to a scene search, so the search repeats only
    /// while no player has been found.
    /// </summary>
    private PlayerController GetPlayerController()
    {
        if (cachedPlayer == null)
        {
            cachedPlayer = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (cachedPlayer == null)
                cachedPlayer = FindFirstObjectByType<PlayerController>();
        }
        return cachedPlayer;
    }

    public void RefreshVisuals()
    {
        UpdateVisuals();
    }

    /// <summary>
    /// The tint shows only the highest-priority effect (freeze, burn, poison, cold, shock, cripple,
    /// in that order), while the label lists a count for every active effect.
    /// </summary>
    private void UpdateVisuals()
    {
        EnsureStatusText();

        if (enemySpriteRenderer != null)
        {
            if (!VisualSettings.ShowStatusColors)
            {
                enemySpriteRenderer.color = originalSpriteColor;
            }
            else
            {
                if (isFrozen)
                    enemySpriteRenderer.color = new Color(0.2f, 0.8f, 1f, 1f); // Intense freeze blue
                else if (BurnStacks > 0)
                    enemySpriteRenderer.color = new Color(1f, 0.45f, 0.15f, 1f); // Burn orange
                else if (poisonStacks > 0)
                    enemySpriteRenderer.color = new Color(0.5f, 0.85f, 0.2f, 1f); // Poison green
                else if (coldStacks > 0)
                    enemySpriteRenderer.color = new Color(0.6f, 0.9f, 1f, 1f); // Cold blue
                else if (shockStacks > 0)
                    enemySpriteRenderer.color = CharacterSelectionData.ShamanThemeColor; // Shock purple/cyan
                else if (isCrippled)
                    enemySpriteRenderer.color = new Color(0.95f, 0.85f, 0.3f, 1f); // Cripple yellow
                else
                    enemySpriteRenderer.color = originalSpriteColor; // Normal
            }
        }

        if (statusText != null)
        {
            var sb = new StringBuilder();
            if (poisonStacks > 0)
                sb.Append($"<color=#B026FF>{poisonStacks}</color> "); // Danger Purple
            if (BurnStacks > 0)
                sb.Append($"<color=#FF7700>{BurnStacks}</color> "); // Urgent Orange
            if (coldStacks > 0)
                sb.Append($"<color=#3399FF>{coldStacks}</color> "); // Cold Blue
            if (shockStacks > 0)
                sb.Append($"<color=#66CCFF>{shockStacks}</color> "); // Shaman Cyan
            if (isFrozen)
                sb.Append("<color=#00FFFF>1</color> "); // Bright Cyan for Frozen
            if (isCrippled)
                sb.Append("<color=#FFDD00>1</color> "); // Gold for Crippled

            // Trims the trailing space left by the last entry. With numbers hidden, the label is
            // blanked rather than left showing old counts.
            statusText.text = VisualSettings.ShowStatusNumbers ? sb.ToString().TrimEnd() : "";
        }
    }

    /// <summary>
    /// Adds stacks up to MAX_SHOCK and restarts one shared 5s timer for all of them; e.g. 2 stacks
    /// plus a count of 2 gives 3. Non-positive counts return early, leaving the timer and source
    /// unchanged.
    /// </summary>
    public void ApplyShock(int count = 1, DamageSource source = DamageSource.Other)
    {
        if (count <= 0) return;
        shockStacks = Mathf.Min(shockStacks + count, MAX_SHOCK);
        shockTimer = SHOCK_DURATION;
        shockSource = RunStats.Resolve(source);
        UpdateVisuals();
    }

    /// <summary>
    /// Keeps retainStacks, clamped to 0..current, and returns how many were removed; e.g. 3 stacks
    /// with retainStacks 1 returns 2 and keeps 1 on a fresh 5s timer.
    /// </summary>
    public int ConsumeShock(int retainStacks = 0)
    {
        int retained = Mathf.Clamp(retainStacks, 0, shockStacks);
        int consumed = shockStacks - retained;
        shockStacks = retained;
        shockTimer = shockStacks > 0 ? SHOCK_DURATION : 0f;
        UpdateVisuals();
        return consumed;
    }

    public void ClearShock()
    {
        shockStacks = 0;
        shockTimer = 0f;
        UpdateVisuals();
    }

    /// <summary>
    /// Registers crowd control on every call and overwrites the timer rather than extending it, so
    /// a shorter reapply shortens a running cripple.
    /// </summary>
    public void ApplyCripple(float duration = CRIPPLE_DURATION, DamageSource source = DamageSource.Other)
    {
        if (enemy != null) enemy.RegisterCC(source);
        isCrippled = true;
        crippleTimer = duration;
        UpdateMovementSpeedModifier();
    }

    public void ApplyPoison(int stacks = 1, bool applyPlayerModifiers = true, DamageSource source = DamageSource.Other)
    {
        poisonSource = RunStats.Resolve(source);
        // With applyPlayerModifiers false the player is never looked up, so this call cannot pick
        // up the Dagger perk.
        PlayerController player = applyPlayerModifiers ? GetPlayerController() : null;
        if (applyPlayerModifiers)
        {
            playerDamageModifiersEnabled = true;
            if (player != null && player.hasDaggerPermanentMaxPoison)
            {
                isPermanentMaxPoison = true;
            }
        }

        int oldStacks = poisonStacks;
        poisonStacks = Mathf.Min(poisonStacks + stacks, MAX_POISON);
        // Every call refreshes the timer and retargets poisonSource, even when stacks are already
        // capped.
        poisonTimer = 3f; // Resets 3s duration on all stacks

        // If just hit max poison and we have the Dagger perk, reset that max poison timer
        if (oldStacks < MAX_POISON && poisonStacks == MAX_POISON && isPermanentMaxPoison)
        {
            maxPoisonDamageTimer = MAX_POISON_DAMAGE_INTERVAL;
        }
        UpdateMovementSpeedModifier();
    }

    /// <summary>
    /// Returns the stacks held and removes them all. isPermanentMaxPoison stays set, so a later
    /// climb back to max resumes the permanent ticks.
    /// </summary>
    public int ConsumePoison()
    {
        int current = poisonStacks;
        poisonStacks = 0;
        poisonTimer = 0f;
        maxPoisonDamageTimer = 0f;
        UpdateMovementSpeedModifier();
        UpdateVisuals();
        return current;
    }

    public void ApplyBurn(int count = 1, bool applyPlayerModifiers = true, DamageSource source = DamageSource.Other)
    {
        if (count <= 0) return;
        burnSource = RunStats.Resolve(source);

        if (applyPlayerModifiers)
        {
            playerDamageModifiersEnabled = true;
            var player = GetPlayerController();
            if (player != null && player.hasFireMaxBurnBurst)
            {
                hasBurnDurationBonus = true;
            }
        }

        // Read before stacking so that only a fresh burn starts the damage countdown; adding
        // stacks to a running burn does not delay its next tick.
        bool wasBurning = burnStacks > 0;
        // Max stacks is 2
        float stackDuration = hasBurnDurationBonus ? 2f : 1f;
        // One shared removal timer serves all stacks. With the bonus, 1 stack plus 1 gives 2,
        // which drop to 1 after 2s and to 0 after 2s more unless reapplied.
        burnStacks = Mathf.Min(burnStacks + count, MAX_BURN);
        burnDurationTimer = stackDuration;
        
        // If we just added a stack and weren't burning, init decay timer
        if (!wasBurning)
        {
            burnDecayTimer = 1f;
        }
        UpdateVisuals();
    }

    public void ApplyCold(int count = 1, bool applyPlayerModifiers = true, DamageSource source = DamageSource.Other)
    {
        // Cold cannot build while frozen, and non-positive counts are ignored.
        if (isFrozen || count <= 0) return;

        if (applyPlayerModifiers)
        {
            playerDamageModifiersEnabled = true;
            var player = GetPlayerController();
            if (player != null && player.hasFrostColdSlowFreezeCripple)
            {
                extraColdSlowAndThawCripple = true;
            }
        }

        // The cap is reached by earlier calls, and the call that lands while capped triggers a 1s
        // freeze. With a count of 1, calls one to four build stacks and the fifth freezes.
        if (coldStacks >= MAX_COLD_BEFORE_FREEZE)
        {
            ApplyFreezeInternal(1f, -1, applyPlayerModifiers, false, source);
            return;
        }

        coldStacks = Mathf.Min(coldStacks + count, MAX_COLD_BEFORE_FREEZE);
        coldTimer = 5f;
        UpdateMovementSpeedModifier();
    }

    public void ApplyFreeze(float duration = 1f, DamageSource source = DamageSource.Other)
    {
        ApplyFreezeInternal(duration, -1, true, false, source);
    }

    public void ApplyFreeze(float duration, int damageOverride, DamageSource source = DamageSource.Other)
    {
        ApplyFreezeInternal(duration, damageOverride, true, false, source);
    }

    /// <summary>
    /// Castle freezes never enable player damage modifiers and never call the player's
    /// OnEnemyFrozen.
    /// </summary>
    public void ApplyFreezeFromCastle(float duration, int damageOverride, DamageSource source = DamageSource.CastleSnowball)
    {
        ApplyFreezeInternal(duration, damageOverride, false, true, source);
    }

    private void ApplyFreezeInternal(float duration, int damageOverride, bool triggerPlayerEffects, bool isCastle, DamageSource source)
    {
        // When the enemy reports it cannot be frozen or blocked, nothing happens: no crowd
        // control, no cold reset, no damage.
        if (enemy != null && !enemy.CanBeFrozenOrBlocked())
        {
            return;
        }

        source = RunStats.Resolve(source);
        freezeSource = source;
        if (enemy != null) enemy.RegisterCC(source);
        if (triggerPlayerEffects)
        {
            playerDamageModifiersEnabled = true;
        }
        // Bosses are crippled for Enemy.BossCrippleDuration instead of frozen, yet still lose
        // their cold stacks and take freeze damage.
        if (enemy != null && enemy.GobboType == GobboType.Boss)
        {
            ApplyCripple(Enemy.BossCrippleDuration, source);
        }
        else
        {
            isFrozen = true;
            freezeTimer = duration;
        }
        // Freeze consumes all cold stacks, so the next freeze needs stacks rebuilt from zero.
        coldStacks = 0;

        if (enemy != null)
        {
            enemy.StartFreezeBlockImmunity();
        }

        if (enemy != null)
        {
            var player = GetPlayerController();
            // A positive damageOverride replaces the formula and credits the hit to the given
            // source; otherwise the hit is credited to DamageSource.Resource. Unlike the poison
            // and burn ticks, this bonus does not depend on playerDamageModifiersEnabled.
            int freezeDmg = damageOverride > 0 ? damageOverride : freezeBaseDmg + (player != null ? freezeBaseDmg * player.LegendaryResourceDamageBonus : 0);
            enemy.TakeDamage(freezeDmg, null, damageOverride > 0 ? source : DamageSource.Resource);
        }
        UpdateMovementSpeedModifier();

        PlayerController targetPlayer = triggerPlayerEffects ? GetPlayerController() : null;
        if (targetPlayer != null && !isCastle)
        {
            targetPlayer.OnEnemyFrozen(enemy);
        }
    }

    // Taunt Logic (Shaman Center Defense)
    public void SetTauntTarget(Transform target, float duration)
    {
        // Setting the same target again does nothing, so crowd control is registered only when the
        // taunt target changes.
        if (target == null || tauntTarget == target) return;
        tauntTarget = target;
        if (enemy != null) enemy.RegisterCC(DamageSource.Spell);
    }

    public void ClearTauntTarget()
    {
        tauntTarget = null;
    }

    // Called by Status/Freeze Pass
    internal void Tick(float dt)
    {
        // Each effect's timer is reduced by dt and checked on its own. An expired shock drops all
        // its stacks at once and resets its source.
        if (shockStacks > 0)
        {
            shockTimer -= dt;
            if (shockTimer <= 0f)
            {
                shockStacks = 0;
                shockSource = DamageSource.Other;
                UpdateVisuals();
            }
        }

        // 1. Update Timers
        if (isCrippled)
        {
            crippleTimer -= dt;
            if (crippleTimer <= 0f)
            {
                isCrippled = false;
                UpdateMovementSpeedModifier();
            }
        }

        if (poisonStacks > 0)
        {
            // With the Dagger perk at max stacks, the timer is pinned at 3s so the poison never
            // expires; below max it counts down as usual.
            if (isPermanentMaxPoison && poisonStacks >= MAX_POISON)
            {
                // Reset poison duration continuously while at max stacks
                poisonTimer = 3f; 
            }
            else
            {
                poisonTimer -= dt;
            }
            if (poisonTimer <= 0f)
            {
                poisonStacks = 0;
                UpdateMovementSpeedModifier();
            }
            
            // Dagger Legendary: Deal 1 damage every second while at MAX_POISON
            if (isPermanentMaxPoison && poisonStacks >= MAX_POISON)
            {
                maxPoisonDamageTimer -= dt;
                if (maxPoisonDamageTimer <= 0f)
                {
                    var player = GetPlayerController();
                    int poisonBonus = (playerDamageModifiersEnabled && player != null) ? player.LegendaryResourceDamageBonus : 0;
                    int permanentPoisonDmg = 1 + poisonBonus;
                    enemy.TakeDamage(permanentPoisonDmg, null, poisonSource);
                    // Carries any overshoot forward, e.g. -0.05 becomes 0.95, so ticks stay one
                    // second apart; a single large dt still yields only one tick.
                    maxPoisonDamageTimer += 1f; // Add 1s instead of reset to maintain tick speed
                }
            }
            else
            {
                // Leaving max stacks zeroes the countdown; ApplyPoison arms it at one second again
                // on the next climb to max.
                maxPoisonDamageTimer = 0f;
            }
        }

        // Burn Lifecycle (Thermite)
        // Ticks every 1s for 1 dmg, +1 if Fire Legendary is active.
        // Stacks drop by 1 every 1 seconds (or 2s if max burn buff).
        if (burnStacks > 0)
        {
            burnDecayTimer -= dt;
            if (burnDecayTimer <= 0f)
            {
                var player = GetPlayerController();
                int bonusDmg = (playerDamageModifiersEnabled && player != null) ? player.LegendaryResourceDamageBonus : 0;
                // Read before this frame's stack decay below, so a tick on the frame a max stack
                // drops still counts as max for the cripple-burn perk.
                bool hadCrippleBurnSource = burnStacks >= MAX_BURN;
                if (enemy != null)
                {
                    int burnDmg = 1 + bonusDmg;
                    enemy.TakeDamage(burnDmg, null, burnSource);

                    if (hadCrippleBurnSource && player != null && player.hasFireCrippleBurn)
                    {
                        player.ApplyFireCrippleBurnNearby(enemy);
                    }
                }

                // Immediately restore burn dot timer by 1s (Thermite!)
                burnDecayTimer = 1f;
            }

            // Stack decay timer
            burnDurationTimer -= dt;
            if (burnDurationTimer <= 0f)
            {
                // Without the bonus, 2 stacks lose one after 1s and the last after another 1s,
                // each drop refreshing the timer.
                burnStacks = Mathf.Max(0, burnStacks - 1);
                if (burnStacks == 0)
                {
                    burnDurationTimer = 0f;
                    burnDecayTimer = 0f;
                }
                else
                {
                    // Reset this stack's duration to 1s or 2s depending on active buff
                    burnDurationTimer = hasBurnDurationBonus ? 2f : 1f;
                }
                UpdateVisuals();
            }
        }

        // Cold decays only while not frozen; a freeze has already zeroed it.
        if (coldStacks > 0 && !isFrozen)
        {
            coldTimer -= dt;
            if (coldTimer <= 0f)
            {
                coldStacks = 0;
                UpdateMovementSpeedModifier();
            }
        }

        if (isFrozen)
        {
            freezeTimer -= dt;
            if (freezeTimer <= 0f)
            {
                isFrozen = false;
                // With the Frost perk, thawing applies a 2s cripple credited to the freeze's
                // source, which registers crowd control again.
                if (extraColdSlowAndThawCripple)
                {
                    ApplyCripple(CRIPPLE_DURATION, freezeSource);
                }
                UpdateMovementSpeedModifier();
            }
        }
    }

    /// <summary>
    /// Freeze forces 0; other slows multiply together, e.g. cripple with 3 poison stacks gives 0.8
    /// * 0.7 = 0.56.
    /// </summary>
    public float GetSpeedMultiplier()
    {
        if (isFrozen) return 0f;

        float multiplier = 1.0f;

        // Base Cripple 20% slow
        if (isCrippled)
        {
            multiplier *= 0.8f;
        }

        // Poison slowing: 10% per stack
        if (poisonStacks > 0)
        {
            multiplier *= Mathf.Max(0.1f, 1f - (poisonStacks * 0.1f));
        }

        // Extra 10% per cold stack if Frost Legendary 2 is active
        if (coldStacks > 0 && extraColdSlowAndThawCripple)
        {
            // Applies only with the Frost perk. 4 cold stacks give 0.6, so cripple plus 3 poison
            // plus 4 cold gives 0.8 * 0.7 * 0.6 = 0.336.
            multiplier *= Mathf.Max(0.2f, 1f - (coldStacks * 0.1f));
        }

        return multiplier;
    }

    /// <summary>
    /// Every speed-affecting change comes through here so that the Enemy's modifier and the visuals
    /// stay in step; without an Enemy only the visuals update.
    /// </summary>
    private void UpdateMovementSpeedModifier()
    {
        if (enemy != null)
        {
            enemy.SetSpeedModifier(GetSpeedMultiplier());
        }
        UpdateVisuals();
    }
}
