using System;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;

public partial class PlayerController : MonoBehaviour
{
  public void ApplyUpgrade(UpgradeOption upgrade)
  {
    if (upgrade == null)
      return;
    if (upgrade.id == UpgradeId.Roguelite_SpellDuration || upgrade.id == UpgradeId.Roguelite_SpellAoe)
    {
      int count = 0;
      foreach (UpgradeOption applied in this.appliedUpgradesList)
      {
        if (applied.id == upgrade.id)
          ++count;
      }
      if (count >= 5)
        return;
    }
    this.appliedUpgradesList.Add(upgrade);
    Debug.Log($"Applying Upgrade: {upgrade.title} (ID: {(object) upgrade.id})");
    switch (upgrade.id)
    {
      case UpgradeId.Passive_Axe_OverflowRetain:
        this.hasAxeOverflowRetain = true;
        break;
      case UpgradeId.Passive_Axe_RageAttackSpeed:
        this.hasAxeSecondaryHandaxe = true;
        break;
      case UpgradeId.Resource_Axe_CooldownOnCast:
        this.hasAxeCooldownOnCast = true;
        break;
      case UpgradeId.Resource_Axe_OverflowHandaxes:
        this.hasAxeOverflowHandaxes = true;
        break;
      case UpgradeId.SpellUp_Axe_Whirlwind_Twister:
        this.hasAxeTwister = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown - 5f);
        break;
      case UpgradeId.SpellUp_Axe_Whirlwind_Tornado:
        this.hasAxeTornado = true;
        break;
      case UpgradeId.SpellUp_Axe_Frenzy_Berserk:
        this.hasAxeBerserk = true;
        break;
      case UpgradeId.SpellUp_Axe_Frenzy_Rampage:
        this.hasAxeRampage = true;
        break;
      case UpgradeId.Passive_Shield_Secondary:
        this.hasShieldSecondary = true;
        break;
      case UpgradeId.Passive_Shield_CrippleDamage:
        this.hasShieldCrippleDamage = true;
        break;
      case UpgradeId.Resource_Shield_BlockCooldown:
        this.hasShieldBlockCooldown = true;
        break;
      case UpgradeId.Resource_Shield_BlockRetaliate:
        this.hasShieldBlockRetaliate = true;
        break;
      case UpgradeId.SpellUp_Shield_Charge_ShieldWall:
        this.hasShieldWall = true;
        break;
      case UpgradeId.SpellUp_Shield_Charge_ShieldBash:
        this.hasShieldBash = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown - 5f);
        break;
      case UpgradeId.SpellUp_Shield_Stance_RefreshingRoar:
        this.hasLastStand = true;
        this.canDealBlockDmgWithoutBlockOncePerEnemyPerSec = true;
        break;
      case UpgradeId.SpellUp_Shield_Stance_BattleShout:
        this.hasBattleShout = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown - 5f);
        break;
      case UpgradeId.Passive_Bow_FocusRetain:
        this.hasBowFocusRetain = true;
        break;
      case UpgradeId.Passive_Bow_SecondaryArrow:
        this.hasBowSecondaryArrow = true;
        break;
      case UpgradeId.Resource_Bow_FocusDoubleCripple:
        this.hasBowFocusDoubleCripple = true;
        break;
      case UpgradeId.Resource_Bow_FocusCooldownAndGain:
        this.hasBowFocusCooldownAndGain = true;
        break;
      case UpgradeId.SpellUp_Bow_Volley_MultiShot:
        this.hasBowHeavyShot = true;
        break;
      case UpgradeId.SpellUp_Bow_Volley_SnareShot:
        this.hasBowSnareShot = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown - 5f);
        break;
      case UpgradeId.SpellUp_Bow_Strafe_FlurryShot:
        this.hasBowFlurryShot = true;
        break;
      case UpgradeId.SpellUp_Bow_Strafe_AutoShot:
        this.hasBowAutoShot = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown - 5f);
        break;
      case UpgradeId.Passive_Dagger_PermanentMaxPoison:
        this.hasDaggerPermanentMaxPoison = true;
        break;
      case UpgradeId.Passive_Dagger_Shuriken:
        this.hasDaggerShuriken = true;
        break;
      case UpgradeId.Resource_Dagger_MaxPoisonDmg:
        this.hasDaggerMaxPoisonAttack = true;
        break;
      case UpgradeId.Resource_Dagger_MaxPoisonCooldown:
        this.hasDaggerMaxPoisonCooldown = true;
        break;
      case UpgradeId.SpellUp_Dagger_Smokescreen_AcidRain:
        this.hasDaggerAcidRain = true;
        break;
      case UpgradeId.SpellUp_Dagger_Smokescreen_CausticGas:
        this.hasDaggerCausticGas = true;
        break;
      case UpgradeId.SpellUp_Dagger_Vanish_Backstab:
        this.hasDaggerBackstab = true;
        break;
      case UpgradeId.SpellUp_Dagger_Vanish_ShadowStep:
        this.hasDaggerShadowStep = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown - 5f);
        break;
      case UpgradeId.Passive_Fire_CrippleBurn:
        this.hasFireCrippleBurn = true;
        break;
      case UpgradeId.Passive_Fire_CrippleEmber:
        this.hasFireCrippleEmber = true;
        break;
      case UpgradeId.Resource_Fire_MaxBurnBurst:
        this.hasFireMaxBurnBurst = true;
        break;
      case UpgradeId.Resource_Fire_MaxBurnCooldown:
        this.hasFireMaxBurnCooldown = true;
        break;
      case UpgradeId.SpellUp_Fire_Meteor_Fireball:
        this.hasFireFireballGround = true;
        break;
      case UpgradeId.SpellUp_Fire_Meteor_Asteroid:
        this.hasFireAsteroid = true;
        break;
      case UpgradeId.SpellUp_Fire_Hydra_LavaSpawn:
        this.hasFireLavaSpawn = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown - 5f);
        break;
      case UpgradeId.SpellUp_Fire_Hydra_Chimera:
        this.hasFireChimera = true;
        break;
      case UpgradeId.Passive_Frost_Snowball:
        this.hasFrostSnowball = true;
        break;
      case UpgradeId.Passive_Frost_ColdSlowFreezeCripple:
        this.hasFrostColdSlowFreezeCripple = true;
        break;
      case UpgradeId.Resource_Frost_FreezeCooldown:
        this.hasFrostFreezeCooldown = true;
        break;
      case UpgradeId.Resource_Frost_FreezeIcicle:
        this.hasFrostFreezeIcicle = true;
        break;
      case UpgradeId.SpellUp_Frost_Hail_Fimbulwinter:
        this.hasFrostFimbulwinter = true;
        break;
      case UpgradeId.SpellUp_Frost_Hail_Blizzard:
        this.hasFrostBlizzard = true;
        break;
      case UpgradeId.SpellUp_Frost_Glacier_FrostNova:
        this.hasFrostGlacierNova = true;
        break;
      case UpgradeId.SpellUp_Frost_Glacier_IceStep:
        this.hasFrostIceStep = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown - 5f);
        break;
      case UpgradeId.Passive_Shaman_SecondarySpark:
        this.hasShamanSecondarySpark = true;
        break;
      case UpgradeId.Passive_Shaman_ShockSpread:
        this.hasShamanShockSpread = true;
        break;
      case UpgradeId.Resource_Shaman_OverloadSparks:
        this.hasShamanOverloadSparks = true;
        break;
      case UpgradeId.Resource_Shaman_ShockDamage:
        this.hasShamanShockDamage = true;
        break;
      case UpgradeId.SpellUp_Shaman_StormStrike_Overcharge:
        this.hasShamanOvercharge = true;
        break;
      case UpgradeId.SpellUp_Shaman_StormStrike_Discharge:
        this.hasShamanDischarge = true;
        this.spellCooldown = Mathf.Max(2f, this.spellCooldown * 0.5f);
        break;
      case UpgradeId.SpellUp_Shaman_Totem_TauntingTotem:
        this.hasShamanMaelstromTotem = true;
        break;
      case UpgradeId.SpellUp_Shaman_Totem_PowerTotem:
        this.hasShamanPowerTotem = true;
        break;
      case UpgradeId.Roguelite_AttackDamage:
        this.rogueliteBonusDamage += 2;
        this.attackDamage += 2;
        break;
      case UpgradeId.Roguelite_AttackSpeed:
        this.rogueliteAttackSpeedBonus += 0.2f;
        this.RecalculateAttackSpeed();
        break;
      case UpgradeId.Roguelite_ResourceOnAttack:
        this.rogueliteResourceBonus += 1;
        break;
      case UpgradeId.Roguelite_SpellCooldown:
        this.rogueliteCooldownReduction += 1;
        this.baseSpellCooldown = Mathf.Max(1f, this.baseSpellCooldown - 1f);
        this.spellCooldown = Mathf.Max(1f, this.spellCooldown - 1f);
        break;
      case UpgradeId.Roguelite_SpellDamage:
        this.rogueliteBonusSpellDamage += 1;
        break;
      case UpgradeId.Roguelite_SpellDuration:
        this.spellDurationBonus += 1;
        break;
      case UpgradeId.Roguelite_SpellAoe:
        this.spellAoeBonus += 0.5f;
        break;
      case UpgradeId.Roguelite_ResourceDamage:
        this.rogueliteResourceDamageBonus += 1;
        break;
      case UpgradeId.Roguelite_Cleave:
        ++this.rogueliteCleave;
        break;
      case UpgradeId.Roguelite_SecondaryAttack:
        this.hasRogueliteSecondaryAttack = true;
        this.GrantRandomSecondaryAttack();
        break;
      case UpgradeId.Roguelite_SecondaryDamage:
        ++this.rogueliteSecondaryDamage;
        break;
      case UpgradeId.Roguelite_SecondaryChain:
        ++this.rogueliteSecondaryChain;
        break;
      case UpgradeId.Roguelite_LesserAttack:
        this.hasLesserAttack = true;
        this.hasRogueliteAutoAttack = true;
        ++this.lesserAttackAmount;
        this.lesserAttackQueue = 0;
        break;
      case UpgradeId.Roguelite_LesserEffect:
        ++this.lesserEffect;
        break;
      case UpgradeId.Roguelite_LesserAmount:
        ++this.lesserAttackAmount;
        break;
      case UpgradeId.Roguelite_LesserChain:
        ++this.lesserAttackChain;
        break;
      case UpgradeId.Roguelite_Immolate:
        this.hasImmolate = true;
        this.immolateFrequency = 1f;
        this.immolateTimer = 0.0f;
        break;
      case UpgradeId.Roguelite_ImmolateDamage:
        ++this.immolateDamage;
        break;
      case UpgradeId.Roguelite_ImmolateFrequency:
        this.immolateFrequency += 0.3f;
        break;
      case UpgradeId.Roguelite_ImmolateAoe:
        this.immolateAoe += 0.5f;
        break;
      case UpgradeId.Roguelite_Barricade:
        this.hasBarricade = true;
        this.barricadeTimer = 0.0f;
        break;
      case UpgradeId.Roguelite_BarricadeDamage:
        ++this.barricadeDamage;
        break;
      case UpgradeId.Roguelite_BarricadeHp:
        ++this.barricadeHp;
        break;
      case UpgradeId.Roguelite_BarricadeSpeed:
        ++this.barricadeSpeedLevel;
        break;
      case UpgradeId.Roguelite_TreeGate:
        this.hasTreeGate = true;
        ++this.extraTreesPerLevel;
        break;
      case UpgradeId.Roguelite_TreeAmount:
        ++this.extraTreesPerLevel;
        break;
      case UpgradeId.Roguelite_TreeDamage:
        this.treeDamageOnDestroy += 5;
        break;
      case UpgradeId.Roguelite_PetCount:
        this.SpawnPetGobbo(true);
        break;
      case UpgradeId.Roguelite_PetAmount:
        this.SpawnPetGobbo(true);
        break;
      case UpgradeId.Roguelite_PetDamage:
        ++this.petGobboBonusDamage;
        break;
      case UpgradeId.Roguelite_PetSpeed:
        ++this.petSpeedLevel;
        break;
      case UpgradeId.Roguelite_KillAllNonBossGobbos:
        ++this.killAllGobbosCharges;
        break;
      case UpgradeId.Roguelite_CastleDamage:
        ++this.rogueliteCastleDamage;
        break;
      case UpgradeId.Roguelite_CastleAmount:
        ++this.rogueliteCastleArrowSpeed;
        break;
      case UpgradeId.Roguelite_CastleStream:
        ++this.rogueliteCastleStream;
        break;
      case UpgradeId.Roguelite_CastleChain:
        ++this.rogueliteCastleChain;
        break;
      case UpgradeId.Roguelite_CastleAttack:
        this.hasRogueliteCastleAttack = true;
        if ((UnityEngine.Object) GameManager.Instance != (UnityEngine.Object) null)
        {
          GameManager.Instance.AddCastleSecondaryAttack();
          break;
        }
        break;
      case UpgradeId.Roguelite_CastleCripple:
        this.hasRogueliteCastleCripple = true;
        break;
      case UpgradeId.Roguelite_CastleCrippleDamage:
        ++this.rogueliteCastleCrippleDamage;
        break;
      case UpgradeId.Roguelite_CastleCrippleSpeed:
        ++this.rogueliteCastleCrippleSpeed;
        break;
      case UpgradeId.Roguelite_CastleCrippleDuration:
        ++this.rogueliteCastleCrippleDuration;
        break;
      case UpgradeId.Roguelite_CastleLaser:
        this.hasRogueliteCastleLaser = true;
        break;
      case UpgradeId.Roguelite_CastleLaserDamage:
        ++this.rogueliteCastleLaserDamage;
        break;
      case UpgradeId.Roguelite_CastleLaserSpeed:
        ++this.rogueliteCastleLaserSpeed;
        break;
      case UpgradeId.Roguelite_CastleLaserChain:
        ++this.rogueliteCastleLaserChain;
        break;
      case UpgradeId.Roguelite_CastleBomb:
        this.hasRogueliteCastleBomb = true;
        break;
      case UpgradeId.Roguelite_CastleBombDamage:
        ++this.rogueliteCastleBombDamage;
        break;
      case UpgradeId.Roguelite_CastleBombSpeed:
        ++this.rogueliteCastleBombSpeed;
        break;
      case UpgradeId.Roguelite_CastleBombAoe:
        ++this.rogueliteCastleBombAoe;
        break;
    }
  }

  public void UseKillAllGobbos()
  {
    if (this.killAllGobbosCharges <= 0)
      return;
    --this.killAllGobbosCharges;
    this.KillAllNonBossGobbos();
  }

  private void KillAllNonBossGobbos()
  {
    foreach (Enemy activeEnemy in EnemyRegistry.ActiveEnemies)
    {
      if ((UnityEngine.Object) activeEnemy != (UnityEngine.Object) null && activeEnemy.GobboType != GobboType.Boss && !activeEnemy.IsDead)
        activeEnemy.TakeDamage(999999, new Vector3?(), DamageSource.None);
    }
    Debug.Log((object) "Kill all non-boss Gobbos triggered!");
  }

  public void SpawnPetGobbo(bool isRoguelitePet)
  {
    ++this.petGobboCount;
    if (isRoguelitePet)
      ++this.roguelitePetGobboCount;
    GameObject gObj;
    if ((UnityEngine.Object) this.petGobboPrefab != (UnityEngine.Object) null)
    {
      gObj = UnityEngine.Object.Instantiate<GameObject>(this.petGobboPrefab, this.transform.position, Quaternion.identity);
    }
    else
    {
      gObj = new GameObject($"PetGobbo_{(object) this.petGobboCount}");
    }
    PetGobbo petGobbo = gObj.GetComponent<PetGobbo>();
    if ((UnityEngine.Object) petGobbo == (UnityEngine.Object) null)
      petGobbo = gObj.AddComponent<PetGobbo>();
    petGobbo.Setup(this, this.petGobboCount - 1, this.projectilePrefab);
    this.activePetGobbos.Add(petGobbo);
  }

  private void Update()
  {
    this.GatherInput();
    this.CheckAttackInput();
    this.CheckSpellInput();
    this.UpdateLesserAttackQueue();
    this.UpdateImmolate();
    this.UpdateBarricade();
    this.UpdateActiveBuffs();
    this.UpdateWobble();
    if (!this.isAutoMode || this.killAllGobbosCharges <= 0)
      return;
    this.CheckAutoKillAll();
  }

  private void UpdateBarricade()
  {
    if (!this.hasBarricade)
      return;
    float interval = 1f / (float) (1.0 + 0.30000001192092896 * (double) this.barricadeSpeedLevel);
    this.barricadeTimer += Time.deltaTime;
    while ((double) this.barricadeTimer >= (double) interval)
    {
      this.barricadeTimer -= interval;
      this.SpawnBarricade();
    }
  }

  private void SpawnBarricade()
  {
    Enemy foundEnemy = (UnityEngine.Object) GameManager.Instance != (UnityEngine.Object) null ? GameManager.Instance.FindRandomEnemyInCastleRange() : this.FindRandomEnemy();
    if ((UnityEngine.Object) foundEnemy == (UnityEngine.Object) null)
      return;
    int heldItemLevel = this.GetHeldItemLevel(UpgradeId.Item_Barricade);
    bool stopOnEnemies = heldItemLevel > 0;
    bool fastConstruction = stopOnEnemies && heldItemLevel >= 2;
    Vector3 position = foundEnemy.transform.position + Vector3.left * 1.5f;
    Barricade.Spawn(position, 1 + this.barricadeHp, 5f, 1 + this.barricadeDamage, stopOnEnemies, fastConstruction);
  }

  private void UpdateImmolate()
  {
    if (!this.hasImmolate || (double) this.immolateFrequency <= 0.0)
      return;
    float interval = this.immolateBaseSpeed / this.immolateFrequency;
    this.immolateTimer += Time.deltaTime;
    while ((double) this.immolateTimer >= (double) interval)
    {
      this.immolateTimer -= interval;
      this.TriggerImmolate();
    }
  }

  private void TriggerImmolate()
  {
    float radius = this.baseImmolateRadius + this.immolateAoe;
    int damageMultiplier = this.GetHeldItemLevel(UpgradeId.Item_Immolate) >= 2 ? 1 : 1;
    int damage = (1 + this.immolateDamage) * damageMultiplier;
    Collider2D[] hits = Physics2D.OverlapCircleAll((Vector2) this.transform.position, radius);
    bool hitAny = false;
    foreach (Collider2D hit in hits)
    {
      Enemy component = hit.GetComponent<Enemy>();
      if ((UnityEngine.Object) component != (UnityEngine.Object) null && !component.IsDead)
      {
        component.TakeDamage(damage, new Vector3?(), DamageSource.Immolate);
        hitAny = true;
        if (this.GetHeldItemLevel(UpgradeId.Item_Immolate) > 0)
          component.StatusEffects.ApplyCripple(2f, DamageSource.Immolate);
      }
    }
    if (!hitAny)
      return;
    this.ShowImmolateBlast(this.transform.position, radius);
  }

  private void ShowImmolateBlast(Vector3 position, float radius)
  {
    this.ShowAreaDamageIndicator(position, radius, AreaDamageIndicator.BurnColor);
  }

  private void ShowAreaDamageIndicator(Vector3 position, float radius, Color color)
  {
    AreaDamageIndicator.Show(position, radius, color, this.circle);
  }

  private void UpdateLesserAttackQueue()
  {
    if (!this.hasLesserAttack || this.lesserAttackAmount <= 0)
      return;
    if (this.lesserAttackQueue <= 0)
      this.QueueLesserAttacks();
    float remaining = Time.deltaTime;
    while ((double) remaining > 0.0 && this.lesserAttackQueue > 0)
    {
      float untilNext = Mathf.Max(0.0f, this.lesserAttackInterval - this.lesserAttackTimer);
      if ((double) remaining < (double) untilNext)
      {
        this.lesserAttackTimer += remaining;
        break;
      }
      this.lesserAttackTimer = 0.0f;
      remaining -= untilNext;
      this.FireNextLesserAttack();
    }
  }

  private void CheckAutoKillAll()
  {
    foreach (Enemy activeEnemy in EnemyRegistry.ActiveEnemies)
    {
      if ((UnityEngine.Object) activeEnemy != (UnityEngine.Object) null && !activeEnemy.IsDead && (double) activeEnemy.transform.position.x <= -16.0)
      {
        this.UseKillAllGobbos();
        break;
      }
    }
  }

  private void UpdateWobble()
  {
    if ((UnityEngine.Object) this.spriteRenderer == (UnityEngine.Object) null)
      return;
    if (!VisualSettings.ShowAnimations)
    {
      this.spriteRenderer.transform.localRotation = Quaternion.identity;
    }
    else
    {
      bool isMoving = (double) this.movementInput.sqrMagnitude > 0.009999999776482582;
      if (this.isAutoMode && (double) this.autoMoveVelocity.sqrMagnitude > 0.10000000149011612)
        isMoving = true;
      if (isMoving)
      {
        this.wobbleTimer += Time.deltaTime * this.wobbleFrequency;
        float z = Mathf.Sin(this.wobbleTimer) * this.wobbleAngle;
        this.spriteRenderer.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, z);
      }
      else
      {
        this.wobbleTimer = 0.0f;
        this.spriteRenderer.transform.localRotation = Quaternion.identity;
      }
    }
  }

  private void LateUpdate()
  {
    bool useNumberOnlyResource = PlayerController.UseNumberOnlyResource;
    if (this.currentResource == this.lastDisplayedResource && this.maxResource == this.lastDisplayedMaxResource && !(this.resourceName != this.lastDisplayedResourceName) && useNumberOnlyResource == this.lastDisplayedNumberOnly)
      return;
    this.UpdatePlayerResourceDisplay();
  }

  private void FixedUpdate()
  {
    this.Move();
    if (!this.clampToScreen)
      return;
    this.ClampPosition();
  }

  private void GatherInput()
  {
    if (this.isAutoMode)
    {
      Enemy autoTarget = this.GetAutoTarget();
      if ((UnityEngine.Object) autoTarget != (UnityEngine.Object) null)
      {
        Vector3 desired = autoTarget.transform.position + Vector3.left * 2.5f;
        Vector3 clampedPlayerPosition = this.GetClampedPlayerPosition(desired);
        Vector2 toDesired = (Vector2) clampedPlayerPosition - (Vector2) this.transform.position;
        if ((double) toDesired.sqrMagnitude > 0.0024999999441206455)
          this.movementInput = toDesired.normalized;
        else
          this.movementInput = Vector2.zero;
        Vector2 toTarget = (Vector2) autoTarget.transform.position - (Vector2) this.transform.position;
        if ((double) toTarget.sqrMagnitude > 0.009999999776482582)
          this.facingDirection = toTarget.normalized;
      }
      else
      {
        this.movementInput = Vector2.zero;
        this.autoMoveVelocity = Vector3.zero;
      }
    }
    else
    {
      float horizontal = 0.0f;
      float vertical = 0.0f;
      Keyboard current = Keyboard.current;
      if (current != null)
      {
        if (current.wKey.isPressed || current.upArrowKey.isPressed)
          ++vertical;
        if (current.sKey.isPressed || current.downArrowKey.isPressed)
          --vertical;
        if (current.aKey.isPressed || current.leftArrowKey.isPressed)
          --horizontal;
        if (current.dKey.isPressed || current.rightArrowKey.isPressed)
          ++horizontal;
      }
      this.movementInput = new Vector2(horizontal, vertical).normalized;
      if ((double) this.movementInput.sqrMagnitude <= 0.009999999776482582)
        return;
      this.facingDirection = this.movementInput;
    }
  }

  private void Move()
  {
    if (this.autoMovePausedAfterTeleport)
    {
      this.autoMovePausedAfterTeleport = false;
      this.autoMoveVelocity = Vector3.zero;
      if ((UnityEngine.Object) this.rb != (UnityEngine.Object) null)
        this.rb.linearVelocity = Vector2.zero;
    }
    else
    {
      if (this.isAutoMode)
      {
        Enemy autoTarget = this.GetAutoTarget();
        if ((UnityEngine.Object) autoTarget != (UnityEngine.Object) null)
        {
          float offset = this.resourceName == "Block" || this.payoffBlock > 0 || this.hasImmolate ? 1f : 2.5f;
          Vector3 target = autoTarget.transform.position + Vector3.left * offset;
          Vector3 clampedPlayerPosition = this.GetClampedPlayerPosition(target);
          if ((UnityEngine.Object) this.rb != (UnityEngine.Object) null)
          {
            Vector3 position = this.transform.position;
            Vector3 smoothly = Vector3.SmoothDamp(position, clampedPlayerPosition, ref this.autoMoveVelocity, 0.15f, this.moveSpeed);
            this.rb.linearVelocity = (Vector2) ((smoothly - position) / Time.fixedDeltaTime);
          }
          else
            this.transform.position = Vector3.SmoothDamp(this.transform.position, clampedPlayerPosition, ref this.autoMoveVelocity, 0.15f, this.moveSpeed);
          return;
        }
        this.autoMoveVelocity = Vector3.zero;
      }
      if ((UnityEngine.Object) this.rb != (UnityEngine.Object) null)
        this.rb.linearVelocity = this.movementInput * this.moveSpeed;
      else
        this.transform.position += (Vector3) (this.movementInput * this.moveSpeed * Time.fixedDeltaTime);
    }
  }

  public Vector3 GetClampedPlayerPosition(Vector3 pos)
  {
    if ((UnityEngine.Object) this.mainCam == (UnityEngine.Object) null)
      this.mainCam = Camera.main;
    if ((UnityEngine.Object) this.mainCam == (UnityEngine.Object) null || !this.mainCam.orthographic)
      return pos;
    float orthographicSize = this.mainCam.orthographicSize;
    float halfWidth = orthographicSize * this.mainCam.aspect;
    Vector3 position = this.mainCam.transform.position;
    float minX = Mathf.Max(position.x - halfWidth + this.padding, this.minAllowedX);
    float maxX = position.x + halfWidth - this.padding;
    float minY = position.y - orthographicSize + this.padding;
    float maxY = position.y + orthographicSize - this.padding;
    pos.x = Mathf.Clamp(pos.x, minX, maxX);
    pos.y = Mathf.Clamp(pos.y, minY, maxY);
    pos.z = 0.0f;
    return pos;
  }

  public Vector3 GetClampedSpellPosition(Vector3 pos)
  {
    if ((UnityEngine.Object) this.mainCam == (UnityEngine.Object) null)
      this.mainCam = Camera.main;
    if ((UnityEngine.Object) this.mainCam == (UnityEngine.Object) null || !this.mainCam.orthographic)
      return pos;
    float orthographicSize = this.mainCam.orthographicSize;
    float halfWidth = orthographicSize * this.mainCam.aspect;
    Vector3 position = this.mainCam.transform.position;
    float minX = position.x - halfWidth + this.padding;
    float maxX = position.x + halfWidth - this.padding;
    float minY = position.y - orthographicSize + this.padding;
    float maxY = position.y + orthographicSize - this.padding;
    pos.x = Mathf.Clamp(pos.x, minX, maxX);
    pos.y = Mathf.Clamp(pos.y, minY, maxY);
    pos.z = 0.0f;
    return pos;
  }

  public Vector3 GetClampedPosition(Vector3 pos)
  {
    return this.GetClampedPlayerPosition(pos);
  }

  private void ClampPosition()
  {
    Vector3 clamped = this.GetClampedPlayerPosition(this.transform.position);
    if ((UnityEngine.Object) this.rb != (UnityEngine.Object) null)
    {
      this.rb.position = (Vector2) clamped;
    }
    else
    {
      this.transform.position = clamped;
    }
  }
}
