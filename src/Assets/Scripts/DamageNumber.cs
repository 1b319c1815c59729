/*
 * Shows floating damage digits drawn with TextMeshPro in world space. Spawn takes an instance from
 * a static pool or builds a new one, places it near the hit with random jitter, records it as
 * active and starts a coroutine. The coroutine flies the digit along an arc while it scales and
 * fades. When the arc ends, the digit returns to the pool or is destroyed. The pool and active
 * list are static and shared by all instances, and ClearActive uses the active list to stop digits
 * still in flight.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// World-space floating damage digits. Pools up to <see cref="MaxPoolSize"/> instances; finished
/// digits beyond that limit are destroyed instead of pooled.
/// </summary>
public class DamageNumber : MonoBehaviour
{
    const int MaxPoolSize = 512;
    const float AnimationDuration = 0.65f;

    // Muted warm cream baseline.
    static readonly Color DefaultColor = new Color(1f, 0.96f, 0.85f, 1f);

    /// <summary>
    /// Holds inactive reusable instances; GetPooled skips any whose objects have since been
    /// destroyed.
    /// </summary>
    static readonly Stack<DamageNumber> pool = new Stack<DamageNumber>(32);
    /// <summary>
    /// Instances currently animating, kept so ClearActive can stop them early.
    /// </summary>
    static readonly List<DamageNumber> active = new List<DamageNumber>();

    TextMeshPro tmp;
    /// <summary>
    /// Ten characters fit any positive int, up to 2147483647, so writing the digits never builds a
    /// string.
    /// </summary>
    readonly char[] amountBuffer = new char[10];

    public static void Spawn(Vector3 worldPos, int amount, Color? color = null)
    {
        // Zero or negative amounts, or a disabled damage-number setting, produce nothing.
        if (amount <= 0 || !VisualSettings.ShowDamageNumbers) return;

        DamageNumber instance = GetPooled();
        Vector3 startPos = worldPos + new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(-0.1f, 0.2f), 0f);
        // Flattened to z = 0 so every digit sits on one plane whatever the depth of the hit
        // position.
        startPos.z = 0f;
        instance.transform.position = startPos;
        instance.transform.localScale = Vector3.one * 0.75f;
        active.Add(instance);
        // Activated before Initialize because a coroutine can't start on an inactive object.
        instance.gameObject.SetActive(true);
        instance.Initialize(amount, color ?? DefaultColor);
    }

    static DamageNumber GetPooled()
    {
        // Pops until it reaches a live instance; destroyed objects compare equal to null under
        // Unity's equality and are dropped.
        while (pool.Count > 0)
        {
            var candidate = pool.Pop();
            if (candidate != null) return candidate;
        }

        var go = new GameObject("DamageNumber");
        var textMesh = go.AddComponent<TextMeshPro>();
        var number = go.AddComponent<DamageNumber>();
        number.tmp = textMesh;
        number.ConfigureText();
        // New objects start inactive so Spawn can position them before they are shown.
        go.SetActive(false);
        return number;
    }

    void ConfigureText()
    {
        // 1.4x the original 3/1.8 base — reads from play distance without overwhelming
        // pickup labels or enemy nameplates.
        tmp.fontSize = 4.2f;
        tmp.fontStyle = FontStyles.Bold;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.sortingOrder = 176;
        // Thin black stroke keeps crowded numbers legible against bright terrain.
        tmp.outlineWidth = 0.18f;
        tmp.outlineColor = new Color32(0, 0, 0, 190);
    }

    void Initialize(int amount, Color textColor)
    {
        // Writes digits from the end of the buffer backwards; for 305 it writes 5, 0, 3, leaving
        // writeIndex at 7 and a span of 3 characters.
        int writeIndex = amountBuffer.Length;
        int value = amount;
        do
        {
            amountBuffer[--writeIndex] = (char)('0' + (value % 10));
            value /= 10;
        } while (value > 0);

        tmp.SetCharArray(amountBuffer, writeIndex, amountBuffer.Length - writeIndex);
        tmp.color = textColor;
        StartCoroutine(AnimateParabolic());
    }

    IEnumerator AnimateParabolic()
    {
        float elapsed = 0f;
        Vector3 startPos = transform.position;
        float horizontalDirection = Random.value < 0.5f ? -1f : 1f;
        // Over the whole animation the digit drifts 0.65 to 1.15 units left or right, and the arc
        // peaks 0.65 to 1.05 units high.
        float horizontalSpeed = Random.Range(AnimationDuration, 1.15f) * horizontalDirection;
        float arcHeight = Random.Range(AnimationDuration, 1.05f);
        Vector3 startScale = Vector3.one * 0.75f;
        Vector3 peakScale = Vector3.one * 1.1f;
        Vector3 endScale = Vector3.one * 0.9f;
        Color baseColor = tmp.color;

        while (elapsed < AnimationDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / AnimationDuration);

            float xOffset = horizontalSpeed * t;
            // The term 4h·t(1−t) peaks at height h when t = 0.5, and the added 0.25·t means the
            // digit ends 0.25 above where it started.
            float yOffset = 4f * arcHeight * t * (1 - t) + (0.25f * t);
            transform.position = startPos + new Vector3(xOffset, yOffset, 0f);

            // Grows from 0.75 to 1.1 during the first 20% of the animation, then shrinks to 0.9.
            if (t < 0.2f)
                transform.localScale = Vector3.Lerp(startScale, peakScale, t / 0.2f);
            else
                transform.localScale = Vector3.Lerp(peakScale, endScale, (t - 0.2f) / 0.8f);

            if (t > 0.35f)
            {
                // The fade starts at t = 0.35 and divides by 0.65, so alpha reaches 0 exactly at t
                // = 1; for example, t = 0.675 gives 0.5.
                float alpha = Mathf.Lerp(1f, 0f, (t - 0.35f) / AnimationDuration);
                Color fadedColor = baseColor;
                fadedColor.a = alpha;
                tmp.color = fadedColor;
            }

            yield return null;
        }

        active.Remove(this);
        if (pool.Count < MaxPoolSize)
        {
            pool.Push(this);
            gameObject.SetActive(false);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetPool()
    {
        pool.Clear();
        active.Clear();
    }

    /// <summary>Called from scene teardown paths so animating digits do not survive a run restart.</summary>
    internal static void ClearActive()
    {
        // Walks backwards because entries are removed along the way; a stopped coroutine never
        // reaches its own pooling step, so each digit is pooled or destroyed here instead.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            DamageNumber n = active[i];
            active.RemoveAt(i);
            if (n == null) continue;
            n.StopAllCoroutines();
            if (pool.Count < MaxPoolSize)
            {
                n.gameObject.SetActive(false);
                pool.Push(n);
            }
            else
            {
                Destroy(n.gameObject);
            }
        }
    }
}
