/*
 * Drives one fired shot. Setup configures it and schedules its destruction. OnEnable and OnDisable
 * tie it to ProjectileRegistry, whose Tick calls steer and move it. OnTriggerEnter2D resolves each
 * enemy contact: direct damage, optional splash, statuses, Shaman shock and chain lightning hooks,
 * and one set of player callbacks. The shot then retargets while chain charges remain, or is
 * destroyed unless piercing. hitEnemies stops an enemy being struck twice by the same shot. Setup
 * resets the chain lightning flags, so SetChainLightningOnHit must run after it.
 */
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    [SerializeField] private float speed = 16f;
    [SerializeField] private int damage = 1;
    [SerializeField] private float lifetime = 4f;
    [SerializeField] private bool isPiercing = false;
    [SerializeField] private bool appliesCripple = false;
    [SerializeField] private float crippleDuration = 2f;
    [SerializeField] private bool isSpinning = false;
    [SerializeField] private float spinSpeed = 720f;
    [SerializeField] private float spinDirection = 1f;
    [SerializeField] private bool appliesCold = false;
    [SerializeField] private bool appliesBurn = false;
    [SerializeField] private bool appliesPoison = false;
    [SerializeField] private int coldAmount = 1;
    [SerializeField] private int burnAmount = 1;
    [SerializeField] private int poisonAmount = 1;
    private int shockAmount = 1;
    private bool appliesShock = false;

    private Vector2 direction = Vector2.right;
    private float rotationOffset = 0f;
    private bool overridesAngle = false;
    private int chainCount = 0;
    private Transform homingTarget = null;
    /// <summary>
    /// Instance IDs of enemies already struck or marked to ignore; checked on every contact and by
    /// the chain search, and cleared by Setup.
    /// </summary>
    private HashSet<int> hitEnemies = new HashSet<int>();
    private bool triggerPlayerCallbacks = false;
    /// <summary>
    /// Latches after the first enemy this shot reports to the player, so piercing or chaining shots
    /// call OnAttackHitEnemy and ApplyResourceDebuffs only once.
    /// </summary>
    private bool hasTriggeredPlayerCallback = false;
    private DamageSource damageSource = DamageSource.Attack;
    private bool isFocusShot = false;
    private bool isRageOverflow = false;
    private bool isForkedLightningAttack = false;
    private bool hasTriggeredForkedLightningSparks = false;
    private bool isShamanOverloadChainLightningAttack = false;
    private bool isShamanDischargeAttack = false;
    private bool stormStrikeOvercharge = false;
    private bool chainLightningOnHit = false;
    private bool chainLightningBranchesFromShockedTargets = false;
    private bool chainLightningRequiresExistingShock = false;
    private bool isStancePrimed = false;
    private bool isBattleShoutPrimed = false;
    private bool isSplitPrimed = false;
    private bool isChainPrimed = false;
    private bool isSplashPrimed = false;
    private bool isExplosiveShot = false;
    private bool isCritPrimed = false;
    private bool isFrenzyRampage = false;
    private bool isChainProjectile = false;
    /// <summary>
    /// Set when a non-piercing shot queues its destruction; Destroy takes effect later in the
    /// frame, so trigger contacts arriving before then must be ignored.
    /// </summary>
    private bool isSpent = false;
    private bool isLavaSpawnAttack = false;
    private float lavaSpawnAoeBonus = 0f;
    private bool isFireChain = false;
    private PlayerController cachedPlayer;
    
    // AOE Buffer
    private static Collider2D[] aoeHitBuffer = new Collider2D[16];
    /// <summary>
    /// Radius for picking the next chain target; Tick also reuses it as the homing turn rate.
    /// </summary>
    private const float ChainRange = 10f;
    private const float SplashRadius = 2.5f;
    
    /// <summary>
    /// Registration is tied to enable state, so a disabled shot is no longer ticked and stops
    /// moving.
    /// </summary>
    private void OnEnable()
    {
        ProjectileRegistry.Register(this);
    }

    private void OnDisable()
    {
        ProjectileRegistry.Unregister(this);
    }

    public void SetDamageSource(DamageSource source)
    {
        damageSource = source;
    }

    public void SetChain(int count) { chainCount = count; }
    /// <summary>
    /// Negative counts are clamped to zero, so this can only add chain charges.
    /// </summary>
    public void AddChain(int count) { chainCount += Mathf.Max(0, count); }
    public void SetCrippleStatus(float duration) { appliesCripple = true; crippleDuration = duration; }
    /// <summary>
    /// Zero or negative stacks turn shock off and store 0.
    /// </summary>
    public void SetShockStatus(int stacks = 1) { appliesShock = stacks > 0; shockAmount = Mathf.Max(0, stacks); }
    /// <summary>
    /// This overload always clears the require-existing-shock mode, and branching from shocked
    /// targets is kept only when value is true.
    /// </summary>
    public void SetChainLightningOnHit(bool value = true, bool branchFromShockedTargets = false)
    {
        chainLightningOnHit = value;
        chainLightningBranchesFromShockedTargets = value && branchFromShockedTargets;
        chainLightningRequiresExistingShock = false;
    }
    public void SetChainLightningOnHit(bool value, bool branchFromShockedTargets, bool requireExistingShock)
    {
        chainLightningOnHit = value;
        chainLightningBranchesFromShockedTargets = value && branchFromShockedTargets;
        chainLightningRequiresExistingShock = value && requireExistingShock;
    }
    /// <summary>
    /// Consumed by the first enemy hit that reaches the overcharge step in OnTriggerEnter2D.
    /// </summary>
    public void SetStormStrikeOvercharge(bool value = true) { stormStrikeOvercharge = value; }
    /// <summary>
    /// Setup reads lifetime when it schedules destruction, so this only affects a shot if called
    /// before Setup.
    /// </summary>
    public void SetLifetime(float value) { lifetime = value; }

    /// <summary>
    /// Nearest not-yet-hit live enemy within ChainRange, compared in squared distance (limit 100)
    /// to avoid square roots; null if none is that close.
    /// </summary>
    private Enemy FindNextChainTarget()
    {
        Enemy closest = null;
        float minDist = ChainRange * ChainRange; // Use SqrMagnitude
        
        // Look for enemies not already in hitEnemies list
        foreach(var e in EnemyRegistry.ActiveEnemies)
        {
            if (e == null || e.IsDead) continue;
            if (hitEnemies.Contains(e.GetInstanceID())) continue;
            
            if (!e.gameObject.activeInHierarchy) continue;

            Vector2 diff = (Vector2)e.transform.position - (Vector2)transform.position;
            float sqDist = diff.sqrMagnitude;
            
            if (sqDist < minDist)
            {
                minDist = sqDist;
                closest = e;
            }
        }
        return closest;
    }

    /// <summary>
    /// Most per-shot flags are overwritten from the arguments. damageSource is forced to Spell only
    /// for lava spawn or chimera shots and otherwise keeps whatever SetDamageSource last set, so
    /// calling SetDamageSource before Setup does not help those two kinds.
    /// </summary>
    public void Setup(Vector2 dir, Color col, int dmg = 1, bool piercing = false, bool cripple = false, bool spinning = false, Enemy sourceEnemy = null, bool isPlayerPrimary = false, bool isFocus = false, bool overrideAngle = false, bool isArrow = false, bool isChain = false, bool chimera = false, bool isRageOverflow = false, bool isStancePrimed = false, bool isBattleShoutPrimed = false, bool isSplitPrimed = false, bool isChainPrimed = false, bool isSplashPrimed = false, bool isExplosiveShot = false, bool isCritPrimed = false, bool isFrenzyRampage = false, bool isLavaSpawnAttack = false, bool isChainItem = false, float lavaSpawnAoeBonus = 0f, bool isForkedLightningAttack = false, bool isShamanOverloadChainLightningAttack = false, bool isShamanDischargeAttack = false, bool rotateClockwise = false)
    {
        // Normalised so speed alone sets the distance travelled per second.
        direction = dir.normalized;
        damage = dmg;
        hitEnemies.Clear();
        isPiercing = piercing;
        appliesCripple = cripple;
        isSpinning = spinning;
        triggerPlayerCallbacks = isPlayerPrimary;
        hasTriggeredPlayerCallback = false;
        isFocusShot = isFocus;
        this.isRageOverflow = isRageOverflow;
        this.isForkedLightningAttack = isForkedLightningAttack;
        hasTriggeredForkedLightningSparks = false;
        this.isShamanOverloadChainLightningAttack = isShamanOverloadChainLightningAttack;
        this.isShamanDischargeAttack = isShamanDischargeAttack;
        chainLightningOnHit = false;
        chainLightningBranchesFromShockedTargets = false;
        chainLightningRequiresExistingShock = false;
        this.isStancePrimed = isStancePrimed;
        this.isBattleShoutPrimed = isBattleShoutPrimed;
        this.isSplitPrimed = isSplitPrimed;
        this.isChainPrimed = isChainPrimed;
        this.isSplashPrimed = isSplashPrimed;
        this.isExplosiveShot = isExplosiveShot;
        this.isCritPrimed = isCritPrimed;
        this.isFrenzyRampage = isFrenzyRampage;
        this.isLavaSpawnAttack = isLavaSpawnAttack;
        // The bonus is clamped non-negative and dropped entirely for shots that aren't lava spawn
        // attacks.
        this.lavaSpawnAoeBonus = isLavaSpawnAttack ? Mathf.Max(0f, lavaSpawnAoeBonus) : 0f;
        if (isLavaSpawnAttack || chimera)
        {
            damageSource = DamageSource.Spell;
        }
        // +90 by default, -90 when rotateClockwise, 0 when overrideAngle is off; Tick reuses this
        // offset while homing.
        rotationOffset = overrideAngle ? (rotateClockwise ? -90f : 90f) : 0f;
        overridesAngle = overrideAngle;
        isChainProjectile = isChain;
        
        if (sourceEnemy != null)
        {
            // The source enemy is pre-marked as hit so this shot passes through it.
            hitEnemies.Add(sourceEnemy.GetInstanceID());
        }

        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr != null)
        {
            sr.color = col;
        }

        // Cache player reference to avoid FindFirstObjectByType on every hit
        cachedPlayer = GameManager.Instance != null ? GameManager.Instance.Player : null;
        if (cachedPlayer == null)
            cachedPlayer = FindFirstObjectByType<PlayerController>();

        // Face the DESTINATION initially (skip if spinning)
        if (!isSpinning)
        {
            float initAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0, 0, initAngle);
        }

        // When overrideAngle is true, apply initial rotation so projectile faces travel direction from frame 0
        if (overrideAngle)
        {
            // Replaces the plain facing set just above whenever overrideAngle is on.
            float initAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0, 0, initAngle + rotationOffset);
        }

        // At most one of focus, arrow or chain projectile applies, in that priority, and each
        // overwrites whatever rotation was set above.
        if (isFocusShot)
        {
             // Focus shot points forward
             float initAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
             transform.rotation = Quaternion.Euler(0, 0, initAngle);
             
             // Focus shots are drawn at double size and white, replacing the colour passed in.
             transform.localScale = new Vector3(2f, 2f, 1f);
             if (sr != null) sr.color = new Color(1f, 1f, 1f, 1f); // Bright white
        }
        else if (isArrow)
        {
             // Rotate arrow to face direction. If image points Right, +0. If Up, +90.
             // Assuming standard sprite facing Right.
             float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
             transform.rotation = Quaternion.Euler(0, 0, angle);
        }
        else if (isChainProjectile)
        {
             float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
             // Chain projectiles face -90 degrees from travel, matching the -90 Tick applies while
             // they home.
             transform.rotation = Quaternion.Euler(0, 0, angle - 90f);
        }

        // Chain items set local rotation last and force overridesAngle on, so Tick adds
        // rotationOffset while homing. For the Axe spec they also spin counter-clockwise, which
        // turns off Tick's homing facing updates.
        if (isChainItem)
        {
             float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
             transform.localRotation = Quaternion.Euler(0, 0, angle);

             if (cachedPlayer != null && cachedPlayer.SelectionData != null && cachedPlayer.SelectionData.SelectedSpec == "Axe")
             {
                 isSpinning = true; 
                 spinDirection = -1f; // Counter-Clockwise
             }
             
             overridesAngle = true;
        }

        // Marks Fire-spec shots when the player holds Item_Chain, so that while homing Tick faces
        // them at travel angle plus 90 degrees, overriding the other homing facings.
        if (cachedPlayer != null && cachedPlayer.SelectionData != null && cachedPlayer.SelectionData.SelectedSpec == "Fire" && cachedPlayer.HasItem(UpgradeId.Item_Chain))
        {
            isFireChain = true;
        }

        // Outside play mode the object is destroyed at once, so a shot set up from editor code
        // does not survive Setup.
        if (Application.isPlaying)
        {
            Destroy(gameObject, lifetime);
        }
        else
        {
            DestroyImmediate(gameObject);
        }
    }

    /// <summary>
    /// Mathf.Sign maps 0 to 1, so only a negative value reverses the spin.
    /// </summary>
    public void SetSpinDirection(float direction)
    {
        spinDirection = Mathf.Sign(direction);
    }

    public void IgnoreSourceEnemy(Enemy source)
    {
        if (source != null)
        {
            hitEnemies.Add(source.GetInstanceID());
        }
    }

    public void SetHomingTarget(Transform target)
    {
        homingTarget = target;
    }

    /// <summary>
    /// Overwrites all four effects at once; stack counts are stored as given, whereas
    /// SetShockStatus clamps them.
    /// </summary>
    public void SetStatusEffects(bool cold, bool burn, bool poison, int burnStacks = 1, int coldStacks = 1, int poisonStacks = 1, bool shock = false, int shockStacks = 1)
    {
        appliesCold = cold;
        coldAmount = coldStacks;

        appliesBurn = burn;
        burnAmount = burnStacks;

        appliesPoison = poison;
        poisonAmount = poisonStacks;

        appliesShock = shock;
        shockAmount = shockStacks;
    }

    /// <summary>
    /// Steering and facing are recalculated only while a homing target exists; otherwise the shot
    /// flies straight and keeps its last rotation unless it spins.
    /// </summary>
    internal void Tick(float deltaTime)
    {
        if (homingTarget != null)
        {
            Vector2 toTarget = (homingTarget.position - transform.position).normalized;
            // The Lerp factor is deltaTime times 10, so at 60 frames per second the direction
            // moves about 17% toward the target each frame, giving a curved turn. If the target is
            // destroyed, Unity's null check ends homing and the shot keeps its last direction.
            direction = Vector2.Lerp(direction, toTarget, deltaTime * ChainRange).normalized;
            
            // Update rotation for Homing shots
            // If spinning is disabled (Glacier Lance), use directional rotation
            if (!isSpinning)
            {
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                if (isChainProjectile)
                {
                     transform.rotation = Quaternion.Euler(0, 0, angle - 90f);
                }
                else
                {
                     transform.rotation = Quaternion.Euler(0, 0, angle);
                }
            }

            // ApplyOverrideAngle
            if (overridesAngle && !isSpinning)
            {
                 float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                 transform.rotation = Quaternion.Euler(0, 0, angle + rotationOffset);
            }

            // Applied last, so for Fire chain shots this facing wins over both rules above.
            if (isFireChain)
            {
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                transform.rotation = Quaternion.Euler(0f, 0f, angle + 90f);
            }
        }
        
        // Moves speed units per second along direction; homing only bends direction and never
        // changes speed.
        transform.position += (Vector3)(direction * (speed * deltaTime));

        // Spin is purely visual and skipped when animations are off, leaving spinning shots at
        // their last rotation.
        if (isSpinning && VisualSettings.ShowAnimations)
        {
            transform.Rotate(0f, 0f, spinSpeed * spinDirection * deltaTime);
        }
    }

    /// <summary>
    /// Non-enemy colliders are ignored, and each enemy is processed at most once per shot. Steps
    /// run in a fixed order: direct damage, then splash, statuses, Shaman attack shock and
    /// lightning, and player callbacks. On-hit chain lightning, sparks, overcharge and chain AoE
    /// follow, and the shot then either chains to a new target or is destroyed.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D collision)
    {
        Enemy enemy = collision.GetComponent<Enemy>();
        if (enemy != null && !isSpent)
        {
            int id = enemy.GetInstanceID();
            if (hitEnemies.Contains(id)) return;

            hitEnemies.Add(id);
            
            PlayerController playerRef = cachedPlayer;
            // Captured before any damage or new shock, so the Shaman hooks and the existing-shock
            // chain test see the enemy's state from before this hit.
            int shockStacksBeforeHit = enemy.StatusEffects != null ? enemy.StatusEffects.ShockStacks : 0;
            List<Enemy> secondaryShockChainTargets = null;
            bool attemptedPlayerShockChain = false;

            if (damage > 0)
            {
                // Zero damage skips TakeDamage but still lets every effect below run.
                enemy.TakeDamage(damage, transform.position, damageSource);
            }
            
            if (isExplosiveShot)
            {
                // Explosive splash deals the full hit damage again to other enemies within 2.5
                // units, without burn.
                ApplySplashDamage(enemy, damage, damageSource, false, SplashRadius);
            }

            if (isLavaSpawnAttack)
            {
                // Lava splash deals the player's SpellDamageBonus (0 with no player) and one burn
                // stack to each other enemy, over 2.5 plus the lava bonus radius.
                int lavaDamage = playerRef != null ? playerRef.SpellDamageBonus : 0;
                ApplySplashDamage(enemy, lavaDamage, DamageSource.Spell, true, SplashRadius + lavaSpawnAoeBonus);
            }

            if (enemy.StatusEffects != null)
            {
                if (appliesCripple)
                {
                    enemy.StatusEffects.ApplyCripple(crippleDuration, damageSource);
                }
                if (appliesCold)
                {
                    enemy.StatusEffects.ApplyCold(coldAmount, applyPlayerModifiers: false, source: damageSource);
                }
                if (appliesBurn)
                {
                    enemy.StatusEffects.ApplyBurn(burnAmount, applyPlayerModifiers: false, source: damageSource);
                }
                if (appliesPoison)
                {
                    enemy.StatusEffects.ApplyPoison(poisonAmount, applyPlayerModifiers: false, source: damageSource);
                }
            }
            
            bool appliedShockThisProjectile = false;
            // Qualifies only for a player's primary shot with Attack damage while the Shaman is
            // selected and before its single callback has fired, so enemies pierced or chained to
            // afterwards skip these Shaman hooks.
            bool canApplyShamanAttackShock =
                triggerPlayerCallbacks &&
                !hasTriggeredPlayerCallback &&
                playerRef != null &&
                damageSource == DamageSource.Attack &&
                playerRef.IsShamanSelected;

            // Shaman's normal attacks apply Shock first so the shock conversion can trigger in the same hit.
            if (canApplyShamanAttackShock && appliesShock && enemy.StatusEffects != null)
            {
                enemy.StatusEffects.ApplyShock(shockAmount, damageSource);
                appliedShockThisProjectile = true;
            }

            if (canApplyShamanAttackShock)
            {
                // Gets the pre-hit stack count rather than the current one, which may already
                // include the shock applied just above.
                playerRef.ApplyShamanAttackChainLightning(enemy, shockStacksBeforeHit);
            }

            if (isShamanOverloadChainLightningAttack && playerRef != null)
            {
                playerRef.ApplyShamanOverloadChainLightning(enemy);
            }

            // The latch is set before the calls, so they run once per shot even if the shot later
            // chains or pierces.
            if (triggerPlayerCallbacks && !hasTriggeredPlayerCallback && playerRef != null)
            {
                hasTriggeredPlayerCallback = true;
                
                playerRef.OnAttackHitEnemy(
                    enemy,
                    isRageOverflow,
                    shockStacksBeforeHit,
                    isShamanDischargeAttack,
                    isFocusShot,
                    isStancePrimed,
                    isBattleShoutPrimed,
                    isSplitPrimed,
                    isChainPrimed,
                    isSplashPrimed,
                    isCritPrimed,
                    isFrenzyRampage);

                playerRef.ApplyResourceDebuffs(enemy, shockStacksBeforeHit);
            }

            // Existing-shock mode fires only if the enemy was shocked before this hit. Clearing
            // the flag limits on-hit chain lightning to one trigger per shot, and the shot's own
            // shock is applied first if it hasn't been already.
            if (chainLightningOnHit && chainLightningRequiresExistingShock && playerRef != null && shockStacksBeforeHit > 0)
            {
                chainLightningOnHit = false;
                attemptedPlayerShockChain = true;

                if (appliesShock && !appliedShockThisProjectile && enemy.StatusEffects != null)
                {
                    enemy.StatusEffects.ApplyShock(shockAmount, damageSource);
                    appliedShockThisProjectile = true;
                }

                secondaryShockChainTargets = playerRef.ApplyShamanChainLightning(
                    enemy,
                    shockStacksBeforeHit,
                    DamageSource.Spell,
                    useShockedTargeting: true);
            }

            // Covers every case where shock wasn't applied above, so this shot's shock lands on
            // the enemy once.
            if (appliesShock && !appliedShockThisProjectile && enemy.StatusEffects != null)
            {
                enemy.StatusEffects.ApplyShock(shockAmount, damageSource);
            }

            // Default mode reads stacks after this shot's shock, so a shot that applies shock can
            // start the chain on a previously unshocked enemy.
            if (chainLightningOnHit && !chainLightningRequiresExistingShock && playerRef != null && enemy.StatusEffects != null && enemy.StatusEffects.ShockStacks > 0)
            {
                chainLightningOnHit = false;
                attemptedPlayerShockChain = true;
                secondaryShockChainTargets = playerRef.ApplyShamanChainLightning(
                    enemy,
                    enemy.StatusEffects.ShockStacks,
                    DamageSource.Spell,
                    useShockedTargeting: false);
            }

            // Runs only after one of the two chain branches above attempted a chain, and passes on
            // whatever that call returned.
            if (chainLightningBranchesFromShockedTargets && attemptedPlayerShockChain && playerRef != null)
            {
                playerRef.ApplyShamanChainLightningFromShockedTargets(secondaryShockChainTargets, enemy);
            }

            if (isForkedLightningAttack && !hasTriggeredForkedLightningSparks && playerRef != null)
            {
                hasTriggeredForkedLightningSparks = true;
                playerRef.FireShamanOverloadSparks(enemy);
            }

            if (stormStrikeOvercharge && playerRef != null)
            {
                // Only the primary Storm Strike projectile can trigger the overload; consume it once.
                stormStrikeOvercharge = false;
                // The overcharge is used up even when no chain happened on this hit, in which case
                // it does nothing.
                if (attemptedPlayerShockChain)
                {
                    playerRef.ApplyStormStrikeOvercharge(enemy, secondaryShockChainTargets);
                }
            }

            if (isChainProjectile && playerRef != null)
            {
                playerRef.ApplyChainAttackAoE(enemy, isRageOverflow);
            }

            // AOE and Chain Logic
            if (chainCount > 0)
            {
                // Example: chainCount 2 lets a shot strike up to three enemies. A charge is spent
                // even when no target is found, and the early return keeps even a non-piercing
                // shot alive while it travels to the next enemy.
                chainCount--;
                Enemy next = FindNextChainTarget();
                if (next != null)
                {
                    homingTarget = next.transform;
                    // Direction is aimed straight at the new target, and Tick's homing keeps
                    // correcting it from there.
                    direction = (next.transform.position - transform.position).normalized;
                    return; // Don't destroy yet
                }
            }

            // Piercing shots are never destroyed here and keep striking new enemies until their
            // lifetime runs out.
            if (!isPiercing)
            {
                isSpent = true;
                if (Application.isPlaying)
                {
                    Destroy(gameObject);
                }
                else
                {
                    DestroyImmediate(gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Hits every enemy collider within radius of source except source itself and dead enemies. A
    /// full result buffer may mean overlaps were missed, so the shared static buffer is doubled
    /// (16, 32, 64, ...) and the query repeated until there is spare room. The larger size is kept
    /// for later calls from every projectile.
    /// </summary>
    private void ApplySplashDamage(Enemy source, int splashDamage, DamageSource sourceType, bool applyBurn, float radius)
    {
        int count = Physics2D.OverlapCircleNonAlloc(source.transform.position, radius, aoeHitBuffer);
        // Retry with resize if buffer was full
        while (count == aoeHitBuffer.Length)
        {
            System.Array.Resize(ref aoeHitBuffer, aoeHitBuffer.Length * 2);
            count = Physics2D.OverlapCircleNonAlloc(source.transform.position, radius, aoeHitBuffer);
        }

        for (int i = 0; i < count; i++)
        {
            Enemy e = aoeHitBuffer[i].GetComponent<Enemy>();
            if (e != null && e != source && !e.IsDead)
            {
                if (splashDamage > 0)
                {
                    // Passes no hit position, unlike the direct hit.
                    e.TakeDamage(splashDamage, null, sourceType);
                }

                if (applyBurn)
                {
                    e.StatusEffects.ApplyBurn(1, applyPlayerModifiers: false, source: DamageSource.Spell);
                }
            }
        }

        // Visual effect for AOE
        if (splashDamage > 0 || applyBurn)
        {
            // Shown whenever the splash had something to apply, even if no other enemy was in
            // range.
            AreaDamageIndicator.Show(source.transform.position, radius, Color.white, cachedPlayer != null ? cachedPlayer.circle : null);
        }
    }
}
