/*
 * Setup configures a freshly added component and builds a duration bar above it; until it runs the
 * fields hold defaults, so it must be called before the first Update. Each frame Update counts the
 * lifetime down, resizes the bar and destroys the summon when time is up. Otherwise an attack
 * timer fires one volley per interval: each head independently picks a random eligible gobbo from
 * EnemyRegistry, and FireAt launches a homing projectile configured by minion type. A Maelstrom
 * totem also runs a second timer that pulses damage and Shock in a circle around itself.
 */
using System.Collections.Generic;
using UnityEngine;

//Script for the Mage's Hydra and the Shaman's Totem: a summon that shoots at random gobbos until its time is up.
//Hydra heads apply 1 burn per attack (Lava Spawn: aoe, Chimera: +1 damage, pierce and cripple).
//Totem is one-headed: Spell Power damage and 1 Shock (Lightning Totem: 1 + 2 x Spell Power and Chain Lightning,
//Maelstrom Totem: also pulses Spell Power damage and 1 Shock around itself every second).

public class HydraCompanion : MonoBehaviour
{
    public enum MinionType { Standard, LavaSpawn, Chimera, ShamanTotem }

    private const int HydraHeadCount = 3;
    private const float MaelstromRadius = 2.5f;

    [SerializeField] private float attackInterval = 1f;
    [SerializeField] private float pulseInterval = 1f;
    /// <summary>
    /// Only gobbos whose x is at most this value can be targeted, so any further to the right are
    /// ignored.
    /// </summary>
    [SerializeField] private float enemyTargetEdgeDistance = 16f;

    private MinionType minionType;
    private float duration;
    private float timer;
    private float attackTimer;
    private float pulseTimer;
    private GameObject projectilePrefab;
    private int spellDamageBonus;
    private float aoeBonus;
    private bool maelstromTotem;
    private bool powerTotem;

    private float initialBarWidth = 1.2f;
    private Transform durFillTransform;

    public void Setup(Vector3 pos, MinionType type, float duration, GameObject projectilePrefab, Sprite sprite, int spellDamageBonus, float aoeBonus, bool maelstromTotem, bool powerTotem)
    {
        transform.position = pos;
        minionType = type;
        this.duration = duration;
        timer = duration;
        this.projectilePrefab = projectilePrefab;
        this.spellDamageBonus = spellDamageBonus;
        this.aoeBonus = aoeBonus;
        this.maelstromTotem = maelstromTotem;
        this.powerTotem = powerTotem;
        // Starting the attack timer full makes the first volley fire on the first Update. The
        // pulse timer starts empty, so the first Maelstrom pulse comes one full interval later.
        attackTimer = attackInterval;
        pulseTimer = 0f;

        SpriteRenderer sr = gameObject.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingOrder = 5;

        CreateDurationBar();
        UpdateDurationBar();
    }

    private void CreateDurationBar()
    {
        Sprite boxSprite = Glacier.GetBoxSprite();
        GameObject containerObj = new GameObject("DurContainer");
        containerObj.transform.SetParent(transform, false);
        containerObj.transform.localPosition = new Vector3(0f, 1f, 0f);
        // BarVisibility switches the bars below this container on and off with the health bar
        // setting.
        containerObj.AddComponent<BarVisibility>();

        GameObject durBgObj = new GameObject("Dur_Bg");
        durBgObj.transform.SetParent(containerObj.transform, false);
        // The background is 0.08 wider and 0.04 taller than the fill and is drawn one sorting
        // order below it, which leaves a dark rim around the fill.
        durBgObj.transform.localScale = new Vector3(initialBarWidth + 0.08f, 0.16f, 1f);
        SpriteRenderer durBgSR = durBgObj.AddComponent<SpriteRenderer>();
        durBgSR.sprite = boxSprite;
        durBgSR.color = new Color(0f, 0f, 0f, 0.75f);
        durBgSR.sortingOrder = 20;

        GameObject durFillObj = new GameObject("Dur_Fill");
        durFillObj.transform.SetParent(containerObj.transform, false);
        durFillObj.transform.localScale = new Vector3(initialBarWidth, 0.12f, 1f);
        SpriteRenderer durFillSR = durFillObj.AddComponent<SpriteRenderer>();
        durFillSR.sprite = boxSprite;
        durFillSR.color = minionType == MinionType.ShamanTotem
            ? CharacterSelectionData.ShamanThemeColor
            : new Color(1f, 0.6f, 0.1f, 0.95f);
        durFillSR.sortingOrder = 21;
        durFillTransform = durFillObj.transform;
    }

    private void UpdateDurationBar()
    {
        // A zero duration would divide by zero below, so in that case the bar is left at its
        // initial full width.
        if (duration > 0f && durFillTransform != null)
        {
            float durRatio = Mathf.Clamp01(timer / duration);
            Vector3 durScale = durFillTransform.localScale;
            durScale.x = initialBarWidth * durRatio;
            durFillTransform.localScale = durScale;
            Vector3 durPos = durFillTransform.localPosition;
            // Shrinks the fill and moves it left by half the width it lost, so a pivot-centred
            // sprite keeps its left end fixed. At timer 3 of 6 the ratio is 0.5, the width 0.6 and
            // the x offset -0.3, which keeps the left edge at -0.6 as when full.
            durPos.x = -0.5f * (initialBarWidth * (1f - durRatio));
            durFillTransform.localPosition = durPos;
        }
    }

