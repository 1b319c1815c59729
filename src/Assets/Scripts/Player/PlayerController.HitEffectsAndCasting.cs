/*
 * Applies the player's extra on-hit effects, block retaliation and active spell casting. Hits come
 * in through ApplyChainAttackAoE and ApplyResourceDebuffs, which search circles around the struck
 * enemy, deal extra damage scaled by LegendaryResourceDamageBonus and apply statuses chosen by the
 * held items and the resource name. When a block succeeds, TryConsumeBlock hands off to
 * RetaliateAttacker, which may also throw shield projectiles. A cast spends a charge and starts
 * the cooldown only if it is idle. It then applies resource gains, rolls spellItemStatus and lets
 * DispatchSpell map the spell id to its handler. Shaman chain lightning hops from enemy to enemy
 * and can start itself again on an enemy that already had max Shock.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

public partial class PlayerController : MonoBehaviour
{
/// <summary>
/// Extra area effects after a chain attack hit. Cleave, rage overflow and the legendary status
/// effect each check their own condition, so one hit can trigger all three.
/// </summary>
public void ApplyChainAttackAoE(Enemy enemy, bool isRageOverflow)
{
    if (enemy == null) return;

    if (rogueliteCleave > 0)
    {
        // Cleave radius is 2.0. The main target and dead enemies are skipped, so only bystanders
        // take cleave damage.
        Collider2D[] hitColliders = Physics2D.OverlapCircleAll(enemy.transform.position, 2.0f);
        foreach (var hit in hitColliders)
        {
            Enemy e = hit.GetComponent<Enemy>();
            if (e != null && e != enemy && !e.IsDead)
            {
                // Example: rogueliteCleave 2 and attackDamage 10 give 2 + floor(10 * 0.1 * 2) = 4
                // damage to each bystander.
                int cleaveDamage = rogueliteCleave + Mathf.FloorToInt(attackDamage * 0.1f * rogueliteCleave);
                e.TakeDamage(cleaveDamage, null, DamageSource.Attack);
            }
        }
        // The indicator is shown whenever cleave is active, even if no other enemy was in range.
        ShowAreaDamageIndicator(enemy.transform.position, 2.0f, Color.white);
    }

    if (isRageOverflow)
    {
        // The handaxe upgrade adds 1 to the base. Each point of LegendaryResourceDamageBonus then
        // adds a whole base. Example: base 2 with handaxes gives 3, and a bonus of 1 gives 3 + 3 *
        // 1 = 6.
        int baseDmg = hasAxeOverflowHandaxes ? rageOverflowBaseDamage + 1 : rageOverflowBaseDamage;
        int overflowDamage = baseDmg + (baseDmg * LegendaryResourceDamageBonus);

        // Overflow uses a wider 2.5 radius than cleave and also leaves the main target out.
        Collider2D[] hitColliders = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
        foreach (var hit in hitColliders)
        {
            Enemy e = hit.GetComponent<Enemy>();
            if (e != null && e != enemy && !e.IsDead)
            {
                e.TakeDamage(overflowDamage, null, DamageSource.Resource);
            }
        }
        ShowAreaDamageIndicator(enemy.transform.position, 2.5f, Color.white);
    }

    // Runs on every chain hit, whatever the two checks above decided.
    ApplyLegendaryStatusAoE(enemy);
}

private void ApplyLegendaryStatusAoE(Enemy enemy)
{
    if (enemy == null) return;
    // Only one legendary applies, chosen in the order Dagger, Fire, Frost, so holding several
    // still gives just the first.
    UpgradeId legendary =
        HasItem(UpgradeId.Item_Legendary_Dagger)
            ? UpgradeId.Item_Legendary_Dagger
            : HasItem(UpgradeId.Item_Legendary_Fire)
                ? UpgradeId.Item_Legendary_Fire
                : HasItem(UpgradeId.Item_Legendary_Frost)
                    ? UpgradeId.Item_Legendary_Frost
                    : UpgradeId.None;
    // In effect this returns when no legendary is held.
    if (legendary != UpgradeId.Item_Legendary_Dagger && legendary != UpgradeId.Item_Legendary_Fire &&
        legendary != UpgradeId.Item_Legendary_Frost) return;

    // The overlap query comes before the main target's bonus damage, so the neighbour list does
    // not depend on whether that damage kills it.
    Collider2D[] colliders = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
    
    // Apply base bonus damage to the main target
    if (LegendaryResourceDamageBonus > 0)
    {
        // The main target gets only the bonus, not 1 + bonus. With a bonus of zero it takes
        // nothing extra here.
        enemy.TakeDamage(LegendaryResourceDamageBonus, null, DamageSource.Resource);
    }

    foreach (var collider in colliders)
    {
        Enemy nearby = collider.GetComponent<Enemy>();
        // A neighbour with no StatusEffects is skipped entirely and takes no damage either.
        if (nearby == null || nearby == enemy || nearby.IsDead || nearby.StatusEffects == null) continue;

        switch (legendary)
        {
            // Each branch applies one stack of its status and then 1 + bonus damage, so a bonus of
            // 2 deals 3 to each neighbour.
            case UpgradeId.Item_Legendary_Dagger:
                nearby.StatusEffects.ApplyPoison(1, true, DamageSource.Resource);
                nearby.TakeDamage(1 + LegendaryResourceDamageBonus, null, DamageSource.Resource);
                break;
            case UpgradeId.Item_Legendary_Fire:
                nearby.StatusEffects.ApplyBurn(1, true, DamageSource.Resource);
                nearby.TakeDamage(1 + LegendaryResourceDamageBonus, null, DamageSource.Resource);
                break;
            case UpgradeId.Item_Legendary_Frost:
                nearby.StatusEffects.ApplyCold(1, true, DamageSource.Resource);
                nearby.TakeDamage(1 + LegendaryResourceDamageBonus, null, DamageSource.Resource);
                break;
        }
    }

    // ColdColor is the fallback, and after the guard above it only shows for Frost.
    Color indicatorColor =
        legendary == UpgradeId.Item_Legendary_Fire ? AreaDamageIndicator.BurnColor :
        legendary == UpgradeId.Item_Legendary_Dagger ? AreaDamageIndicator.PoisonColor :
        AreaDamageIndicator.ColdColor;
    ShowAreaDamageIndicator(enemy.transform.position, 2.5f, indicatorColor);
}

/// <summary>
/// Shaman version of the legendary effect, which damages and shocks neighbours.
/// </summary>
private void ApplyShamanLegendaryAttackAoe(Enemy enemy)
{
    // Unlike the other legendary path, this one also exits when the main target is already dead.
    if (enemy == null || enemy.IsDead) return;

    bool hit = false;
    Collider2D[] colliders = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
    foreach (Collider2D collider in colliders)
    {
        // GetComponentInParent lets colliders on child objects count as the enemy.
        Enemy nearby = collider.GetComponentInParent<Enemy>();
        if (nearby == null || nearby == enemy || nearby.IsDead) continue;

        nearby.TakeDamage(1 + LegendaryResourceDamageBonus, null, DamageSource.Resource);
        if (nearby.StatusEffects != null) nearby.StatusEffects.ApplyShock(1, DamageSource.Resource);
        hit = true;
    }
    // The indicator appears only when at least one neighbour was hit.
    if (hit) ShowAreaDamageIndicator(enemy.transform.position, 2.5f, CharacterSelectionData.ShamanThemeColor);
}

/// <summary>
/// Applies the resource's status to a struck enemy. Shaman selections return early, and a primed
/// icicle replaces the normal status for one hit.
/// </summary>
public void ApplyResourceDebuffs(Enemy enemy, int shockStacksBeforeHit = 0)
{
    if (enemy == null || enemy.StatusEffects == null) return;

    if (selectionData != null && selectionData.SelectedSpec == "Shaman") return;

    // One-shot flag. It is cleared first and the method returns after the throws, so that hit
    // applies no poison, burn or cold.
    if (nextAttackThrowsIcicle)
    {
        nextAttackThrowsIcicle = false;
        // Throw 2 icicles at other random enemies
        for (int i = 0; i < 2; i++)
        {
            // Each of the two throws picks its target on its own. When no other enemy is found,
            // that throw is skipped.
            Enemy other = FindRandomOtherEnemy(enemy);
            if (other != null)
                ThrowIcicleAtEnemy(other, enemy.transform.position, enemy);
        }
        return;
    }

    // The Contains checks run in the order Poison, Burn, Cold, and only the first match applies.
    if (resourceName.Contains("Poison"))
    {
        // Read before the new stack is added, so the bonus triggers only when the target already
        // had 3 or more. Example: a hit at 2 stacks raises it to 3 with no burst, and the next hit
        // bursts.
        bool wasMax = (enemy.StatusEffects.PoisonStacks >= 3);
        if (hasDaggerMaxPoisonCooldown && wasMax) ReduceSpellCooldown(1f);
        enemy.StatusEffects.ApplyPoison(1 + rogueliteResourceBonus, true, DamageSource.Resource);

        // The main target takes max-poison damage, and with the upgrade every other living enemy
        // within 2.5 takes the same amount.
        if (wasMax)
        {
            int maxPoisonDamage = 1 + LegendaryResourceDamageBonus;
            enemy.TakeDamage(maxPoisonDamage, null, DamageSource.Resource);
            if (hasDaggerMaxPoisonAttack)
            {
                Collider2D[] hitColliders = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
                foreach (var hit in hitColliders)
                {
                    Enemy e = hit.GetComponent<Enemy>();
                    if (e != null && e != enemy && !e.IsDead)
                    {
                        e.TakeDamage(maxPoisonDamage, null, DamageSource.Resource);
                    }
                }
                ShowAreaDamageIndicator(enemy.transform.position, 2.5f, AreaDamageIndicator.PoisonColor);
            }
        }
    }
    else if (resourceName.Contains("Burn"))
    {
        bool wasMax = (enemy.StatusEffects.BurnStacks >= 2);
        // By operator precedence this is hasFireCrippleBurn ? 2 : (1 + bonus), so the cripple-burn
        // upgrade ignores rogueliteResourceBonus. With a bonus of 2 that is 2 stacks with the
        // upgrade and 3 without.
        int desiredBurnStacks = hasFireCrippleBurn ? 2 : 1 + rogueliteResourceBonus;
        int previousBurnStacks = enemy.StatusEffects.BurnStacks;
        enemy.StatusEffects.ApplyBurn(desiredBurnStacks, true, DamageSource.Resource);
        
        // True only when this hit moved the stacks across the threshold of 2. Together with
        // wasMax, the burst fires whether max was reached before or by this hit.
        bool reachedMax = (previousBurnStacks < 2 && enemy.StatusEffects.BurnStacks >= 2);
        if (hasFireMaxBurnBurst && (wasMax || reachedMax))
        {
            enemy.TakeDamage(1, null, DamageSource.Resource);
            enemy.StatusEffects.ApplyCripple(2f, DamageSource.Resource);
        }
        // Checked after applying, so the hit that reaches 2 burn stacks also reduces the cooldown.
        if (hasFireMaxBurnCooldown && enemy.StatusEffects.BurnStacks >= 2) ReduceSpellCooldown(1f);
    }
    else if (resourceName.Contains("Cold"))
    {
        // Only hits on an enemy that already has cold stacks reduce the cooldown.
        if (hasFrostFreezeCooldown && enemy.StatusEffects.ColdStacks > 0) ReduceSpellCooldown(1f);
        if (hasFrostColdSlowFreezeCripple) enemy.StatusEffects.extraColdSlowAndThawCripple = true;
        if (hasFrostSnowball)
        {
            // With snowball, the first hit on an enemy with no cold deals damage and applies 2 +
            // bonus cold. Later hits throw an icicle at another enemy and apply 1 + bonus.
            if (enemy.StatusEffects.ColdStacks == 0)
            {
                enemy.TakeDamage(1 + LegendaryResourceDamageBonus, null, DamageSource.Resource);
                enemy.StatusEffects.ApplyCold(2 + rogueliteResourceBonus, true, DamageSource.Resource);
            }
            else
            {
                Enemy other = FindRandomOtherEnemy(enemy);
                if (other != null) ThrowIcicleAtEnemy(other, enemy.transform.position, enemy);
                enemy.StatusEffects.ApplyCold(1 + rogueliteResourceBonus, true, DamageSource.Resource);
            }
        }
        else
        {
            enemy.StatusEffects.ApplyCold(1 + rogueliteResourceBonus, true, DamageSource.Resource);
        }
    }
}

/// <summary>
/// Called when an enemy freezes. With the upgrade, it damages every other living enemy within 2.5
/// but not the frozen one.
/// </summary>
public void OnEnemyFrozen(Enemy enemy)
{
    if (hasFrostFreezeIcicle && enemy != null)
    {
        // Shatter: damage all other enemies within 2.5m (not the frozen one)
        Collider2D[] hitColliders = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
        foreach (var hit in hitColliders)
        {
            Enemy e = hit.GetComponent<Enemy>();
            if (e != null && e != enemy && !e.IsDead)
            {
                e.TakeDamage(1 + LegendaryResourceDamageBonus, null, DamageSource.Resource);
            }
        }
        ShowAreaDamageIndicator(enemy.transform.position, 2.5f, AreaDamageIndicator.ColdColor);
    }
}

/// <summary>
/// Returns true when the hit is blocked. Any resource other than "Block" never blocks.
/// </summary>
public bool TryConsumeBlock(int enemyTier, Enemy attacker = null)
{
    if (resourceName != "Block") return false;

    // While the invulnerable timer runs, blocks cost nothing but still retaliate.
    if (blockInvulnerableTimer > 0f)
    {
        RetaliateAttacker(attacker);
        return true;
    }

    // With no resource the hit is not blocked. The upgrade can still retaliate, limited by the
    // attacker's own cooldown.
    if (currentResource <= 0)
    {
        if (canDealBlockDmgWithoutBlockOncePerEnemyPerSec)
        {
            TryApplyFreeBlockDamage(attacker);
        }
        return false;
    }

    // Example: a tier 5 attacker costs 4, or 3 with the retaliate upgrade, and a tier 1 attacker
    // costs 2, or 1. Max keeps the cost at least 1.
    int cost = (enemyTier >= 5) ? 4 : 2;
    if (hasShieldBlockRetaliate) cost = Mathf.Max(1, cost - 1);
    if (currentResource >= cost)
    {
        currentResource -= cost;
        UpdatePlayerResourceDisplay();
        // The cooldown reduction is limited to once per second across all blocks, using
        // lastBlockCooldownTriggerTime.
        if (hasShieldBlockCooldown && Time.time >= lastBlockCooldownTriggerTime + 1f)
        {
            lastBlockCooldownTriggerTime = Time.time;
            ReduceSpellCooldown(1f);
        }
        RetaliateAttacker(attacker);
        return true;
    }

    // Not enough resource: nothing is spent and the hit lands, with the same optional free
    // retaliation as the empty case.
    if (canDealBlockDmgWithoutBlockOncePerEnemyPerSec)
    {
        TryApplyFreeBlockDamage(attacker);
    }
    return false;
}

/// <summary>
/// Free retaliation is gated by the attacker's own cooldown, so it fires at most once per window
/// for each enemy. A null attacker never qualifies.
/// </summary>
private bool TryApplyFreeBlockDamage(Enemy attacker)
{
    if (attacker == null || attacker.IsDead || !attacker.TryConsumeFreeBlockDamageCooldown())
    {
        return false;
    }

    RetaliateAttacker(attacker);
    return true;
}

/// <summary>
/// Sets payoffBlock to zero whatever its value, records the attacker and restarts payoffTimer from
/// zero. Returns false only when none is stored.
/// </summary>
public bool TryConsumePayoffBlock(int amount = 1, Enemy attackingEnemy = null)
{
    if (payoffBlock <= 0) return false;
    
    payoffBlock = 0;

    payoffAttacker = attackingEnemy;
    payoffTimer = 0f;
    
    UpdatePlayerResourceDisplay();
    
    return true;
}

/// <summary>
/// Cripples the attacker, then throws a shield from the attacker toward a random other enemy. The
/// cripple still applies when no target or prefab is found.
/// </summary>
private void ThrowShieldAtEnemy(Enemy attacker)
{
    if (attacker == null) return;

    if (attacker.StatusEffects != null)
        attacker.StatusEffects.ApplyCripple(2f, DamageSource.Secondary);

    // Pick a random enemy to throw the shield at
    Enemy target = FindRandomOtherEnemy(attacker);

    if (target == null || projectilePrefab == null) return;

    // The shield starts 0.7 units from the attacker toward the target.
    Vector2 shieldDir = (Vector2)(target.transform.position - attacker.transform.position).normalized;
    Vector3 spawnPos = attacker.transform.position + (Vector3)(shieldDir * 0.7f);
    GameObject shieldProj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);

    SpriteRenderer sr = shieldProj.GetComponent<SpriteRenderer>();
    if (sr != null) sr.sprite = shieldSecondary;

    // Slightly bigger shield
    shieldProj.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
    BoxCollider2D col = shieldProj.GetComponent<BoxCollider2D>();
    // The collider is resized to the sprite's bounds, so the hit area follows the sprite that was
    // swapped in.
    if (col != null) col.size = shieldSecondary.bounds.size;

    Projectile proj = shieldProj.GetComponent<Projectile>();
    if (proj != null)
    {
        proj.SetDamageSource(DamageSource.Secondary);
        // Damage is 1 + rogueliteSecondaryDamage, and the attacker is passed as the last argument.
        proj.Setup(shieldDir, Color.white, 1 + rogueliteSecondaryDamage, false, true,
            false, attacker);
        proj.SetChain(GetSecondaryChainCount());
        // Homing always on so it finds its intended target
        proj.SetHomingTarget(target.transform);
    }
}

/// <summary>
/// Legendary shield, thrown from the player toward the attacker with 1 + bonus damage as Resource
/// damage.
/// </summary>
private void ThrowLegendaryShieldAtEnemy(Enemy attacker)
{
    if (attacker == null || projectilePrefab == null) return;

    Vector2 shieldDir = (Vector2)(attacker.transform.position - transform.position).normalized;
    Vector3 spawnPos = transform.position + (Vector3)(shieldDir * 0.7f);
    GameObject shieldProj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);

    SpriteRenderer sr = shieldProj.GetComponent<SpriteRenderer>();
    if (sr != null) sr.sprite = shieldattack;

    shieldProj.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
    BoxCollider2D col = shieldProj.GetComponent<BoxCollider2D>();
    if (col != null) col.size = shieldattack.bounds.size;

    Projectile proj = shieldProj.GetComponent<Projectile>();
    if (proj != null)
    {
        proj.SetDamageSource(DamageSource.Resource);
        int shieldDamage = 1 + LegendaryResourceDamageBonus;
        proj.Setup(shieldDir, Color.white, shieldDamage, true, true);
    }
}

/// <summary>
/// Retaliation. A null attacker falls back to the closest enemy, and nothing happens when there is
/// none.
/// </summary>
private void RetaliateAttacker(Enemy attacker)
{
    int retaliatePower = 1 + LegendaryResourceDamageBonus;
    if (attacker == null)
        attacker = FindClosestEnemy();
    if (attacker == null) return;
    if (hasShieldSecondary) ThrowShieldAtEnemy(attacker);
    if (HasItem(UpgradeId.Item_Legendary_Shield)) ThrowLegendaryShieldAtEnemy(attacker);
    // Without the cripple upgrade only the attacker takes damage. With it, every enemy within 2.5
    // is damaged and crippled, the attacker included, and dead enemies are not filtered.
    if (!hasShieldCrippleDamage)
    {
        attacker.TakeDamage(retaliatePower, null, DamageSource.Resource);
        return;
    }

    Collider2D[] hitColliders = Physics2D.OverlapCircleAll(attacker.transform.position, 2.5f);
    bool hit = false;
    foreach (var col in hitColliders)
    {
        Enemy e = col.GetComponent<Enemy>();
        if (e != null)
        {
            e.TakeDamage(retaliatePower, null, DamageSource.Resource);
            hit = true;
            if (e.StatusEffects != null)
            {
                e.StatusEffects.ApplyCripple(2f, DamageSource.Resource);
            }
        }
    }
    if (hit)
    {
        ShowAreaDamageIndicator(attacker.transform.position, 2.5f, Color.white);
    }
}


/// <summary>
/// Casts the active spell along the current aim direction.
/// </summary>
public void CastActiveSpell()
{
    Vector2 aimDir = GetAimDirection();
    CastActiveSpellWithDir(aimDir);
}

public void CastActiveSpellWithDir(Vector2 aimDir)
{
    // Without a charge the cast is ignored: no cooldown, resource or status change.
    if (currentSpellCharges <= 0) return;

    currentSpellCharges--;

    // The cooldown starts only when idle, so spending a second charge while recharging does not
    // reset the timer.
    if (spellCooldownTimer <= 0f)
    {
        spellCooldownTimer = GetEffectiveSpellCooldown();
    }

    ApplySpellCastResourceEffects();
    // With Item_Status level 2 or more, an integer from 1 to 4 is rolled (the upper bound of
    // Random.Range is exclusive). Otherwise the value is -1.
    spellItemStatus = GetHeldItemLevel(UpgradeId.Item_Status) >= 2 ? Random.Range(1, 5) : -1;
    DispatchSpell(activeSpell, aimDir);
}

/// <summary>
/// Casts a copy of a spell without spending a charge or touching the cooldown. Spell upgrades are
/// ignored and the given target position is used.
/// </summary>
private void CastSpellCopy(ActiveSpellId spell, Vector2 aimDir, Vector3 targetPosition)
{
    if (spell == ActiveSpellId.None) return;

    ApplySpellCastResourceEffects();
    spellItemStatus = GetHeldItemLevel(UpgradeId.Item_Status) >= 2 ? Random.Range(1, 5) : -1;
    // The flag holds only while DispatchSpell runs. A coroutine spell sees it only until its first
    // yield, because it is cleared as soon as the dispatch returns.
    useSpellCopyTarget = true;
    spellCopyTargetPosition = targetPosition;
    DispatchSpell(spell, aimDir, true);
    useSpellCopyTarget = false;
}

/// <summary>
/// Pairs each spell with its partner in both directions. Spells with no pair give None, which makes
/// CastSpellCopy do nothing.
/// </summary>
private ActiveSpellId GetSpellthiefSpell()
{
    switch (activeSpell)
    {
        case ActiveSpellId.Whirlwind: return ActiveSpellId.Frenzy;
        case ActiveSpellId.Frenzy: return ActiveSpellId.Whirlwind;
        case ActiveSpellId.Charge: return ActiveSpellId.Stance;
        case ActiveSpellId.Stance: return ActiveSpellId.Charge;
        case ActiveSpellId.Volley: return ActiveSpellId.Strafe;
        case ActiveSpellId.Strafe: return ActiveSpellId.Volley;
        case ActiveSpellId.Smokescreen: return ActiveSpellId.Vanish;
        case ActiveSpellId.Vanish: return ActiveSpellId.Smokescreen;
        case ActiveSpellId.Meteor: return ActiveSpellId.Hydra;
        case ActiveSpellId.Hydra: return ActiveSpellId.Meteor;
        case ActiveSpellId.Hail: return ActiveSpellId.Glacier;
        case ActiveSpellId.Glacier: return ActiveSpellId.Hail;
        case ActiveSpellId.StormStrike: return ActiveSpellId.Totem;
        case ActiveSpellId.Totem: return ActiveSpellId.StormStrike;
        default: return ActiveSpellId.None;
    }
}

/// <summary>
/// Adds 1 Rage or Focus on cast when the matching upgrade and resource are present, capped at
/// maxResource. Rage also changes attack speed, so that is recalculated.
/// </summary>
private void ApplySpellCastResourceEffects()
{
    if (hasAxeCooldownOnCast && resourceName == "Rage")
    {
        currentResource = Mathf.Min(currentResource + 1, maxResource);
        RecalculateAttackSpeed();
    }
    if (hasBowFocusCooldownAndGain && resourceName == "Focus")
    {
        currentResource = Mathf.Min(currentResource + 1, maxResource);
    }
    UpdatePlayerResourceDisplay();
}

/// <summary>
/// Starts the handler for the spell, as a coroutine or a direct call, and passes
/// ignoreSpellUpgrades on to it. Ids not listed do nothing.
/// </summary>
private void DispatchSpell(ActiveSpellId spell, Vector2 aimDir, bool ignoreSpellUpgrades = false)
{
    switch (spell)
    {
        case ActiveSpellId.Whirlwind:
        StartCoroutine(ExecuteWhirlwind(ignoreSpellUpgrades));
        break;
    case ActiveSpellId.Frenzy:
        StartCoroutine(ExecuteFrenzy(ignoreSpellUpgrades));
        break;
    case ActiveSpellId.Charge:
        StartCoroutine(ExecuteCharge(aimDir, ignoreSpellUpgrades));
        break;
    case ActiveSpellId.Stance:
        ExecuteStanceSwitch(aimDir, ignoreSpellUpgrades);
        break;
    case ActiveSpellId.Volley:
        StartCoroutine(ExecuteVolley(aimDir, ignoreSpellUpgrades));
        break;
    case ActiveSpellId.Strafe:
        StartCoroutine(ExecuteStrafe(aimDir, ignoreSpellUpgrades));
        break;
    case ActiveSpellId.Smokescreen:
        StartCoroutine(ExecuteSmokescreen(ignoreSpellUpgrades));
        break;
    case ActiveSpellId.Vanish:
        ExecuteVanish(aimDir, ignoreSpellUpgrades);
        break;
    case ActiveSpellId.Meteor:
        StartCoroutine(ExecuteMeteor(ignoreSpellUpgrades));
        break;
    case ActiveSpellId.Hydra:
        ExecuteHydraSummon(ignoreSpellUpgrades);
        break;
    case ActiveSpellId.Hail:
        StartCoroutine(ExecuteHail(ignoreSpellUpgrades));
        break;
    case ActiveSpellId.Glacier:
        ExecuteGlacier(aimDir, ignoreSpellUpgrades);
        break;
    case ActiveSpellId.StormStrike:
        ExecuteStormStrike(ignoreSpellUpgrades);
        break;
    case ActiveSpellId.Totem:
        ExecuteShamanTotem(ignoreSpellUpgrades);
        break;
    }
}

/// <summary>
/// Fires a homing-capable storm projectile toward the mouse, or toward the auto target in auto
/// mode.
/// </summary>
private void ExecuteStormStrike(bool ignoreSpellUpgrades)
{
    if (projectilePrefab == null) return;

    Vector3 targetPos = GetMouseWorldPosition();
    Enemy autoTarget = null;

    Vector3 shamanPosition = transform.position;
    if (isAutoMode)
    {
        autoTarget = GetAutoTarget();
        if (autoTarget != null)
            targetPos = autoTarget.transform.position;
    }

    Vector2 dir = ((Vector2)targetPos - (Vector2)shamanPosition);
    // A zero-length aim falls back to facingDirection, and then to right, so Normalize always gets
    // a usable vector.
    if (dir.sqrMagnitude <= 0.001f) dir = facingDirection;
    if (dir.sqrMagnitude <= 0.001f) dir = Vector2.right;
    dir.Normalize();
    facingDirection = dir;

    Vector3 spawnPos = shamanPosition + (Vector3)(dir * 0.9f);
    GameObject stormProj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);
    stormProj.transform.localScale = Vector3.one;
    // spark2 is preferred, with spark as the fallback. With neither set, the prefab keeps its own
    // sprite and collider size.
    Sprite stormSprite = spark2 != null ? spark2 : spark;
    SpriteRenderer sr = stormProj.GetComponentInChildren<SpriteRenderer>();
    if (sr != null && stormSprite != null) sr.sprite = stormSprite;
    BoxCollider2D col = stormProj.GetComponentInChildren<BoxCollider2D>();
    if (col != null && stormSprite != null) col.size = stormSprite.bounds.size;

    Projectile proj = stormProj.GetComponent<Projectile>();
    if (proj != null)
    {
        // Damage 3 * (1 + SpellDamageBonus). A bonus of 2 gives 9.
        proj.Setup(dir, Color.white, 3 * (1 + SpellDamageBonus));
        proj.SetLifetime(5.0f);
        proj.SetDamageSource(DamageSource.Spell);
        proj.SetShockStatus(3);
        proj.SetChainLightningOnHit(true, false);
        // Overcharge applies only to a real cast, not to a copy.
        proj.SetStormStrikeOvercharge(hasShamanOvercharge && !ignoreSpellUpgrades);
        if (autoTarget != null)
        {
            proj.SetHomingTarget(autoTarget.transform);
        }
    }

    // Discharge teleports the player to the target point and pauses auto movement. The primed flag
    // is cleared during the teleport and set only afterwards.
    if (hasShamanDischarge && !ignoreSpellUpgrades)
    {
        shamanDischargeAttackPrimed = false;
        TeleportPlayerToPosition(targetPos);
        autoMovePausedAfterTeleport = true;
        shamanDischargeAttackPrimed = true;
    }
}

/// <summary>
/// Overcharge: an electrocute burst on the main target, then chain lightning from each shocked
/// chain target, with the main target excluded.
/// </summary>
public void ApplyStormStrikeOvercharge(Enemy mainTarget, System.Collections.Generic.List<Enemy> chainTargets)
{
    if (mainTarget == null) return;

    ApplyShamanElectrocute(mainTarget, chainTargets);
    ApplyShamanChainLightningFromShockedTargets(chainTargets, mainTarget);
}

public void ApplyShamanElectrocute(Enemy mainTarget, System.Collections.Generic.List<Enemy> chainTargets)
{
    if (mainTarget == null) return;

    // Radius 2.5 plus the spell AoE bonus. Damage matches the storm projectile, 3 * (1 + bonus).
    float electrocuteRadius = 2.5f + spellAoeBonus;
    int electrocuteDamage = 3 * (1 + SpellDamageBonus);
    System.Collections.Generic.HashSet<Enemy> hitThisCast = new System.Collections.Generic.HashSet<Enemy>();
    Collider2D[] hitColliders = Physics2D.OverlapCircleAll(mainTarget.transform.position, electrocuteRadius);

    foreach (var hit in hitColliders)
    {
        Enemy target = hit.GetComponentInParent<Enemy>();
        // The main target is kept even if dead. The HashSet stops an enemy with several colliders
        // from being hit twice.
        if (target == null || (target != mainTarget && target.IsDead)) continue;
        if (!hitThisCast.Add(target)) continue;

        // The main target takes no electrocute damage but still gets 3 Shock and a 2-second
        // cripple.
        if (target != mainTarget && !target.IsDead)
            target.TakeDamage(electrocuteDamage, null, DamageSource.Spell);
        if (target.StatusEffects != null)
            target.StatusEffects.ApplyShock(3, DamageSource.Spell);
    }

    if (mainTarget.StatusEffects != null)
        mainTarget.StatusEffects.ApplyCripple(2f, DamageSource.Spell);

    ShowAreaDamageIndicator(mainTarget.transform.position, electrocuteRadius, CharacterSelectionData.ShamanThemeColor);
}

/// <summary>
/// A Shaman attack starts chain lightning only when the enemy had Shock before the hit and the
/// shock-damage upgrade is held.
/// </summary>
public void ApplyShamanAttackChainLightning(Enemy enemy, int shockStacksBeforeHit)
{
    if (enemy == null || shockStacksBeforeHit <= 0 || !IsShamanSelected) return;

    if (hasShamanShockDamage)
        ApplyShamanChainLightning(enemy, shockStacksBeforeHit, DamageSource.Resource, true);
}

/// <summary>
/// Chains from an enemy to up to min(shockStacks, 3) other enemies and returns them in hit order. A
/// null enemy or zero stacks gives an empty list.
/// </summary>
public System.Collections.Generic.List<Enemy> ApplyShamanChainLightning(Enemy enemy, int shockStacks, DamageSource source, bool useShockedTargeting)
{
    System.Collections.Generic.List<Enemy> chainTargets = new System.Collections.Generic.List<Enemy>();
    if (enemy == null) return chainTargets;

    int baseDamage = 1 + LegendaryResourceDamageBonus;
    bool isMaxShock = shockStacks >= 3;

    // At 3 Shock the main target also takes damage and consumes its Shock (Max Shock retains 1).
    if (isMaxShock)
    {
        if (!enemy.IsDead) enemy.TakeDamage(baseDamage, null, source);
        // The argument of 1 keeps one Shock on the target when the spread upgrade is held.
        // Otherwise all Shock is consumed.
        if (enemy.StatusEffects != null) enemy.StatusEffects.ConsumeShock(hasShamanShockSpread ? 1 : 0);
    }

    System.Collections.Generic.HashSet<Enemy> hitThisChain = new System.Collections.Generic.HashSet<Enemy>();
    hitThisChain.Add(enemy);
    Vector3 linkPos = enemy.transform.position;
    int jumps = Mathf.Min(shockStacks, 3);
    for (int jump = 0; jump < jumps; jump++)
    {
        // Next link: the nearest enemy not yet hit; with shocked targeting, shocked enemies first.
        Enemy next = null;
        bool nextIsShocked = false;
        // Starting at the chain range means only enemies inside it can win. A shocked candidate
        // beats any unshocked one whatever the distance, and distance decides between equals.
        float nextDist = ShamanChainRange;
        foreach (Enemy e in EnemyRegistry.ActiveEnemies)
        {
            // Enemies already in the chain are skipped, so no enemy is hit twice in one chain.
            if (e == null || e.IsDead || !e.gameObject.activeInHierarchy || hitThisChain.Contains(e)) continue;
            float d = Vector2.Distance(linkPos, e.transform.position);
            if (d > ShamanChainRange) continue;
            bool isShocked = useShockedTargeting && e.StatusEffects != null && e.StatusEffects.ShockStacks > 0;
            if ((isShocked && !nextIsShocked) || (isShocked == nextIsShocked && d < nextDist))
            {
                next = e;
                nextIsShocked = isShocked;
                nextDist = d;
            }
        }
        if (next == null) break;

        hitThisChain.Add(next);
        chainTargets.Add(next);
        Vector3 nextPos = next.transform.position;
        // Damage falls off by thirds with integer division. Base 3 gives 3, 2, 1. Base 1 gives 1,
        // 1, 1, because 1 * 1 / 3 is 0, and Max keeps it at least 1.
        int jumpDamage = Mathf.Max(1, baseDamage - baseDamage * jump / 3);
        next.TakeDamage(jumpDamage, null, source);
        // The lightning visual is drawn only when animations are on and does not affect damage.
        if (VisualSettings.ShowAnimations)
            CastleGateProjectile.ShowJaggedLightning(linkPos, nextPos, CharacterSelectionData.ShamanThemeColor, 1f);
        linkPos = nextPos;
    }

    // Max Shock: add 1 Shock to the last link; if it already had 3, it triggers its own Chain Lightning.
    if (isMaxShock && hasShamanShockSpread && chainTargets.Count > 0)
    {
        Enemy lastLink = chainTargets[chainTargets.Count - 1];
        if (lastLink != null && !lastLink.IsDead && lastLink.StatusEffects != null)
        {
            bool lastLinkWasMax = lastLink.StatusEffects.ShockStacks >= 3;
            lastLink.StatusEffects.ApplyShock(1, source);
            if (lastLinkWasMax)
                ApplyShamanChainLightning(lastLink, lastLink.StatusEffects.ShockStacks, source, useShockedTargeting);
        }
    }

    return chainTargets;
}

/// <summary>
/// Overload: a free chain from the hit enemy at full 3 Shock, with shocked enemies chosen first.
/// </summary>
public void ApplyShamanOverloadChainLightning(Enemy enemy)
{
    if (enemy == null) return;

    // Overload: a free 3-Shock Chain Lightning from the hit enemy.
    ApplyShamanChainLightning(enemy, 3, DamageSource.Resource, true);
}

/// <summary>
/// True only when selection data exists and the selected spec is "Shaman".
/// </summary>
public bool IsShamanSelected => selectionData != null && selectionData.SelectedSpec == "Shaman";

/// <summary>
/// Starts a chain from each distinct shocked target in the list, using each one's own stack count.
/// Instance ids remove duplicates, and the excluded target is added first so it never starts a
/// chain.
/// </summary>
public void ApplyShamanChainLightningFromShockedTargets(System.Collections.Generic.List<Enemy> chainTargets, Enemy excludedTarget = null)
{
    if (chainTargets == null) return;

    System.Collections.Generic.HashSet<int> seenTargetIds = new System.Collections.Generic.HashSet<int>();
    if (excludedTarget != null) seenTargetIds.Add(excludedTarget.GetInstanceID());

    foreach (Enemy chainTarget in chainTargets)
    {
        if (chainTarget == null || !chainTarget.gameObject.activeInHierarchy ||
            chainTarget.StatusEffects == null || chainTarget.StatusEffects.ShockStacks <= 0)
        {
            continue;
        }
        if (!seenTargetIds.Add(chainTarget.GetInstanceID())) continue;
        if (chainTarget == excludedTarget) continue;
        ApplyShamanChainLightning(chainTarget, chainTarget.StatusEffects.ShockStacks, DamageSource.Spell, true);
    }
}

/// <summary>
/// The totem is a HydraCompanion set to the ShamanTotem type at a clamped mouse position. It lasts
/// 5 seconds plus the duration bonus, and its two upgrade flags are turned off for copied casts.
/// </summary>
private void ExecuteShamanTotem(bool ignoreSpellUpgrades)
{
    Vector3 totemPos = GetClampedSpellPosition(GetMouseWorldPosition());
    GameObject totemObj = new GameObject("ShamanTotem");
    HydraCompanion totem = totemObj.AddComponent<HydraCompanion>();
    totem.Setup(totemPos, HydraCompanion.MinionType.ShamanTotem, 5.0f + spellDurationBonus, projectileCirclePrefab, shaman, SpellDamageBonus, spellAoeBonus, hasShamanMaelstromTotem && !ignoreSpellUpgrades, hasShamanPowerTotem && !ignoreSpellUpgrades);
}
}
