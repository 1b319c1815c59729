/*
 * Drives one pet that seeks out enemies and attacks them on a timer. Setup must run first to set
 * the owner, the starting position and the small sprite. Each Update then asks the player whether
 * this pet is the big or the fast held pet, resizes it and swaps its sprite. It picks a target
 * from EnemyRegistry.ActiveEnemies, moves beside that target and attacks when in range. Big pets
 * deal double damage and also splash nearby enemies.
 */
using System.Collections.Generic;
using UnityEngine;

public class PetGobbo : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private float followSpeed = 9.0f; 
    [SerializeField] private float attackInterval = 1.0f; 
    [SerializeField] private float attackRange = 2.5f; 
    [SerializeField] private float wobbleFreq = 16.0f;
    [SerializeField] private float wobbleAngle = 10.0f;
    [SerializeField] private float enemyTargetEdgeDistance = 16f;
    [SerializeField] private Sprite bigSprite;
    /// <summary>
    /// Captured in Setup from the renderer's starting sprite, and restored whenever the pet stops
    /// being big.
    /// </summary>
    private Sprite smallSprite;

    private PlayerController player;
    private int petIndex;
    private float attackTimer;
    private float wobbleTimer;
    private Vector3 targetOffset;
    private Vector3 velocity = Vector3.zero;
    private GameObject projectilePrefab;
    private SpriteRenderer spriteRenderer;
    private const float SplashRadius = 2f;

    /// <summary>
    /// Kept across frames and replaced only when it is null, dead or at zero health.
    /// </summary>
    private Enemy currentTarget;

    // each pet gets its own placement around the player
    // pet 0 is 135deg from the player, pet 1 is 185deg
        public void Setup(PlayerController owner, int index, GameObject projPrefab)
    {
        player = owner;
        petIndex = index;
        projectilePrefab = projPrefab;


        // space the pets 50 degrees apart, so they dont stack on top of each other
        float angle = 135 + (petIndex * 50); 
        // Rotates a unit right vector by the angle and scales it to 1.8. For example, pet 0 at 135
        // degrees starts about 1.27 left of and 1.27 above the player.
        targetOffset = Quaternion.Euler(0, 0, angle) * Vector3.right * 1.8f;

        transform.position = player.transform.position + targetOffset;
        transform.localScale = new Vector3(0.75f, 0.75f, 1f);

        spriteRenderer   = GetComponent<SpriteRenderer>();
        if (spriteRenderer == null)
            spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        smallSprite = spriteRenderer.sprite;
        // Starting the counter at a random value between 0.2 and attackInterval staggers the first
        // attacks of pets that are set up together.
        attackTimer = Random.Range(0.2f, attackInterval);
    }

    private void Update()
    {
        if (player == null)
        {
            // Falls back to a scene search when no owner is set. It returns early and does nothing
            // while no player exists.
            player = FindFirstObjectByType<PlayerController>();
            if (player == null) return;
        }

        #region BIG PET
        bool isBig = player.IsBigHeldPet(this);
        float targetScale = isBig ? 1f : 0.75f;
        // Scale is reset every frame, so Setup's 0.75 only holds until the first Update.
        transform.localScale = new Vector3(targetScale, targetScale, 1f);

        //swap sprite yay
        if (isBig && spriteRenderer != null && bigSprite != null
            && spriteRenderer.sprite != bigSprite)
            spriteRenderer.sprite = bigSprite;
        else if (!isBig && spriteRenderer != null && bigSprite != null && spriteRenderer.sprite == bigSprite)
            spriteRenderer.sprite = smallSprite;
        #endregion
        #region TARGETING + MOVEMENT
        // re aquire if target is NULL (could be dead)
        if (currentTarget == null || currentTarget.IsDead || currentTarget.CurrentHealth <= 0)
        {
            currentTarget = FindRandomEnemy();
        }

        if (currentTarget != null)
        {
            // stand a fixed distance to the left of the target
            float spreadDistance = 1.0f; 
            Vector3 spreadPos = currentTarget.transform.position + (Vector3.left * spreadDistance);

                    // --- DISTANCE CHECK FOR ATTACKING ---
            float distToTarget = Vector2.Distance(transform.position,
                currentTarget.transform.position);
            
            // Attack range is measured to the target itself, while the 0.1 movement threshold
            // below uses the standing spot beside it.
            float distToSpreadPos = Vector2.Distance(transform.position, spreadPos);

            #region MOVEMENT + WOBBLE
            if (distToSpreadPos > 0.1f)
            {
                // SmoothDamp eases toward the spot with a smoothing time of 0.15 seconds, capped
                // at followSpeed units per second.
                transform.position = Vector3.SmoothDamp(transform.position, spreadPos, 
                    ref velocity, 0.15f, followSpeed);
                
                 //client settings for animations
                if (VisualSettings.ShowAnimations)
                {
                    // Wobble only advances while moving. The sine swings the tilt between minus
                    // and plus wobbleAngle degrees.
                    wobbleTimer += Time.deltaTime * wobbleFreq;
                    float angleOffset = Mathf.Sin(wobbleTimer) * wobbleAngle;
                    transform.localRotation = Quaternion.Euler(0, 0, angleOffset);
                }
                else
                    transform.localRotation = Quaternion.identity;
            }
            else transform.localRotation = Quaternion.identity;

             // The timer keeps counting while out of range, so a pet that has waited long enough
             // attacks as soon as it comes within range.
             attackTimer += Time.deltaTime;
            if (attackTimer >= GetEffectiveAttackInterval() && distToTarget <= attackRange)
            {
                attackTimer = 0f;
                PerformAttack(currentTarget);
            }
            #endregion
        }
        else
        {
            transform.localRotation = Quaternion.identity;
        }
        #endregion
    }

    private float GetEffectiveAttackInterval()
    {
        // For example, a fast held pet with a multiplier of 2 attacks every 0.5 / 2 = 0.25
        // seconds. The 0.01 floor keeps a zero multiplier from dividing by zero.
        float baseInterval = player.IsFastHeldPet(this) ? 0.5f : 1f;
        return baseInterval / Mathf.Max(0.01f, player.GetPetAttackSpeedMultiplier());
    }

    private Enemy FindRandomEnemy()
    {
        List<Enemy> closeEnemies = new List<Enemy>();
        float maxTargetX = enemyTargetEdgeDistance; 
        Vector2 playerPosition = player.transform.position;

        // Filter enemies
                foreach (Enemy e in EnemyRegistry.ActiveEnemies)
        {
            if (e != null && e.gameObject.activeInHierarchy && !e.IsDead && e.CurrentHealth > 0)
            {
                // Only the x coordinate is compared, so any enemy at or left of
                // enemyTargetEdgeDistance qualifies, whatever its height.
                if (e.transform.position.x <= maxTargetX) 
                    closeEnemies.Add(e);
            }
        }

        if (closeEnemies.Count == 0) return null;

        // Squared distance from the player sorts in the same order as true distance, without a
        // square root.
        closeEnemies.Sort((a, b) =>
        {
            float distA = ((Vector2)a.transform.position - playerPosition).sqrMagnitude;
            float distB = ((Vector2)b.transform.position - playerPosition).sqrMagnitude;

            return distA.CompareTo(distB);
        });

        // Fast enemies among the ten nearest are preferred. For example, with 14 candidates and
        // none of them fast, one of the nearest 10 is chosen at random, since the integer
        // Random.Range excludes its upper bound.
        int topNCount = Mathf.Min(10, closeEnemies.Count);
        List<Enemy> fastEnemies = new List<Enemy>();
        for (int i = 0; i < topNCount; i++)
        {
            if (closeEnemies[i].GobboType == GobboType.Fast)
                fastEnemies.Add(closeEnemies[i]);
        }

        if (fastEnemies.Count > 0)
            return fastEnemies[Random.Range(0, fastEnemies.Count)];

        return closeEnemies[Random.Range(0, topNCount)];
    }

    private void PerformAttack(Enemy target)
    {
        attackInterval = GetEffectiveAttackInterval();
        if (target == null) return;

        // Each bonus point adds 2. A bonus of 3 gives 2 + 6 = 8, which becomes 16 for the big pet.
        int baseDamage = 2 + (2 * player.GetPetGobboDamageBonus());
        bool isBig = player.IsBigHeldPet(this);
        if (isBig) baseDamage *= 2;

        target.TakeDamage(baseDamage, target.transform.position, DamageSource.PetGobbo);

        if (isBig)
        {
            Vector3 hitCenter = target.transform.position;
            AreaDamageIndicator.Show(hitCenter, SplashRadius, Color.white);
            // Iterate backwards to prevent crash if enemy is destroyed mid-loop
            var list = EnemyRegistry.ActiveEnemies;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (i >= list.Count) continue; // Safety check
                Enemy e = list[i];
                if (e == null) continue;
                if (e == target || e.IsDead) continue;
                if (!e.gameObject.activeInHierarchy)
                    continue;

                // The splash uses the same damage as the main hit and skips the target, so the
                // target is not struck twice. Positions are compared squared, within 2 units,
                // against 4.
                if (((Vector2)e.transform.position - (Vector2)hitCenter)
                    .sqrMagnitude <= SplashRadius * SplashRadius)
                    e.TakeDamage(baseDamage, e.transform.position, DamageSource.PetGobbo);
            }
        }
    }
}
