using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

[RequireComponent(typeof(SortingGroup))]
public class treescript : MonoBehaviour
{
    private SortingGroup sortingGroup;
    [SerializeField] private bool isInside = false;

    private int clickCount = 0;
    private bool isFading = false;
    private bool isShaking = false;
    private SpriteRenderer[] renderers;
    private Color[] originalColors;

    [SerializeField] private PolygonCollider2D myCollider;
    
    // Cache player to avoid FindFirstObjectByType issues
    private PlayerController cachedPlayer;

    void Awake()
    {
        sortingGroup = GetComponent<SortingGroup>();
        renderers = GetComponentsInChildren<SpriteRenderer>();
        originalColors = new Color[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
        {
            // The original colours are kept so fades scale the original alpha instead of
            // compounding it.
            originalColors[i] = renderers[i].color;
        }

        // Ensure collider exists before the player/weapon queries it
        myCollider = GetComponent<PolygonCollider2D>();
        if (myCollider == null)
        {
            myCollider = gameObject.AddComponent<PolygonCollider2D>();
        }

        // Cache player reference
        cachedPlayer = FindFirstObjectByType<PlayerController>();

        // Compute combined bounds in world space
        if (renderers.Length == 0) return;
        Bounds combinedWorldBounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            combinedWorldBounds.Encapsulate(renderers[i].bounds);
        }

        // Local center relative to the object's transform
        Vector3 trueLocalCenter = transform.InverseTransformPoint(combinedWorldBounds.center);

        // Center the collider on the visual bounds of the sprite renderers
        myCollider.offset = trueLocalCenter;
        
    }

    void Start()
    {
        if (isInside)
        {
            StartCoroutine(FadeIn());
        }
    }

