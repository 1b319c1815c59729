/*
 * Casts the player's mage spells and keeps the small helpers they share. Vanish, Glacier and the
 * Hydra summon finish within one call. Meteor, Hail and the burning ground are coroutines that
 * must be started with StartCoroutine: each builds its visuals as new GameObjects, advances them
 * every frame by Time.deltaTime, and destroys them when done. Every spell reads the same bonus
 * fields (SpellDamageBonus, spellAoeBonus, spellDurationBonus) and the has* upgrade flags. Passing
 * ignoreSpellUpgrades as true turns off every upgrade branch. AnimateBlast is the shared
 * grow-and-fade effect, and the random-enemy pickers select targets from EnemyRegistry.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public partial class PlayerController : MonoBehaviour {

    /// <summary>
    /// Teleports the player to the cursor and leaves a poof at both the start and end points. It
    /// then strikes the nearest live enemy within 2.5 units of the landing spot, fires a follow-up
    /// attack, and grants upgrade effects unless ignoreSpellUpgrades is true.
    /// </summary>
    void ExecuteVanish(Vector2 dir, bool ignoreSpellUpgrades) {
        // If Resources.Load finds no "Square" sprite, the player's own current sprite is used
        // instead.
        Sprite squareSprite = Resources.Load<Sprite>("Square") ?? (spriteRenderer != null ? spriteRenderer.sprite : null);
        GameObject startPoof = new GameObject("VanishPoofStart");
        startPoof.transform.position = transform.position;
        SpriteRenderer startSr = startPoof.AddComponent<SpriteRenderer>();
        startSr.sprite = squareSprite;
        startSr.color = new Color(0.4f, 0.1f, 0.6f, 0.8f); 
        startSr.sortingOrder = 12; 
        // The start poof grows from scale 1 to 3.5 over 0.25 s while its alpha fades from 0.8 to
        // 0, then it is destroyed.
        StartCoroutine(AnimateBlast(startPoof, 3.5f, 0.25f)); 

        Vector3 targetPos = GetMouseWorldPosition();
        // The start poof was placed before this call, so it marks the old position. The end poof
        // uses the returned position, which can differ from the cursor point.
        Vector3 finalPos = TeleportPlayerToPosition(targetPos);

        GameObject endPoof = new GameObject("VanishPoofEnd");
        endPoof.transform.position = finalPos;
        SpriteRenderer endSr = endPoof.AddComponent<SpriteRenderer>();
        endSr.sprite = squareSprite;
        endSr.color = new Color(0.6f, 0.2f, 0.85f, 0.9f); 
        endSr.sortingOrder = 12;
        StartCoroutine(AnimateBlast(endPoof, 4f, 0.25f)); 

        int vanishDamage = 3;
        // This search runs after the teleport, so it is centred on the landing spot. Its 2.5
        // radius does not grow with spellAoeBonus.
        Collider2D[] hits = Physics2D.OverlapCircleAll(transform.position, 2.5f);
        Enemy nearest = null;
        float minDist = float.MaxValue;
        foreach (var hit in hits) {
            Enemy e = hit.GetComponent<Enemy>();
            if (e != null && !e.IsDead) {
                float d = Vector2.Distance(transform.position, e.transform.position);
                // The strict comparison keeps the first enemy found when two are at the same
                // distance.
                if (d < minDist) {
                    minDist = d;
                    nearest = e;
                }
            }
        }

        if (nearest != null) {
            // Poison is applied to the nearest enemy before the blast. The blast is centred on
            // that enemy and normally reaches it too, so this fresh poison is among the stacks
            // that DealVanishPoisonDamage then consumes.
            if (hasDaggerBackstab && !ignoreSpellUpgrades) {
                if (nearest.StatusEffects != null) {
                    nearest.StatusEffects.ApplyPoison(3, true, DamageSource.Spell);
                }
                
                // With no AoE bonus the blast radius is 2.5. A bonus of 1 makes it 3.5.
                float blastRadius = 2.5f + spellAoeBonus;
                Collider2D[] nearEnemies = Physics2D.OverlapCircleAll(nearest.transform.position, blastRadius);
                bool anyPoisonHit = false;
                // GetComponentInParent can map several colliders to the same enemy. HashSet.Add
                // returns false on a repeat, so each enemy takes the flat damage and the poison
                // burst only once.
                HashSet<int> processedEnemies = new HashSet<int>();
                foreach (var col in nearEnemies) {
                    Enemy nearbyEnemy = col.GetComponentInParent<Enemy>();
                    if (nearbyEnemy != null && !nearbyEnemy.IsDead && processedEnemies.Add(nearbyEnemy.GetInstanceID())) {
                        // The flat 3 damage is not scaled by SpellDamageBonus. Only the poison
                        // burst that follows is scaled.
                        nearbyEnemy.TakeDamage(vanishDamage, null, DamageSource.Spell);
                        DealVanishPoisonDamage(nearbyEnemy);
                        anyPoisonHit = true;
                    }
                }
                if (anyPoisonHit) {
                    ShowAreaDamageIndicator(nearest.transform.position, blastRadius, AreaDamageIndicator.PoisonColor);
                }
            } else {
                // Without the upgrade, only the nearest enemy is affected, and its poison is left
                // on it instead of being consumed.
                nearest.TakeDamage(vanishDamage, null, DamageSource.Spell);
                if (nearest.StatusEffects != null) {
                    nearest.StatusEffects.ApplyPoison(3, true, DamageSource.Spell);
                }
            }
        }

        if (hasDaggerShadowStep && !ignoreSpellUpgrades) {
            // Each upgraded cast adds two primed charges to whatever count is already stored.
            daggerShurikenPrimedCount += 2;
        }

        // This runs even when no enemy was near the landing spot, because the follow-up does its
        // own range check.
        FireTeleportFollowupAttack();
    }

    // Vanish follow-up: fire a primary attack at the nearest enemy within attack range.
    void FireTeleportFollowupAttack() {
        Enemy target = FindClosestEnemy();
        // Distance is measured from the post-teleport position. The method does nothing when there
        // is no enemy or it is beyond RangedAutoAttackRange.
        if (target == null || Vector2.Distance(transform.position, target.transform.position) > RangedAutoAttackRange) return;

        Vector2 dir = ((Vector2)target.transform.position - (Vector2)transform.position).normalized;
        PerformAttack(aimDirectionOverride: dir);
    }

    /// <summary>
    /// Removes all poison stacks from the enemy and turns them into one hit of instant spell
    /// damage. It does nothing when the enemy or its StatusEffects is null, or when no stacks were
    /// consumed.
    /// </summary>
    private void DealVanishPoisonDamage(Enemy enemy) {
        if (enemy == null || enemy.StatusEffects == null) return;
        int stacks = enemy.StatusEffects.ConsumePoison();
        if (stacks <= 0) return;

        int damagePerStack = 1;
        int baseDamage = stacks * damagePerStack;
        // This is integer math. For example, 4 stacks with SpellDamageBonus 2 gives 4 × 1 × 3 = 12
        // damage.
        int totalDamage = baseDamage * (1 + SpellDamageBonus);
        enemy.TakeDamage(totalDamage, null, DamageSource.Spell);
    }

    /// <summary>
    /// A meteor falls onto the clamped cursor point over 0.4 s, with a target disc marking the
    /// area. Damage is applied only on impact, so only enemies inside the circle at that moment are
    /// hit.
    /// </summary>
    IEnumerator ExecuteMeteor(bool ignoreSpellUpgrades) {
        Vector3 targetPos = GetClampedSpellPosition(GetMouseWorldPosition());
        float radius = 3f + spellAoeBonus;

        Sprite meteorSprite = meteor;
        GameObject indicator = new GameObject("MeteorIndicator");
        indicator.transform.position = targetPos;
        SpriteRenderer indSr = indicator.AddComponent<SpriteRenderer>();
        indSr.sprite = meteor; 
        indSr.color = new Color(1f, 0.25f, 0.05f, 0.35f);
        indSr.sortingOrder = 3;
        
        // The disc is scaled to the circle's diameter. A radius of 3 with no AoE bonus gives a
        // scale of 6.
        indicator.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f); 
        // A hidden indicator is still created and updated. SetActive(false) only stops it from
        // showing.
        indicator.SetActive(VisualSettings.ShowAoeIndicators); 

        // The meteor starts 2.5 units left of and 7.5 units above the target, so it comes in on a
        // diagonal.
        Vector3 offset = new Vector3(-2.5f, 7.5f, 0) * 1f;
        Vector3 startPos = targetPos + offset;

        GameObject meteorObj = new GameObject("FallingMeteor");
        meteorObj.transform.position = startPos;
        meteorObj.transform.localScale = new Vector3(1.6f, 1.6f, 1f); 
        
        SpriteRenderer meteorSr = meteorObj.AddComponent<SpriteRenderer>();
        meteorSr.sprite = meteorSprite;
        meteorSr.color = new Color(1f, 0.45f, 0.05f, 1f);
        meteorSr.sortingOrder = 18;
        
        GameObject meteorCore = new GameObject("Core");
        meteorCore.transform.SetParent(meteorObj.transform, false);
        meteorCore.transform.localScale = new Vector3(0.55f, 0.55f, 1f);
        SpriteRenderer coreSr = meteorCore.AddComponent<SpriteRenderer>();
        coreSr.sprite = meteorSprite;
        coreSr.color = new Color(1f, 0.95f, 0.3f, 1f);
        coreSr.sortingOrder = 19;

        float fallDuration = 0.4f;
        float fallTime = 0f;

        while (fallTime < fallDuration) {
            fallTime += Time.deltaTime;
            float progress = fallTime / fallDuration;
            
            if (meteorObj != null) {
                // Squaring the progress makes the fall speed up. At half the time, a quarter of
                // the path has been covered. The last frame can push progress past 1, but
                // Vector3.Lerp clamps it, so the meteor ends exactly on the target.
                float easedProgress = progress * progress;
                meteorObj.transform.position = Vector3.Lerp(startPos, targetPos, easedProgress);
                
                if (VisualSettings.ShowAnimations) {
                    meteorObj.transform.Rotate(0, 0, 540f * Time.deltaTime);
                }
            }
            
            if (indicator != null) {
                // When animations are on, the alpha swings between 0.15 and 0.55. When they are
                // off, it stays at 0.35.
                float flickerAlpha = 0.35f + (VisualSettings.ShowAnimations ? 0.2f * Mathf.Sin(fallTime * RangedAutoAttackRange) : 0f);
                indSr.color = new Color(1f, 0.25f, 0.05f, flickerAlpha);
            }
            
            yield return null;
        }

        // These null checks allow for the objects having been destroyed while the coroutine was
        // waiting between frames.
        if (meteorObj != null) {
            Destroy(meteorObj);
        }
        if (indicator != null) {
            Destroy(indicator);
        }

        GameObject blast = new GameObject("MeteorBlast");
        blast.transform.position = targetPos;
        blast.transform.localScale = new Vector3(1f, 1f, 1f);
        SpriteRenderer blastSr = blast.AddComponent<SpriteRenderer>();
        blastSr.sprite = meteorSprite;
        blastSr.color = new Color(1f, 0.65f, 0.15f, 0.9f);
        blastSr.sortingOrder = 16;
        blast.SetActive(VisualSettings.ShowAoeIndicators); 
        
        // The coroutine runs on this component, not on the blast object, so it still runs and
        // still destroys the blast when the blast is inactive. It overrides the scale set above
        // from the first frame.
        StartCoroutine(AnimateBlast(blast, radius * 2f, 0.35f)); 

        // With no bonus the damage is 3. With SpellDamageBonus 2 it is 3 × 3 = 9.
        int damage = 3 * (1 + SpellDamageBonus);
        Collider2D[] hits = Physics2D.OverlapCircleAll(targetPos, radius);
        bool anyHit = false;
        foreach (var hit in hits) {
            // Only colliders whose own GameObject carries an Enemy component count here. Unlike
            // Vanish, parent objects are not searched and there is no dead check.
            Enemy e = hit.GetComponent<Enemy>();
            if (e != null) {
                e.TakeDamage(damage, null, DamageSource.Spell);
                anyHit = true;
                if (e.StatusEffects != null) {
                    e.StatusEffects.ApplyBurn(1, true, DamageSource.Spell);
                    // The cripple is added on top of the burn only when the asteroid upgrade is
                    // active.
                    if (hasFireAsteroid && !ignoreSpellUpgrades) {
                        e.StatusEffects.ApplyCripple(2f, DamageSource.Spell);
                    }
                }
            }
        }
        if (anyHit) {
            ShowAreaDamageIndicator(targetPos, radius, AreaDamageIndicator.BurnColor);
        }

        // Both follow-ups are placed at the impact point and last 5 + spellDurationBonus seconds.
        // The burning ground runs as its own coroutine.
        if (hasFireFireballGround && !ignoreSpellUpgrades) {
            StartCoroutine(ExecuteBurningGround(targetPos, 5f + spellDurationBonus));
        }

        if (hasFireAsteroid && !ignoreSpellUpgrades) {
            SpawnAsteroid(targetPos, 5f + spellDurationBonus);
        }
    }

    /// <summary>
    /// Scales the object uniformly from 1 to targetScale (z included) and fades its alpha to 0 over
    /// dur seconds, then destroys it. For example, with dur 0.25, after 0.05 s p is 0.2. The colour
    /// is read once at the start, and Mathf.Lerp clamps p on the final overshooting frame.
    /// </summary>
    IEnumerator AnimateBlast(GameObject blast, float targetScale, float dur) {
        float t = 0;
        SpriteRenderer sr = blast.GetComponent<SpriteRenderer>();
        Color startCol = sr != null ? sr.color : Color.white;
        while (t < dur) {
            t += Time.deltaTime;
            float p = t / dur;
            if (blast != null) {
                blast.transform.localScale = Vector3.one * Mathf.Lerp(1f, targetScale, p);
                if (sr != null) {
                    sr.color = new Color(startCol.r, startCol.g, startCol.b, Mathf.Lerp(startCol.a, 0f, p));
                }
            }
            yield return null;
        }
        if (blast != null) {
            // Outside Play mode Destroy is not usable, so DestroyImmediate is used there instead.
            if (Application.isPlaying)
                Destroy(blast);
            else
                DestroyImmediate(blast);
        }
    }

    /// <summary>
    /// Places a burning disc with a shrinking duration bar at pos. Every full second it applies 2
    /// burn to each enemy collider in the radius, and the objects are destroyed when the duration
    /// runs out.
    /// </summary>
    IEnumerator ExecuteBurningGround(Vector3 pos, float duration) {
        GameObject groundObj = new GameObject("BurningGroundVisual");
        groundObj.transform.position = pos;
        float radius = 2.67f + spellAoeBonus;

        Sprite squareSprite = Resources.Load<Sprite>("Square") ?? (spriteRenderer != null ? spriteRenderer.sprite : null);
        
        GameObject zone = new GameObject("Zone");
        zone.transform.SetParent(groundObj.transform, false);
        zone.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        SpriteRenderer zSr = zone.AddComponent<SpriteRenderer>();
        zSr.sprite = meteor;
        zSr.color = new Color(1f, 0.35f, 0.05f, 0.3f);
        zSr.sortingOrder = 3;

        float barWidth = 2f; 

        GameObject durContainer = new GameObject("DurContainer");
        durContainer.transform.SetParent(groundObj.transform, false);
        durContainer.AddComponent<BarVisibility>();
        // The duration bar sits above the centre at three quarters of the radius.
        durContainer.transform.localPosition = new Vector3(0f, radius * 0.75f, 0); 

        GameObject durBg = new GameObject("Dur_Bg");
        durBg.transform.SetParent(durContainer.transform, false);
        durBg.transform.localPosition = Vector3.zero;
        durBg.transform.localScale = new Vector3(barWidth + 0.1f, 0.26f, 1f);
        SpriteRenderer durBgSr = durBg.AddComponent<SpriteRenderer>();
        durBgSr.sprite = GetBoxSprite();
        durBgSr.color = new Color(0f, 0f, 0f, 0.75f);
        durBgSr.sortingOrder = 20;

        GameObject durFillObj = new GameObject("Dur_Fill");
        durFillObj.transform.SetParent(durContainer.transform, false);
        durFillObj.transform.localPosition = Vector3.zero;
        durFillObj.transform.localScale = new Vector3(barWidth, 0.2f, 1f);
        SpriteRenderer durFillSr = durFillObj.AddComponent<SpriteRenderer>();
        durFillSr.sprite = GetBoxSprite();
        durFillSr.color = new Color(1f, 0.6f, 0.1f, 0.95f); 
        durFillSr.sortingOrder = 21;
        Transform durFillTrans = durFillObj.transform;

        float remainingTime = duration;
        float tickElapsed = 0f;

        while (remainingTime > 0) {
            float dt = Time.deltaTime;
            remainingTime -= dt;
            tickElapsed += dt;

            // The duration > 0 check keeps the division from producing NaN. The fill narrows to
            // barWidth × progress and shifts left by half the lost width, so its left edge stays
            // fixed. With barWidth 2 and progress 0.25, the width is 0.5 at x = −0.75, spanning −1
            // to −0.5.
            if (durFillTrans != null && duration > 0f) { 
                float progress = Mathf.Clamp01(remainingTime / duration);
                Vector3 scale = durFillTrans.localScale;
                scale.x = barWidth * progress;
                durFillTrans.localScale = scale;
                Vector3 fillPos = durFillTrans.localPosition;
                fillPos.x = -0.5f * (barWidth * (1f - progress));
                durFillTrans.localPosition = fillPos;
            }
            if (zSr != null) {
                float alpha = 0.25f + (VisualSettings.ShowAnimations ? Mathf.Sin(Time.time * 7f) * 0.08f : 0f);
                zSr.color = new Color(1f, 0.35f, 0.05f, alpha);
            }

            // Subtracting one second keeps the leftover fraction, so ticks stay on a one-second
            // rhythm. The first burn lands one second after placement, and one long frame still
            // yields at most one tick.
            if (tickElapsed >= 1f) {
                tickElapsed -= 1f;
                Collider2D[] hits = Physics2D.OverlapCircleAll(pos, radius);
                bool anyBurnHit = false;
                foreach (var hit in hits) {
                    Enemy e = hit.GetComponent<Enemy>();
                    if (e != null && e.StatusEffects != null) {
                        e.StatusEffects.ApplyBurn(2, true, DamageSource.Spell);
                        anyBurnHit = true;
                    }
                }
                if (anyBurnHit) {
                    ShowAreaDamageIndicator(pos, radius, AreaDamageIndicator.BurnColor);
                }
            }

            yield return null;
        }

        // Destroying the parent also removes the zone and bar children.
        if (groundObj != null) Destroy(groundObj);
    }

    /// <summary>
    /// Creates a trigger-collider obstacle at pos with the meteor sprite. Its lifetime and
    /// behaviour are handed to a Glacier component through Setup.
    /// </summary>
    void SpawnAsteroid(Vector3 pos, float duration) {
        GameObject ast = new GameObject("AsteroidObstacle") {
            transform = { position = pos, localScale = new Vector3(1f, 1f, 1f) } 
        };
        
        SpriteRenderer sr = ast.AddComponent<SpriteRenderer>();
        Sprite meteorSprite = meteor;
        sr.sprite = meteorSprite;
        sr.color = new Color(0.9f, 0.3f, 0.1f, 0.9f);
        sr.sortingOrder = 5;

        CircleCollider2D col = ast.AddComponent<CircleCollider2D>();
        col.radius = 0.53f; 
        col.isTrigger = true;

        Glacier g = ast.AddComponent<Glacier>();
        g.Setup(5f, duration, false, true);
    }

    /// <summary>
    /// Creates a Hydra minion at the clamped cursor point. The type is chosen by priority: Chimera
    /// first, then LavaSpawn, then Standard. When ignoreSpellUpgrades is true it is always
    /// Standard.
    /// </summary>
    private void ExecuteHydraSummon(bool ignoreSpellUpgrades) {
        Vector3 clampedPos = GetClampedSpellPosition(GetMouseWorldPosition());
        GameObject go = new GameObject("HydraMinion");
        HydraCompanion hydra = go.AddComponent<HydraCompanion>();
        
        HydraCompanion.MinionType minionType = hasFireChimera && !ignoreSpellUpgrades ? HydraCompanion.MinionType.Chimera : (hasFireLavaSpawn && !ignoreSpellUpgrades ? HydraCompanion.MinionType.LavaSpawn : HydraCompanion.MinionType.Standard);
        
        Sprite minionSprite = meteor;
        projectileCirclePrefab.transform.localScale = new Vector3(0.3f, 0.3f, 1f); 
        // The minion receives 5 + spellDurationBonus along with the current damage and AoE
        // bonuses, read at cast time.
        hydra.Setup(clampedPos, minionType, 5f + spellDurationBonus, projectileCirclePrefab, minionSprite, SpellDamageBonus, spellAoeBonus, false, false);
    }

    /// <summary>
    /// Public hook that, when the upgrade is owned, picks one random other live enemy within 2.5
    /// units of source. It applies 1 burn and a 2 s cripple to it, with damage tagged as Resource
    /// rather than Spell.
    /// </summary>
    public void ApplyFireCrippleBurnNearby(Enemy source) {
        if (!hasFireCrippleBurn || source == null) return;
        Collider2D[] hits = Physics2D.OverlapCircleAll(source.transform.position, 2.5f);
        List<Enemy> candidates = new List<Enemy>();
        foreach (var hit in hits) {
            Enemy e = hit.GetComponentInParent<Enemy>();
            // The Contains check keeps an enemy with several colliders from being weighted more
            // heavily in the random pick.
            if (e != null && e != source && !e.IsDead && !candidates.Contains(e)) {
                candidates.Add(e);
            }
        }
        if (candidates.Count == 0) return;
        // The integer Random.Range excludes its upper bound, so the index is always valid.
        Enemy target = candidates[Random.Range(0, candidates.Count)];
        if (target.StatusEffects != null) {
            target.StatusEffects.ApplyBurn(1, true, DamageSource.Resource);
            target.StatusEffects.ApplyCripple(2f, DamageSource.Resource);
        }
    }

    /// <summary>
    /// Chooses uniformly among live, active enemies without building a list. The first pass counts
    /// them, and the second walks to the chosen one. For example, with 3 matches and selected = 1,
    /// the first match is skipped and the second is returned. Both passes use the same filter, and
    /// null is returned if nothing qualifies.
    /// </summary>
    public Enemy FindRandomEnemy() {
        int count = 0;
        var active = EnemyRegistry.ActiveEnemies;
        foreach (var enemy in active) {
            if (enemy != null && enemy.gameObject.activeInHierarchy && enemy.CurrentHealth > 0 && !enemy.IsDead) {
                count++;
            }
        }
        if (count == 0) return null;
        int selected = Random.Range(0, count);
        foreach (var enemy in active) {
            if (enemy != null && enemy.gameObject.activeInHierarchy && enemy.CurrentHealth > 0 && !enemy.IsDead) {
                // Post-decrement compares the old value, so a selected value of 0 returns the
                // current enemy.
                if (selected-- == 0) return enemy;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same two-pass pick as FindRandomEnemy but skips exclude. A null exclude skips
    /// nothing extra, because null entries are already filtered out.
    /// </summary>
    public Enemy FindRandomOtherEnemy(Enemy exclude) {
        int count = 0;
        var active = EnemyRegistry.ActiveEnemies;
        foreach (var enemy in active) {
            if (enemy != null && enemy.gameObject.activeInHierarchy && enemy != exclude && enemy.CurrentHealth > 0 && !enemy.IsDead) {
                count++;
            }
        }
        if (count == 0) return null;
        int selected = Random.Range(0, count);
        foreach (var enemy in active) {
            if (enemy != null && enemy.gameObject.activeInHierarchy && enemy != exclude && enemy.CurrentHealth > 0 && !enemy.IsDead) {
                if (selected-- == 0) return enemy;
            }
        }
        return null;
    }

    /// <summary>
    /// Creates a hail zone with a duration bar. It cripples enemies inside once at cast time, then
    /// every second applies tick damage and 1 cold to each enemy collider in the radius.
    /// </summary>
    IEnumerator ExecuteHail(bool ignoreSpellUpgrades) {
        Vector3 pos = GetClampedSpellPosition(GetMouseWorldPosition());
        float radius = 3.67f + spellAoeBonus;
        // For example, Fimbulwinter with a duration bonus of 2 lasts 12 s, and without it 7 s.
        float duration = (hasFrostFimbulwinter && !ignoreSpellUpgrades ? 10f : 5f) + spellDurationBonus;

        GameObject hailAreaObj = new GameObject("HailAreaVisual");
        hailAreaObj.transform.position = pos;

        Sprite hailSprite = hail;

        GameObject zone = new GameObject("HailZone");
        zone.transform.SetParent(hailAreaObj.transform, false);
        zone.transform.localPosition = Vector3.zero;
        zone.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        SpriteRenderer zoneSr = zone.AddComponent<SpriteRenderer>();
        zoneSr.sprite = hail;
        zoneSr.color = new Color(0.2f, 0.65f, 1f, 0.25f);
        zoneSr.sortingOrder = 3;

        GameObject innerZone = new GameObject("HailInnerZone");
        innerZone.transform.SetParent(hailAreaObj.transform, false);
        innerZone.transform.localPosition = Vector3.zero;
        innerZone.transform.localScale = new Vector3(radius * 1.4f, radius * 1.4f, 1f);
        SpriteRenderer innerSr = innerZone.AddComponent<SpriteRenderer>();
        innerSr.sprite = hailSprite;
        innerSr.color = new Color(0.6f, 0.88f, 1f, 0.15f);
        innerSr.sortingOrder = 4;

        float barWidth = 2.33f; 

        GameObject durContainer = new GameObject("DurContainer");
        durContainer.transform.SetParent(hailAreaObj.transform, false);
        durContainer.AddComponent<BarVisibility>();
        durContainer.transform.localPosition = new Vector3(0f, radius * 0.75f, 0); 

        GameObject durBg = new GameObject("Dur_Bg");
        durBg.transform.SetParent(durContainer.transform, false);
        durBg.transform.localPosition = Vector3.zero;
        durBg.transform.localScale = new Vector3(barWidth + 0.12f, 0.32f, 1f);
        SpriteRenderer durBgSr = durBg.AddComponent<SpriteRenderer>();
        durBgSr.sprite = GetBoxSprite();
        durBgSr.color = new Color(0f, 0f, 0f, 0.75f);
        durBgSr.sortingOrder = 20;

        GameObject durFillObj = new GameObject("Dur_Fill");
        durFillObj.transform.SetParent(durContainer.transform, false);
        durFillObj.transform.localPosition = Vector3.zero;
        durFillObj.transform.localScale = new Vector3(barWidth, 0.24f, 1f);
        SpriteRenderer durFillSr = durFillObj.AddComponent<SpriteRenderer>();
        durFillSr.sprite = GetBoxSprite();
        durFillSr.color = new Color(0.3f, 0.85f, 1f, 0.95f); 
        durFillSr.sortingOrder = 21;
        Transform durFillTrans = durFillObj.transform;

        // This cripple runs once, when the zone appears. The per-second ticks below apply only
        // damage and cold.
        Collider2D[] hits = Physics2D.OverlapCircleAll(pos, radius);
        foreach (var hit in hits) {
            Enemy e = hit.GetComponent<Enemy>();
            if (e != null && e.StatusEffects != null) {
                e.StatusEffects.ApplyCripple(2f, DamageSource.Spell);
            }
        }

        float remainingTime = duration;
        float nextTickTime = 1f;
        float tickElapsed = 0f;

        while (remainingTime > 0) {
            float dt = Time.deltaTime;
            remainingTime -= dt;
            tickElapsed += dt;

            if (durFillTrans != null && duration > 0f) { // Prevent NaN
                float progress = Mathf.Clamp01(remainingTime / duration);
                Vector3 scale = durFillTrans.localScale;
                scale.x = barWidth * progress;
                durFillTrans.localScale = scale;
                Vector3 fillPos = durFillTrans.localPosition;
                fillPos.x = -0.5f * (barWidth * (1f - progress));
                durFillTrans.localPosition = fillPos;
            }
            if (zoneSr != null) {
                float alpha = 0.22f + (VisualSettings.ShowAnimations ? Mathf.Sin(Time.time * 6f) * 0.06f : 0f);
                zoneSr.color = new Color(0.2f, 0.65f, 1f, alpha);
            }

            // Tick damage is worked out again every frame, so bonus changes during the zone take
            // effect. With bonus 0, Blizzard deals 1 and the base spell deals 0, meaning cold
            // only. With bonus 3, Blizzard deals 6 and the base spell deals 3.
            int blizzardDamage = (SpellDamageBonus > 0) ? (2 * SpellDamageBonus) : 1;
            int baseTickDamage = (SpellDamageBonus > 0) ? SpellDamageBonus : 0;
            int tickDamage = (hasFrostBlizzard && !ignoreSpellUpgrades) ? blizzardDamage : baseTickDamage; 

            // nextTickTime stays at 1, so this works like the one-second tick in the burning
            // ground: leftover time carries over and there is at most one tick per frame.
            if (tickElapsed >= nextTickTime) {
                tickElapsed -= nextTickTime;
                Collider2D[] hitsInner = Physics2D.OverlapCircleAll(pos, radius);
                foreach (var hit in hitsInner) {
                    Enemy e = hit.GetComponent<Enemy>();
                    if (e != null) {
                        // When the tick damage is 0, TakeDamage is not called at all, but cold is
                        // still applied.
                        if (tickDamage > 0) {
                            e.TakeDamage(tickDamage, null, DamageSource.Spell);
                        }
                        if (e.StatusEffects != null) {
                            e.StatusEffects.ApplyCold(1, true, DamageSource.Spell);
                        }
                    }
                }
            }

            yield return null;
        }

        // Outside Play mode Destroy is not usable, so DestroyImmediate is used there instead.
        if (hailAreaObj != null) {
            if (Application.isPlaying) {
                Destroy(hailAreaObj);
            } else {
                DestroyImmediate(hailAreaObj);
            }
        }
    }

    /// <summary>
    /// Places a glacier obstacle at the clamped cursor point. When SpellDamageBonus is positive it
    /// first deals a blast equal to that bonus. Upgrades can add a freeze nova and move the player
    /// onto the glacier.
    /// </summary>
    void ExecuteGlacier(Vector2 dir, bool ignoreSpellUpgrades) {
        Vector3 targetPos = GetClampedSpellPosition(GetMouseWorldPosition());
        if (SpellDamageBonus > 0) {
            float radius = 3.5f + spellAoeBonus;
            GameObject blast = new GameObject("GlacierBlast");
            blast.transform.position = targetPos;
            blast.transform.localScale = Vector3.one * 1.5f;
            SpriteRenderer sr = blast.AddComponent<SpriteRenderer>();
            sr.sprite = glacier;
            sr.color = new Color(0.4f, 0.8f, 1f, 0.7f);
            sr.sortingOrder = 10;
            blast.SetActive(VisualSettings.ShowAoeIndicators); 
            // AnimateBlast replaces the 1.5 scale with a grow from 1. The end scale follows the
            // radius: an AoE bonus of 0.5 gives radius 4 and an end scale of about 6.86.
            StartCoroutine(AnimateBlast(blast, 6f * (radius / 3.5f), 0.25f));
            Collider2D[] hits = Physics2D.OverlapCircleAll(targetPos, radius);
            bool anyGlacierHit = false;
            foreach (var hit in hits) {
                Enemy e = hit.GetComponent<Enemy>();
                if (e != null) {
                    // The blast only exists when SpellDamageBonus is at least 1, so the damage is
                    // never zero.
                    e.TakeDamage(SpellDamageBonus, null, DamageSource.Spell);
                    anyGlacierHit = true;
                }
            }
            if (anyGlacierHit) {
                ShowAreaDamageIndicator(targetPos, radius, Color.white);
            }
        }
        GameObject glacierObj = new GameObject("GlacierObstacle") {
            transform = { position = targetPos, localScale = new Vector3(1.07f, 1.07f, 1f) }
        };
        SpriteRenderer gSr = glacierObj.AddComponent<SpriteRenderer>();
        gSr.sprite = glacier;
        gSr.color = new Color(0.3f, 0.7f, 1f, 0.9f);
        gSr.sortingOrder = 5;
        CircleCollider2D gCol = glacierObj.AddComponent<CircleCollider2D>();
        gCol.radius = 0.53f; 
        gCol.isTrigger = true;
        // Ice Step gives a 5 s value instead of 10 s as the first Setup argument.
        float glacierDuration = hasFrostIceStep && !ignoreSpellUpgrades ? 5f : 10f; 
        Glacier glacierComp = glacierObj.AddComponent<Glacier>();
        glacierComp.Setup(glacierDuration, 5f, hasFrostGlacierNova && !ignoreSpellUpgrades, false);
        if (hasFrostGlacierNova && !ignoreSpellUpgrades) {
            float freezeRadius = 4f + spellAoeBonus;
            Collider2D[] freezeHits = Physics2D.OverlapCircleAll(targetPos, freezeRadius);
            bool anyFreezeHit = false;
            foreach (var hit in freezeHits) {
                Enemy e = hit.GetComponent<Enemy>();
                // Only enemies that pass CanBeFrozenOrBlocked are frozen, and the indicator
                // appears only if at least one was.
                if (e != null && e.StatusEffects != null && e.CanBeFrozenOrBlocked()) {
                    e.StatusEffects.ApplyFreeze(1f, DamageSource.Spell);
                    anyFreezeHit = true;
                }
            }
            if (anyFreezeHit) {
                ShowAreaDamageIndicator(targetPos, freezeRadius, Color.white);
            }
        }
        if (hasFrostIceStep && !ignoreSpellUpgrades) {
            // Setting transform.position directly moves the player onto the glacier just created,
            // clamped by GetClampedPlayerPosition. It also sets the flag that makes the next
            // attack throw an icicle.
            transform.position = GetClampedPlayerPosition(targetPos);
            nextAttackThrowsIcicle = true;
        }
    }
}
