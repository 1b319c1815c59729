/*
 * Spawns a wall that pulls non-boss enemies within a radius onto itself every frame, counts down a
 * lifetime, and strikes back at each attacker at most once per second. Setup is called after
 * spawning to set health, lifetime and the variant flags, and to build the health and
 * remaining-time sprite bars that UpdateBars rescales every frame. When the timer or health
 * reaches zero, DestroyObstacle releases the taunted enemies, may freeze enemies in a widened
 * circle, and removes the object. The taunt and freeze queries share one static collider buffer.
 */
using UnityEngine;
using System.Collections.Generic;

//Script for Ice Wall: taunts enemies, can become Frost Nova on destroy, is destroyed by a boss on contact, Asteroid cripples attackers

public class Glacier : MonoBehaviour
{
    /// <summary>
    /// Base radius of the freeze burst, before the player's spell area bonus is added to it.
    /// </summary>
    private const float FrostNovaRadius = 4f;

    [SerializeField] private float maxHealth = 5f;
    [SerializeField] private float duration = 5f;
    [SerializeField] private float tauntRadius = 3f;
    /// <summary>
    /// Grace period in seconds after Awake or Setup, during which TakeDamage still strikes back and
    /// cripples attackers but leaves health unchanged.
    /// </summary>
    private float spawnInvulnerableTimer = 1f;
    public bool isFrostNovaOnDestroy = false;
    public bool isAsteroid = false;
    private float currentHealth;
    /// <summary>
    /// Used only to read the spell area bonus; it stays null unless Setup runs, and then the bonus
    /// counts as 0.
    /// </summary>
    private PlayerController cachedPlayer;
    /// <summary>
    /// Seconds left to live; it is also passed each frame as the taunt duration, so every taunt is
    /// renewed to the wall's remaining lifetime.
    /// </summary>
    private float timer;
    /// <summary>
    /// Guards DestroyObstacle so it runs once, though both Update and TakeDamage can reach it in
    /// the same frame.
    /// </summary>
    private bool isDestroyed = false;
    /// <summary>
    /// Maps each attacker to the Time.time at which it may next take counter damage.
    /// </summary>
    private readonly Dictionary<Enemy, float> attackerDamageTimers = new Dictionary<Enemy, float>();
    /// <summary>
    /// Example: an attacker countered at t=3.2 cannot be countered again before t=4.2.
    /// </summary>
    private const float AttackerDamageInterval = 1f;

    // HP / duration bars live on a child container above the wall.
    // HP is green (or orange for Asteroid), duration is cyan (or yellow).
    private Transform hpFillTransform;
    private GameObject hpBarContainer;        // Whole HP bar lives here so
                                              // the wall can toggle its
                                              // visibility without touching
                                              // the duration bar.
    private float initialBarWidth = 1.6f;
    private Transform durFillTransform;
    private static Sprite s_boxSprite;

