/*
 * Flies a homing castle shot at 16 units/s, steering toward its target transform each tick. Hits
 * are resolved both by an overlap check in Tick and by trigger callbacks. Each hit damages an
 * enemy once (tracked by instance ID) and applies the configured status effects. With the castle
 * item, a hit may redirect the shot to the nearest unhit enemy within 10 units at half damage;
 * otherwise the shot is spent and destroyed. Setup resets per-shot state and schedules destruction
 * after 4 seconds.
 */
using UnityEngine;

public class CastleProjectile : MonoBehaviour
{
    private const float OverlapHitRadius = 0.3f;

    private Vector2 direction;
    private Transform target;
    private int damage;
    private bool appliesBurn;
    private bool appliesCold;
    private bool appliesCripple;
    private bool appliesPoison;
    private float speed = 16f;
    private float lifetime = 4f;
    /// <summary>
    /// Counts redirects; any value above zero halves the damage dealt.
    /// </summary>
    private int chainsUsed = 0;
    private const float ChainRange = 10f;

    private readonly System.Collections.Generic.HashSet<int> hitEnemies = new System.Collections.Generic.HashSet<int>();
    private DamageSource damageSource = DamageSource.CastleArrow;
    private bool spins = false;
    private static Collider2D[] overlapHitBuffer = new Collider2D[16];
    private UpgradeId activeItem = UpgradeId.None;
    private int activeItemLevel = 0;
    private int numOfHits = 0;
    /// <summary>
    /// Blocks further hits once destruction has been requested, since Destroy is deferred to the
    /// end of the frame and more overlaps or trigger callbacks can still arrive.
    /// </summary>
    private bool isSpent = false;
    private void OnEnable()
    {
        ProjectileRegistry.Register(this);
    }

    private void OnDisable()
    {
        ProjectileRegistry.Unregister(this);
    }

    public void Setup(Vector2 direction, Transform target, int damage, bool appliesBurn, bool appliesCold, bool appliesCripple = false, bool appliesPoison = false, bool spins = false, UpgradeId item = UpgradeId.None, int itemLevel = 0, DamageSource source = DamageSource.CastleArrow)
    {
        damageSource = source; // Default source for Castle projectiles is CastleArrow, but this can be overridden if needed
        this.direction = direction.normalized;
        this.target = target;
        this.damage = damage;
        this.appliesBurn = appliesBurn;
        this.appliesCold = appliesCold;
        this.appliesCripple = appliesCripple;
        this.appliesPoison = appliesPoison;
        activeItemLevel = itemLevel;
        activeItem = item;
        chainsUsed = 0;
        hitEnemies.Clear();
        this.spins = spins;
        float initialAngle = Mathf.Atan2(this.direction.y, this.direction.x) * Mathf.Rad2Deg;
        transform.rotation = Quaternion.Euler(0f, 0f, initialAngle);
        Destroy(gameObject, lifetime);
    }

