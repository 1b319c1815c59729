/*
 * Applies chosen upgrades to the player, runs the per-frame timed effects they unlock, and drives
 * player movement within the camera view. ApplyUpgrade records each upgrade and turns it into
 * flags and counters. Update, LateUpdate and FixedUpdate then read those fields every frame to
 * fire immolate pulses, barricades, queued lesser attacks and auto kill-all charges, refresh the
 * resource display, and steer the player by keyboard or by an auto-mode target. Movement results
 * are kept inside the orthographic camera by the clamping helpers, which FixedUpdate applies after
 * Move when clampToScreen is set.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;

public partial class PlayerController : MonoBehaviour
{
  public void ApplyUpgrade(UpgradeOption upgrade)
  {
    // A null upgrade is ignored, so nothing is recorded or applied.
    if (upgrade == null)
      return;
    // Spell duration and spell AoE are the only upgrades with a stack cap. Earlier copies in
    // appliedUpgradesList are counted, and a sixth copy returns before it is added. All other ids
    // may be added any number of times.
    if (upgrade.id == UpgradeId.Roguelite_SpellDuration || upgrade.id == UpgradeId.Roguelite_SpellAoe)
    {
      int count = 0;
      foreach (UpgradeOption applied in appliedUpgradesList)
      {
        if (applied.id == upgrade.id)
          ++count;
      }
      if (count >= 5)
        return;
    }
    // The upgrade is recorded before the switch runs, so an id with no case below is still kept in
    // the list but changes nothing else.
    appliedUpgradesList.Add(upgrade);
    Debug.Log($"Applying Upgrade: {upgrade.title} (ID: {upgrade.id})");
    switch (upgrade.id)
    {
      case UpgradeId.Passive_Axe_OverflowRetain:
        hasAxeOverflowRetain = true;
        break;
      case UpgradeId.Passive_Axe_RageAttackSpeed:
        hasAxeSecondaryHandaxe = true;
        break;
      case UpgradeId.Resource_Axe_CooldownOnCast:
        hasAxeCooldownOnCast = true;
        break;
      case UpgradeId.Resource_Axe_OverflowHandaxes:
        hasAxeOverflowHandaxes = true;
        break;
      case UpgradeId.SpellUp_Axe_Whirlwind_Twister:
        hasAxeTwister = true;
        // Cuts 5 seconds from the current spell cooldown without going below 2, e.g. 12 becomes 7
        // and 6 becomes 2. baseSpellCooldown is not touched. The same step appears in the other
        // spell-up cases below.
        spellCooldown = Mathf.Max(2f, spellCooldown - 5f);
        break;
      case UpgradeId.SpellUp_Axe_Whirlwind_Tornado:
        hasAxeTornado = true;
        break;
      case UpgradeId.SpellUp_Axe_Frenzy_Berserk:
        hasAxeBerserk = true;
        break;
      case UpgradeId.SpellUp_Axe_Frenzy_Rampage:
        hasAxeRampage = true;
        break;
      case UpgradeId.Passive_Shield_Secondary:
        hasShieldSecondary = true;
        break;
      case UpgradeId.Passive_Shield_CrippleDamage:
        hasShieldCrippleDamage = true;
        break;
      case UpgradeId.Resource_Shield_BlockCooldown:
        hasShieldBlockCooldown = true;
        break;
      case UpgradeId.Resource_Shield_BlockRetaliate:
        hasShieldBlockRetaliate = true;
        break;
      case UpgradeId.SpellUp_Shield_Charge_ShieldWall:
        hasShieldWall = true;
        break;
      case UpgradeId.SpellUp_Shield_Charge_ShieldBash:
        hasShieldBash = true;
        spellCooldown = Mathf.Max(2f, spellCooldown - 5f);
        break;
      case UpgradeId.SpellUp_Shield_Stance_RefreshingRoar:
        // This case sets two flags: the last-stand flag and the block-damage-without-blocking
        // flag.
        hasLastStand = true;
        canDealBlockDmgWithoutBlockOncePerEnemyPerSec = true;
        break;
      case UpgradeId.SpellUp_Shield_Stance_BattleShout:
        hasBattleShout = true;
        spellCooldown = Mathf.Max(2f, spellCooldown - 5f);
        break;
      case UpgradeId.Passive_Bow_FocusRetain:
        hasBowFocusRetain = true;
        break;
      case UpgradeId.Passive_Bow_SecondaryArrow:
        hasBowSecondaryArrow = true;
        break;
      case UpgradeId.Resource_Bow_FocusDoubleCripple:
        hasBowFocusDoubleCripple = true;
        break;
      case UpgradeId.Resource_Bow_FocusCooldownAndGain:
        hasBowFocusCooldownAndGain = true;
        break;
      case UpgradeId.SpellUp_Bow_Volley_MultiShot:
        hasBowHeavyShot = true;
        break;
      case UpgradeId.SpellUp_Bow_Volley_SnareShot:
        hasBowSnareShot = true;
        spellCooldown = Mathf.Max(2f, spellCooldown - 5f);
        break;
      case UpgradeId.SpellUp_Bow_Strafe_FlurryShot:
        hasBowFlurryShot = true;
        break;
      case UpgradeId.SpellUp_Bow_Strafe_AutoShot:
        hasBowAutoShot = true;
        spellCooldown = Mathf.Max(2f, spellCooldown - 5f);
        break;
      case UpgradeId.Passive_Dagger_PermanentMaxPoison:
        hasDaggerPermanentMaxPoison = true;
        break;
      case UpgradeId.Passive_Dagger_Shuriken:
        hasDaggerShuriken = true;
        break;
      case UpgradeId.Resource_Dagger_MaxPoisonDmg:
        hasDaggerMaxPoisonAttack = true;
        break;
      case UpgradeId.Resource_Dagger_MaxPoisonCooldown:
        hasDaggerMaxPoisonCooldown = true;
        break;
      case UpgradeId.SpellUp_Dagger_Smokescreen_AcidRain:
        hasDaggerAcidRain = true;
        break;
      case UpgradeId.SpellUp_Dagger_Smokescreen_CausticGas:
        hasDaggerCausticGas = true;
        break;
      case UpgradeId.SpellUp_Dagger_Vanish_Backstab:
        hasDaggerBackstab = true;
        break;
      case UpgradeId.SpellUp_Dagger_Vanish_ShadowStep:
        hasDaggerShadowStep = true;
        spellCooldown = Mathf.Max(2f, spellCooldown - 5f);
        break;
      case UpgradeId.Passive_Fire_CrippleBurn:
        hasFireCrippleBurn = true;
        break;
      case UpgradeId.Passive_Fire_CrippleEmber:
        hasFireCrippleEmber = true;
        break;
      case UpgradeId.Resource_Fire_MaxBurnBurst:
        hasFireMaxBurnBurst = true;
        break;
      case UpgradeId.Resource_Fire_MaxBurnCooldown:
        hasFireMaxBurnCooldown = true;
        break;
      case UpgradeId.SpellUp_Fire_Meteor_Fireball:
        hasFireFireballGround = true;
        break;
      case UpgradeId.SpellUp_Fire_Meteor_Asteroid:
        hasFireAsteroid = true;
        break;
      case UpgradeId.SpellUp_Fire_Hydra_LavaSpawn:
        hasFireLavaSpawn = true;
        spellCooldown = Mathf.Max(2f, spellCooldown - 5f);
        break;
      case UpgradeId.SpellUp_Fire_Hydra_Chimera:
        hasFireChimera = true;
        break;
      case UpgradeId.Passive_Frost_Snowball:
        hasFrostSnowball = true;
        break;
      case UpgradeId.Passive_Frost_ColdSlowFreezeCripple:
        hasFrostColdSlowFreezeCripple = true;
        break;
      case UpgradeId.Resource_Frost_FreezeCooldown:
        hasFrostFreezeCooldown = true;
        break;
      case UpgradeId.Resource_Frost_FreezeIcicle:
        hasFrostFreezeIcicle = true;
        break;
      case UpgradeId.SpellUp_Frost_Hail_Fimbulwinter:
        hasFrostFimbulwinter = true;
        break;
      case UpgradeId.SpellUp_Frost_Hail_Blizzard:
        hasFrostBlizzard = true;
        break;
      case UpgradeId.SpellUp_Frost_Glacier_FrostNova:
        hasFrostGlacierNova = true;
        break;
      case UpgradeId.SpellUp_Frost_Glacier_IceStep:
        hasFrostIceStep = true;
        spellCooldown = Mathf.Max(2f, spellCooldown - 5f);
        break;
      case UpgradeId.Passive_Shaman_SecondarySpark:
        hasShamanSecondarySpark = true;
        break;
      case UpgradeId.Passive_Shaman_ShockSpread:
        hasShamanShockSpread = true;
        break;
      case UpgradeId.Resource_Shaman_OverloadSparks:
        hasShamanOverloadSparks = true;
        break;
      case UpgradeId.Resource_Shaman_ShockDamage:
        hasShamanShockDamage = true;
        break;
      case UpgradeId.SpellUp_Shaman_StormStrike_Overcharge:
        hasShamanOvercharge = true;
        break;
      case UpgradeId.SpellUp_Shaman_StormStrike_Discharge:
        hasShamanDischarge = true;
        // Halves the cooldown instead of subtracting, with the same floor of 2: 10 becomes 5, and
        // 3 becomes 2.
        spellCooldown = Mathf.Max(2f, spellCooldown * 0.5f);
        break;
      case UpgradeId.SpellUp_Shaman_Totem_TauntingTotem:
        hasShamanMaelstromTotem = true;
        break;
      case UpgradeId.SpellUp_Shaman_Totem_PowerTotem:
        hasShamanPowerTotem = true;
        break;
      case UpgradeId.Roguelite_AttackDamage:
        rogueliteBonusDamage += 2;
        // Adds to both the tracked roguelite bonus and the live attackDamage, so the bonus is
        // counted separately from the base value.
        attackDamage += 2;
        break;
      case UpgradeId.Roguelite_AttackSpeed:
        rogueliteAttackSpeedBonus += 0.2f;
        // The attack speed is recomputed right away so the new bonus takes effect without waiting
        // for another stat refresh.
        RecalculateAttackSpeed();
        break;
      case UpgradeId.Roguelite_ResourceOnAttack:
        rogueliteResourceBonus += 1;
        break;
      case UpgradeId.Roguelite_SpellCooldown:
        rogueliteCooldownReduction += 1;
        // Lowers both the base and the current cooldown by 1 with a floor of 1, e.g. 1.5 becomes
        // 1. This floor is lower than the 2-second floor used by the spell-up cases.
        baseSpellCooldown = Mathf.Max(1f, baseSpellCooldown - 1f);
        spellCooldown = Mathf.Max(1f, spellCooldown - 1f);
        break;
      case UpgradeId.Roguelite_SpellDamage:
        rogueliteBonusSpellDamage += 1;
        break;
      case UpgradeId.Roguelite_SpellDuration:
        spellDurationBonus += 1;
        break;
      case UpgradeId.Roguelite_SpellAoe:
        spellAoeBonus += 0.5f;
        break;
      case UpgradeId.Roguelite_ResourceDamage:
        rogueliteResourceDamageBonus += 1;
        break;
      case UpgradeId.Roguelite_Cleave:
        ++rogueliteCleave;
        break;
      case UpgradeId.Roguelite_SecondaryAttack:
        hasRogueliteSecondaryAttack = true;
        GrantRandomSecondaryAttack();
        break;
      case UpgradeId.Roguelite_SecondaryDamage:
        ++rogueliteSecondaryDamage;
        break;
      case UpgradeId.Roguelite_SecondaryChain:
        ++rogueliteSecondaryChain;
        break;
      case UpgradeId.Roguelite_LesserAttack:
        hasLesserAttack = true;
        hasRogueliteAutoAttack = true;
        ++lesserAttackAmount;
        // Clearing the queue makes UpdateLesserAttackQueue refill it on the next frame, so the
        // added attack count is used at once.
        lesserAttackQueue = 0;
        break;
      case UpgradeId.Roguelite_LesserEffect:
        ++lesserEffect;
        break;
      case UpgradeId.Roguelite_LesserAmount:
        ++lesserAttackAmount;
        break;
      case UpgradeId.Roguelite_LesserChain:
        ++lesserAttackChain;
        break;
      case UpgradeId.Roguelite_Immolate:
        hasImmolate = true;
        // Sets frequency to 1 and restarts the timer, overwriting whatever frequency value was
        // there before.
        immolateFrequency = 1f;
        immolateTimer = 0.0f;
        break;
      case UpgradeId.Roguelite_ImmolateDamage:
        ++immolateDamage;
        break;
      case UpgradeId.Roguelite_ImmolateFrequency:
        immolateFrequency += 0.3f;
        break;
      case UpgradeId.Roguelite_ImmolateAoe:
        immolateAoe += 0.5f;
        break;
      case UpgradeId.Roguelite_Barricade:
        hasBarricade = true;
        // The timer starts from zero, so the first barricade appears one full interval after the
        // upgrade.
        barricadeTimer = 0.0f;
        break;
      case UpgradeId.Roguelite_BarricadeDamage:
        ++barricadeDamage;
        break;
      case UpgradeId.Roguelite_BarricadeHp:
        ++barricadeHp;
        break;
      case UpgradeId.Roguelite_BarricadeSpeed:
        ++barricadeSpeedLevel;
        break;
      case UpgradeId.Roguelite_TreeGate:
        hasTreeGate = true;
        // The gate upgrade both enables trees and adds one tree per level, as TreeAmount does.
        ++extraTreesPerLevel;
        break;
      case UpgradeId.Roguelite_TreeAmount:
        ++extraTreesPerLevel;
        break;
      case UpgradeId.Roguelite_TreeDamage:
        treeDamageOnDestroy += 5;
        break;
      case UpgradeId.Roguelite_PetCount:
        // Both pet upgrades spawn one roguelite pet each time they are applied.
        SpawnPetGobbo(true);
        break;
      case UpgradeId.Roguelite_PetAmount:
        SpawnPetGobbo(true);
        break;
      case UpgradeId.Roguelite_PetDamage:
        ++petGobboBonusDamage;
        break;
      case UpgradeId.Roguelite_PetSpeed:
        ++petSpeedLevel;
        break;
      case UpgradeId.Roguelite_KillAllNonBossGobbos:
        ++killAllGobbosCharges;
        break;
      case UpgradeId.Roguelite_CastleDamage:
        ++rogueliteCastleDamage;
        break;
      case UpgradeId.Roguelite_CastleAmount:
        ++rogueliteCastleArrowSpeed;
        break;
      case UpgradeId.Roguelite_CastleStream:
        ++rogueliteCastleStream;
        break;
      case UpgradeId.Roguelite_CastleChain:
        ++rogueliteCastleChain;
        break;
      case UpgradeId.Roguelite_CastleAttack:
        hasRogueliteCastleAttack = true;
        // The castle attack is added only when a GameManager instance exists. Without one, only
        // the flag is set.
        if (GameManager.Instance != null)
        {
          GameManager.Instance.AddCastleSecondaryAttack();
          break;
        }
        break;
      case UpgradeId.Roguelite_CastleCripple:
        hasRogueliteCastleCripple = true;
        break;
      case UpgradeId.Roguelite_CastleCrippleDamage:
        ++rogueliteCastleCrippleDamage;
        break;
      case UpgradeId.Roguelite_CastleCrippleSpeed:
        ++rogueliteCastleCrippleSpeed;
        break;
      case UpgradeId.Roguelite_CastleCrippleDuration:
        ++rogueliteCastleCrippleDuration;
        break;
      case UpgradeId.Roguelite_CastleLaser:
        hasRogueliteCastleLaser = true;
        break;
      case UpgradeId.Roguelite_CastleLaserDamage:
        ++rogueliteCastleLaserDamage;
        break;
      case UpgradeId.Roguelite_CastleLaserSpeed:
        ++rogueliteCastleLaserSpeed;
        break;
      case UpgradeId.Roguelite_CastleLaserChain:
        ++rogueliteCastleLaserChain;
        break;
      case UpgradeId.Roguelite_CastleBomb:
        hasRogueliteCastleBomb = true;
        break;
      case UpgradeId.Roguelite_CastleBombDamage:
        ++rogueliteCastleBombDamage;
        break;
      case UpgradeId.Roguelite_CastleBombSpeed:
        ++rogueliteCastleBombSpeed;
        break;
      case UpgradeId.Roguelite_CastleBombAoe:
        ++rogueliteCastleBombAoe;
        break;
    }
  }

  /// <summary>
  /// Spends one stored charge per call, and does nothing when no charges are left.
  /// </summary>
  public void UseKillAllGobbos()
  {
    if (killAllGobbosCharges <= 0)
      return;
    --killAllGobbosCharges;
    KillAllNonBossGobbos();
  }

  /// <summary>
  /// Each live, non-boss entry in the registry takes 999999 damage with no attacker and no damage
  /// source. Null entries and bosses are skipped.
  /// </summary>
  private void KillAllNonBossGobbos()
  {
    foreach (Enemy activeEnemy in EnemyRegistry.ActiveEnemies)
    {
      if (activeEnemy != null && activeEnemy.GobboType != GobboType.Boss && !activeEnemy.IsDead)
        activeEnemy.TakeDamage(999999, null, DamageSource.None);
    }
    Debug.Log("Kill all non-boss Gobbos triggered!");
  }

  /// <summary>
  /// The counters are incremented before the pet is built, so the index passed to Setup is
  /// zero-based: the first pet gets 0 and the second gets 1.
  /// </summary>
  public void SpawnPetGobbo(bool isRoguelitePet)
  {
    ++petGobboCount;
    if (isRoguelitePet)
      ++roguelitePetGobboCount;
    GameObject petObject;
    if (petGobboPrefab != null)
    {
      petObject = Instantiate(petGobboPrefab, transform.position, Quaternion.identity);
    }
    else
    {
      // Without a prefab, a bare GameObject named after the running count is created, and the
      // PetGobbo component is added below.
      petObject = new GameObject($"PetGobbo_{petGobboCount}");
    }
    PetGobbo petGobbo = petObject.GetComponent<PetGobbo>();
    if (petGobbo == null)
      petGobbo = petObject.AddComponent<PetGobbo>();
    petGobbo.Setup(this, petGobboCount - 1, projectilePrefab);
    activePetGobbos.Add(petGobbo);
  }

  /// <summary>
  /// Input is read first so that the attack and spell checks in the same frame see fresh movement
  /// and facing. Auto kill-all is checked only in auto mode while at least one charge remains.
  /// </summary>
  private void Update()
  {
    GatherInput();
    CheckAttackInput();
    CheckSpellInput();
    UpdateLesserAttackQueue();
    UpdateImmolate();
    UpdateBarricade();
    UpdateActiveBuffs();
    UpdateWobble();
    if (!isAutoMode || killAllGobbosCharges <= 0)
      return;
    CheckAutoKillAll();
  }

  private void UpdateBarricade()
  {
    if (!hasBarricade)
      return;
    // Each speed level shortens the interval by dividing it by 1 + 0.3 × level. Level 0 uses the
    // base interval, and level 2 uses base / 1.6.
    float interval = BarricadeBaseInterval / (float) (1.0 + 0.30000001192092896 * (double) barricadeSpeedLevel);
    barricadeTimer += Time.deltaTime;
    // A loop instead of an if: a long frame can spend several intervals at once, and the leftover
    // time carries into the next frame.
    while (barricadeTimer >= interval)
    {
      barricadeTimer -= interval;
      SpawnBarricade();
    }
  }

  private void SpawnBarricade()
  {
    // Picks a target through the GameManager's castle-range search when one exists, otherwise
    // through FindRandomEnemy. With no target nothing spawns, but the interval has already been
    // used up.
    Enemy foundEnemy = GameManager.Instance != null ? GameManager.Instance.FindRandomEnemyInCastleRange() : FindRandomEnemy();
    if (foundEnemy == null)
      return;
    int barricadeItemLevel = GetHeldItemLevel(UpgradeId.Item_Barricade);
    // Item level 1 makes barricades cripple attackers. Level 2 or more also makes them blast when
    // destroyed.
    bool crippleAttackers = barricadeItemLevel > 0;
    bool blastOnDestroy = crippleAttackers && barricadeItemLevel >= 2;
    // The barricade is placed 1.5 units to the left of the chosen enemy. Its HP and damage are
    // each 1 plus the upgrade count.
    Vector3 position = foundEnemy.transform.position + Vector3.left * 1.5f;
    Barricade.Spawn(position, 1 + barricadeHp, BarricadeDuration, 1 + barricadeDamage, crippleAttackers, blastOnDestroy);
  }

  private void UpdateImmolate()
  {
    // The frequency check also prevents a division by zero in the interval below.
    if (!hasImmolate || immolateFrequency <= 0f)
      return;
    // Higher frequency means a shorter interval: frequency 1 gives immolateBaseSpeed, and 1.3
    // after one frequency upgrade gives about 77% of it.
    float interval = immolateBaseSpeed / immolateFrequency;
    immolateTimer += Time.deltaTime;
    while (immolateTimer >= interval)
    {
      immolateTimer -= interval;
      TriggerImmolate();
    }
  }

  private void TriggerImmolate()
  {
    float radius = baseImmolateRadius + immolateAoe;
    int damageMultiplier = GetHeldItemLevel(UpgradeId.Item_Immolate) >= 2 ? 1 : 1;
    // Damage is 1 plus the damage upgrades, so two ImmolateDamage picks give 3 damage per pulse.
    int damage = (1 + immolateDamage) * damageMultiplier;
    // Every collider in the radius is tested. Only colliders with a live Enemy component are
    // damaged, and each one is crippled for 2 seconds when the immolate item is held.
    Collider2D[] hits = Physics2D.OverlapCircleAll(transform.position, radius);
    bool hitAny = false;
    foreach (Collider2D hit in hits)
    {
      Enemy enemy = hit.GetComponent<Enemy>();
      if (enemy != null && !enemy.IsDead)
      {
        enemy.TakeDamage(damage, null, DamageSource.Immolate);
        hitAny = true;
        if (GetHeldItemLevel(UpgradeId.Item_Immolate) > 0)
          enemy.StatusEffects.ApplyCripple(2f, DamageSource.Immolate);
      }
    }
    // The burn indicator is shown only when at least one enemy was hit.
    if (!hitAny)
      return;
    ShowImmolateBlast(transform.position, radius);
  }

  private void ShowImmolateBlast(Vector3 position, float radius)
  {
    ShowAreaDamageIndicator(position, radius, AreaDamageIndicator.BurnColor);
  }

  private void ShowAreaDamageIndicator(Vector3 position, float radius, Color color)
  {
    AreaDamageIndicator.Show(position, radius, color, circle);
  }

  /// <summary>
  /// Refills the queue when it is empty, then spends this frame's time firing queued attacks one
  /// interval apart. Time left over is kept in lesserAttackTimer for the next frame.
  /// </summary>
  private void UpdateLesserAttackQueue()
  {
    if (!hasLesserAttack || lesserAttackAmount <= 0)
      return;
    if (lesserAttackQueue <= 0)
      QueueLesserAttacks();
    float remaining = Time.deltaTime;
    // Example with interval 0.1, timer 0.05 and a 0.2 s frame: fire after 0.05, then fire after
    // another 0.1, then 0.05 remains, which is less than 0.1, so the timer ends at 0.05. The loop
    // also stops once the queue is empty.
    while (remaining > 0f && lesserAttackQueue > 0)
    {
      float untilNext = Mathf.Max(0.0f, lesserAttackInterval - lesserAttackTimer);
      if (remaining < untilNext)
      {
        lesserAttackTimer += remaining;
        break;
      }
      lesserAttackTimer = 0.0f;
      remaining -= untilNext;
      FireNextLesserAttack();
    }
  }

  /// <summary>
  /// The first live enemy found at or left of x = -16 uses one charge, and the loop breaks so at
  /// most one charge is used per frame.
  /// </summary>
  private void CheckAutoKillAll()
  {
    foreach (Enemy activeEnemy in EnemyRegistry.ActiveEnemies)
    {
      if (activeEnemy != null && !activeEnemy.IsDead && activeEnemy.transform.position.x <= -16f)
      {
        UseKillAllGobbos();
        break;
      }
    }
  }

  private void UpdateWobble()
  {
    if (spriteRenderer == null)
      return;
    // With animations turned off, any leftover tilt is cleared.
    if (!VisualSettings.ShowAnimations)
    {
      spriteRenderer.transform.localRotation = Quaternion.identity;
    }
    else
    {
      bool isMoving = movementInput.sqrMagnitude > 0.01f;
      // In auto mode, the smoothed auto velocity also counts as moving, with a higher threshold
      // than the one used for input.
      if (isAutoMode && autoMoveVelocity.sqrMagnitude > 0.1f)
        isMoving = true;
      if (isMoving)
      {
        // The timer is scaled by wobbleFrequency and fed to a sine, so the tilt swings between
        // -wobbleAngle and +wobbleAngle.
        wobbleTimer += Time.deltaTime * wobbleFrequency;
        float z = Mathf.Sin(wobbleTimer) * wobbleAngle;
        spriteRenderer.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, z);
      }
      else
      {
        // Resetting the timer makes the next wobble start upright instead of at a stale angle.
        wobbleTimer = 0.0f;
        spriteRenderer.transform.localRotation = Quaternion.identity;
      }
    }
  }

  private void LateUpdate()
  {
    bool useNumberOnlyResource = UseNumberOnlyResource;
    // The display is redrawn only when the resource value, its maximum, its name or the
    // number-only setting differs from the last displayed values, which avoids a UI update every
    // frame.
    if (currentResource == lastDisplayedResource && maxResource == lastDisplayedMaxResource && !(resourceName != lastDisplayedResourceName) && useNumberOnlyResource == lastDisplayedNumberOnly)
      return;
    UpdatePlayerResourceDisplay();
  }

  private void FixedUpdate()
  {
    // Clamping runs after Move so that this physics step cannot leave the player outside the
    // allowed area.
    Move();
    if (!clampToScreen)
      return;
    ClampPosition();
  }

  private void GatherInput()
  {
    if (isAutoMode)
    {
      Enemy autoTarget = GetAutoTarget();
      if (autoTarget != null)
      {
        // In auto mode, the desired point is 2.5 units to the left of the target, clamped to the
        // screen. Within 0.05 units of that point the input is zeroed to avoid jitter.
        Vector3 desired = autoTarget.transform.position + Vector3.left * 2.5f;
        Vector3 clampedPlayerPosition = GetClampedPlayerPosition(desired);
        Vector2 toDesired = (Vector2) clampedPlayerPosition - (Vector2) transform.position;
        if (toDesired.sqrMagnitude > 0.0025f)
          movementInput = toDesired.normalized;
        else
          movementInput = Vector2.zero;
        Vector2 toTarget = (Vector2) autoTarget.transform.position - (Vector2) transform.position;
        // Facing points at the target itself, not at the standing point, and it is kept unchanged
        // when the target is within 0.1 units.
        if (toTarget.sqrMagnitude > 0.01f)
          facingDirection = toTarget.normalized;
      }
      else
      {
        // With no target, both the input and the smoothing velocity are cleared, so Move stops the
        // player and wobble ends.
        movementInput = Vector2.zero;
        autoMoveVelocity = Vector3.zero;
      }
    }
    else
    {
      float horizontal = 0.0f;
      float vertical = 0.0f;
      Keyboard keyboard = Keyboard.current;
      if (keyboard != null)
      {
        // Opposite keys cancel out, e.g. W and S held together give a vertical value of 0.
        if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
          ++vertical;
        if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
          --vertical;
        if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
          --horizontal;
        if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
          ++horizontal;
      }
      // Normalising keeps diagonals from being faster: (1, 1) becomes about (0.707, 0.707). When
      // no key is held, facing keeps its last direction.
      movementInput = new Vector2(horizontal, vertical).normalized;
      if (movementInput.sqrMagnitude <= 0.01f)
        return;
      facingDirection = movementInput;
    }
  }

  private void Move()
  {
    // After a teleport, one physics step is spent holding still with all velocity cleared, so no
    // smoothed velocity from before the jump carries over.
    if (autoMovePausedAfterTeleport)
    {
      autoMovePausedAfterTeleport = false;
      autoMoveVelocity = Vector3.zero;
      if (rb != null)
        rb.linearVelocity = Vector2.zero;
    }
    else
    {
      if (isAutoMode)
      {
        Enemy autoTarget = GetAutoTarget();
        if (autoTarget != null)
        {
          // Block users, block payoff holders and immolate users stand 1 unit from the target.
          // Everyone else stands 2.5 units away.
          float offset = resourceName == "Block" || payoffBlock > 0 || hasImmolate ? 1f : 2.5f;
          Vector3 target = autoTarget.transform.position + Vector3.left * offset;
          Vector3 clampedPlayerPosition = GetClampedPlayerPosition(target);
          if (rb != null)
          {
            Vector3 position = transform.position;
            // SmoothDamp eases toward the point over about 0.15 s, capped at moveSpeed. With a
            // Rigidbody2D, the step is turned into a velocity by dividing by fixedDeltaTime, so
            // physics moves the player the same distance while still handling collisions.
            Vector3 smoothed = Vector3.SmoothDamp(position, clampedPlayerPosition, ref autoMoveVelocity, 0.15f, moveSpeed);
            rb.linearVelocity = (Vector2) ((smoothed - position) / Time.fixedDeltaTime);
          }
          else
            transform.position = Vector3.SmoothDamp(transform.position, clampedPlayerPosition, ref autoMoveVelocity, 0.15f, moveSpeed);
          return;
        }
        // In auto mode with no target, execution falls through to manual movement using the zero
        // input set by GatherInput, so the player stops.
        autoMoveVelocity = Vector3.zero;
      }
      if (rb != null)
        rb.linearVelocity = movementInput * moveSpeed;
      else
        transform.position += (Vector3) (movementInput * moveSpeed * Time.fixedDeltaTime);
    }
  }

  /// <summary>
  /// Camera.main is looked up once and cached. With no camera, or a perspective one, the position
  /// is returned unchanged.
  /// </summary>
  public Vector3 GetClampedPlayerPosition(Vector3 pos)
  {
    if (mainCam == null)
      mainCam = Camera.main;
    if (mainCam == null || !mainCam.orthographic)
      return pos;
    float orthographicSize = mainCam.orthographicSize;
    float halfWidth = orthographicSize * mainCam.aspect;
    Vector3 position = mainCam.transform.position;
    // The left bound is also held at or above minAllowedX. Example: orthographic size 5, aspect
    // 16/9, camera at the origin and padding 0.5 give x in [max(-8.39, minAllowedX), 8.39] and y
    // in [-4.5, 4.5].
    float minX = Mathf.Max(position.x - halfWidth + padding, minAllowedX);
    float maxX = position.x + halfWidth - padding;
    float minY = position.y - orthographicSize + padding;
    float maxY = position.y + orthographicSize - padding;
    pos.x = Mathf.Clamp(pos.x, minX, maxX);
    pos.y = Mathf.Clamp(pos.y, minY, maxY);
    // z is forced to 0 so that clamped positions stay on the 2D gameplay plane.
    pos.z = 0.0f;
    return pos;
  }

  /// <summary>
  /// Same bounds as the player clamp but without the minAllowedX limit, so spells may be placed
  /// further left than the player can go.
  /// </summary>
  public Vector3 GetClampedSpellPosition(Vector3 pos)
  {
    if (mainCam == null)
      mainCam = Camera.main;
    if (mainCam == null || !mainCam.orthographic)
      return pos;
    float orthographicSize = mainCam.orthographicSize;
    float halfWidth = orthographicSize * mainCam.aspect;
    Vector3 position = mainCam.transform.position;
    float minX = position.x - halfWidth + padding;
    float maxX = position.x + halfWidth - padding;
    float minY = position.y - orthographicSize + padding;
    float maxY = position.y + orthographicSize - padding;
    pos.x = Mathf.Clamp(pos.x, minX, maxX);
    pos.y = Mathf.Clamp(pos.y, minY, maxY);
    pos.z = 0.0f;
    return pos;
  }

  public Vector3 GetClampedPosition(Vector3 pos)
  {
    return GetClampedPlayerPosition(pos);
  }

  /// <summary>
  /// With a Rigidbody2D, the clamped position is written to the body rather than the transform,
  /// which keeps the change in step with the physics simulation.
  /// </summary>
  private void ClampPosition()
  {
    Vector3 clamped = GetClampedPlayerPosition(transform.position);
    if (rb != null)
    {
      rb.position = (Vector2) clamped;
    }
    else
    {
      transform.position = clamped;
    }
  }
}
