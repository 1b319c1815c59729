/*
 * Moves a castle shot along a parabolic arc from its position at Setup toward a target point, in
 * one of two modes. A bomb explodes at the first live enemy swept by a circle cast, or on arrival,
 * damaging enemies in a radius and spawning a fading blast sprite. A non-bomb shot follows its
 * live target's position, damages and cripples each enemy it sweeps through, then hits the target
 * on arrival. The hitEnemies set is shared by every hit path, so one projectile damages an enemy
 * at most once. Static helpers draw short-lived laser and lightning lines and apply laser damage
 * against a set the caller owns.
 */
using System.Collections.Generic;
using UnityEngine;

public class CastleGateProjectile : MonoBehaviour
{
    private const float TravelSpeed = 16f;
    private const float ProjectileHitRadius = 0.3f;
    private const float CrippleArcHeight = 8f;
    private const float ExplosionDuration = 0.16f;

    /// <summary>
    /// Instance IDs of enemies already damaged by this projectile. Cripple hits and explosion
    /// damage both add to it, so an enemy swept earlier is skipped on arrival.
    /// </summary>
    private readonly HashSet<int> hitEnemies = new HashSet<int>();
    /// <summary>
    /// The per-instance cast buffer and the static overlap buffer are only ever enlarged, by
    /// doubling, whenever a query fills them.
    /// </summary>
    private RaycastHit2D[] enemyHitBuffer = new RaycastHit2D[16];
    private static Collider2D[] explosionHitBuffer = new Collider2D[16];
    /// <summary>
    /// Multiplies the size-normalised scale, so a bomb spans about 1.5 × 0.67 ≈ 1.0 units across
    /// its largest sprite dimension.
    /// </summary>
    private float bombScale = 0.67f;
    private DamageSource damageSource = DamageSource.CastleSnowball;

    private static Material laserMaterial;
    private static Material blastMaterial;
    private ContactFilter2D enemyHitFilter;
    private SpriteRenderer spriteRenderer;
    private Sprite explosionSprite;
    private Vector3 startPosition;
    private Vector3 targetPosition;
    private float travelDuration;
    private float elapsed;
    private float arcHeight;
    private float damageRadius;
    private float crippleDuration;
    private int damage;
    private bool isBomb;
    private Color explosionColor;
    private Enemy target;
    private float bombRotation;

    private void OnEnable()
    {
        ProjectileRegistry.Register(this);
    }

    private void OnDisable()
    {
        ProjectileRegistry.Unregister(this);
    }