    void Update()
    {
        if (isFading) return;
        
        // Use cached player reference
        if (cachedPlayer == null)
            cachedPlayer = FindFirstObjectByType<PlayerController>();
        
        // Auto-mode: check if enemy is within our collider bounds (uses polygon shape)
        if (cachedPlayer != null && cachedPlayer.IsAutoMode && isInside)
        {
            // Use OverlapCollider to detect enemies against the actual polygon shape
            ContactFilter2D filter = new ContactFilter2D();
            filter.useTriggers = true;
            filter.useLayerMask = false;
            // At most 32 overlaps are examined; any beyond that are ignored.
            Collider2D[] results = new Collider2D[32];
            int count = Physics2D.OverlapCollider(myCollider, filter, results);
            
            for (int i = 0; i < count; i++)
            {
                Enemy enemy = results[i].GetComponentInParent<Enemy>();
                if (enemy != null && !enemy.IsDead)
                {
                    // In auto mode a live gobbo inside counts as one click per frame. If it stays,
                    // the tree shakes and then falls on the next frame.
                    HandleClick();
                    break;
                }
            }
        }
        
        // Manual click detection (polygon collider based)
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;

        var mouse = Mouse.current;
        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            // Trees where isInside is false never react to clicks or auto mode.
            if (!isInside) return;

            Vector2 screenPos = mouse.position.ReadValue();
            if (Camera.main != null)
            {
                Vector2 worldPos = Camera.main.ScreenToWorldPoint(screenPos);
                // Use the collider for precise hit detection (follows the polygon shape)
                if (myCollider != null && myCollider.OverlapPoint(worldPos))
                {
                    HandleClick();
                }
            }
        }
    }

    void LateUpdate()
    {
        // Y-sort for perfect overlap with player
        if (sortingGroup != null && sortingGroup.enabled)
            sortingGroup.sortingOrder = Mathf.RoundToInt(-transform.position.y * 100) + 950;
    }

    public void HandleClick()
    {
        if (isFading) return;

        clickCount++;
        
        // The first click only shakes the tree; the second fells it, and isFading blocks any after
        // that.
        if (clickCount >= 2)
        {
            // Trigger Destruction - use cached player reference!
            if (cachedPlayer == null)
                cachedPlayer = FindFirstObjectByType<PlayerController>();
                
            // Falls back to 5 damage when no player is found. Zero or less skips the blast, but
            // the tree still falls.
            int damage = cachedPlayer != null ? cachedPlayer.TreeDamageOnDestroy : 5;
            if (damage > 0)
            {
                TriggerTreeExplosion(damage);
            }
            StartCoroutine(FadeOutAndDestroy());
        }
        else
        {
            // Shake effect
            if (!isShaking)
                StartCoroutine(HitShake());
        }
    }

    IEnumerator HitShake()
    {
        isShaking = true;
        Vector3 origScale = transform.localScale;
        Vector3 punchScale = origScale * 1.15f;
        float elapsed = 0f;
        float duration = 0.15f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            // Scales up to 115% in the first half, then back down.
            if (t < 0.5f)
                transform.localScale = Vector3.Lerp(origScale, punchScale, t * 2f);
            else
                transform.localScale = Vector3.Lerp(punchScale, origScale, (t - 0.5f) * 2f);

            yield return null;
        }

        transform.localScale = origScale;
        isShaking = false;
    }

    IEnumerator FadeIn()
    {
        float fadeDuration = 0.4f;
        float elapsed = 0f;

        SetAlpha(0f);

        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / fadeDuration;
            SetAlpha(t);
            yield return null;
        }

        // t can pass 1 on the last frame; this pins the alpha back at the original value.
        SetAlpha(1f);
    }

    IEnumerator FadeOutAndDestroy()
    {
        // Set first so Update and HandleClick stop at once.
        isFading = true;
        
        float fadeDuration = 0.6f;
        float elapsed = 0f;
        Vector3 startScale = transform.localScale;
        
        // Random direction (-1 or 1) for Left or Right
        float fallSide = Random.value > 0.5f ? 1f : -1f;
        // Falls 60° to a random side, lerping in world rotation from the current angle.
        float targetZRotation = (fallSide * 60f); 

        // Start from the current rotation
        Quaternion startRotation = transform.rotation;

        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            
            // Lerp the float for clean rotational progress
            float t = Mathf.Clamp01(elapsed / fadeDuration);
            float alpha = 1f - t;
            
            // Fade Visuals and Fall strictly to Angle
            SetAlpha(alpha);
            transform.rotation = Quaternion.Lerp(startRotation, Quaternion.Euler(0f, 0f, targetZRotation), t);
            
            // Slight shrink to not look too blocky (scale drop)
            transform.localScale = startScale * (1f - (t * 0.1f));

            yield return null;
        }

        Destroy(gameObject);
    }

    void TriggerTreeExplosion(int damage)
    {
        var col = GetComponent<PolygonCollider2D>();
        if (col == null) return;

        // Use OverlapCollider with ContactFilter2D so we can check BOTH triggers and 
        // non-trigger colliders (Enemy body collider might be triggered or solid).
        // Also no layer mask filtering here, as the physics setup of Enemies is unknown.
        var filter = new ContactFilter2D();
        filter.useTriggers = true;
        filter.useLayerMask = false;

        Collider2D[] results = new Collider2D[32];
        // OverlapCollider checks the actual polygon shape of the tree!
        int count = Physics2D.OverlapCollider(col, filter, results);

        for (int i = 0; i < count; i++)
        {
            Enemy enemy = results[i].GetComponentInParent<Enemy>();
            if (enemy != null && !enemy.IsDead)
            {
                // Each live gobbo overlapping the tree's shape takes the damage, with the number
                // shown at its own position.
                enemy.TakeDamage(damage, enemy.transform.position, DamageSource.Other); 
            }
        }
    }

    void SetAlpha(float alpha)
    {
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null)
            {
                Color c = originalColors[i];
                c.a = originalColors[i].a * alpha;
                renderers[i].color = c;
            }
        }
    }
}
