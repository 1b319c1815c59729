/*
 * Runs the player's basic attack from input to impact, and the on-hit effects that follow. Aim
 * comes from one of several sources: a stored spell-copy target, the auto target in auto mode, the
 * mouse, or the last facing direction. PerformAttack builds damage from items, stance, frenzy and
 * resource state. It copies its primed flags into the ranged* fields, fires through
 * PerformCustomRangedAttack, then clears those fields. OnAttackHitEnemy takes the same kinds of
 * flags as parameters, consumes the crit, chain, splash, stance and battle shout primes, and
 * spends or gains resource. attackCounter and the *Primed booleans link the two methods: held
 * items prime on every second or third counted attack, and consuming a prime resets the counter to
 * 1.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Animations;
using UnityEngine.Serialization;

public partial class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Casts only when a spell is equipped and at least one charge remains. Auto mode casts
    /// whenever GetAutoTarget returns an enemy and reads no input at all. Manual mode casts on a
    /// right click, E or K pressed this frame.
    /// </summary>
    private void CheckSpellInput()
    {
        if (activeSpell == ActiveSpellId.None) return;

        if (isAutoMode)
        {
            // Auto-cast: fire when a valid target is present
            if (currentSpellCharges > 0 && GetAutoTarget() != null)
                CastActiveSpell();
            return;
        }

        // Comes after the auto-mode branch, so only manual casting is blocked while the pointer is
        // over a UI element. A click meant for a menu therefore never also fires the spell.
        if (UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            return;

        // A single flag, so pressing the mouse and both keys in the same frame still casts only
        // once.
        bool castPressed = false;

        Mouse mouse = Mouse.current;
        if (mouse != null && mouse.rightButton.wasPressedThisFrame)
            castPressed = true;

        Keyboard keyboard = Keyboard.current;
        if (keyboard != null)
        {
            if (keyboard.eKey.wasPressedThisFrame || keyboard.kKey.wasPressedThisFrame)
                castPressed = true;
        }

        if (castPressed && currentSpellCharges > 0)
            CastActiveSpell();
    }
    /// <summary>
    /// Returns a unit vector and also stores it in facingDirection. When neither the auto target
    /// nor the mouse gives a usable direction, the last stored direction is returned unchanged.
    /// </summary>
    public Vector2 GetAimDirection()
    {
        // Auto-aim: face the nearest enemy
        if (isAutoMode)
        {
            Enemy autoTarget = GetAutoTarget();
            if (autoTarget != null)
            {
                Vector2 toEnemy = (Vector2)autoTarget.transform.position - (Vector2)transform.position;
                // The tiny squared-length threshold avoids normalizing a near-zero vector when the
                // target sits on top of the player; in that case the previous facing is kept.
                if (toEnemy.sqrMagnitude > 0.001f)
                {
                    facingDirection = toEnemy.normalized;
                    return facingDirection;
                }
            }
            return facingDirection;
        }

        Vector2 defaultDir = facingDirection;

        // Aim based on mouse when available
        if (Mouse.current != null && mainCam != null)
        {
            Vector2 mouseScreenPos = Mouse.current.position.ReadValue();
            // The Vector3 difference is cast to Vector2, which drops its z component, so only the
            // x/y offset from the player matters.
            Vector2 mouseDirection = (Vector2)
                (mainCam.ScreenToWorldPoint(new Vector3(mouseScreenPos.x, mouseScreenPos.y, 0f))
                 - transform.position);

            // A squared threshold of 0.05 is a distance of about 0.22 world units. With the cursor
            // inside that radius around the player, the aim keeps its last value instead of
            // swinging wildly.
            if (mouseDirection.sqrMagnitude > 0.05f)
            {
                defaultDir = mouseDirection.normalized;
                facingDirection = defaultDir;
            }
        }

        return defaultDir;
    }

    /// <summary>World position of the aim target (mouse or auto-target enemy).</summary>
    public Vector3 GetMouseWorldPosition()
    {
        // Spell copy: aim at the stored target position.
        if (useSpellCopyTarget)
            return spellCopyTargetPosition;

        // With no auto target, this returns a point 4 units ahead along facingDirection. The same
        // fallback is used below when there is no mouse or camera.
        if (isAutoMode)
        {
            Enemy autoTarget = GetAutoTarget();
            if (autoTarget != null) return autoTarget.transform.position;
            return transform.position + (Vector3)(facingDirection * 4f);
        }

        if (Mouse.current != null && mainCam != null)
        {
            Vector2 mouseScreenPos = Mouse.current.position.ReadValue();
            Vector3 worldPos = mainCam.ScreenToWorldPoint(new Vector3(mouseScreenPos.x, mouseScreenPos.y, 0f));
            // Flattens the point onto the z = 0 plane whatever depth ScreenToWorldPoint returned.
            worldPos.z = 0f;
            return worldPos;
        }
        return transform.position + (Vector3)(facingDirection * 4f);
    }
    
   



    public void PerformAttack()
    {
        // Passes no override, so the attack aims with GetAimDirection and uses the default
        // lifetime and discharge permission.
        PerformAttack(aimDirectionOverride: null);
    }

    /// <summary>
    /// The order of steps matters here. Payoff and the counter come first, then the item primes are
    /// read and crit doubles the damage. Flat bonuses are added after that, resource is handled,
    /// the ranged* flags are filled, the main projectile fires, and only at the end are new primes
    /// set. Callers can pass a fixed direction, a projectile lifetime, or false to suppress the
    /// Shaman discharge prime.
    /// </summary>
    void PerformAttack(Vector2? aimDirectionOverride, float projectileLifetime = DefaultProjectileLifetime, bool allowShamanDischarge = true)
    {
        // Immolate fires at the start of each attack only when the held Immolate item is level 2
        // or higher and hasImmolate is set.
        if (GetHeldItemLevel(UpgradeId.Item_Immolate) >= 2 && hasImmolate)
            TriggerImmolate();

        Vector2 distanceAttackDir = aimDirectionOverride ?? GetAimDirection();

        // Example: attackDamage 3 with PowerDamageBonus 1 and AmpAttackDamageBonus 0 gives 3 + 2 +
        // 0 = 5.
        int damage = attackDamage
            + PowerDamageBonus * 2
            + AmpAttackDamageBonus;
        bool isPayoffFocus = HasItem(UpgradeId.Item_Payoff) && payoffType == 2;

        // A stored payoff attacker also counts as primed, so the attack that spends the payoff
        // does not advance attackCounter either.
        bool hasItemPrimed = splitPrimed || chainPrimed || splashPrimed || critPrimed || piercePrimed || payoffAttacker != null;

        // Payoff: strike back at the stored attacker and stop it for 1 second.
        if (HasItem(UpgradeId.Item_Payoff) && payoffAttacker != null)
        {
            if (!payoffAttacker.IsDead)
            {
                payoffAttacker.TakeDamage(1 + ResourceDamageBonus, source: DamageSource.Resource);
                payoffAttacker.StopForSeconds(1f, source: DamageSource.Resource);
            }
            // The attacker is cleared even if it already died, so the payoff is used up either
            // way.
            payoffAttacker = null;
            UpdatePlayerResourceDisplay();
        }

        // When an item attack is primed, this attack IS the extra attack — don't advance the counter.
        if (!hasItemPrimed)
            attackCounter++;

        // The interval is 2 if any of the five items is level 2 or higher, otherwise 3. After a
        // consumed prime resets the counter to 1, the next normal attack makes it 2. With interval
        // 2 that attack primes again at once; with interval 3 it takes one more attack (counter
        // 3).
        int interval = Mathf.Max(
            GetHeldItemLevel(UpgradeId.Item_Split),
            GetHeldItemLevel(UpgradeId.Item_Chain),
            GetHeldItemLevel(UpgradeId.Item_Splash),
            GetHeldItemLevel(UpgradeId.Item_Crit),
            GetHeldItemLevel(UpgradeId.Item_Pierce)) >= 2 ? 2 : 3;
        // An attack that is already primed can never start a new prime, so primes do not chain off
        // each other.
        bool isExtraAttack = !hasItemPrimed && (attackCounter % interval == 0);

        // Crit: a primed crit attack deals double damage.
        if (critPrimed)
            damage *= 2;

        // Split: fire two projectiles spread ±45° from aim.
        if (splitPrimed && HasItem(UpgradeId.Item_Split))
        {
            // Both side projectiles use the damage as it stands at this point, crit included but
            // no frenzy or stance bonuses. Unlike crit, Split is consumed at fire time rather than
            // on hit.
            PerformCustomRangedAttack(RotateDirection(distanceAttackDir, 45f), damage, false, false, false, false, false, true);
            PerformCustomRangedAttack(RotateDirection(distanceAttackDir, -45f), damage, false, false, false, false, false, true);
            splitPrimed = false;
            attackCounter = 1;
        }

        // Pierce: primed on its interval; consumed when spent.
        bool isPiercePrimedAttack = piercePrimed && HasItem(UpgradeId.Item_Pierce);
        // Pierce is also spent when the projectile is fired, not when it hits. Its effect travels
        // only through isPiercePrimedAttack, which is passed to the main projectile.
        if (isPiercePrimedAttack)
        {
            piercePrimed = false;
            attackCounter = 1;
        }

        if (HasItem(UpgradeId.Item_Status))
            RollItemStatus();

        // The three frenzy bonuses stack. With Berserk, Rampage and SpellDamageBonus 1, damage
        // gains 2 + 2 + 1 = 5.
        if (isFrenzyActive && hasAxeBerserk)
        {
            damage += 1;
            damage += SpellDamageBonus;
        }

        if (isFrenzyActive && hasAxeRampage)
        {
            damage += 1;
            damage += SpellDamageBonus;
        }

        // Frenzy: extra spell damage bonus.
        if (isFrenzyActive && SpellDamageBonus > 0)
            damage += SpellDamageBonus;

        // Block resource outside Defensive Stance: +1+spellBonus damage per attack.
        if (resourceName == "Block" && !isDefensiveStance)
            damage += 1 + SpellDamageBonus;

        // Overflow is decided from the resource before this attack. The resource is actually spent
        // in OnAttackHitEnemy when the overflow projectile hits.
        bool isRageOverflow = resourceName == "Rage" && currentResource >= 7;
        bool isFocus = isPayoffFocus;

        // A focus-type payoff turns this attack into a Full Draw without touching the Focus
        // resource, and the payoff is cleared now.
        if (isPayoffFocus)
        {
            payoffType = 0;
            payoffTimer = 0f;
            UpdatePlayerResourceDisplay();
        }

        // Focus at 6 or more is spent: it resets to 0, or to 2 with retain. Otherwise it gains 1 +
        // rogueliteResourceBonus, capped at maxResource. Example: 5 with bonus 0 becomes 6, so the
        // next attack is a Full Draw.
        if (resourceName == "Focus")
        {
            if (currentResource >= 6)
            {
                isFocus = true;
                currentResource = hasBowFocusRetain ? 2 : 0;
                if (hasBowFocusCooldownAndGain) ReduceSpellCooldown(2f);
            }
            else
            {
                currentResource = Mathf.Min(currentResource + 1 + rogueliteResourceBonus, maxResource);
            }
            UpdatePlayerResourceDisplay();
        }

        // Discharge needs the Shaman spec, a full resource, a projectile prefab and at least one
        // shocked enemy. It is computed after the Focus block, so it uses the updated
        // currentResource.
        bool isShamanDischarge = selectionData != null
            && selectionData.SelectedSpec == "Shaman"
            && currentResource >= maxResource
            && projectilePrefab != null
            && HasShockedEnemies();

        // Stores the damage before the stance and overflow bonuses are added. The splash prime and
        // the Legendary Axe chain read this value later, in OnAttackHitEnemy.
        lastAttackDamage = damage;
        // This is a separate prime from forked lightning, and it is spent at fire time. Calls made
        // with allowShamanDischarge false leave it primed for a later attack.
        bool isShamanDischargeAttack = allowShamanDischarge
            && selectionData != null
            && selectionData.SelectedSpec == "Shaman"
            && hasShamanDischarge
            && shamanDischargeAttackPrimed;
        if (isShamanDischargeAttack)
            shamanDischargeAttackPrimed = false;

        // Cache flags for the callback (single-threaded, no async issues)
        rangedRageOverflowPrimed = isRageOverflow;
        rangedForkedLightningPrimed = isShamanDischarge;
        rangedStancePrimed = stancePrimedAttack;
        rangedBattleShoutPrimed = battleShoutPrimedAttack;
        rangedSplitPrimed        = splitPrimed;
        rangedChainPrimed        = chainPrimed;
        rangedSplashPrimed       = splashPrimed;
        rangedCritPrimed         = critPrimed;
        rangedFrenzyRampagePrimed = isFrenzyActive && hasAxeRampage;

        // Only the offensive stance adds projectile damage: 2 + 2 × SpellDamageBonus. Example:
        // bonus 1 gives 4. The defensive stance's effect is a cripple applied on hit.
        int stanceBonus = rangedStancePrimed && !isDefensiveStance ? 2 + 2 * SpellDamageBonus : 0;
        // Overflow damage is the base value (plus 1 with Overflow Handaxes) multiplied by (1 +
        // LegendaryResourceDamageBonus). Example: base 3 with handaxes and legendary bonus 1 gives
        // 4 + 4 = 8.
        int rageOverflowDamage = rangedRageOverflowPrimed ? ((hasAxeOverflowHandaxes ? rageOverflowBaseDamage + 1 : rageOverflowBaseDamage) + ((hasAxeOverflowHandaxes ? rageOverflowBaseDamage + 1 : rageOverflowBaseDamage) * LegendaryResourceDamageBonus)) : 0;

        // Runs before the projectile is fired. It zeroes the resource, so the Overload gain below
        // is skipped on discharge attacks.
        if (rangedForkedLightningPrimed)
            TriggerForkedLightning();

        bool isShamanChain = rangedForkedLightningPrimed && hasShamanOverloadSparks && selectionData != null && selectionData.SelectedSpec == "Shaman";

        // The main projectile carries the base damage plus the stance and overflow bonuses, along
        // with all of this attack's flags.
        PerformCustomRangedAttack(
            distanceAttackDir,
            damage + stanceBonus + rageOverflowDamage,
            isPiercePrimedAttack,
            rangedRageOverflowPrimed && hasAxeOverflowRetain, true, false, false, false, false,
            rangedRageOverflowPrimed,
            rangedForkedLightningPrimed,
            isShamanChain,
            isShamanDischargeAttack,
            rangedStancePrimed,
            rangedBattleShoutPrimed,
            rangedSplitPrimed,
            rangedChainPrimed,
            rangedSplashPrimed,
            false,
            rangedCritPrimed,
            rangedFrenzyRampagePrimed,
            projectileLifetime: projectileLifetime);

        // Overload: grant a stack directly on a regular attack.
        if (!rangedForkedLightningPrimed
            && selectionData != null
            && selectionData.SelectedSpec == "Shaman"
            && resourceName == "Overload"
            && currentResource < maxResource)
        {
            currentResource = Mathf.Min(currentResource + 1 + rogueliteResourceBonus, maxResource);
            UpdatePlayerResourceDisplay();
        }

        rangedRageOverflowPrimed = false;
        rangedForkedLightningPrimed = false;
        rangedStancePrimed = false;
        rangedBattleShoutPrimed = false;
        rangedSplitPrimed        = false;
        rangedChainPrimed        = false;
        rangedSplashPrimed       = false;
        rangedCritPrimed         = false;
        rangedFrenzyRampagePrimed = false;

        // Full Draw: a second arrow fires after a short delay
        if (isFocus)
        {
            int focusDmg = 2 + 2 * LegendaryResourceDamageBonus;
            bool focusCripple = hasBowFocusRetain;
            StartCoroutine(FireDelayedFocusArrow(distanceAttackDir, focusDmg, focusCripple));

            // Full Draw — Legendary Bow: one arrow each at -30° and +30°
            if (HasItem(UpgradeId.Item_Legendary_Bow))
            {
                // Each side arrow deals half the Full Draw damage, rounded down but at least 1.
                // Examples: 4 gives 2, and 2 gives 1.
                int sideArrowDamage = Mathf.Max(1, focusDmg / 2);
                PerformCustomRangedAttack(RotateDirection(distanceAttackDir, 30f), sideArrowDamage, true, focusCripple, false, true, false, false, true, false, false, false, false, false, false, false, false, false, false, false, false, DamageSource.Resource);
                PerformCustomRangedAttack(RotateDirection(distanceAttackDir, -30f), sideArrowDamage, true, focusCripple, false, true, false, false, true, false, false, false, false, false, false, false, false, false, false, false, false, DamageSource.Resource);
            }
        }

        // Each of the two arrows needs its own non-null random enemy; if no enemy is found, that
        // arrow is skipped.
        if (isFocus && hasBowFocusDoubleCripple)
        {
            Enemy randomEnemy1 = FindRandomEnemy();
            if (randomEnemy1 != null)
                ThrowArrowAtEnemy(randomEnemy1, transform.position);
            Enemy randomEnemy2 = FindRandomEnemy();
            if (randomEnemy2 != null)
                ThrowArrowAtEnemy(randomEnemy2, transform.position);
        }

        // Prime the next item attack if this attack lands on the item interval.
        if (isExtraAttack)
        {
            if (GetHeldItemLevel(UpgradeId.Item_Split)  > 0) splitPrimed  = true;
            if (GetHeldItemLevel(UpgradeId.Item_Chain)  > 0) chainPrimed  = true;
            if (GetHeldItemLevel(UpgradeId.Item_Splash) > 0) splashPrimed = true;
            if (GetHeldItemLevel(UpgradeId.Item_Crit)   > 0) critPrimed   = true;
            if (GetHeldItemLevel(UpgradeId.Item_Pierce) > 0) piercePrimed = true;
        }
    }

    /// <summary>
    /// Reacts to a landed attack. The flags describe that attack; they are not read from the
    /// current primed fields. Prime consumption happens here, followed by on-hit procs, AoE bonuses
    /// and resource gain. Nothing happens when enemy is null.
    /// </summary>
    public void OnAttackHitEnemy(Enemy enemy, bool isRageOverflow = false, int shockStacksBeforeHit = 0, bool isShamanDischargeAttack = false, bool isFocus = false, bool isStancePrimed = false, bool isBattleShoutPrimed = false, bool isSplitPrimed = false, bool isChainPrimed = false, bool isSplashPrimed = false, bool isCritPrimed = false, bool isFrenzyRampage = false)
    {
        if (enemy == null) return;
        if (isShamanDischargeAttack)
            FireShamanDischargeSparks(enemy);
        hitCounter++;
        // Crit is consumed only when a crit-flagged attack actually hits, and the interval count
        // then restarts at 1.
        if (isCritPrimed && HasItem(UpgradeId.Item_Crit))
        {
            critPrimed = false;
            attackCounter = 1;
        }
        // The Shaman legendary AoE applies to every hit except Full Draw hits.
        if (selectionData != null && selectionData.SelectedSpec == "Shaman" && HasItem(UpgradeId.Item_Legendary_Shaman) && !isFocus)
            ApplyShamanLegendaryAttackAoe(enemy);

        // Defensive stance cripples everything within 2.5, including the enemy that was hit.
        // Offensive stance deals 2 + SpellDamageBonus to the others nearby. Battle Shout applies
        // both effects.
        if (isStancePrimed && (isDefensiveStance || isBattleShoutPrimed))
        {
            Collider2D[] hitsCripple = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
            foreach (Collider2D hit in hitsCripple)
            {
                Enemy e = hit.GetComponent<Enemy>();
                if (e != null && !e.IsDead && e.StatusEffects != null)
                    e.StatusEffects.ApplyCripple(2f, DamageSource.Spell);
            }
        }
        if (isStancePrimed && (!isDefensiveStance || isBattleShoutPrimed))
        {
            Collider2D[] hitsAoe = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
            foreach (Collider2D hit in hitsAoe)
            {
                Enemy e = hit.GetComponent<Enemy>();
                if (e != null && e != enemy && !e.IsDead)
                    e.TakeDamage(2 + SpellDamageBonus, source: DamageSource.Spell);
            }
        }
        if (isStancePrimed)
            ShowAreaDamageIndicator(enemy.transform.position, 2.5f, Color.white);

        // Battle Shout extra attack: throw two shields at the hit enemy
        if (isBattleShoutPrimed)
            ThrowShieldAtEnemy(enemy);
        if (isBattleShoutPrimed)
            ThrowShieldAtEnemy(enemy);

            // This spends the Rage overflow on hit, setting the resource to 0 (or 2 with retain).
            // The Legendary Axe chain reuses lastAttackDamage, and RecalculateAttackSpeed runs
            // after each change to Rage here.
            if (isRageOverflow && resourceName == "Rage")
        {
            currentResource = hasAxeOverflowRetain ? 2 : 0;
            if (hasAxeCooldownOnCast) ReduceSpellCooldown(2f);
            // Overflow — Legendary Axe: chain a projectile to the nearest other enemy
            if (HasItem(UpgradeId.Item_Legendary_Axe))
            {
                Enemy backcutTarget = FindNearestOtherEnemy(enemy);
                if (backcutTarget != null) FireChainProjectile(enemy, backcutTarget, 1, lastAttackDamage, true);
            }
            RecalculateAttackSpeed();
            UpdatePlayerResourceDisplay();
        }

        // Clear Stance prime now that the stance-boosted projectile has delivered damage
        if (isStancePrimed)
            stancePrimedAttack = false;

        // Like the stance prime, Battle Shout is cleared only after a flagged attack has landed.
        if (isBattleShoutPrimed)
            battleShoutPrimedAttack = false;

        // Frenzy — Berserk: 1+spellBonus splash damage to enemies within 2.5 of the hit target
        if (isFrenzyActive && hasAxeBerserk)
        {
            // The hit enemy is excluded from this splash and from the other AoEs below, because it
            // already took the projectile's damage.
            Collider2D[] hits = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
            foreach (Collider2D hit in hits)
            {
                Enemy e = hit.GetComponent<Enemy>();
                if (e != null && e != enemy && !e.IsDead)
                    e.TakeDamage(1 + SpellDamageBonus, source: DamageSource.Spell);
            }
            ShowAreaDamageIndicator(enemy.transform.position, 2.5f, Color.white);
        }

        // Frenzy — Rampage: cripple the hit enemy and throw a handaxe at another enemy
        if (isFrenzyRampage)
        {
            if (enemy.StatusEffects != null)
                enemy.StatusEffects.ApplyCripple(2f, DamageSource.Spell);
            Enemy chainTarget = FindRandomOtherEnemy(enemy);
            if (chainTarget != null) ThrowHandaxeAtEnemy(chainTarget, enemy.transform.position, enemy);
        }

        // Axe secondary (non-primed): throw a handaxe at a random enemy after every hit
        if (hasAxeSecondaryHandaxe)
        {
            Enemy randomTarget = FindRandomOtherEnemy(enemy);
            ThrowHandaxeAtEnemy(randomTarget, enemy.transform.position, sourceEnemy: enemy);
        }

        // Bow secondary (non-primed): fire a projectile at a random enemy after every hit
        if (hasBowSecondaryArrow)
        {
            Enemy randomTarget = FindRandomOtherEnemy(enemy);
            ThrowArrowAtEnemy(randomTarget, enemy.transform.position, sourceEnemy: enemy);
        }

        // Dagger secondary: fire a shuriken at a random enemy after every hit
        if (hasDaggerShuriken)
        {
            Enemy randomTarget = FindRandomOtherEnemy(enemy);
            ThrowShurikenAtEnemy(randomTarget, enemy.transform.position, sourceEnemy: enemy);
        }

        // Dagger primed shurikens
        if (daggerShurikenPrimedCount > 0)
        {
            for (int i = 0; i < daggerShurikenPrimedCount; i++)
            {
                Enemy randomTarget = FindRandomOtherEnemy(enemy);
                ThrowShurikenAtEnemy(randomTarget, enemy.transform.position, sourceEnemy: enemy);
            }
            daggerShurikenPrimedCount = 0;
        }


        // Fire secondary: fire a firebolt at a random enemy after every hit
        if (hasFireCrippleEmber)
        {
            Enemy randomTarget = FindRandomOtherEnemy(enemy);
            ThrowFireboltAtEnemy(randomTarget, enemy.transform.position, sourceEnemy: enemy);
        }

        // Shaman secondary: throw a spark at a random enemy after every hit
        if (hasShamanSecondarySpark)
        {
            Enemy randomTarget = FindRandomOtherEnemy(enemy);
            ThrowSparkAtEnemy(randomTarget, enemy.transform.position, sourceEnemy: enemy);
        }

        // Roguelite secondary: fire a secondary roll after every hit.
        if (hasRogueliteSecondaryAttack)
            FireRogueliteSecondaryRoll(enemy);

        // Held item secondary: one extra hit after each attack.
        if (HasItem(UpgradeId.Item_Secondary))
            FireItemSecondaryAttack(enemy);

        // Chain and splash are consumed only on hit. Splash reuses lastAttackDamage, which is set
        // by the most recent PerformAttack call.
        if (isChainPrimed && HasItem(UpgradeId.Item_Chain)) { chainPrimed = false; FireHeldItemChain(enemy); attackCounter = 1; }
        if (isSplashPrimed && HasItem(UpgradeId.Item_Splash)) { splashPrimed = false; FireHeldItemSplash(enemy.transform.position, lastAttackDamage, enemy); attackCounter = 1; }

        // Payoff (rage overflow): damage the hit enemy and all enemies within 2.5
        if (HasItem(UpgradeId.Item_Payoff) && payoffType == 1)
        {
                // Payoff damage is rageOverflowBaseDamage × (1 + LegendaryResourceDamageBonus). It
                // hits the target and everything within 2.5, then the payoff is cleared.
                int payoffDmg = rageOverflowBaseDamage + rageOverflowBaseDamage * LegendaryResourceDamageBonus;
                enemy.TakeDamage(payoffDmg, source: DamageSource.Resource);
            Collider2D[] hits = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
            foreach (Collider2D hit in hits)
            {
                Enemy e = hit.GetComponent<Enemy>();
                if (e != null && e != enemy && !e.IsDead)
                    e.TakeDamage(payoffDmg, source: DamageSource.Resource);
            }
            ShowAreaDamageIndicator(enemy.transform.position, 2.5f, Color.white);
            payoffType = 0;
            payoffTimer = 0f;
            UpdatePlayerResourceDisplay();
        }

        // Roguelite flat AoE
        if (!isFocus && rogueliteCleave > 0)
        {
            foreach (Collider2D hit in Physics2D.OverlapCircleAll(enemy.transform.position, 2f))
            {
                Enemy e = hit.GetComponent<Enemy>();
                if (e != null && e != enemy && !e.IsDead)
                {
                    // Example: rogueliteCleave 2 and attackDamage 10 give 2 + floor(10 × 0.1 × 2)
                    // = 4. The cleave radius is 2, not the 2.5 used elsewhere.
                    int cleaveDmg = rogueliteCleave + Mathf.FloorToInt(attackDamage * 0.1f * rogueliteCleave);
                    e.TakeDamage(cleaveDmg, source: DamageSource.Attack);
                }
            }
            ShowAreaDamageIndicator(enemy.transform.position, 2f, Color.white);
        }

        // Overflow AoE around the hit target
        if (isRageOverflow)
        {
            // Uses the same formula as the overflow bonus in PerformAttack, so the nearby enemies
            // take what the projectile added.
            int overflowDmg = (hasAxeOverflowHandaxes ? rageOverflowBaseDamage + 1 : rageOverflowBaseDamage) + (hasAxeOverflowHandaxes ? rageOverflowBaseDamage + 1 : rageOverflowBaseDamage) * LegendaryResourceDamageBonus;
            Collider2D[] hits = Physics2D.OverlapCircleAll(enemy.transform.position, 2.5f);
            foreach (Collider2D hit in hits)
            {
                Enemy e = hit.GetComponent<Enemy>();
                if (e != null && e != enemy && !e.IsDead)
                    e.TakeDamage(overflowDmg, source: DamageSource.Resource);
            }
            ShowAreaDamageIndicator(enemy.transform.position, 2.5f, Color.white);
        }

        // Legendary status AoE on the hit target
        ApplyLegendaryStatusAoE(enemy);

        // Axe — Handaxe Flurry: throw 2 handaxes after a Rage overflow attack
        if (isRageOverflow && hasAxeOverflowHandaxes)
        {
            Enemy t1 = FindRandomOtherEnemy(enemy);
            if (t1 != null) ThrowHandaxeAtEnemy(t1, enemy.transform.position, sourceEnemy: enemy);
            Enemy t2 = FindRandomOtherEnemy(enemy);
            if (t2 != null) ThrowHandaxeAtEnemy(t2, enemy.transform.position, sourceEnemy: enemy);
        }

        // Rage and Block each gain 1 + rogueliteResourceBonus per hit, capped at maxResource.
        // Overflow hits (which just reset Rage) and Full Draw hits gain nothing.
        if (resourceName == "Rage" && !isRageOverflow && !isFocus && currentResource < maxResource)
        {
            currentResource = Mathf.Min(currentResource + 1 + rogueliteResourceBonus, maxResource);
            RecalculateAttackSpeed();
            UpdatePlayerResourceDisplay();
        }
        else if (resourceName == "Block" && !isFocus && currentResource < maxResource)
        {
            currentResource = Mathf.Min(currentResource + 1 + rogueliteResourceBonus, maxResource);
            UpdatePlayerResourceDisplay();
        }
    }

    /// <summary>
    /// The direction and damage are captured when the coroutine starts, so changing the aim during
    /// the 0.12 s delay does not move this arrow.
    /// </summary>
    IEnumerator FireDelayedFocusArrow(Vector2 dir, int dmg, bool cripple, float delay = 0.12f)
    {
        yield return new WaitForSeconds(delay);
        PerformCustomRangedAttack(dir, dmg, true, cripple, true, true, false, false, true, false, false, false, false, false, false, false, false, false, false, false, false, DamageSource.Resource);
    }
 
    /// <summary>
    /// Zeroes the resource, then records each shocked enemy's stack count in a dictionary before
    /// any damage is dealt. A first pass deals flat damage with lightning visuals. A second pass
    /// starts chain lightning from each enemy, using the recorded stacks. onlyTarget limits the
    /// whole effect to that one enemy.
    /// </summary>
    public void TriggerForkedLightning(Enemy onlyTarget = null)
    {
        currentResource = 0;
        UpdatePlayerResourceDisplay();

        var shockStacksByEnemy = new Dictionary<Enemy, int>();

        if (onlyTarget != null)
        {
            if (onlyTarget.StatusEffects != null && onlyTarget.StatusEffects.ShockStacks > 0)
                shockStacksByEnemy[onlyTarget] = onlyTarget.StatusEffects.ShockStacks;
        }
        else
        {
            foreach (var e in EnemyRegistry.ActiveEnemies)
            {
                if (e != null && !e.IsDead && e.StatusEffects != null && e.StatusEffects.ShockStacks > 0)
                    shockStacksByEnemy[e] = e.StatusEffects.ShockStacks;
            }
        }

        // The flat damage ignores stack count. Example: legendary bonus 2 gives 3 to every shocked
        // enemy.
        int flatDamage = 1 + LegendaryResourceDamageBonus;
        foreach (var kvp in shockStacksByEnemy)
        {
            Enemy target = kvp.Key;
            if (target == null || target.StatusEffects == null) continue;
            // Enemies that became inactive after the snapshot are skipped, and they are checked
            // again in the chain pass.
            if (!target.gameObject.activeInHierarchy) continue;
            Vector3 impactPos = target.transform.position;
            target.TakeDamage(flatDamage, source: DamageSource.Resource);
            if (VisualSettings.ShowAnimations)
                CastleGateProjectile.ShowJaggedLightning(transform.position, impactPos, CharacterSelectionData.ShamanThemeColor, 1f);
            ShowAreaDamageIndicator(impactPos, 0.8f, CharacterSelectionData.ShamanThemeColor);
        }
        // Chain lightning from each shocked enemy.
        foreach (var kvp in shockStacksByEnemy)
        {
            Enemy target = kvp.Key;
            if (target != null && target.gameObject.activeInHierarchy)
                ApplyShamanChainLightning(target, kvp.Value, DamageSource.Resource, true);
        }
    }

    /// <summary>
    /// Gates the discharge in PerformAttack. It also requires the enemy to be active in the
    /// hierarchy.
    /// </summary>
    bool HasShockedEnemies()
    {
        foreach (var e in EnemyRegistry.ActiveEnemies)
        {
            if (e != null && e.gameObject.activeInHierarchy && !e.IsDead && e.StatusEffects != null && e.StatusEffects.ShockStacks > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Chains once to the nearest other enemy. Passing damageOverride -1 makes FireChainProjectile
    /// fall back to attackDamage.
    /// </summary>
    void FireHeldItemChain(Enemy firstTarget)
    {
        if (!HasItem(UpgradeId.Item_Chain) || firstTarget == null) return;
        Enemy secondTarget = FindNearestOtherEnemy(firstTarget);
        if (secondTarget == null) return;
        int chains = 1;
        bool isChainItem = true;
        FireChainProjectile(firstTarget, secondTarget, chains, -1, false, isChainItem);
    }

    void FireHeldItemSplash(Vector3 position, int damage, Enemy exclude)
    {
        // Everything within 2.5 takes damage except the excluded enemy, tagged as Attack damage.
        Collider2D[] hits = Physics2D.OverlapCircleAll(position, 2.5f);
        foreach (Collider2D hit in hits)
        {
            Enemy e = hit.GetComponent<Enemy>();
            if (e != null && e != exclude && !e.IsDead)
                e.TakeDamage(damage, source: DamageSource.Attack);
        }
        ShowAreaDamageIndicator(position, 2.5f, Color.white);
    }

    /// <summary>
    /// Spawns a projectile at the source enemy and picks its sprite by spec; the Shaman sprite also
    /// resizes the collider. It then sets up the damage, chain count and homing onto the target.
    /// Nothing is spawned without a prefab, a source and a target.
    /// </summary>
    void FireChainProjectile(Enemy source, Enemy target, int chainCount = 1, int damageOverride = -1, bool isRageOverflow = false, bool isChainItem = false)
    {
        if (projectilePrefab == null || source == null || target == null) return;
        Vector2 dir = (target.transform.position - source.transform.position).normalized;
        GameObject go = Instantiate(projectilePrefab, source.transform.position, Quaternion.identity);
        SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
        if (selectionData.SelectedSpec == "Axe")        sr.sprite = axeattack;
        else if (selectionData.SelectedSpec == "Shield") sr.sprite = shieldattack;
        else if (selectionData.SelectedSpec == "Dagger") sr.sprite = daggerattack;
        else if (selectionData.SelectedSpec == "Bow")    sr.sprite = arrow;
        else if (selectionData.SelectedSpec == "Fire")   sr.sprite = ember;
        else if (selectionData.SelectedSpec == "Frost")  sr.sprite = icicle;
        else if (selectionData.SelectedSpec == "Shaman")
        {
            Sprite s = (spark2 != null) ? spark2 : spark;
            if (sr != null) sr.sprite = s;
            BoxCollider2D sparkCol = go.GetComponent<BoxCollider2D>();
            if (sparkCol != null && s != null)
                sparkCol.size = s.bounds.size;
        }
        // Shaman sparks spawn at 0.75 scale; every other spec spawns at 1.5.
        go.transform.localScale = (selectionData.SelectedSpec == "Shaman") ? new Vector3(0.75f, 0.75f, 1f) : new Vector3(1.5f, 1.5f, 1f);
        Projectile proj = go.GetComponent<Projectile>();
        if (proj != null)
        {
            // Any override of 0 or more is used as given, so 0 is a valid value; only negative
            // values fall back to attackDamage.
            proj.Setup(dir, Color.white, damageOverride >= 0 ? damageOverride : attackDamage,
                       false, false,
                       selectionData.SelectedSpec == "Axe",
                       source, false,
                       false, false, false, true, false,
                       isRageOverflow, false,
                       false, false, false, false,
                       false, false, false, false,
                       isChainItem, 0f,
                       false, false, false, false);
            proj.SetChain(chainCount);
            proj.SetHomingTarget(target.transform);
        }
    }

    /// <summary>
    /// Linear scan of the active enemies measured from exclude. It skips null, excluded, inactive,
    /// dead and zero-health enemies, and returns null when none remain. exclude must be non-null,
    /// because its position is read.
    /// </summary>
    Enemy FindNearestOtherEnemy(Enemy exclude)
    {
        List<Enemy> enemies = EnemyRegistry.ActiveEnemies;
        Enemy nearest = null;
        float nearestDist = float.MaxValue;
        foreach (Enemy e in enemies)
        {
            if (e == null || e == exclude || !e.gameObject.activeInHierarchy || e.IsDead || e.CurrentHealth <= 0) continue;
            float d = Vector2.Distance(exclude.transform.position, e.transform.position);
            if (d < nearestDist) { nearestDist = d; nearest = e; }
        }
        return nearest;
    }
}
