/*
 * Flashes a tinted sprite over an area-of-effect hit. Show creates the object, sizes it to the
 * radius and attaches this component. Update then grows it from 80 to 100 percent of that size
 * while fading its alpha from half the tint's to zero. It destroys the object after 0.3 seconds of
 * scaled game time.
 */
using UnityEngine;

// Short flash over the area an AoE hit covered; only shown while AoE visuals are on.
public class AreaDamageIndicator : MonoBehaviour
{
    private const float Duration = 0.3f;
    private const float StartAlpha = 0.5f;

    // Same tints StatusEffectManager gives burning, poisoned and cold gobbos.
    public static readonly Color BurnColor = new Color(1f, 0.45f, 0.15f, 1f);
    public static readonly Color PoisonColor = new Color(0.5f, 0.85f, 0.2f, 1f);
    public static readonly Color ColdColor = new Color(0.6f, 0.9f, 1f, 1f);
    // Same as the castle bomb blast.
    public static readonly Color ExplosionColor = new Color(1f, 0.3f, 0.05f, 1f);

    private SpriteRenderer spriteRenderer;
    private Color tint;
    private Vector3 baseScale;
    private float elapsed;

    public static void Show(Vector3 position, float radius, Color color, Sprite sprite = null)
    {
        // When the setting is off, nothing is created.
        if (!VisualSettings.ShowAoeIndicators) return;

        GameObject go = new GameObject("AreaDamageIndicator");
        go.transform.position = position;

        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite != null ? sprite : Glacier.GetBoxSprite();
        sr.color = new Color(color.r, color.g, color.b, color.a * StartAlpha);
        sr.sortingOrder = 15;

        // The scale makes the sprite's width equal the diameter: a 1-unit sprite with radius 1.5
        // gives scale 3. A sprite of zero width counts as 1 unit.
        float spriteSize = sr.sprite.bounds.size.x > 0f ? sr.sprite.bounds.size.x : 1f;
        float scale = radius * 2f / spriteSize;

        AreaDamageIndicator indicator = go.AddComponent<AreaDamageIndicator>();
        indicator.spriteRenderer = sr;
        indicator.tint = color;
        indicator.baseScale = new Vector3(scale, scale, 1f);
        go.transform.localScale = indicator.baseScale * 0.8f;
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        // At 0.15 s, t is 0.5, giving 0.9 of the base scale and an alpha of a quarter of the
        // tint's.
        float t = Mathf.Clamp01(elapsed / Duration);

        transform.localScale = baseScale * Mathf.Lerp(0.8f, 1f, t);
        spriteRenderer.color = new Color(tint.r, tint.g, tint.b, tint.a * StartAlpha * (1f - t));

        if (t >= 1f)
        {
            Destroy(gameObject);
        }
    }
}
