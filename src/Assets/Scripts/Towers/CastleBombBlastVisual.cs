/*
 * Plays a one-shot blast sprite that fades out. Setup stores the renderer, tint and lifetime and
 * must run before the first Update. Each frame, Update grows the object from 80% to full size
 * while alpha falls to zero, then destroys it once the time is up.
 */
using UnityEngine;

public class CastleBombBlastVisual : MonoBehaviour
{
    private SpriteRenderer spriteRenderer;
    private float maxScale;
    private float duration;
    private float elapsed;
    private Color tint;
    private Vector3 baseScale;

    public void Setup(SpriteRenderer spriteRenderer, float maxScale, float duration, Color tint)
    {
        this.spriteRenderer = spriteRenderer;
        this.maxScale = maxScale;
        this.duration = duration;
        this.tint = tint;
        elapsed = 0f;
        // A zero scale falls back to maxScale on every axis; otherwise the scale set before Setup
        // is kept as the full size.
        baseScale = transform.localScale.sqrMagnitude > 0f ? transform.localScale : (Vector3.one * maxScale);
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        float t = Mathf.Clamp01(elapsed / duration);

        transform.localScale = baseScale * Mathf.Lerp(0.8f, 1f, t);
        spriteRenderer.color = new Color(tint.r, tint.g, tint.b, tint.a * (1f - t));

        if (t >= 1f)
        {
            Destroy(gameObject);
        }
    }
}
