/*
 * Spawn builds a barricade object in code and sets its per-instance stats. Each enabled barricade
 * joins a shared static list, and FindBlocking searches that list for the wall in front of a given
 * gobbo. Gobbos then hit the wall through TakeHit or DestroyByBoss. Both hurt the attacker and end
 * in Break, TakeHit once health runs out and DestroyByBoss at once. Break and the expiry timer in
 * Update both mark the wall broken and destroy it, and the broken flag stops a wall that is
 * waiting for destruction from blocking or taking more hits.
 */
using System.Collections.Generic;
using UnityEngine;

// Barricade system: a short-lived wall in front of a gobbo. It blocks gobbos that walk into it,
// hurts (and with the Barricade item cripples) its attackers, bosses break it in one hit,
// and with the Lv.2 item it blasts nearby gobbos when it is destroyed.
public class Barricade : MonoBehaviour
{
    private const float BlockRangeX = 0.9f;
    private const float BlockRangeY = 0.9f;
    private const float BlastRadius = 2.5f;

    /// <summary>
    /// Holds every enabled barricade, added in OnEnable and removed in OnDisable. FindBlocking
    /// scans it in insertion order, so where barricades overlap the earliest spawned one blocks,
    /// not the nearest.
    /// </summary>
    private static readonly List<Barricade> activeBarricades = new List<Barricade>();

    private int currentHealth;
    private float timer;
    private int damage;
    private bool cripplesAttackers;
    private bool blastOnDestroy;
    /// <summary>
    /// Set before Destroy because Unity removes the object only at the end of the frame; until then
    /// the flag keeps the wall from blocking and makes it ignore further hits.
    /// </summary>
    private bool isBroken;

    public static void Spawn(Vector3 pos, int hp, float duration, int damage, bool crippleAttackers, bool blastOnDestroy)
    {
        GameObject go = new GameObject("Barricade");
        go.transform.position = pos;
        go.transform.localScale = new Vector3(0.35f, 1.4f, 1f);

        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = Glacier.GetBoxSprite();
        sr.color = new Color(0.45f, 0.25f, 0.1f, 1f);
        sr.sortingOrder = 5;

        Barricade barricade = go.AddComponent<Barricade>();
        // Health counts hits, not damage: TakeHit removes one per hit, so hp 3 takes three hits,
        // and hp 0 or less breaks on the first hit.
        barricade.currentHealth = hp;
        barricade.timer = duration;
        barricade.damage = damage;
        barricade.cripplesAttackers = crippleAttackers;
        barricade.blastOnDestroy = blastOnDestroy;
    }

    // The first standing barricade just ahead of the gobbo (gobbos walk left).
    public static Barricade FindBlocking(Enemy enemy)
    {
        Vector3 enemyPos = enemy.transform.position;
        for (int i = 0; i < activeBarricades.Count; i++)
        {
            Barricade b = activeBarricades[i];
            if (b.isBroken) continue;

            float dx = enemyPos.x - b.transform.position.x;
            float dy = enemyPos.y - b.transform.position.y;
            // Blocks only a gobbo level with or to the right of the barricade within 0.9 units. A
            // barricade at x 3 blocks a gobbo at x 3.5 (dx 0.5) but not one at 2.9 (dx -0.1),
            // which is already past it.
            if (dx >= 0f && dx <= BlockRangeX && Mathf.Abs(dy) <= BlockRangeY)
            {
                return b;
            }
        }
        return null;
    }

    private void OnEnable()
    {
        activeBarricades.Add(this);
    }

    private void OnDisable()
    {
        activeBarricades.Remove(this);
    }

    private void Update()
    {
        timer -= Time.deltaTime;
        // Running out of time destroys the wall without the blast, which only Break triggers.
        if (timer <= 0f && !isBroken)
        {
            isBroken = true;
            Destroy(gameObject);
        }
    }

    public void TakeHit(Enemy enemy)
    {
        if (isBroken) return;

        // The attacker is crippled and damaged on every hit, including the hit that breaks the
        // wall.
        HurtAttacker(enemy);
        currentHealth--;
        if (currentHealth <= 0)
        {
            Break();
        }
    }

    public void DestroyByBoss(Enemy enemy)
    {
        if (isBroken) return;

        HurtAttacker(enemy);
        Break();
    }

    private void HurtAttacker(Enemy attacker)
    {
        if (cripplesAttackers && attacker.StatusEffects != null)
        {
            attacker.StatusEffects.ApplyCripple(2f, DamageSource.Barricade);
        }
        if (damage > 0)
        {
            attacker.TakeDamage(damage, null, DamageSource.Barricade);
        }
    }

    private void Break()
    {
        isBroken = true;

        // The blast reuses the contact damage value, so a barricade with damage 0 never blasts,
        // even with the Lv.2 item.
        if (blastOnDestroy && damage > 0)
        {
            Vector3 center = transform.position;
            bool hitAny = false;
            Collider2D[] hits = Physics2D.OverlapCircleAll(center, BlastRadius);
            foreach (Collider2D hit in hits)
            {
                Enemy e = hit.GetComponent<Enemy>();
                if (e != null && !e.IsDead)
                {
                    e.TakeDamage(damage, null, DamageSource.Barricade);
                    hitAny = true;
                }
            }
            // The indicator shows only when at least one living gobbo was hit.
            if (hitAny)
            {
                AreaDamageIndicator.Show(center, BlastRadius, AreaDamageIndicator.ExplosionColor);
            }
        }

        Destroy(gameObject);
    }
}