    /// <summary>
    /// Builds the sprite once from the built-in white texture, with pixels-per-unit equal to its
    /// width, so the sprite is one unit wide and localScale gives sizes directly in units;
    /// SpriteRenderer color supplies the tint.
    /// </summary>
    internal static Sprite GetBoxSprite()
    {
        if (s_boxSprite == null)
        {
            Texture2D tex = Texture2D.whiteTexture;
            s_boxSprite = Sprite.Create(
                tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f),
                tex.width
            );
        }
        return s_boxSprite;
    }

    /// <summary>
    /// Takes defaults from the serialized fields, so a wall that never gets Setup still expires and
    /// taunts, but it has no bars.
    /// </summary>
    void Awake()
    {
        currentHealth = maxHealth;
        timer = duration;
        spawnInvulnerableTimer = 1f;
    }

    /// <summary>
    /// Overwrites the Awake defaults and restarts the grace period; calling it again rebuilds the
    /// bars with the new colours.
    /// </summary>
    public void Setup(float hp, float dur, bool frostNova = false, bool asteroid = false)
    {
        maxHealth = hp;
        currentHealth = maxHealth;
        duration = dur;
        timer = dur;
        spawnInvulnerableTimer = 1f;
        isFrostNovaOnDestroy = frostNova;
        isAsteroid = asteroid;
        // Searches the scene when no GameManager instance exists.
        cachedPlayer = GameManager.Instance != null ? GameManager.Instance.Player : FindFirstObjectByType<PlayerController>();
        CreateBars();
        UpdateBars();
    }

    /// <summary>
    /// Builds a 2-bar status container above the wall: HP on top,
    /// duration below. Colors differ between normal walls and the
    /// Asteroid wall, so creating the walls never needs scene
    /// prefabs or Resources assets.
    /// </summary>
    private void CreateBars()
    {
        // Removes the container left by an earlier Setup, so repeated calls don't stack bars;
        // Destroy is deferred until the end of the frame while in play, and the editor path
        // removes it at once.
        Transform existingBars = transform.Find("BarContainer");
        if (existingBars != null)
        {
            if (Application.isPlaying)
            {
                Destroy(existingBars.gameObject);
            }
            else
            {
                DestroyImmediate(existingBars.gameObject);
            }
        }
        Sprite boxSprite = GetBoxSprite();
        GameObject containerObj = new GameObject("BarContainer");
        containerObj.transform.SetParent(transform, false);
        containerObj.transform.localPosition = new Vector3(0f, 1.35f, 0f);
        containerObj.AddComponent<BarVisibility>();

        // HP half.
        hpBarContainer = new GameObject("HP_Bar");
        hpBarContainer.transform.SetParent(containerObj.transform, false);

        GameObject hpBgObj = new GameObject("HP_Bg");
        hpBgObj.transform.SetParent(hpBarContainer.transform, false);
        hpBgObj.transform.localPosition = new Vector3(0f, 0f, 0f);
        // Backgrounds sort at 20 and fills at 21, so each fill draws over its background.
        hpBgObj.transform.localScale = new Vector3(initialBarWidth + 0.08f, 0.2f, 1f);
        SpriteRenderer hpBgSR = hpBgObj.AddComponent<SpriteRenderer>();
        hpBgSR.sprite = boxSprite;
        hpBgSR.color = new Color(0f, 0f, 0f, 0.75f);
        hpBgSR.sortingOrder = 20;

        GameObject hpFillObj = new GameObject("HP_Fill");
        hpFillObj.transform.SetParent(hpBarContainer.transform, false);
        hpFillObj.transform.localPosition = new Vector3(0f, 0f, 0f);
        hpFillObj.transform.localScale = new Vector3(initialBarWidth, 0.16f, 1f);
        SpriteRenderer hpFillSR = hpFillObj.AddComponent<SpriteRenderer>();
        hpFillSR.sprite = boxSprite;
        hpFillSR.color = isAsteroid
            ? new Color(1.0f, 0.35f, 0.1f, 1f)   // orange
            : new Color(0.2f, 0.85f, 0.3f, 1f);  // green
        hpFillSR.sortingOrder = 21;
        hpFillTransform = hpFillObj.transform;

        // Hides or shows only the HP half; the duration bar is parented to the outer container and
        // stays visible.
        RefreshHealthBarVisibility();

        // Duration half.
        GameObject durBgObj = new GameObject("Dur_Bg");
        durBgObj.transform.SetParent(containerObj.transform, false);
        // The duration bar sits 0.22 units below the HP bar.
        durBgObj.transform.localPosition = new Vector3(0f, -0.22f, 0f);
        durBgObj.transform.localScale = new Vector3(initialBarWidth + 0.08f, 0.16f, 1f);
        SpriteRenderer durBgSR = durBgObj.AddComponent<SpriteRenderer>();
        durBgSR.sprite = boxSprite;
        durBgSR.color = new Color(0f, 0f, 0f, 0.75f);
        durBgSR.sortingOrder = 20;

        GameObject durFillObj = new GameObject("Dur_Fill");
        durFillObj.transform.SetParent(containerObj.transform, false);
        durFillObj.transform.localPosition = new Vector3(0f, -0.22f, 0f);
        durFillObj.transform.localScale = new Vector3(initialBarWidth, 0.12f, 1f);
        SpriteRenderer durFillSR = durFillObj.AddComponent<SpriteRenderer>();
        durFillSR.sprite = boxSprite;
        durFillSR.color = isAsteroid
            ? new Color(1.0f, 0.85f, 0.2f, 1f)   // yellow
            : new Color(0.25f, 0.85f, 1f, 1f);   // cyan
        durFillSR.sortingOrder = 21;
        durFillTransform = durFillObj.transform;
    }

    /// <summary>
    /// Public so a settings change can be pushed to live walls; it does nothing before CreateBars
    /// has run.
    /// </summary>
    public void RefreshHealthBarVisibility()
    {
        if (hpBarContainer != null)
        {
            hpBarContainer.SetActive(VisualSettings.ShowHealthBars);
        }
    }

    private void UpdateBars()
    {
        // The maxHealth and duration checks keep the ratios from dividing by zero.
        if (maxHealth > 0f && hpFillTransform != null)
        {
            float hpRatio = Mathf.Clamp01(currentHealth / maxHealth);
            Vector3 hpScale = hpFillTransform.localScale;
            hpScale.x = initialBarWidth * hpRatio;
            hpFillTransform.localScale = hpScale;
            // Anchor the shrink to the LEFT edge of the container so the
            // bar drains left-to-right regardless of how it's sized at
            // setup time.
            Vector3 hpPos = hpFillTransform.localPosition;
            // Example: width 1.6 at ratio 0.75 gives a fill 1.2 wide at x = -0.5 * 1.6 * 0.25 =
            // -0.2, spanning -0.8 to 0.4, so the left end stays at -0.8.
            hpPos.x = -0.5f * (initialBarWidth * (1f - hpRatio));
            hpFillTransform.localPosition = hpPos;
        }
        if (duration > 0f && durFillTransform != null)
        {
            float durRatio = Mathf.Clamp01(timer / duration);
            Vector3 durScale = durFillTransform.localScale;
            durScale.x = initialBarWidth * durRatio;
            durFillTransform.localScale = durScale;
            Vector3 durPos = durFillTransform.localPosition;
            durPos.x = -0.5f * (initialBarWidth * (1f - durRatio));
            durFillTransform.localPosition = durPos;
        }
    }

    void Start()
    {
        // Taunts once before the first Update, so enemies react in the same frame the wall becomes
        // active.
        TauntEnemies();
    }

    void Update()
    {
        if (spawnInvulnerableTimer > 0f)
        {
            spawnInvulnerableTimer -= Time.deltaTime;
        }

        timer -= Time.deltaTime;

        // Bars are refreshed before the expiry check, so they show the final state on the frame
        // the wall dies.
        UpdateBars();

        if (timer <= 0f || currentHealth <= 0f)
        {
            DestroyObstacle();
        }
        else
        {
            // Taunting continues only while the wall survives, so enemies are never pointed at an
            // object that is being removed.
            TauntEnemies();
        }
    }

    void TauntEnemies()
    {
        int hitCount = GetOverlapHits(transform.position, tauntRadius);
        for (int i = 0; i < hitCount; i++)
        {
            Enemy enemy = overlapHitBuffer[i].GetComponent<Enemy>();
            if (enemy != null && enemy.StatusEffects != null)
            {
                if (enemy.GobboType == GobboType.Boss)
                {
                    if (!enemy.IsDead)
                    {
                        float distSqr = (enemy.transform.position - transform.position).sqrMagnitude;
                        // A boss closer than about 1.1 units (squared distance 1.2) counts as
                        // touching; the zero damage passed to TakeDamage becomes full health for a
                        // boss.
                        if (distSqr <= 1.2f)
                        {
                            TakeDamage(0f, enemy, 0);
                            // Stops scanning once the boss contact has destroyed the wall, so no
                            // further enemies are taunted toward it.
                            if (currentHealth <= 0f) return;
                        }
                    }
                }
                else
                {
                    enemy.StatusEffects.SetTauntTarget(transform, timer);
                }
            }
        }
    }

    void ReleaseEnemies()
    {
        // Scans every active enemy and clears only those taunted by this wall, so taunts from
        // other walls stay in place.
        foreach (Enemy enemy in EnemyRegistry.ActiveEnemies)
            if (enemy != null && enemy.StatusEffects != null &&
                enemy.StatusEffects.TauntTarget == transform)
            {
                enemy.StatusEffects.ClearTauntTarget();
            }
    }

    public void TakeDamage(float dmg, Enemy attacker = null, int spellDamage = 0)
    {
        // Counter damage and the cripple come before the grace check, so attackers pay even while
        // the wall itself can't be hurt; the cripple is applied on every hit, and the counter
        // damage only once per interval.
        if (attacker != null)
        {
            if (isAsteroid && attacker.StatusEffects != null)
            {
                attacker.StatusEffects.ApplyCripple(2f, DamageSource.Spell);
            }

            float nextAllowedDamageTime;
            if (!attackerDamageTimers.TryGetValue(attacker, out nextAllowedDamageTime) ||
                Time.time >= nextAllowedDamageTime)
            {
                // Deals 1 plus spellDamage; boss contact passes 0, so it deals 1.
                attacker.TakeDamage(1 + spellDamage, null, DamageSource.Spell);
                attackerDamageTimers[attacker] = Time.time + AttackerDamageInterval;
            }
        }

        if (spawnInvulnerableTimer > 0f)
        {
            return;
        }

        // Any boss hit drains all health at once, whatever dmg is passed in.
        if (attacker != null && attacker.GobboType == GobboType.Boss)
        {
            dmg = maxHealth;
        }

        currentHealth -= dmg;
        UpdateBars();

        if (currentHealth <= 0f)
        {
            DestroyObstacle();
        }
    }

    void DestroyObstacle()
    {
        if (isDestroyed)
        {
            return;
        }
        isDestroyed = true;
        ReleaseEnemies();

        if (isFrostNovaOnDestroy)
        {
            // Example: a 1.5 area bonus widens the freeze radius from 4 to 5.5.
            float aoeBonus = cachedPlayer != null ? cachedPlayer.GetSpellAoeBonus() : 0f;
            float effectiveRadius = FrostNovaRadius + aoeBonus;

            int hitCount = GetOverlapHits(transform.position, effectiveRadius);
            bool anyFrozen = false;
            for (int i = 0; i < hitCount; i++)
            {
                Enemy enemy = overlapHitBuffer[i].GetComponent<Enemy>();

                // Skips enemies that report they can't be frozen, and marks whether any enemy was
                // frozen so the indicator only shows when the burst did something.
                if (enemy != null && enemy.StatusEffects != null && enemy.CanBeFrozenOrBlocked())
                {
                    enemy.StatusEffects.ApplyFreeze(1f, DamageSource.Spell);
                    anyFrozen = true;
                }
            }

            if (anyFrozen)
            {
                AreaDamageIndicator.Show(transform.position, effectiveRadius, Color.white);
            }
        }

        // Destroy is deferred while in play, and the isDestroyed flag blocks a second run in the
        // meantime.
        if (Application.isPlaying)
        {
            Destroy(gameObject);
        }
        else
        {
            DestroyImmediate(gameObject);
        }
    }

    /// <summary>
    /// Static, so every wall shares one buffer; it starts at 16 entries and only grows.
    /// </summary>
    private static Collider2D[] overlapHitBuffer = new Collider2D[16];

    private static int GetOverlapHits(Vector2 position, float radius)
    {
        int hitCount = Physics2D.OverlapCircleNonAlloc(position, radius, overlapHitBuffer);
        // A full buffer may mean colliders were left out, so the buffer doubles and the query runs
        // again until there is room; for example, 20 colliders fill 16 slots, the buffer grows to
        // 32, and the query returns 20.
        while (hitCount == overlapHitBuffer.Length)
        {
            System.Array.Resize(ref overlapHitBuffer, overlapHitBuffer.Length * 2);
            hitCount = Physics2D.OverlapCircleNonAlloc(position, radius, overlapHitBuffer);
        }

        return hitCount;
    }

    void OnDestroy()
    {
        // Releases taunts when the object is destroyed by other means, such as an outside Destroy
        // call or a scene unload; after DestroyObstacle it finds only enemies taunted toward the
        // wall since then.
        ReleaseEnemies();
    }

}