    /// <summary>
    /// transform.position must already be the launch point, because it becomes startPosition. Call
    /// this before the first Tick.
    /// </summary>
    public void Setup(Vector3 targetPosition, Enemy target, int damage, bool isBomb, float damageRadius, float crippleDuration, Sprite explosionSprite)
    {
        this.targetPosition = targetPosition;
        this.target = target;
        this.damage = damage;
        this.isBomb = isBomb;
        damageSource = isBomb ? DamageSource.CastleBomb : DamageSource.CastleSnowball;
        this.damageRadius = damageRadius;
        this.crippleDuration = crippleDuration;
        this.explosionSprite = explosionSprite;
        // Includes trigger colliders on every layer and depth, so the circle cast catches
        // trigger-based enemy colliders.
        enemyHitFilter = new ContactFilter2D
        {
            useTriggers = true,
            useLayerMask = false,
            useDepth = false
        };

        spriteRenderer = GetComponent<SpriteRenderer>();
        // The sprite is scaled so its largest dimension equals this size. For example, a 0.5-unit
        // snowball sprite gets scale 0.75 / 0.5 = 1.5. A missing or zero-size sprite keeps the
        // prefab scale.
        float desiredVisualSize = isBomb ? 1.5f : 0.75f;
        if (spriteRenderer != null && spriteRenderer.sprite != null)
        {
            Vector3 spriteSize = spriteRenderer.sprite.bounds.size;
            float largestDimension = Mathf.Max(spriteSize.x, spriteSize.y);
            if (largestDimension > 0f)
            {
                transform.localScale = Vector3.one * (desiredVisualSize / largestDimension);
            }
        }

        startPosition = transform.position;
        float distance = Vector3.Distance(startPosition, targetPosition);
        // At 16 units/s, an 8-unit throw takes 0.5 s. A non-bomb is held to at least 1 s, so the
        // same throw takes 1 s. A zero-distance bomb gets 0, which Tick treats as instant arrival.
        travelDuration = distance / TravelSpeed;
        if (!isBomb)
        {
            travelDuration = Mathf.Max(1f, travelDuration);
        }
        // A bomb's arc is 18% of the distance, clamped to 2–5. For example, 10 units gives 2 (1.8
        // raised), 20 gives 3.6 and 40 gives 5.
        arcHeight = isBomb
            ? Mathf.Clamp(distance * 0.18f, 2f, 5f)
            : CrippleArcHeight;

        if (isBomb)
        {
            transform.localScale *= bombScale;
        }
        else
        {
            // Only the non-bomb shot is aimed once at launch; a bomb spins in Tick instead.
            Vector2 travelDirection = (targetPosition - startPosition).normalized;
            float angle = Mathf.Atan2(travelDirection.y, travelDirection.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }

        explosionColor = new Color(1f, 0.3f, 0.05f, 0.8f);
    }

    internal void Tick(float deltaTime)
    {
        // Homing keeps the endpoint on a live target. Once the target dies or is deactivated, the
        // last seen position stays as the endpoint.
        if (!isBomb && target != null && !target.IsDead && target.CurrentHealth > 0 && target.gameObject.activeInHierarchy)
        {
            targetPosition = target.transform.position;
        }

        elapsed += deltaTime;
        float t = travelDuration <= 0f ? 1f : Mathf.Clamp01(elapsed / travelDuration);
        Vector3 nextPosition = Vector3.Lerp(startPosition, targetPosition, t);
        // The parabola 4h·t(1−t) is zero at both ends and peaks at h when t = 0.5. With h = 8 and
        // t = 0.25, the offset is 8·4·0.25·0.75 = 6.
        float arcOffset = arcHeight * 4f * t * (1f - t);
        nextPosition.y += arcOffset;
        if (isBomb && VisualSettings.ShowAnimations)
        {
            bombRotation += 360f * deltaTime;
            transform.rotation = Quaternion.Euler(0f, 0f, bombRotation);
        }
        // The previous position is captured before moving, so the sweep covers exactly this tick's
        // segment, arc included.
        Vector3 previousPosition = transform.position;
        transform.position = nextPosition;

        // A bomb explodes at the first enemy swept and returns, so the arrival branch never runs
        // after Explode has destroyed it.
        if (isBomb && TryGetFirstEnemyHit(previousPosition, nextPosition, out Enemy firstHitEnemy, out Vector3 firstHitPosition))
        {
            Explode(firstHitPosition);
            return;
        }

        if (!isBomb)
        {
            HitCrippleEnemiesAlongPath(previousPosition, nextPosition);
        }

        // On arrival a bomb explodes even with no enemy nearby. A non-bomb hits its target, which
        // hitEnemies skips if it was swept already, then destroys itself.
        if (t >= 1f)
        {
            if (isBomb)
            {
                Explode(targetPosition);
            }
            else
            {
                HitCrippleEnemy(target, targetPosition);
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Casts a 0.3-radius circle along the segment. A full buffer may mean truncated results, so it
    /// doubles and recasts (16, 32, 64…) until the count is below capacity. A zero-length move
    /// returns 0.
    /// </summary>
    private int CastAlongPath(Vector3 from, Vector3 to)
    {
        Vector2 travel = (Vector2)(to - from);
        float distance = travel.magnitude;
        if (distance <= 0f)
        {
            return 0;
        }

        Vector2 direction = travel / distance;
        int hitCount = Physics2D.CircleCast(from, ProjectileHitRadius, direction, enemyHitFilter, enemyHitBuffer, distance);
        while (hitCount == enemyHitBuffer.Length)
        {
            System.Array.Resize(ref enemyHitBuffer, enemyHitBuffer.Length * 2);
            hitCount = Physics2D.CircleCast(from, ProjectileHitRadius, direction, enemyHitFilter, enemyHitBuffer, distance);
        }
        return hitCount;
    }

    private void HitCrippleEnemiesAlongPath(Vector3 from, Vector3 to)
    {
        Vector2 travel = (Vector2)(to - from);
        float distance = travel.magnitude;
        if (distance <= 0f)
        {
            return;
        }

        Vector2 direction = travel / distance;
        int hitCount = CastAlongPath(from, to);
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit2D hit = enemyHitBuffer[i];
            if (hit.collider == null)
            {
                continue;
            }

            Enemy enemy = hit.collider.GetComponentInParent<Enemy>();
            if (enemy == null || enemy.IsDead || enemy.CurrentHealth <= 0 || !enemy.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Rebuilds the contact point on the straight segment from hit.distance.
            Vector3 hitPoint = from + (Vector3)(direction * hit.distance);
            HitCrippleEnemy(enemy, hitPoint);
        }
    }

    /// <summary>
    /// Keeps the live enemy with the smallest hit distance; hitPosition stays at `to` when none is
    /// found. Unlike the cripple path, this does not consult hitEnemies.
    /// </summary>
    private bool TryGetFirstEnemyHit(Vector3 from, Vector3 to, out Enemy hitEnemy, out Vector3 hitPosition)
    {
        hitEnemy = null;
        hitPosition = to;

        Vector2 travel = (Vector2)(to - from);
        float distance = travel.magnitude;
        if (distance <= 0f)
        {
            return false;
        }

        Vector2 direction = travel / distance;
        int hitCount = CastAlongPath(from, to);
        float closestDistance = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit2D hit = enemyHitBuffer[i];
            if (hit.collider == null)
            {
                continue;
            }

            Enemy enemy = hit.collider.GetComponentInParent<Enemy>();
            if (enemy == null || enemy.IsDead || enemy.CurrentHealth <= 0 || !enemy.gameObject.activeInHierarchy)
            {
                continue;
            }

            // On equal distances, the first enemy in the buffer is kept.
            if (hit.distance >= closestDistance)
            {
                continue;
            }

            hitEnemy = enemy;
            closestDistance = hit.distance;
            hitPosition = from + (Vector3)(direction * hit.distance);
        }

        return hitEnemy != null;
    }

    private void HitCrippleEnemy(Enemy enemy, Vector3 hitPosition)
    {
        // HashSet.Add returns false for a duplicate, so one call both tests and marks the enemy
        // before any damage is dealt.
        if (enemy == null || enemy.IsDead || enemy.CurrentHealth <= 0 || !hitEnemies.Add(enemy.GetInstanceID()))
        {
            return;
        }

        enemy.TakeDamage(damage, hitPosition, damageSource);
        // Damage always lands, but the cripple is applied only when the enemy has a StatusEffects
        // component.
        if (enemy.StatusEffects != null)
        {
            enemy.StatusEffects.ApplyCripple(crippleDuration, damageSource);
        }
    }

    private void Explode(Vector3 explosionPosition)
    {
        // Overlaps every collider in damageRadius with no filter, using the same grow-and-retry
        // scheme on the static buffer.
        int overlapCount = Physics2D.OverlapCircleNonAlloc(explosionPosition, damageRadius, explosionHitBuffer);
        while (overlapCount == explosionHitBuffer.Length)
        {
            System.Array.Resize(ref explosionHitBuffer, explosionHitBuffer.Length * 2);
            overlapCount = Physics2D.OverlapCircleNonAlloc(explosionPosition, damageRadius, explosionHitBuffer);
        }

        bool hitAny = false;
        for (int i = 0; i < overlapCount; i++)
        {
            Collider2D hit = explosionHitBuffer[i];
            // The parent lookup also resolves child colliders. When damage is zero or less, no
            // enemy is damaged, so hitAny stays false and no indicator is shown.
            Enemy enemy = hit.GetComponentInParent<Enemy>();
            if (damage > 0 && enemy != null
                && !enemy.IsDead && enemy.CurrentHealth > 0 && hitEnemies.Add(enemy.GetInstanceID()))
            {
                // The hit is reported at each enemy's position rather than the blast centre.
                enemy.TakeDamage(damage, enemy.transform.position, damageSource);
                hitAny = true;
            }
        }

        // The indicator appears only when at least one enemy was newly damaged.
        if (hitAny)
        {
            AreaDamageIndicator.Show(explosionPosition, damageRadius, explosionColor, explosionSprite);
        }

        transform.position = explosionPosition;
        // With no explosion sprite, or AOE indicators turned off, no blast visual is created and
        // the projectile is simply destroyed.
        if (explosionSprite == null || !VisualSettings.ShowAoeIndicators)
        {
            Destroy(gameObject);
            return;
        }

        GameObject visual = new GameObject("CastleBombBlast");
        visual.transform.position = explosionPosition;
        SpriteRenderer visualRenderer = visual.AddComponent<SpriteRenderer>();
        visualRenderer.sprite = explosionSprite;
        visualRenderer.color = explosionColor;
        visualRenderer.sortingOrder = 20;

        // Created on first need and then shared by every blast visual. If the shader is not found,
        // the renderer keeps its default material.
        if (blastMaterial == null)
        {
            Shader sprites = Shader.Find("Sprites/Default");
            if (sprites != null)
            {
                blastMaterial = new Material(sprites);
            }
        }

        if (blastMaterial != null)
        {
            visualRenderer.sharedMaterial = blastMaterial;
        }

        // Copies the projectile's sorting layer and draws one order above it; order 20 is used
        // when the projectile has no renderer.
        visualRenderer.sortingLayerID = spriteRenderer != null ? spriteRenderer.sortingLayerID : visualRenderer.sortingLayerID;
        visualRenderer.sortingOrder = spriteRenderer != null ? spriteRenderer.sortingOrder + 1 : 20;

        Vector3 spriteSize = explosionSprite.bounds.size;
        float largestDimension = Mathf.Max(spriteSize.x, spriteSize.y);
        // Sizes the sprite so its largest dimension spans the damage diameter. For example, radius
        // 1.5 with a 0.5-unit sprite gives 3 / 0.5 = 6.
        float visualScale = largestDimension > 0f ? (damageRadius * 2f) / largestDimension : (damageRadius * 2f);
        visual.transform.localScale = Vector3.one * visualScale;

        // This scale becomes the visual's baseScale, so the blast grows from 80% to 100% of the
        // diameter while fading over 0.16 s.
        visual.AddComponent<CastleBombBlastVisual>().Setup(visualRenderer, visualScale, ExplosionDuration, explosionColor);
        Destroy(gameObject);
    }

    public static void ShowLaser(Vector3 start, Vector3 end)
    {
        ShowLaser(start, end, new Color(0.35f, 0.85f, 1f, 1f), new Color(0.7f, 0.95f, 1f, 0.9f));
    }

    /// <summary>
    /// The end colour keeps 90% of the start alpha, so a = 1 becomes 0.9.
    /// </summary>
    public static void ShowLaser(Vector3 start, Vector3 end, Color color)
    {
        Color endColor = color;
        endColor.a *= 0.9f;
        ShowLaser(start, end, color, endColor);
    }

    public static void ShowJaggedLightning(Vector3 start, Vector3 end, Color color, float widthScale = 1f)
    {
        Vector3 travel = end - start;
        float length = travel.magnitude;
        if (length <= Mathf.Epsilon)
        {
            return;
        }

        // The integer Random.Range excludes its maximum, so the bolt has 6–8 segments and 7–9
        // points. Both ends stay fixed.
        int segmentCount = Random.Range(6, 9);
        Vector2 mainDirection = (Vector2)travel / length;
        // The perpendicular vector is the travel direction rotated 90°. Interior points shift
        // along it by up to 10% of the length, for example ±0.5 on a 5-unit bolt.
        Vector2 sideDirection = new Vector2(-mainDirection.y, mainDirection.x);
        float maxOffset = length * 0.1f;

        Vector3[] points = new Vector3[segmentCount + 1];
        points[0] = start;
        points[segmentCount] = end;
        for (int i = 1; i < segmentCount; i++)
        {
            float t = (float)i / segmentCount;
            float offset = Random.Range(-maxOffset, maxOffset);
            points[i] = Vector3.Lerp(start, end, t) + (Vector3)(sideDirection * offset);
        }

        GameObject lightningObject = new GameObject("Shaman Jagged Lightning");
        LineRenderer lightning = lightningObject.AddComponent<LineRenderer>();
        Color endColor = color;
        endColor.a *= 0.9f;
        ConfigureLightningLine(
            lightning,
            points,
            color,
            endColor,
            ExplosionDuration * widthScale,
            0.06f * widthScale,
            20);
        Destroy(lightningObject, 0.12f);
    }

    private static void ConfigureLightningLine(LineRenderer line, Vector3[] points, Color startColor, Color endColor, float startWidth, float endWidth, int sortingOrder)
    {
        line.positionCount = points.Length;
        line.useWorldSpace = true;
        line.alignment = LineAlignment.View;
        line.numCapVertices = 4;
        line.numCornerVertices = 0;
        line.SetPositions(points);
        line.startWidth = startWidth;
        line.endWidth = endWidth;
        line.startColor = startColor;
        line.endColor = endColor;
        line.sortingOrder = sortingOrder;

        // laserMaterial is created on the first laser or lightning call and is shared by both.
        Shader sprites = Shader.Find("Sprites/Default");
        if (laserMaterial == null && sprites != null)
        {
            laserMaterial = new Material(sprites);
        }

        if (laserMaterial != null)
        {
            line.sharedMaterial = laserMaterial;
        }
    }

    private static void ShowLaser(Vector3 start, Vector3 end, Color startColor, Color endColor)
    {
        GameObject laserObject = new GameObject("CastleLaserBeam");
        LineRenderer laser = laserObject.AddComponent<LineRenderer>();
        laser.positionCount = 2;
        laser.useWorldSpace = true;
        laser.alignment = LineAlignment.View;
        laser.numCapVertices = 4;
        laser.numCornerVertices = 2;
        laser.SetPosition(0, start);
        laser.SetPosition(1, end);
        // The beam tapers from 0.16 (the ExplosionDuration value) down to 0.06 units.
        laser.startWidth = ExplosionDuration;
        laser.endWidth = 0.06f;
        laser.startColor = startColor;
        laser.endColor = endColor;
        laser.sortingOrder = 20;

        Shader sprites = Shader.Find("Sprites/Default");
        if (laserMaterial == null && sprites != null)
        {
            laserMaterial = new Material(sprites);
        }

        if (laserMaterial != null)
        {
            laser.sharedMaterial = laserMaterial;
        }

        Destroy(laserObject, 0.12f);
    }

    /// <summary>
    /// The caller owns hitEnemies, so passing the same set across several calls damages each enemy
    /// at most once.
    /// </summary>
    public static void ApplyLaserHit(Enemy target, Vector3 hitPosition, int damage, HashSet<int> hitEnemies)
    {
        if (target == null || target.IsDead || target.CurrentHealth <= 0 || !hitEnemies.Add(target.GetInstanceID()))
        {
            return;
        }

        target.TakeDamage(damage, hitPosition, DamageSource.CastleLaser);
    }
}
