/*
 * Ticks the player's timed item effects each frame and builds the homing projectiles used for
 * secondary, lesser and custom ranged attacks. UpdateActiveBuffs drives the payoff, bomb and
 * spell-copy item timers, the block window, spell charge recharge and frenzy expiry, all from one
 * Time.deltaTime value. Secondary attacks pick a random other enemy, and the spec string in
 * selectionData chooses which Throw method instantiates projectilePrefab or
 * projectileCirclePrefab. Lesser attacks run through a queue: QueueLesserAttacks fills
 * lesserAttackQueue and lesserAttackInterval, and FireNextLesserAttack drains one entry per call.
 * CheckAttackInput gates PerformAttack on attackCooldown, which RecalculateAttackSpeed derives.
 * ReduceSpellCooldown shares spellCooldownTimer and currentSpellCharges with the recharge logic
 * here.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using TMPro;

public partial class PlayerController : MonoBehaviour
{
    private void UpdateActiveBuffs()
    {
        // Every sub-update gets the same dt, so all item timers advance by exactly one frame's
        // worth in step with each other.
        float dt = Time.deltaTime;

        UpdatePayoff(dt);
        UpdateBomb(dt);
        UpdateSpellCopyItems(dt);

        // Tick block invincibility window.
        if (blockInvulnerableTimer > 0f)
            blockInvulnerableTimer -= dt;

        // Spell recharge
        if (currentSpellCharges < maxSpellCharges)
        {
            // A timer at or below zero while below max charges means recharge has not started yet,
            // for example right after a charge is spent from full. The timer is seeded with
            // spellCooldown before this frame's dt is subtracted.
            if (spellCooldownTimer <= 0f)
            {
                spellCooldownTimer = spellCooldown;
            }

            spellCooldownTimer -= dt;

            if (spellCooldownTimer <= 0f)
            {
                // At most one charge is granted per frame. The leftover negative time is dropped
                // because the timer is reassigned rather than added to.
                currentSpellCharges++;

                if (currentSpellCharges < maxSpellCharges)
                {
                    // Example with a max of 3: charges go from 1 to 2, the timer restarts at the
                    // effective cooldown and counts toward the third. Reaching 3 takes the else
                    // branch and leaves the timer at 0, which matches the idle state below.
                    spellCooldownTimer = GetEffectiveSpellCooldown();
                }
                else
                {
                    spellCooldownTimer = 0f;
                }
            }
        }
        else
        {
            // At full charges, cooldown timer should stay inactive.
            spellCooldownTimer = 0f;
        }

        // Frenzy timer
        if (isFrenzyActive)
        {
            // When frenzy ends, attack speed is recomputed. RecalculateAttackSpeed adds its frenzy
            // bonus only while isFrenzyActive is true, so without this call attackCooldown would
            // keep the frenzied value.
            frenzyTimer -= dt;
            if (frenzyTimer <= 0f)
            {
                isFrenzyActive = false;
                RecalculateAttackSpeed();
            }
        }
    }


    /// <summary>
    /// Level 1 recasts every 10 seconds. Level 2 or higher halves that to 5.
    /// </summary>
    private float GetCopySpellInterval(int itemLevel)
    {
        return itemLevel >= 2 ? 5f : 10f;
    }

    /// <summary>
    /// Twinspell recasts the player's own active spell, and Spellthief casts whatever
    /// GetSpellthiefSpell returns. Each has its own accumulator, and neither runs while no spell is
    /// active.
    /// </summary>
    private void UpdateSpellCopyItems(float dt)
    {
        // Zeroing both timers here means time spent without an active spell never banks toward a
        // copy cast.
        if (activeSpell == ActiveSpellId.None)
        {
            twinspellTimer = 0f;
            spellthiefTimer = 0f;
            return;
        }

        int twinLevel = GetHeldItemLevel(UpgradeId.Item_Twinspell);
        if (twinLevel > 0)
        {
            twinspellTimer += dt;
            float twinInterval = GetCopySpellInterval(twinLevel);
            if (twinspellTimer >= twinInterval)
            {
                // Subtracting the interval keeps the overshoot. For example, a timer of 10.02
                // against an interval of 10 leaves 0.02 toward the next cast. Only one cast can
                // happen per frame.
                twinspellTimer -= twinInterval;
                // If there is no enemy, the interval is still consumed and that cast is skipped,
                // not deferred.
                Enemy target = FindRandomEnemy();
                if (target != null)
                {
                    // The aim runs from the player toward the target. It is normalized in 3D and
                    // then the z component is dropped.
                    Vector2 aimDir = (Vector2)(target.transform.position - transform.position).normalized;
                    CastSpellCopy(activeSpell, aimDir, target.transform.position);
                }
            }
        }
        else
        {
            // Losing the item resets its progress, so regaining it starts from zero.
            twinspellTimer = 0f;
        }

        int thiefLevel = GetHeldItemLevel(UpgradeId.Item_Spellthief);
        if (thiefLevel > 0)
        {
            spellthiefTimer += dt;
            float thiefInterval = GetCopySpellInterval(thiefLevel);
            if (spellthiefTimer >= thiefInterval)
            {
                spellthiefTimer -= thiefInterval;
                // The stolen spell is chosen at cast time. A result of None skips the cast but
                // still consumes the interval.
                ActiveSpellId copiedSpell = GetSpellthiefSpell();
                if (copiedSpell != ActiveSpellId.None)
                {
                    Enemy target = FindRandomEnemy();
                    if (target != null)
                    {
                        Vector2 aimDir = (Vector2)(target.transform.position - transform.position).normalized;
                        CastSpellCopy(copiedSpell, aimDir, target.transform.position);
                    }
                }
            }
        }
        else
        {
            spellthiefTimer = 0f;
        }
    }

    /// <summary>
    /// Runs the payoff cycle. A shown message fades after its timer runs out. While the item is
    /// held and nothing is pending, a timer rolls one of three outcomes. Roll 1 stays stored in
    /// payoffType, and roll 3 banks block at once. The timer stays paused while payoffType or
    /// payoffBlock is nonzero.
    /// </summary>
    private void UpdatePayoff(float dt)
    {
        // The notification countdown runs before the item check, so a message clears about 2
        // seconds after it is set.
        if (payoffNotificationTimer > 0f)
        {
            payoffNotificationTimer -= dt;
            if (payoffNotificationTimer <= 0f)
            {
                payoffNotificationTimer = 0f;
                payoffNotificationText = "";
            }
        }

        // Without the item, all payoff state is cleared, including a pending roll and any banked
        // block.
        if (!HasItem(UpgradeId.Item_Payoff))
        {
            payoffTimer = 0f;
            payoffType = 0;
            payoffBlock = 0;
            payoffNotificationTimer = 0f;
            payoffNotificationText = "";
            return;
        }

        // If an overflow is already waiting for the next spell, leave it untouched until it is consumed.
        if (payoffType != 0)
        {
            return;
        }

        // Banked block also pauses the timer, so no new roll happens while any block remains.
        if (payoffBlock > 0)
        {
            return;
        }

        payoffTimer += dt;
        // The roll comes every 5 seconds at level 1, or every 3 seconds at level 2 or higher.
        float threshold = GetHeldItemLevel(UpgradeId.Item_Payoff) >= 2 ? 3f : 5f;
        if (payoffTimer < threshold)
        {
            return;
        }

        // The timer is reset to zero rather than reduced by the threshold, so any overshoot past
        // the threshold is discarded here.
        payoffTimer = 0f;
        // The integer overload of Random.Range excludes its upper bound, so the roll is 1, 2 or 3.
        payoffType = Random.Range(1, 4);

        // If the roll is block (3), grant it immediately instead of waiting for a spell.
        if (payoffType == 3)
        {
            // On the block roll, payoffType goes back to 0 straight away. The timer stays held
            // anyway, through payoffBlock being greater than 0.
            GrantPayoffBlock();
            payoffNotificationTimer = 2f;
            payoffType = 0;
            UpdatePlayerResourceDisplay();
            return;
        }

        // Only a roll of 1 sets a message here. A roll of 2 stays in payoffType with no text and
        // keeps the timer paused.
        if (payoffType == 1)
        {
            payoffNotificationTimer = 2f;
            payoffNotificationText = "<color=#FFB347>PAYOFF: OVERFLOW READY</color>";
            UpdatePlayerResourceDisplay();
        }
    }

    private void GrantPayoffBlock()
    {
        // Assigns 2 rather than adding, so repeated grants never stack above 2.
        payoffBlock = 2;
        payoffNotificationText = $"<color=#B8FF66>PAYOFF: +{payoffBlock} BLOCK</color>";
    }

    /// <summary>
    /// Drops a bomb at the player's position every 5 seconds, or every 3 seconds at level 2 or
    /// higher. The threshold is subtracted, so overshoot carries over. Not holding the item resets
    /// progress.
    /// </summary>
    private void UpdateBomb(float dt)
    {
        if (!HasItem(UpgradeId.Item_Bomb))
        {
            bombTimer = 0f;
            return;
        }

        bombTimer += dt;
        float threshold = GetHeldItemLevel(UpgradeId.Item_Bomb) >= 2 ? 3f : 5f;
        if (bombTimer >= threshold)
        {
            bombTimer -= threshold;
            // The position is passed by value at this moment, so the bomb stays where it was
            // dropped while the player moves on.
            StartCoroutine(PlaceBomb(transform.position));
        }
    }

    /// <summary>
    /// Coroutine that shows a bomb sprite and waits about 2 seconds. It then damages every living
    /// Enemy whose collider overlaps a 2.5 radius around the drop point. After that it spawns the
    /// blast visual and destroys the bomb object.
    /// </summary>
    private IEnumerator PlaceBomb(Vector3 position)
    {
        // The bomb gets no collider. Only the overlap query at detonation deals damage.
        GameObject bomb = new GameObject("ItemBomb");
        bomb.transform.position = position;
        bomb.transform.localScale = Vector3.one * 0.55f;
        SpriteRenderer bombRenderer = bomb.AddComponent<SpriteRenderer>();
        bombRenderer.sprite = bombSprite;
        bombRenderer.color = new Color(1f, 1f, 1f, 1f);
        bombRenderer.sortingOrder = 18;

        float elapsed = 0f;
        // The fuse accumulates Time.deltaTime, so a time scale of zero holds it. Each frame
        // reapplies the scale, colour and sort order.
        while (elapsed < 2f)
        {
            elapsed += Time.deltaTime;
            bomb.transform.localScale = Vector3.one * 1.15f;
            bombRenderer.color = new Color(1f, 1f, 1f, 1f);
            bombRenderer.sortingOrder = 175;
            yield return null;
        }

        // The query is centred on the drop position, not on where the player is now.
        Collider2D[] hits = Physics2D.OverlapCircleAll(position, 2.5f);
        bool damagedAny = false;
        foreach (Collider2D hit in hits)
        {
            Enemy enemy = hit.GetComponent<Enemy>();
            // Skipping IsDead enemies keeps already-killed enemies from taking damage or
            // triggering the indicator.
            if (enemy != null && !enemy.IsDead)
            {
                // Deals 5 plus rogueliteBonusDamage, tagged as Attack damage.
                enemy.TakeDamage(5 + rogueliteBonusDamage, position, DamageSource.Attack);
                damagedAny = true;
            }
        }

        // The area indicator is shown only if at least one enemy was hit.
        if (damagedAny)
        {
            ShowAreaDamageIndicator(position, 2.5f, AreaDamageIndicator.ExplosionColor);
        }

        GameObject explosion = new GameObject("ItemBombExplosion");
        explosion.transform.position = position;
        SpriteRenderer explosionRenderer = explosion.AddComponent<SpriteRenderer>();
        explosionRenderer.sprite = bombSprite;
        explosionRenderer.color = new Color(1f, 0.25f, 0.05f, 0.8f);
        explosionRenderer.sortingOrder = 175;
        // The explosion object is always created and animated, but it is visible only when
        // VisualSettings.ShowAoeIndicators is on.
        explosion.SetActive(VisualSettings.ShowAoeIndicators);
        StartCoroutine(AnimateBlast(explosion, 10f, 0.25f));
        Destroy(bomb);
    }

    /// <summary>
    /// Builds the speed multiplier additively and divides the base cooldown by it. Example: base
    /// 1.0 s, roguelite bonus 0, Rage with 3 resource gives 1.3, and frenzy adds 0.5 for 1.8, so
    /// attackCooldown is about 0.556 s.
    /// </summary>
    private void RecalculateAttackSpeed()
    {
        float multiplier = 1.0f + rogueliteAttackSpeedBonus;

        if (resourceName == "Rage")
        {
            // The Rage bonus is 0.1 per point of resource, capped at 0.5, so resource above 5 adds
            // nothing more.
            multiplier += Mathf.Min(currentResource * 0.1f, 0.5f);
        }

        if (isFrenzyActive) multiplier += 0.5f;

        if (isFrenzyActive && hasAxeRampage)
        {
            // The rampage bonus applies only during frenzy: 0.1 plus 0.1 times SpellDamageBonus.
            multiplier += 0.1f + (0.1f * SpellDamageBonus);
        }

        attackCooldown = baseAttackCooldown / multiplier;
    }

    /// <summary>
    /// Stores and returns 1 to 4. The status helpers below map 1 to cripple, 2 to poison, 3 to
    /// burn, and any other value to cold.
    /// </summary>
    private int RollItemStatus()
    {
        heldItemStatus = Random.Range(1, 5);
        return heldItemStatus;
    }

    private int GetSecondaryChainCount()
    {
        // Example: rogueliteSecondaryChain 1 with Item_Secondary at level 2 gives 2 chains.
        return rogueliteSecondaryChain + ((GetHeldItemLevel(UpgradeId.Item_Secondary) >= 2) ? 1 : 0);
    }

    /// <summary>
    /// Builds a homing shock spark from originPos. It prefers spark2 and falls back to spark, and
    /// resizes the box collider to the sprite bounds when both exist. The spark is skipped if the
    /// target is the source enemy, so sparks thrown from an enemy never aim back at it.
    /// </summary>
    private void ThrowSparkAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        if (target == null || projectilePrefab == null || (sourceEnemy != null && target == sourceEnemy))
        {
            return;
        }

        Vector2 dir = (Vector2)(target.transform.position - originPos).normalized;
        // The spawn point is offset 0.7 units from the origin along the aim direction.
        Vector3 spawnPos = originPos + (Vector3)(dir * 0.7f);
        GameObject projectileObj = Object.Instantiate(projectilePrefab, spawnPos, Quaternion.identity);
        projectileObj.transform.localScale = new Vector3(0.75f, 0.75f, 1f);
        Sprite sparkSprite = spark2 != null ? spark2 : spark;

        SpriteRenderer renderer = projectileObj.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.sprite = sparkSprite;
        }

        BoxCollider2D collider = projectileObj.GetComponent<BoxCollider2D>();
        if (collider != null && sparkSprite != null)
        {
            collider.size = sparkSprite.bounds.size;
        }

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile == null)
        {
            return;
        }

        projectile.SetDamageSource(DamageSource.Secondary);
        projectile.Setup(dir, Color.white, 1 + rogueliteSecondaryDamage, false, false, false, sourceEnemy);
        projectile.SetShockStatus(1);
        projectile.SetChain(GetSecondaryChainCount());
        projectile.SetHomingTarget(target.transform);
    }

    public void FireShamanOverloadSparks(Enemy sourceEnemy)
    {
        // Overload sparks require hasShamanOverloadSparks. Each of the two sparks picks its target
        // with a separate call.
        if (sourceEnemy == null || !hasShamanOverloadSparks)
        {
            return;
        }

        for (int i = 0; i < 2; i++)
        {
            ThrowSparkAtEnemy(FindRandomOtherEnemy(sourceEnemy), sourceEnemy.transform.position, sourceEnemy);
        }
    }

    public void FireShamanDischargeSparks(Enemy sourceEnemy)
    {
        // Discharge skips the flag check. It does require the source to be active in the
        // hierarchy, because its position is the spark origin.
        if (sourceEnemy == null || !sourceEnemy.gameObject.activeInHierarchy)
        {
            return;
        }

        for (int i = 0; i < 2; i++)
        {
            ThrowSparkAtEnemy(FindRandomOtherEnemy(sourceEnemy), sourceEnemy.transform.position, sourceEnemy);
        }
    }

    private void ApplyStatusToProjectile(Projectile projectile, int status)
    {
        if (projectile == null)
        {
            return;
        }

        // Status 1 also sets a 2 second cripple. At Item_Status level 2 or higher, the poison,
        // burn and cold branches raise that effect's value from 1 to 2.
        if (status == 1)
        {
            projectile.SetStatusEffects(false, false, false, 1, 1, 1, false, 1);
            projectile.SetCrippleStatus(2.0f); // 2s cripple
        }
        else if (status == 2)
        {
            projectile.SetStatusEffects(false, false, true, 1, 1, GetHeldItemLevel(UpgradeId.Item_Status) >= 2 ? 2 : 1, false, 1);
        }
        else if (status == 3)
        {
            projectile.SetStatusEffects(false, true, false, GetHeldItemLevel(UpgradeId.Item_Status) >= 2 ? 2 : 1, 1, 1, false, 1);
        }
        else
        {
            projectile.SetStatusEffects(true, false, false, 1, GetHeldItemLevel(UpgradeId.Item_Status) >= 2 ? 2 : 1, 1, false, 1);
        }
    }

    private void ApplyItemStatusToEnemy(Enemy enemy, int status, bool spellCast)
    {
        // Applies the same status codes as ApplyStatusToProjectile, but directly to an enemy.
        // Damage is credited to Spell when spellCast is true, otherwise to Secondary.
        if (enemy == null || enemy.StatusEffects == null)
        {
            return;
        }

        if (status == 1)
        {
            enemy.StatusEffects.ApplyCripple(2.0f, spellCast ? DamageSource.Spell : DamageSource.Secondary);
        }
        else if (status == 2)
        {
            enemy.StatusEffects.ApplyPoison(GetHeldItemLevel(UpgradeId.Item_Status) >= 2 ? 2 : 1, true, spellCast ? DamageSource.Spell : DamageSource.Secondary);
        }
        else if (status == 3)
        {
            enemy.StatusEffects.ApplyBurn(GetHeldItemLevel(UpgradeId.Item_Status) >= 2 ? 2 : 1, true, spellCast ? DamageSource.Spell : DamageSource.Secondary);
        }
        else
        {
            enemy.StatusEffects.ApplyCold(GetHeldItemLevel(UpgradeId.Item_Status) >= 2 ? 2 : 1, true, spellCast ? DamageSource.Spell : DamageSource.Secondary);
        }
    }

    private void FireItemSecondaryAttack(Enemy sourceEnemy)
    {
        // The source enemy is dereferenced for the origin, so callers must pass a non-null enemy.
        FireRandomAllowedSecondaryAttack(sourceEnemy.transform.position, sourceEnemy);
    }

    /// <summary>
    /// Fires the selected spec's secondary attack at a random other enemy.
    /// </summary>
    private void FireRandomAllowedSecondaryAttack(Vector3 originPos, Enemy sourceEnemy = null)
    {
        Enemy target = FindRandomOtherEnemy(sourceEnemy);
        // With no other enemy available, nothing is fired.
        if (target == null)
        {
            return;
        }

        int random = Random.Range(0, 6);
        // The spec string picks the projectile type, and any unlisted spec falls back to arrows.
        // The Shield case passes only sourceEnemy, not the chosen target or origin.
        switch (selectionData.SelectedSpec)
        {
            case "Axe":
                ThrowHandaxeAtEnemy(target, originPos, sourceEnemy);
                break;
            case "Shield":
                ThrowShieldAtEnemy(sourceEnemy);
                break;
            case "Frost":
                ThrowIcicleAtEnemy(target, originPos, sourceEnemy);
                break;
            case "Fire":
                ThrowFireboltAtEnemy(target, originPos, sourceEnemy);
                break;
            case "Dagger":
                ThrowShurikenAtEnemy(target, originPos, sourceEnemy);
                break;
            case "Shaman":
                ThrowSparkAtEnemy(target, originPos, sourceEnemy);
                break;
            default:
                ThrowArrowAtEnemy(target, originPos, sourceEnemy);
                break;
        }
    }

    /// <summary>
    /// Fires one Lesser attack (a lesser arrow) at a random other enemy.
    /// </summary>
    private void FireRandomLesserAttack(Vector3 originPos, Enemy sourceEnemy = null)
    {
        Enemy target = FindRandomOtherEnemy(sourceEnemy);
        if (target == null)
        {
            return;
        }

        ThrowLesserArrowAtEnemy(target, originPos, sourceEnemy);
    }

    private void QueueLesserAttacks()
    {
        // Does nothing unless the lesser attack is unlocked and its amount is positive, which also
        // keeps the division below from using zero.
        if (!hasLesserAttack || lesserAttackAmount <= 0)
        {
            return;
        }

        // Example: amount 3, streams 2 and base interval 1.5 give a queue of 6 and an interval of
        // 0.5. Calling again restarts the queue and discards any entries left over.
        lesserAttackQueue = lesserAttackAmount * lesserAttackStreams;
        lesserAttackInterval = lesserAttackBaseInterval / lesserAttackAmount;
        lesserAttackTimer = 0f;
    }

    private void FireNextLesserAttack()
    {
        if (lesserAttackQueue <= 0)
        {
            return;
        }

        lesserAttackQueue--;

        // Each call consumes one queue entry and fires one lesser arrow per stream from the
        // player's position, with no source enemy excluded.
        for (int stream = 0; stream < lesserAttackStreams; stream++)
        {
            FireRandomLesserAttack(transform.position);
        }
    }

    private void ThrowLesserArrowAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        if (target == null || projectilePrefab == null)
        {
            return;
        }

        if (sourceEnemy != null && target == sourceEnemy)
        {
            return;
        }

        Vector2 dir = (Vector2)(target.transform.position - originPos).normalized;
        Vector3 spawnPos = originPos + (Vector3)(dir * 0.7f);
        GameObject projectileObj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);
        projectileObj.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
        // The SpriteRenderer and BoxCollider2D are dereferenced without checks, so
        // projectilePrefab must carry both components.
        projectileObj.GetComponent<SpriteRenderer>().sprite = arrow;
        projectileObj.GetComponent<BoxCollider2D>().size = arrow.bounds.size;

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile != null)
        {
            // Damage is base times (1 + lesserEffect). For example, a base of 2 with an effect of
            // 1 gives 4.
            int lesserDamage = autoArrowBaseDamage + (autoArrowBaseDamage * lesserEffect);
            projectile.Setup(dir, Color.white, lesserDamage, false, false, false, sourceEnemy, false, false, false, true);
            // The extra chain applies only when the Item_Auto level is exactly 2.
            projectile.SetChain(lesserAttackChain + ((GetHeldItemLevel(UpgradeId.Item_Auto) == 2) ? 1 : 0));
            projectile.SetHomingTarget(target.transform);
        }
    }

    /// <summary>
    /// Lesser version of the handaxe: a single weak homing axe that cripples its target.
    /// </summary>
    private void ThrowLesserHandaxeAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        if (target == null || projectilePrefab == null)
        {
            return;
        }

        if (sourceEnemy != null && target == sourceEnemy)
        {
            return;
        }

        Vector2 dir = (Vector2)(target.transform.position - originPos).normalized;
        Vector3 spawnPos = originPos + (Vector3)(dir * 0.7f);
        GameObject projectileObj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);
        projectileObj.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
        projectileObj.GetComponent<SpriteRenderer>().sprite = axeattack;
        projectileObj.GetComponent<BoxCollider2D>().size = axeattack.bounds.size;

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile != null)
        {
            int lesserDamage = 1;
            // Deals a flat 1 damage, plus a 2 second cripple. The chain uses lesserAttackChain
            // with no item bonus.
            projectile.Setup(dir, Color.white, lesserDamage, false, true, true, sourceEnemy);
            projectile.SetCrippleStatus(2.0f);
            projectile.SetChain(lesserAttackChain);
            projectile.SetHomingTarget(target.transform);
        }
    }

    /// <summary>
    /// Lesser version of the shuriken: a single homing shuriken whose poison is raised by lesserEffect.
    /// </summary>
    private void ThrowLesserShurikenAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        if (target == null || projectilePrefab == null)
        {
            return;
        }

        if (sourceEnemy != null && target == sourceEnemy)
        {
            return;
        }

        Vector2 dir = (Vector2)(target.transform.position - originPos).normalized;
        Vector3 spawnPos = originPos + (Vector3)(dir * 0.7f);
        GameObject projectileObj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);
        projectileObj.transform.localScale = new Vector3(1f, 1f, 1f);
        // The sprite and box collider are set without null checks, so projectilePrefab must carry
        // both components.
        projectileObj.GetComponent<SpriteRenderer>().sprite = shuriken;
        projectileObj.GetComponent<BoxCollider2D>().size = shuriken.bounds.size;

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile != null)
        {
            int lesserDamage = 1;
            projectile.Setup(dir, Color.white, lesserDamage, false, false, true, sourceEnemy);
            projectile.SetStatusEffects(false, false, true, 1, 1, 1 + lesserEffect, false, 1);
            projectile.SetChain(lesserAttackChain);
            projectile.SetHomingTarget(target.transform);
        }
    }

    /// <summary>
    /// Lesser version of the snowball: a single homing snowball whose cold is raised by lesserEffect.
    /// </summary>
    private void ThrowLesserSnowballAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        // Snowballs use the circle prefab, so only projectileCirclePrefab needs to be present.
        if (target == null || projectileCirclePrefab == null)
        {
            return;
        }

        if (sourceEnemy != null && target == sourceEnemy)
        {
            return;
        }

        Vector2 dir = (Vector2)(target.transform.position - originPos).normalized;
        Vector3 spawnPos = originPos + (Vector3)(dir * 0.7f);
        GameObject projectileObj = Instantiate(projectileCirclePrefab, spawnPos, Quaternion.identity);
        projectileObj.transform.localScale = new Vector3(1.5f, 1.5f, 1f);

        SpriteRenderer renderer = projectileObj.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.sprite = snowball;
        }

        CircleCollider2D collider = projectileObj.GetComponent<CircleCollider2D>();
        if (collider != null)
        {
            // The radius is half the sprite's width at scale 1.
            collider.radius = snowball.bounds.extents.x;
        }

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile != null)
        {
            int lesserDamage = 1;
            projectile.Setup(dir, Color.white, lesserDamage, false, false, true, sourceEnemy);
            projectile.SetStatusEffects(true, false, false, 1, 1 + lesserEffect, 1, false, 1);
            projectile.SetChain(lesserAttackChain);
            projectile.SetHomingTarget(target.transform);
        }
    }

    /// <summary>
    /// Lesser version of the ember: a single homing ember whose burn is raised by lesserEffect.
    /// </summary>
    private void ThrowLesserEmberAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        // Embers also need projectileCirclePrefab. Their collider radius is likewise taken from
        // the sprite's half-width.
        if (target == null || projectileCirclePrefab == null)
        {
            return;
        }

        if (sourceEnemy != null && target == sourceEnemy)
        {
            return;
        }

        Vector2 dir = (Vector2)(target.transform.position - originPos).normalized;
        Vector3 spawnPos = originPos + (Vector3)(dir * 0.7f);
        GameObject projectileObj = Instantiate(projectileCirclePrefab, spawnPos, Quaternion.identity);
        projectileObj.transform.localScale = new Vector3(1f, 1f, 1f);

        SpriteRenderer renderer = projectileObj.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.sprite = ember;
        }

        CircleCollider2D collider = projectileObj.GetComponent<CircleCollider2D>();
        if (collider != null)
        {
            collider.radius = ember.bounds.extents.x;
        }

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile != null)
        {
            int lesserDamage = 1;
            projectile.Setup(dir, Color.white, lesserDamage, false, false, false, sourceEnemy, false, false, true);
            projectile.SetStatusEffects(false, true, false, 1 + lesserEffect, 1, 1, false, 1);
            projectile.SetChain(lesserAttackChain);
            projectile.SetHomingTarget(target.transform);
        }
    }

    private bool HasLegacyRogueliteSecondaryFlags()
    {
        // True if any one of the five legacy flags is set.
        return hasRogueliteSecondaryAxe || hasRogueliteSecondaryShuriken || hasRogueliteSecondaryEmber || hasRogueliteSecondarySnowball || hasRogueliteSecondaryIcicle;
    }

    private void FireRogueliteSecondaryRoll(Enemy sourceEnemy)
    {
        // Same selection as FireRandomAllowedSecondaryAttack, except the origin is always the
        // source enemy's position. Callers must therefore pass a non-null sourceEnemy.
        Enemy target = FindRandomOtherEnemy(sourceEnemy);
        if (target == null)
        {
            return;
        }

        int random = Random.Range(0, 6);
        switch (selectionData.SelectedSpec)
        {
            case "Axe":
                ThrowHandaxeAtEnemy(target, sourceEnemy.transform.position, sourceEnemy);
                break;
            case "Shield":
                ThrowShieldAtEnemy(sourceEnemy);
                break;
            case "Frost":
                ThrowIcicleAtEnemy(target, sourceEnemy.transform.position, sourceEnemy);
                break;
            case "Fire":
                ThrowFireboltAtEnemy(target, sourceEnemy.transform.position, sourceEnemy);
                break;
            case "Dagger":
                ThrowShurikenAtEnemy(target, sourceEnemy.transform.position, sourceEnemy);
                break;
            case "Shaman":
                ThrowSparkAtEnemy(target, sourceEnemy.transform.position, sourceEnemy);
                break;
            default:
                ThrowArrowAtEnemy(target, sourceEnemy.transform.position, sourceEnemy);
                break;
        }
    }

    /// <summary>
    /// Public firebolt with an orange tint, a burn status and Secondary damage. Unlike the other
    /// launchers, it leaves the prefab's collider size unchanged.
    /// </summary>
    public void ThrowFireboltAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        if (target == null || projectilePrefab == null)
        {
            return;
        }

        if (sourceEnemy != null && target == sourceEnemy)
        {
            return;
        }

        Vector2 dir = (Vector2)(target.transform.position - originPos).normalized;
        Vector3 spawnPos = originPos + (Vector3)(dir * 0.7f);
        GameObject projectileObj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);
        projectileObj.transform.localScale = new Vector3(1.5f, 1.5f, 1f);

        SpriteRenderer renderer = projectileObj.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.sprite = firebolt;
        }

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile != null)
        {
            projectile.SetDamageSource(DamageSource.Secondary);
            int fireboltDamage = 1 + rogueliteSecondaryDamage;
            projectile.Setup(dir, new Color(1f, 0.65f, 0.1f), fireboltDamage, false, false, false, sourceEnemy, false, false, true);
            projectile.SetStatusEffects(false, true, false, 1, 1, 1, false, 1);
            projectile.SetChain(GetSecondaryChainCount());
            projectile.SetHomingTarget(target.transform);
        }
    }

    private void ThrowHandaxeAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        Projectile projectile = LaunchSecondaryAtEnemy(target, originPos, sourceEnemy, handaxe, 1.5f, out Vector2 dir);
        if (projectile != null)
        {
            // The handaxe base damage is 2. The other secondaries start at 1.
            projectile.Setup(dir, Color.white, 2 + rogueliteSecondaryDamage, false, false, true, sourceEnemy);
            projectile.SetChain(GetSecondaryChainCount());
        }
    }

    private void ThrowArrowAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        Projectile projectile = LaunchSecondaryAtEnemy(target, originPos, sourceEnemy, arrow, 1.5f, out Vector2 dir);
        if (projectile != null)
        {
            projectile.Setup(dir, Color.white, 1 + rogueliteSecondaryDamage, false, false, false, sourceEnemy, false, false, false, true);
            // Arrows get one more chain than the other secondaries.
            projectile.SetChain(GetSecondaryChainCount() + 1);
        }
    }

    private void ThrowShurikenAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        Projectile projectile = LaunchSecondaryAtEnemy(target, originPos, sourceEnemy, shuriken, 1f, out Vector2 dir);
        if (projectile != null)
        {
            projectile.Setup(dir, Color.white, 1 + rogueliteSecondaryDamage, false, false, true, sourceEnemy);
            projectile.SetStatusEffects(false, false, true, 1, 1, 1, false, 1);
            projectile.SetChain(GetSecondaryChainCount());
        }
    }

    private void ThrowIcicleAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy = null)
    {
        Projectile projectile = LaunchSecondaryAtEnemy(target, originPos, sourceEnemy, icicle, 1.5f, out Vector2 dir);
        if (projectile != null)
        {
            projectile.Setup(dir, Color.white, 1 + rogueliteSecondaryDamage, false, false, false, sourceEnemy);
            projectile.SetStatusEffects(true, false, false, 1, 1, 1, false, 1);
            projectile.SetChain(GetSecondaryChainCount());
        }
    }

    // A spec's secondary, homing from originPos at target with the spec's sprite; the caller sets its damage and effects.
    private Projectile LaunchSecondaryAtEnemy(Enemy target, Vector3 originPos, Enemy sourceEnemy, Sprite sprite, float scale, out Vector2 dir)
    {
        // The out parameter must be set on every path. On an early return, callers receive a null
        // projectile and a zero direction, and they check for null before calling Setup.
        dir = Vector2.zero;
        if (target == null || projectilePrefab == null || (sourceEnemy != null && target == sourceEnemy))
        {
            return null;
        }

        dir = (Vector2)(target.transform.position - originPos).normalized;
        // Spawns 0.7 units along the aim from originPos, the same offset the other launchers use.
        GameObject projectileObj = Instantiate(projectilePrefab, originPos + (Vector3)(dir * 0.7f), Quaternion.identity);
        projectileObj.transform.localScale = new Vector3(scale, scale, 1f);

        SpriteRenderer renderer = projectileObj.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.sprite = sprite;
        }

        BoxCollider2D collider = projectileObj.GetComponent<BoxCollider2D>();
        if (collider != null && sprite != null)
        {
            collider.size = sprite.bounds.size;
        }

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile != null)
        {
            // The damage source and homing are set here, before the caller's Setup call.
            projectile.SetDamageSource(DamageSource.Secondary);
            projectile.SetHomingTarget(target.transform);
        }
        return projectile;
    }

    private Vector2 RotateDirection(Vector2 dir, float degrees)
    {
        // Rotates about the z axis. Positive degrees turn counter-clockwise in Unity's 2D view.
        return Quaternion.Euler(0f, 0f, degrees) * dir;
    }

    /// <summary>
    /// Spawns a player projectile along dir from the player. Unless isArrow is set, the sprite
    /// comes from the spec. The held-item status and the Shaman shock are added only when source is
    /// Attack.
    /// </summary>
    private void PerformCustomRangedAttack(Vector2 dir, int damage, bool piercing, bool cripple, bool isPlayerPrimary, bool isFocus, bool overrideAngle, bool isChain, bool isArrow = false, bool isRageOverflow = false, bool isForkedLightningAttack = false, bool isShamanOverloadChainLightningAttack = false, bool isShamanDischargeAttack = false, bool isStancePrimed = false, bool isBattleShoutPrimed = false, bool isSplitPrimed = false, bool isChainPrimed = false, bool isSplashPrimed = false, bool isExplosiveShot = false, bool isCritPrimed = false, bool isFrenzyRampage = false, DamageSource source = DamageSource.Attack, float projectileLifetime = DefaultProjectileLifetime)
    {
        if (projectilePrefab == null)
        {
            return;
        }

        // A null selectionData gives a null spec. That matches no case, so the shot keeps the
        // arrow sprite and 1.5 scale.
        string spec = selectionData != null ? selectionData.SelectedSpec : null;
        Sprite attackSprite = arrow;
        if (!isArrow)
        {
            switch (spec)
            {
                case "Axe":
                    attackSprite = axeattack;
                    break;
                case "Shield":
                    attackSprite = shieldattack;
                    break;
                case "Dagger":
                    attackSprite = daggerattack;
                    break;
                case "Fire":
                    attackSprite = ember;
                    break;
                case "Frost":
                    attackSprite = icicle;
                    break;
                case "Shaman":
                    attackSprite = spark2 != null ? spark2 : spark;
                    break;
            }
        }

        Vector2 attackDir = dir.normalized;
        Vector3 spawnPos = transform.position + (Vector3)(attackDir * 0.7f);
        GameObject projectileObj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);
        // Non-arrow Shaman shots use the same 0.75 scale as sparks. Everything else uses 1.5.
        projectileObj.transform.localScale = (!isArrow && spec == "Shaman") ? new Vector3(0.75f, 0.75f, 1f) : new Vector3(1.5f, 1.5f, 1f);

        SpriteRenderer renderer = projectileObj.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.sprite = attackSprite;
        }

        BoxCollider2D collider = projectileObj.GetComponent<BoxCollider2D>();
        if (collider != null && attackSprite != null)
        {
            collider.size = attackSprite.bounds.size;
        }

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile == null)
        {
            return;
        }

        projectile.SetDamageSource(source);
        projectile.SetLifetime(projectileLifetime);
        // Passes null as the source enemy, so this projectile has no enemy excluded.
        projectile.Setup(attackDir, Color.white, damage, piercing, cripple, !isArrow && spec == "Axe", null, isPlayerPrimary, isFocus, overrideAngle, isArrow, isChain, false, isRageOverflow, isStancePrimed, isBattleShoutPrimed, isSplitPrimed, isChainPrimed, isSplashPrimed, isExplosiveShot, isCritPrimed, isFrenzyRampage, false, false, 0f, isForkedLightningAttack, isShamanOverloadChainLightningAttack, isShamanDischargeAttack);

        // A heldItemStatus of 0 means no status has been rolled, so no item status is added.
        if (source == DamageSource.Attack && HasItem(UpgradeId.Item_Status) && heldItemStatus > 0)
        {
            ApplyStatusToProjectile(projectile, heldItemStatus);
        }

        if (source == DamageSource.Attack && IsShamanSelected)
        {
            projectile.SetShockStatus(1);
        }
    }

    #region Auto Attack

    /// <summary>
    /// In both modes, lastAttackTime is set before PerformAttack. Attacks come at most once per
    /// frame and at most once per attackCooldown.
    /// </summary>
    private void CheckAttackInput()
    {
        if (isAutoMode)
        {
            // Auto mode: fire when cooldown is up and a target is within keep-firing range.
            Enemy target = GetAutoTarget();
            // Example: with a cooldown of 0.5 and the last attack at 10.0, the next shot needs
            // Time.time of at least 10.5 and a target within RangedAutoAttackRange.
            if (target != null
                && Vector2.Distance(transform.position, target.transform.position) <= RangedAutoAttackRange
                && Time.time >= lastAttackTime + attackCooldown)
            {
                lastAttackTime = Time.time;
                PerformAttack();
            }
            // Returning here means the UI pointer check below applies only to manual mode.
            return;
        }

        // Don't steal clicks that are targeting UI (e.g. mode toggle buttons)
        if (UnityEngine.EventSystems.EventSystem.current != null
            && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            return;

        // Manual mode: press or hold triggers attacks at the current cooldown cadence.
        bool attackHeld = false;
        var mouse = Mouse.current;
        if (mouse != null)
        {
            // wasPressedThisFrame is checked too, so a press released within the same frame still
            // counts.
            if (mouse.leftButton.isPressed || mouse.leftButton.wasPressedThisFrame)
            {
                attackHeld = true;
            }
        }

        var keyboard = Keyboard.current;
        if (keyboard != null)
        {
            if (keyboard.spaceKey.isPressed || keyboard.jKey.isPressed || keyboard.spaceKey.wasPressedThisFrame || keyboard.jKey.wasPressedThisFrame)
            {
                attackHeld = true;
            }
        }

        if (attackHeld && Time.time >= lastAttackTime + attackCooldown)
        {
            lastAttackTime = Time.time;
            PerformAttack();
        }
    }

    #endregion

    /// <summary>
    /// Shortens the running recharge. If charges are below max but no recharge is running, it first
    /// starts one at the effective cooldown. Example: effective cooldown 8, timer 3, amount 5 gives
    /// -2, which grants a charge. If charges are still below max, the timer becomes max(0, 8 - 2) =
    /// 6, so the excess carries over.
    /// </summary>
    public void ReduceSpellCooldown(float amount)
    {
        if (currentSpellCharges >= maxSpellCharges && spellCooldownTimer <= 0f)
        {
            return; // No cooldown active when at max charges
        }

        if (spellCooldownTimer <= 0f)
        {
            // No cooldown active, initialize it first
            spellCooldownTimer = GetEffectiveSpellCooldown();
        }
        
        spellCooldownTimer -= amount;

        if (spellCooldownTimer <= 0f)
        {
            // Grants at most one charge per call, and Min keeps the count at or below
            // maxSpellCharges.
            currentSpellCharges = Mathf.Min(currentSpellCharges + 1, maxSpellCharges);

            if (currentSpellCharges < maxSpellCharges)
            {
                spellCooldownTimer = Mathf.Max(0f, GetEffectiveSpellCooldown() + spellCooldownTimer);
            }
            else
            {
                spellCooldownTimer = 0f;
            }
        }
    }
}
