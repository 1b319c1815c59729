/*
 * Chooses which enemy the player's auto mode attacks. GetAutoTarget takes as the primary the live
 * enemy with the smallest x at or below enemyTargetEdgeDistance. It keeps a still-valid current
 * target; otherwise it may turn aside to a nearby detour enemy from FindBestDetour before falling
 * back to the primary. currentAutoTarget, isChasingDetour and autoDetourKills persist between
 * calls and together cap how many detour kills happen in a row. Every search walks
 * EnemyRegistry.ActiveEnemies and skips null, inactive, dead or zero-health entries, and several
 * of the serialized tuning fields below feed these searches.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public partial class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Must be called repeatedly, since its state only advances when a call notices the current
    /// target has died. With no primary at all it clears the current target and resets the detour
    /// tally, so the next enemies to appear start with the full detour allowance.
    /// </summary>
    public Enemy GetAutoTarget()
    {
        Enemy primary = FindEnemyClosestToCastleWall();
        if (primary == null)
        {
            if (currentAutoTarget != null)
            {
                currentAutoTarget = null;
            }

            autoDetourKills = 0;
            isChasingDetour = false;
            return null;
        }

        // When autoAiSkipForFastPrimary is set and the primary is Fast, this call skips the detour
        // search, and a current target is kept only if it is itself Fast; a current target of any
        // other type is replaced by the primary.
        bool skipFastSingle = primary.GobboType == GobboType.Fast && autoAiSkipForFastPrimary;

        // Keep following the current target as long as it's valid (slow ones and bosses excluded).
        if (currentAutoTarget != null  
            && !currentAutoTarget.IsDead  
            && currentAutoTarget.CurrentHealth > 0  
            && currentAutoTarget.gameObject.activeInHierarchy  
            && currentAutoTarget.GobboType != GobboType.Slow  
            && currentAutoTarget.GobboType != GobboType.Boss)
        {
            // Slow and Boss targets never pass the check above, so while one is targeted the
            // detour search reruns on every call and can pull the player away from it.
            if (!skipFastSingle)
            {
                return currentAutoTarget;
            }

            if (currentAutoTarget.GobboType == GobboType.Fast)
            {
                return currentAutoTarget;
            }
        }

        // Track completed detours
        if (currentAutoTarget != null && (currentAutoTarget.IsDead || currentAutoTarget.CurrentHealth <= 0))
        {
            // A kill counts toward the detour limit only when it was a detour; killing a
            // non-detour target resets the tally to zero. A target that left the hierarchy while
            // still alive is neither counted nor cleared here; it is simply overwritten below.
            if (isChasingDetour)
            {
                autoDetourKills++;
            }
            else
            {
                autoDetourKills = 0; 
            }
            currentAutoTarget = null;
        }

        if (!skipFastSingle)
        {
            // Try detour if we haven't exhausted detours
            if (autoDetourKills < maxDetoursAllowed)
            {
                // Example with maxDetoursAllowed 2: two detour kills in a row bring
                // autoDetourKills to 2, after which only the primary is chosen until a primary
                // kill or an empty field resets the count.
                Enemy detour = FindBestDetour(primary);
                if (detour != null)
                {
                    currentAutoTarget = detour;
                    isChasingDetour = true;
                    return currentAutoTarget;
                }
            }
        }
        
        // Otherwise, prioritize primary Wall
        currentAutoTarget = primary;
        isChasingDetour = false;
        return currentAutoTarget;
    }

    /// <summary>
    /// Scratch array reused by FindBestDetour, holding up to four candidates sorted by ascending x;
    /// slots past the current count keep stale references from earlier calls but are never read.
    /// </summary>
    private readonly Enemy[] autoDetourCandidates = new Enemy[4];
    
    /// <summary>
    /// Returns the nearest qualifying non-primary enemy, or null. Candidates are first narrowed to
    /// the four with the smallest x. Each must then lie no more than 3.5 units right of the player
    /// and be under 12 units away. Its x plus half its distance must also fall below the primary's
    /// x plus the primary's distance times autoAiPlayerDistWeight.
    /// </summary>
    private Enemy FindBestDetour(Enemy primary)
    {
        // 1) Gather top 4 closest in front (simple insertion)
        var enemies = EnemyRegistry.ActiveEnemies;
        int candidateCount = 0;
        
        foreach (var e in enemies)
        {
            if (e == null || !e.gameObject.activeInHierarchy || e.IsDead || e.CurrentHealth <= 0) continue;
            if (e == primary || e.GobboType == GobboType.Slow || e.GobboType == GobboType.Boss) continue; // skip slow ones and bosses

            float enemyX = e.transform.position.x;

            if (enemyX > enemyTargetEdgeDistance) continue;

            int insertAt = 0;
            // Stops at the first slot with a larger x, so an enemy with equal x lands after the
            // ones already stored.
            while (insertAt < candidateCount && autoDetourCandidates[insertAt].transform.position.x <= enemyX)
            {
                insertAt++;
            }

            // Position 4 means the enemy is farther right than all four kept candidates, so it is
            // dropped.
            if (insertAt >= autoDetourCandidates.Length) continue;

            // Once the array is full the count stays at 4, and the shift below pushes the last
            // candidate out.
            int newCount = Mathf.Min(candidateCount + 1, autoDetourCandidates.Length);
            for (int j = newCount - 1; j > insertAt; j--)
            {
                autoDetourCandidates[j] = autoDetourCandidates[j - 1];
            }

            autoDetourCandidates[insertAt] = e;
            candidateCount = newCount;
        }

        Enemy best = null;
        float bestScore = float.MaxValue; // Distance from us. Lower is better.

        float playerX = transform.position.x;
        float maxAllowedDetourX = playerX + 3.5f;
        
        float primaryDist = Vector2.Distance(transform.position, primary.transform.position);
        // Example with weight 0.5: player at (0,0) and primary at (10,0) give primaryDist 10 and
        // primaryX 15. A candidate at (2,3) is about 3.61 away and its x of 2 is within 3.5. Its
        // peelX of about 3.8 is under 15, so it qualifies.
        float primaryX = primary.transform.position.x + (primaryDist * autoAiPlayerDistWeight); // Use distance-scaled primary position

        for (int i = 0; i < candidateCount; i++)
        {
            var e = autoDetourCandidates[i];
            
            // 2) extra cap: can't extend past our position + 3.5
            if (e.transform.position.x > maxAllowedDetourX) continue;

            float distToCandidate = Vector2.Distance(transform.position, e.transform.position);
            
            if (distToCandidate >= 12f) continue;
            
            float peelX = e.transform.position.x + (distToCandidate / 2f);
            
            if (peelX >= primaryX) continue;

            // Strict comparison keeps the earlier, lower-x candidate when two are equally near.
            if (distToCandidate < bestScore)
            {
                bestScore = distToCandidate;
                best = e;
            }
        }

        return best;
    }

    /// <summary>
    /// The score is the raw x coordinate: the live enemy with the smallest x not exceeding
    /// enemyTargetEdgeDistance wins, and on equal x the first in registry order stays. Slow and
    /// Boss enemies are not filtered out, so either can become the primary.
    /// </summary>
    public Enemy FindEnemyClosestToCastleWall()
    {
        var enemies = EnemyRegistry.ActiveEnemies;
        Enemy closest = null;
        float bestScore = float.MaxValue;

        float castleX = enemyTargetEdgeDistance;

        foreach (var e in enemies)
        {
            if (e == null || !e.gameObject.activeInHierarchy || e.IsDead || e.CurrentHealth <= 0) continue;

            float distToWall = e.transform.position.x;

            // Closer to the wall is better. Ignore anything past the castle wall.
            if (distToWall <= castleX && distToWall < bestScore)
            {
                bestScore = distToWall;
                closest = e;
            }
        }
        return closest;
    }

    /// <summary>
    /// Plain Euclidean nearest live enemy in the XY plane, with no type or x limits.
    /// </summary>
    private Enemy FindClosestEnemy()
    {
        var enemies = EnemyRegistry.ActiveEnemies;
        Enemy closest = null;
        float minDist = float.MaxValue;

        foreach (var e in enemies)
        {
            if (e == null || !e.gameObject.activeInHierarchy || e.IsDead || e.CurrentHealth <= 0) continue;
            float dist = Vector2.Distance(transform.position, e.transform.position);
            if (dist < minDist)
            {
                minDist = dist;
                closest = e;
            }
        }
        return closest;
    }

    /// <summary>
    /// Returns the first live enemy in registry order other than exclude, not the nearest one; null
    /// when no other remains.
    /// </summary>
    private Enemy FindOtherEnemy(Enemy exclude)
    {
        foreach (var e in EnemyRegistry.ActiveEnemies)
        {
            if (e != null && e.gameObject.activeInHierarchy && !e.IsDead && e.CurrentHealth > 0 && e != exclude)
            {
                return e;
            }
        }
        return null;
    }

    [Header("Movement Settings")]
    [SerializeField] private float moveSpeed = 10f;

    [Header("Combat Settings")]
    [SerializeField] private float baseAttackCooldown = 1f;
    [SerializeField] private float attackCooldown = 1f;
    [SerializeField] private int attackDamage = 3;
    [SerializeField] private float baseSpellCooldown = 10f;
    [SerializeField] private float spellCooldown = 10f;
    [SerializeField] private int currentSpellCharges = 1;
    [SerializeField] private int maxSpellCharges = 1;
    [SerializeField] private bool clampToScreen = true;
    [SerializeField] private float padding = 0.8f;
    [SerializeField] private float minAllowedX = -16.4f;
    /// <summary>
    /// Upper x bound shared by both target searches; an enemy with a larger x is never picked as
    /// primary or detour.
    /// </summary>
    [SerializeField] private float enemyTargetEdgeDistance = 16f;
    [SerializeField] private int maxResource = 7;
    [SerializeField] private string resourceName = "None";

    [Header("Spec Settings")]
    [SerializeField] private int rageOverflowBaseDamage = 2;

    // Physical Resistance / Block
    private float lastBlockCooldownTriggerTime = -999f;

    public int lesserAttackStreams = 1;
    public int autoArrowBaseDamage = 2;
    private float immolateBaseSpeed = 1f;
    private float baseImmolateRadius = 3f;

    [SerializeField] private float lesserAttackBaseInterval = 1f;
    private int attackCounter = 1;
    public int treeDamageOnDestroy = 5;

    [Header("Wobble Animation")]
    [SerializeField] private float wobbleFrequency = 16f;
    [SerializeField] private float wobbleAngle = 9f;
    
    // Stance
    private bool isDefensiveStance = true;

    // Internals
    private int spellItemStatus = -1;
    private string payoffNotificationText = "";
    private List<PetGobbo> activePetGobbos = new List<PetGobbo>();
    private Vector2 facingDirection = Vector2.right;
    private Vector3 autoMoveVelocity = Vector3.zero;
    private float lastAttackTime = -999f;
    private bool isAutoMode = true;
    private SpriteRenderer[] resourceBarBorderLines = new SpriteRenderer[4];
    private List<SpriteRenderer> resourceBarSegments = new List<SpriteRenderer>();
    private int lastDisplayedResource = -1;
    private int lastDisplayedMaxResource = -1;
    private string lastDisplayedResourceName = "";
    private List<UpgradeOption> appliedUpgradesList = new List<UpgradeOption>();

    [Header("Auto AI")]
    [SerializeField] private int maxDetoursAllowed = 2;
    /// <summary>
    /// Scales how far the primary's distance from the player pushes its comparison point right in
    /// FindBestDetour; a larger value lets more detour candidates pass the peelX test.
    /// </summary>
    [SerializeField] private float autoAiPlayerDistWeight = 0.5f;
    [SerializeField] private bool autoAiSkipForFastPrimary = true;

    public enum ActiveSpellId
    {
        None = 0,
        Whirlwind = 1,
        Frenzy = 2,
        Charge = 3,
        Stance = 4,
        Volley = 5,
        Strafe = 6,
        Smokescreen = 7,
        Vanish = 8,
        Meteor = 9,
        Hydra = 10,
        Hail = 11,
        Glacier = 12,
        StormStrike = 13,
        Totem = 14,
    }
}