    internal void Tick(float deltaTime)
    {
        if (target != null)
        {
            Vector2 desiredDirection = (target.position - transform.position).normalized;
            // A lerp factor of deltaTime × 8 turns the shot gradually, about 0.13 per tick at 60
            // fps. At 0.125 s or more it snaps fully to the target.
            direction = Vector2.Lerp(direction, desiredDirection, deltaTime * 8f).normalized;

            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            // When animations are on, a spinning shot subtracts time × 720 (two turns per second);
            // a burn shot is turned 90° the other way. Rotation is left unchanged while there is
            // no target.
            transform.rotation = Quaternion.Euler(0f, 0f, angle - (spins && VisualSettings.ShowAnimations ? Time.time * 720f : (appliesBurn ? -90f : 0f)));
        }

        transform.position += (Vector3)(direction * (speed * deltaTime));

        // The static overlap buffer doubles and the query reruns whenever the results fill it.
        int collisionCount = Physics2D.OverlapCircleNonAlloc(transform.position, OverlapHitRadius, overlapHitBuffer);
        while (collisionCount == overlapHitBuffer.Length)
        {
            System.Array.Resize(ref overlapHitBuffer, overlapHitBuffer.Length * 2);
            collisionCount = Physics2D.OverlapCircleNonAlloc(transform.position, OverlapHitRadius, overlapHitBuffer);
        }

        for (int i = 0; i < collisionCount; i++)
        {
            Collider2D collision = overlapHitBuffer[i];
            // This pre-check reads the Enemy from the collider itself and skips enemies already
            // hit; ResolveHit repeats the lookup on the parent.
            Enemy potentialTarget = collision.GetComponent<Enemy>();
            if (potentialTarget == null || hitEnemies.Contains(potentialTarget.GetInstanceID()))
            {
                continue;
            }
            ResolveHit(collision);
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        Enemy hitEnemy = collision.GetComponentInParent<Enemy>();
        if (hitEnemy == null)
        {
            return;
        }

        if (!hitEnemies.Contains(hitEnemy.GetInstanceID()))
        {
            ResolveHit(collision);
        }
    }

    private static int HalfDamage(int value)
    {
        // Examples: 5 × 0.5 = 2.5 rounds away from zero to 3. Values of 1 or 0 still yield 1.
        return Mathf.Max(1, (int)System.Math.Round(value * 0.5, System.MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Compares squared distances with a strict less-than, so an enemy exactly 10 units away is not
    /// chosen. Dead, inactive and already-hit enemies are skipped.
    /// </summary>
    private Enemy FindNextChainTarget(float range = ChainRange)
    {
        Enemy nextEnemy = null;
        float nearestSqrDistance = range * range;

        foreach (Enemy enemy in EnemyRegistry.ActiveEnemies)
        {
            if (enemy == null || enemy.IsDead || enemy.CurrentHealth <= 0 || !enemy.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (hitEnemies.Contains(enemy.GetInstanceID()))
            {
                continue;
            }

            Vector2 toEnemy = (Vector2)transform.position - (Vector2)enemy.transform.position;
            float sqrDistance = toEnemy.sqrMagnitude;
            if (sqrDistance < nearestSqrDistance)
            {
                nearestSqrDistance = sqrDistance;
                nextEnemy = enemy;
            }
        }

        return nextEnemy;
    }

    private void ResolveHit(Collider2D collision)
    {
        Enemy enemy = collision.GetComponentInParent<Enemy>();
        if (isSpent || enemy == null)
        {
            return;
        }

        // The ID is marked before damage, so the chain search below cannot pick this enemy again.
        hitEnemies.Add(enemy.GetInstanceID());
        int appliedDamage = chainsUsed > 0 ? HalfDamage(damage) : damage;
        enemy.TakeDamage(appliedDamage, transform.position, damageSource);
        numOfHits++;

        if (enemy.StatusEffects != null)
        {
            if (appliesBurn)
            {
                enemy.StatusEffects.ApplyBurn(1, false, damageSource);
            }
            if (appliesCold)
            {
                enemy.StatusEffects.ApplyCold(1, false, damageSource);
            }
            if (appliesCripple)
            {
                enemy.StatusEffects.ApplyCripple(2f, damageSource);
            }
            if (appliesPoison)
            {
                enemy.StatusEffects.ApplyPoison(1, false, damageSource);
            }
        }

        // numOfHits is already incremented when this check runs. At item level 2, hits 1 and 2 may
        // redirect and hit 3 ends the shot, for at most 3 enemies; level 0 never chains.
        if (activeItem == UpgradeId.Item_Castle && numOfHits <= activeItemLevel)
        {
            Enemy nextTarget = FindNextChainTarget(ChainRange);
            if (nextTarget != null)
            {
                chainsUsed++;
                target = nextTarget.transform;
                // Snaps the direction at once; the homing in Tick then keeps steering toward the
                // new target.
                direction = (Vector2)(target.position - transform.position).normalized;
                return;
            }
        }

        isSpent = true;
        Destroy(gameObject);
    }
}