    private void Update()
    {
        timer -= Time.deltaTime;
        UpdateDurationBar();

        // The bar is updated before the expiry check so it reaches empty. Returning after Destroy
        // stops a last volley on the frame the summon dies.
        if (timer <= 0f)
        {
            Destroy(gameObject);
            return;
        }

        attackTimer += Time.deltaTime;
        if (attackTimer >= attackInterval)
        {
            // Subtracting the interval carries the overshoot into the next volley, but at most one
            // volley fires per frame, even after a long frame.
            attackTimer -= attackInterval;
            int heads = minionType == MinionType.ShamanTotem ? 1 : HydraHeadCount;
            for (int i = 0; i < heads; i++)
            {
                // Each head draws its own target, so several heads can hit the same gobbo. When no
                // gobbo is eligible the volley is lost, not delayed.
                Enemy target = FindRandomEnemy();
                if (target != null)
                    FireAt(target);
            }
        }

        if (minionType == MinionType.ShamanTotem && maelstromTotem)
        {
            pulseTimer += Time.deltaTime;
            if (pulseTimer >= pulseInterval)
            {
                pulseTimer -= pulseInterval;
                MaelstromPulse();
            }
        }
    }

    private Enemy FindRandomEnemy()
    {
        List<Enemy> candidates = new List<Enemy>();
        foreach (Enemy e in EnemyRegistry.ActiveEnemies)
        {
            // The null test catches destroyed gobbos still listed in the registry, because
            // destroyed Unity objects compare equal to null.
            if (e != null && e.gameObject.activeInHierarchy && !e.IsDead && e.CurrentHealth > 0
                && e.transform.position.x <= enemyTargetEdgeDistance)
                candidates.Add(e);
        }

        if (candidates.Count == 0) return null;
        // The int overload of Random.Range excludes the upper bound, so every index from 0 to
        // Count-1 can be chosen.
        return candidates[Random.Range(0, candidates.Count)];
    }

    private void FireAt(Enemy target)
    {
        if (projectilePrefab == null) return;

        Vector2 dir = (Vector2)(target.transform.position - transform.position).normalized;
        // The projectile starts half a unit from the summon, toward the target.
        Vector3 spawnPos = transform.position + (Vector3)(dir * 0.5f);
        GameObject projectileObj = Instantiate(projectilePrefab, spawnPos, Quaternion.identity);

        Projectile projectile = projectileObj.GetComponent<Projectile>();
        if (projectile == null) return;

        if (minionType == MinionType.ShamanTotem)
        {
            // With spellDamageBonus 3, a powerTotem shot deals 1 + 2 x 3 = 7 and a plain totem
            // shot deals 3.
            int damage = powerTotem ? 1 + 2 * spellDamageBonus : spellDamageBonus;
            projectile.Setup(dir, CharacterSelectionData.ShamanThemeColor, damage);
            projectile.SetShockStatus(1);
            if (powerTotem)
                projectile.SetChainLightningOnHit(true);
        }
        else
        {
            bool isChimera = minionType == MinionType.Chimera;
            bool isLavaSpawn = minionType == MinionType.LavaSpawn;
            // Hydra heads deal the spell bonus plus one for Chimera, so bonus 2 gives 2 for
            // Standard and Lava Spawn and 3 for Chimera. The Chimera flags also turn on pierce and
            // cripple.
            int damage = spellDamageBonus + (isChimera ? 1 : 0);
            projectile.Setup(dir, AreaDamageIndicator.BurnColor, damage, piercing: isChimera, cripple: isChimera, chimera: isChimera, isLavaSpawnAttack: isLavaSpawn, lavaSpawnAoeBonus: aoeBonus);
            projectile.SetStatusEffects(false, true, false);
        }

        // Set after Setup for every minion type, so every summon hit is tagged as Spell damage.
        projectile.SetDamageSource(DamageSource.Spell);
        projectile.SetHomingTarget(target.transform);
    }

    private void MaelstromPulse()
    {
        // The pulse radius grows with the area bonus: 2.5 + 0.5 gives 3.
        float radius = MaelstromRadius + aoeBonus;
        bool hitAny = false;
        Collider2D[] hits = Physics2D.OverlapCircleAll(transform.position, radius);
        foreach (Collider2D hit in hits)
        {
            Enemy e = hit.GetComponent<Enemy>();
            if (e == null || e.IsDead) continue;

            // With no spell bonus the pulse still shocks but deals no damage.
            if (spellDamageBonus > 0)
                e.TakeDamage(spellDamageBonus, null, DamageSource.Spell);
            if (e.StatusEffects != null)
                e.StatusEffects.ApplyShock(1, DamageSource.Spell);
            hitAny = true;
        }

        if (hitAny)
            AreaDamageIndicator.Show(transform.position, radius, CharacterSelectionData.ShamanThemeColor);
    }
}
