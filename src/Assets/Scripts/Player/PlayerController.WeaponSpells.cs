/*
 * Weapon spell effects, each started from a spell's cast with a flag that turns off the learned
 * spell upgrades. The area spells (whirlwind, volley, smokescreen) share one pattern: build a
 * parent object with a sprite zone and a two-part duration bar, then each frame count down, shrink
 * the bar, and once per elapsed second damage every Enemy found by Physics2D.OverlapCircleAll,
 * destroying the parent when time runs out. Charge moves the player and resolves hits itself,
 * while stance switch and strafe act at once through shared player state. That state includes the
 * resource pool, blockInvulnerableTimer, autoMoveVelocity, the frenzy timer and several
 * primed-attack flags.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public partial class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Spins a damage zone around the player that follows them for the whole duration. The zone's
    /// center is read from the player again every frame, so enemies are hit wherever the player is
    /// at each tick.
    /// </summary>
    private IEnumerator ExecuteWhirlwind(bool ignoreSpellUpgrades)
    {
        Vector3 centerPos = transform.position;
        float radius = 2.53f + spellAoeBonus;
        float duration = 5f + spellDurationBonus;
        // Damage per tick is base times one plus SpellDamageBonus, with base 2 under the tornado
        // upgrade and 1 otherwise; for example a bonus of 3 gives 8 with the upgrade and 4
        // without.
        int tickDmg = ((hasAxeTornado && !ignoreSpellUpgrades) ? 2 : 1) + ((hasAxeTornado && !ignoreSpellUpgrades) ? 2 : 1) * SpellDamageBonus;
        Sprite bladeSprite = whirlwind;
        // Tornado's color takes priority over twister's when both are learned, but twister's
        // cripple further down still applies in that case.
        Color color = ((hasAxeTornado && !ignoreSpellUpgrades) ? new Color(0.9f, 0.45f, 0.15f, 0.25f) : ((hasAxeTwister && !ignoreSpellUpgrades) ? new Color(0.9f, 0.7f, 0.2f, 0.25f) : new Color(0.8f, 0.85f, 0.95f, 0.25f)));
        GameObject whirlwindObj = new GameObject("WhirlwindVisual");
        whirlwindObj.transform.position = centerPos;
        GameObject auraObj = new GameObject("AuraDisc");
        auraObj.transform.SetParent(whirlwindObj.transform, worldPositionStays: false);
        // The aura is sized to the diameter so it matches the OverlapCircleAll radius used for
        // hits.
        auraObj.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        SpriteRenderer auraSr = auraObj.AddComponent<SpriteRenderer>();
        auraSr.sprite = whirlwind;
        auraSr.color = color;
        auraSr.sortingOrder = 3;
        List<Transform> bladeList = new List<Transform>();
        // Three blades spaced 120 degrees apart, each stretched to 1.71 times the radius, sorted
        // one layer above the aura disc.
        for (int i = 0; i < 3; i++)
        {
            GameObject bladeObj = new GameObject($"Blade_{i}");
            bladeObj.transform.SetParent(whirlwindObj.transform, worldPositionStays: false);
            bladeObj.transform.localRotation = Quaternion.Euler(0f, 0f, i * 120);
            bladeObj.transform.localScale = new Vector3(radius * 1.71f, 0.27f, 1f);
            SpriteRenderer bladeSr = bladeObj.AddComponent<SpriteRenderer>();
            bladeSr.sprite = bladeSprite;
            bladeSr.color = new Color(1f, 1f, 1f, 0.5f);
            bladeSr.sortingOrder = 4;
            bladeList.Add(bladeObj.transform);
        }
        float barWidth = 1.87f;
        GameObject durContainer = new GameObject("DurContainer");
        durContainer.transform.SetParent(whirlwindObj.transform, worldPositionStays: false);
        // Children of the container are the bar's background and fill; the background is slightly
        // wider and taller and sorts below the fill, so it shows as a border.
        durContainer.AddComponent<BarVisibility>();
        durContainer.transform.localPosition = new Vector3(0f, 2.3f, 0f);
        GameObject durBgObj = new GameObject("Dur_Bg");
        durBgObj.transform.SetParent(durContainer.transform, worldPositionStays: false);
        durBgObj.transform.localPosition = Vector3.zero;
        durBgObj.transform.localScale = new Vector3(barWidth + 0.1f, 0.24f, 1f);
        SpriteRenderer durBgSr = durBgObj.AddComponent<SpriteRenderer>();
        durBgSr.sprite = GetBoxSprite();
        durBgSr.color = new Color(0f, 0f, 0f, 0.75f);
        durBgSr.sortingOrder = 20;
        GameObject durFillObj = new GameObject("Dur_Fill");
        durFillObj.transform.SetParent(durContainer.transform, worldPositionStays: false);
        durFillObj.transform.localPosition = Vector3.zero;
        durFillObj.transform.localScale = new Vector3(barWidth, 0.18f, 1f);
        SpriteRenderer durFillSr = durFillObj.AddComponent<SpriteRenderer>();
        durFillSr.sprite = GetBoxSprite();
        durFillSr.color = new Color(0.9f, 0.85f, 0.3f, 0.95f);
        durFillSr.sortingOrder = 21;
        Transform durFillTrans = durFillObj.transform;
        float remaining = duration;
        float tickElapsed = 0f;
        // Time is consumed before the tick check, so the frame that drains the duration can still
        // deliver its tick before the loop exits.
        while (remaining > 0f)
        {
            float dt = Time.deltaTime;
            remaining -= dt;
            tickElapsed += dt;
            centerPos = transform.position;
            whirlwindObj.transform.position = centerPos;
            foreach (Transform blade in bladeList)
            {
                if (blade != null && VisualSettings.ShowAnimations)
                {
                    // 720 degrees per second, two turns a second; when animations are off the
                    // blades stay fixed.
                    blade.Rotate(0f, 0f, 720f * dt);
                }
            }
            if (durFillTrans != null && duration > 0f)
            {
                float ratio = Mathf.Clamp01(remaining / duration);
                Vector3 s = durFillTrans.localScale;
                // The fill shrinks from the right. Width is barWidth times ratio and the center
                // moves left by half the lost width, so with a centered sprite the left edge stays
                // at minus half barWidth. At ratio 0.5 and width 1.87 the fill is 0.935 wide
                // centered at -0.4675.
                s.x = barWidth * ratio;
                durFillTrans.localScale = s;
                Vector3 p = durFillTrans.localPosition;
                p.x = -0.5f * (barWidth * (1f - ratio));
                durFillTrans.localPosition = p;
            }
            if (tickElapsed >= 1f)
            {
                // Subtracting one instead of zeroing keeps any overshoot, so ticks stay on a one
                // second rhythm even with uneven frame times. The first tick comes one second
                // after casting, not at cast.
                tickElapsed -= 1f;
                Collider2D[] hits = Physics2D.OverlapCircleAll(centerPos, radius);
                foreach (Collider2D col in hits)
                {
                    Enemy enemy = col.GetComponent<Enemy>();
                    if (enemy != null)
                    {
                        // No deduplication is done between colliders, so an enemy with more than
                        // one Collider2D in range is hit once per collider.
                        enemy.TakeDamage(tickDmg, null, DamageSource.Spell);
                        if (hasAxeTwister && !ignoreSpellUpgrades && enemy.StatusEffects != null)
                        {
                            enemy.StatusEffects.ApplyCripple(2f, DamageSource.Spell);
                        }
                    }
                }
            }
            yield return null;
        }
        if (whirlwindObj != null)
        {
            // Destroying the parent also removes the aura, the blades and the duration bar.
            Object.Destroy(whirlwindObj);
        }
    }

    /// <summary>
    /// Starts the frenzy buff and shows a pulsing aura with a duration bar on the player until
    /// frenzyTimer drops to zero. This coroutine only reads frenzyTimer, so the loop lasts as long
    /// as that shared timer stays above zero.
    /// </summary>
    private IEnumerator ExecuteFrenzy(bool ignoreSpellUpgrades)
    {
        isFrenzyActive = true;
        frenzyTimer = 5f;
        // The flag and timer are set before RecalculateAttackSpeed runs. isFrenzyActive is not
        // cleared anywhere in this method.
        RecalculateAttackSpeed();
        Sprite bladeSprite = whirlwind;
        GameObject frenzyObj = new GameObject("FrenzyVisual");
        // Parented to the player, so it moves with them without any per-frame positioning; the 0.6
        // scale also shrinks every child.
        frenzyObj.transform.SetParent(transform, worldPositionStays: false);
        frenzyObj.transform.localPosition = new Vector3(0.02f, -0.02f, 0f);
        frenzyObj.transform.localScale = new Vector3(0.6f, 0.6f, 1f);
        GameObject auraObj = new GameObject("Aura");
        auraObj.transform.SetParent(frenzyObj.transform, worldPositionStays: false);
        auraObj.transform.localScale = new Vector3(2.2f, 2.2f, 1f);
        SpriteRenderer auraSr = auraObj.AddComponent<SpriteRenderer>();
        auraSr.sprite = bladeSprite;
        auraSr.color = new Color(1f, 0.2f, 0.1f, 0.35f);
        auraSr.sortingOrder = 5;
        float barWidth = 2f;
        GameObject durContainer = new GameObject("DurContainer");
        durContainer.transform.SetParent(frenzyObj.transform, worldPositionStays: false);
        durContainer.AddComponent<BarVisibility>();
        durContainer.transform.localPosition = new Vector3(0f, -1.15f, 0f);
        // The container's half scale combines with the parent's 0.6, so the 2 unit bar is drawn at
        // 0.6 of the player's local units.
        durContainer.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
        GameObject durBgObj = new GameObject("Dur_Bg");
        durBgObj.transform.SetParent(durContainer.transform, worldPositionStays: false);
        durBgObj.transform.localPosition = Vector3.zero;
        durBgObj.transform.localScale = new Vector3(barWidth + 0.08f, 0.2f, 1f);
        SpriteRenderer durBgSr = durBgObj.AddComponent<SpriteRenderer>();
        durBgSr.sprite = GetBoxSprite();
        durBgSr.color = new Color(0f, 0f, 0f, 0.75f);
        durBgSr.sortingOrder = 22;
        GameObject durFillObj = new GameObject("Dur_Fill");
        durFillObj.transform.SetParent(durContainer.transform, worldPositionStays: false);
        durFillObj.transform.localPosition = Vector3.zero;
        durFillObj.transform.localScale = new Vector3(barWidth, 0.14f, 1f);
        SpriteRenderer durFillSr = durFillObj.AddComponent<SpriteRenderer>();
        durFillSr.sprite = GetBoxSprite();
        durFillSr.color = new Color(1f, 0.3f, 0.1f, 0.95f);
        durFillSr.sortingOrder = 23;
        Transform durFillTrans = durFillObj.transform;
        while (frenzyTimer > 0f)
        {
            if (durFillTrans != null)
            {
                // The ratio uses a fixed 5 second full length, the same value the timer was given
                // above.
                float ratio = Mathf.Clamp01(frenzyTimer / 5f);
                Vector3 s = durFillTrans.localScale;
                s.x = barWidth * ratio;
                durFillTrans.localScale = s;
                Vector3 p = durFillTrans.localPosition;
                p.x = -0.5f * (barWidth * (1f - ratio));
                durFillTrans.localPosition = p;
            }
            if (auraSr != null)
            {
                // Alpha oscillates between 0.18 and 0.42 at 12 radians per second, about two
                // pulses a second; with animations off it holds at 0.3. This overwrites the
                // initial 0.35 alpha on the first frame.
                float pulse = 0.3f + ((!VisualSettings.ShowAnimations) ? 0f : (Mathf.Sin(Time.time * 12f) * 0.12f));
                auraSr.color = new Color(1f, 0.2f, 0.1f, pulse);
            }
            yield return null;
        }
        if (frenzyObj != null)
        {
            Object.Destroy(frenzyObj);
        }
    }

    /// <summary>
    /// Dashes the player toward the clamped mouse position, damaging and stopping each enemy it
    /// passes once, then releases a blast at the landing point that hits enemies the dash missed.
    /// </summary>
    private IEnumerator ExecuteCharge(Vector2 dir, bool ignoreSpellUpgrades)
    {
        Vector3 targetMouse = GetMouseWorldPosition();
        Vector3 targetPos = GetClampedPlayerPosition(targetMouse);
        Vector3 startPos = transform.position;
        float distance = Vector3.Distance(startPos, targetPos);
        // Dash time scales with distance and is clamped: 7 units gives 0.2 s, 3 units gives 0.15 s
        // and 14 units gives 0.32 s.
        float dashDuration = Mathf.Clamp(distance / 35f, 0.15f, 0.32f);
        float elapsed = 0f;
        Sprite squareSprite = Resources.Load<Sprite>("Square") ?? (spriteRenderer != null ? spriteRenderer.sprite : null);
        // Damage is base times one plus SpellDamageBonus, with base 3 under shield bash and 2
        // otherwise; a bonus of 2 with shield bash gives 9.
        int chargeDmg = ((2 + ((hasShieldBash && !ignoreSpellUpgrades) ? 1 : 0)) + (2 + ((hasShieldBash && !ignoreSpellUpgrades) ? 1 : 0)) * SpellDamageBonus);
        // Shared between the dash and the final blast, so no enemy takes charge damage twice in
        // one cast.
        HashSet<Enemy> hitEnemies = new HashSet<Enemy>();
        while (elapsed < dashDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / dashDuration);
            // Position is set on the transform directly along a straight line; t is clamped, so
            // the last frame lands exactly on the target.
            transform.position = Vector3.Lerp(startPos, targetPos, t);
            Collider2D[] hits = Physics2D.OverlapCircleAll(transform.position, 1.8f);
            foreach (Collider2D col in hits)
            {
                Enemy enemy = col.GetComponent<Enemy>();
                if (enemy == null || hitEnemies.Contains(enemy))
                {
                    continue;
                }
                hitEnemies.Add(enemy);
                enemy.TakeDamage(chargeDmg, null, DamageSource.Spell);
                if (enemy.CanBeFrozenOrBlocked())
                {
                    enemy.StopForSeconds(1f, DamageSource.Spell);
                    enemy.StartFreezeBlockImmunity();
                    // blockInvulnerableTimer is raised to at least 0.1 only for the
                    // TryConsumeBlock call with a zero value and is then restored to its previous
                    // value.
                    float originalInv = blockInvulnerableTimer;
                    blockInvulnerableTimer = Mathf.Max(blockInvulnerableTimer, 0.1f);
                    TryConsumeBlock(0, enemy);
                    blockInvulnerableTimer = originalInv;
                }
            }
            // A nested object initializer sets properties on the new object's existing transform,
            // copying the player's current position and scale for a ghost image.
            GameObject trailObj = new GameObject("ChargeTrail")
            {
                transform = 
                {
                    position = base.transform.position,
                    localScale = base.transform.localScale
                }
            };
            SpriteRenderer trailSr = trailObj.AddComponent<SpriteRenderer>();
            trailSr.sprite = squareSprite;
            trailSr.color = new Color(1f, 1f, 1f, 0.4f);
            trailSr.sortingOrder = 9;
            // One trail sprite is created each dash frame, and each removes itself 0.15 seconds
            // later.
            Object.Destroy(trailObj, 0.15f);
            yield return null;
        }
        // Snaps to the exact target and clears autoMoveVelocity so any automatic movement does not
        // continue after the dash.
        transform.position = targetPos;
        autoMoveVelocity = Vector3.zero;
        GameObject blastObj = new GameObject("ChargeWave");
        blastObj.transform.position = transform.position;
        blastObj.transform.localScale = Vector3.one * 1.5f;
        SpriteRenderer blastSr = blastObj.AddComponent<SpriteRenderer>();
        blastSr.sprite = squareSprite;
        blastSr.color = new Color(1f, 1f, 1f, 0.7f);
        blastSr.sortingOrder = 10;
        StartCoroutine(AnimateBlast(blastObj, 5.6f, 0.25f));
        // The blast radius is 2.8, wider than the 1.8 used during the dash.
        Collider2D[] blastHits = Physics2D.OverlapCircleAll(transform.position, 2.8f);
        bool hitAny = false;
        foreach (Collider2D col2 in blastHits)
        {
            Enemy enemy2 = col2.GetComponent<Enemy>();
            if (enemy2 == null || hitEnemies.Contains(enemy2))
            {
                continue;
            }
            hitEnemies.Add(enemy2);
            enemy2.TakeDamage(chargeDmg, null, DamageSource.Spell);
            hitAny = true;
            if (enemy2.CanBeFrozenOrBlocked())
            {
                enemy2.StopForSeconds(1f, DamageSource.Spell);
                enemy2.StartFreezeBlockImmunity();
                float originalInv2 = blockInvulnerableTimer;
                blockInvulnerableTimer = Mathf.Max(blockInvulnerableTimer, 0.1f);
                TryConsumeBlock(0, enemy2);
                blockInvulnerableTimer = originalInv2;
            }
        }
        // The area indicator appears only if the blast hit at least one enemy that the dash had
        // not already hit.
        if (hitAny)
        {
            ShowAreaDamageIndicator(transform.position, 2.8f, Color.white);
        }
        if (hasShieldWall && !ignoreSpellUpgrades)
        {
            // Shield wall fills the resource to its maximum and sets a full second of block
            // invulnerability, replacing any current value.
            currentResource = maxResource;
            blockInvulnerableTimer = 1f;
            UpdatePlayerResourceDisplay();
        }

        if (hasShieldBash && !ignoreSpellUpgrades)
        {
            // Shield bash primes the next attack; the flag is read outside this method.
            shieldBashPrimedAttack = true;
        }
    }

    /// <summary>
    /// Toggles between defensive and offensive stance, resizing the resource pool, flashing a
    /// colored blast, and priming the next attack. Runs in a single frame rather than as a
    /// coroutine.
    /// </summary>
    private void ExecuteStanceSwitch(Vector2 dir, bool ignoreSpellUpgrades)
    {
        isDefensiveStance = !isDefensiveStance;
        if (isDefensiveStance)
        {
            maxResource = 6;
            // Entering defensive stance raises the cap to 6 and grants 2 resource up to it; from 3
            // this gives 5. Switching back lowers the cap to 4 and trims the surplus, so 5 becomes
            // 4.
            currentResource = Mathf.Min(currentResource + 2, maxResource);
        }
        else
        {
            maxResource = 4;
            currentResource = Mathf.Min(currentResource, maxResource);
        }
        UpdatePlayerResourceDisplay();
        Sprite squareSprite = Resources.Load<Sprite>("Square") ?? (spriteRenderer != null ? spriteRenderer.sprite : null);
        GameObject blastObj = new GameObject("StanceFlash");
        blastObj.transform.position = transform.position;
        SpriteRenderer blastSr = blastObj.AddComponent<SpriteRenderer>();
        blastSr.sprite = squareSprite;
        // Blue for defensive, orange for offensive, chosen after the toggle so it reflects the new
        // stance.
        blastSr.color = (isDefensiveStance ? new Color(0.4f, 0.8f, 1f, 0.7f) : new Color(1f, 0.4f, 0.2f, 0.7f));
        blastSr.sortingOrder = 11;
        StartCoroutine(AnimateBlast(blastObj, 3.5f, 0.2f));
        // Every switch primes an attack; battle shout adds a second primed flag only when that
        // upgrade is learned.
        stancePrimedAttack = true;
        if (hasBattleShout && !ignoreSpellUpgrades)
        {
            battleShoutPrimedAttack = true;
        }
    }

    /// <summary>
    /// Places a fixed damage zone at the clamped mouse position for the duration, with
    /// falling-arrow sprites as decoration. Unlike the whirlwind, the center never moves.
    /// </summary>
    private IEnumerator ExecuteVolley(Vector2 dir, bool ignoreSpellUpgrades)
    {
        Vector3 mousePos = GetMouseWorldPosition();
        Vector3 centerPos = GetClampedSpellPosition(mousePos);
        float duration = 5f + spellDurationBonus;
        // Damage per tick is base times one plus SpellDamageBonus, with base 2 under heavy shot
        // and 1 otherwise.
        int tickDmg = ((hasBowHeavyShot && !ignoreSpellUpgrades) ? 2 : 1) + ((hasBowHeavyShot && !ignoreSpellUpgrades) ? 2 : 1) * SpellDamageBonus;
        float radius = 2.67f + spellAoeBonus;
        Sprite volleySprite = volley;

        GameObject volleyObj = new GameObject("VolleyVisual");
        volleyObj.transform.position = centerPos;

        GameObject zoneObj = new GameObject("VolleyZone");
        zoneObj.transform.SetParent(volleyObj.transform, worldPositionStays: false);
        zoneObj.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        SpriteRenderer zoneSr = zoneObj.AddComponent<SpriteRenderer>();
        zoneSr.sprite = volleySprite;
        zoneSr.color = new Color(0.2f, 0.85f, 0.35f, 0.22f);
        zoneSr.sortingOrder = 3;

        float barWidth = 1.87f;
        GameObject durContainer = new GameObject("DurContainer");
        durContainer.transform.SetParent(volleyObj.transform, worldPositionStays: false);
        durContainer.AddComponent<BarVisibility>();
        // The bar sits at three quarters of the radius above the center, so it rises as the zone
        // grows with spellAoeBonus.
        durContainer.transform.localPosition = new Vector3(0f, radius * 0.75f, 0f);

        GameObject durBgObj = new GameObject("Dur_Bg");
        durBgObj.transform.SetParent(durContainer.transform, worldPositionStays: false);
        durBgObj.transform.localPosition = Vector3.zero;
        durBgObj.transform.localScale = new Vector3(barWidth + 0.1f, 0.24f, 1f);
        SpriteRenderer durBgSr = durBgObj.AddComponent<SpriteRenderer>();
        durBgSr.sprite = GetBoxSprite();
        durBgSr.color = new Color(0f, 0f, 0f, 0.75f);
        durBgSr.sortingOrder = 20;

        GameObject durFillObj = new GameObject("Dur_Fill");
        durFillObj.transform.SetParent(durContainer.transform, worldPositionStays: false);
        durFillObj.transform.localPosition = Vector3.zero;
        durFillObj.transform.localScale = new Vector3(barWidth, 0.18f, 1f);
        SpriteRenderer durFillSr = durFillObj.AddComponent<SpriteRenderer>();
        durFillSr.sprite = GetBoxSprite();
        durFillSr.color = new Color(0.3f, 0.95f, 0.45f, 0.95f);
        durFillSr.sortingOrder = 21;
        Transform durFillTrans = durFillObj.transform;

        float remaining = duration;
        float tickElapsed = 0f;
        float arrowVisualTimer = 0f;

        while (remaining > 0f)
        {
            float dt = Time.deltaTime;
            remaining -= dt;
            tickElapsed += dt;
            arrowVisualTimer += dt;

            // Spawns at most one arrow per frame, and no more often than every 0.05 seconds. The
            // timer is reset to zero rather than reduced, so leftover time is dropped; with
            // animations off it just keeps growing and no arrows appear.
            if (arrowVisualTimer >= 0.05f && VisualSettings.ShowAnimations)
            {
                arrowVisualTimer = 0f;
                // The 2D random point is widened to a Vector3 with z of zero, so arrows appear
                // anywhere inside the zone circle.
                Vector3 randOffset = Random.insideUnitCircle * radius;
                Vector3 startPos = centerPos + randOffset;
                GameObject arrowObj = new GameObject("FallingArrow");
                arrowObj.transform.position = startPos;
                arrowObj.transform.localScale = new Vector3(0.12f, 0.8f, 1f);
                arrowObj.transform.localRotation = Quaternion.Euler(0f, 0f, 15.0f);
                SpriteRenderer arrowSr = arrowObj.AddComponent<SpriteRenderer>();
                arrowSr.sprite = volleySprite;
                arrowSr.color = new Color(0.85f, 1f, 0.5f, 0.75f);
                arrowSr.sortingOrder = 6;
                StartCoroutine(AnimateBlast(arrowObj, 0.8f, 0.15f));
            }

            if (durFillTrans != null && duration > 0f)
            {
                float ratio = Mathf.Clamp01(remaining / duration);
                Vector3 s = durFillTrans.localScale;
                s.x = barWidth * ratio;
                durFillTrans.localScale = s;
                Vector3 p = durFillTrans.localPosition;
                p.x = -0.5f * (barWidth * (1f - ratio));
                durFillTrans.localPosition = p;
            }
            if (tickElapsed >= 1f)
            {
                tickElapsed -= 1f;
                Collider2D[] hits = Physics2D.OverlapCircleAll(centerPos, radius);
                foreach (Collider2D col in hits)
                {
                    Enemy enemy = col.GetComponent<Enemy>();
                    if (enemy != null)
                    {
                        enemy.TakeDamage(tickDmg, null, DamageSource.Spell);
                        // Snare shot cripples each enemy hit for 2 seconds on every tick.
                        if (hasBowSnareShot && !ignoreSpellUpgrades && enemy.StatusEffects != null)
                        {
                            enemy.StatusEffects.ApplyCripple(2f, DamageSource.Spell);
                        }
                    }
                }
            }
            yield return null;
        }
        if (volleyObj != null)
        {
            Object.Destroy(volleyObj);
        }
    }

    /// <summary>
    /// Fires spell shots through PerformCustomRangedAttack, either as an instant fan or as a quick
    /// series in the aim direction.
    /// </summary>
    private IEnumerator ExecuteStrafe(Vector2 dir, bool ignoreSpellUpgrades)
    {
        bool useFlurry = hasBowFlurryShot && !ignoreSpellUpgrades;
        bool explosiveShot = hasBowAutoShot && !ignoreSpellUpgrades;
        // Flurry fires 4 shots; without it explosive auto shot fires 2, otherwise 3.
        int totalShots = ((!useFlurry) ? (explosiveShot ? 2 : 3) : 4);
        // Each shot deals 2 times one plus SpellDamageBonus, so a bonus of 1 gives 4.
        int strafeDmg = 2 * (1 + SpellDamageBonus);
        if (useFlurry)
        {
            // Four shots fanned symmetrically at 30 and 10 degrees either side of the aim, fired
            // in the same frame with no delay.
            float[] offsets = new float[4] { 30f, 10f, -10f, -30f };
            for (int i = 0; i < offsets.Length; i++)
            {
                // dir is widened to a Vector3 for the rotation and the result narrowed back to 2D.
                Vector2 diag = Quaternion.Euler(0f, 0f, offsets[i]) * dir;
                PerformCustomRangedAttack(diag, strafeDmg, true, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false, explosiveShot, false, false, DamageSource.Spell, 4f);
            }
        }
        else
        {
            for (int i = 0; i < totalShots; i++)
            {
                PerformCustomRangedAttack(dir, strafeDmg, false, false, false, false, false, false, true, false, false, false, false, false, false, false, false, false, explosiveShot, false, false, DamageSource.Spell, 4f);
                // Waits 0.1 seconds between shots but not after the last, so three shots take 0.2
                // seconds.
                if (i < totalShots - 1)
                {
                    yield return new WaitForSeconds(0.1f);
                }
            }
        }
        yield return null;
    }

    /// <summary>
    /// Drops a poisonous cloud at the clamped mouse position. On every tick each enemy inside is
    /// poisoned, and it may also take direct damage depending on upgrades and the spell damage
    /// bonus.
    /// </summary>
    private IEnumerator ExecuteSmokescreen(bool ignoreSpellUpgrades)
    {
        Vector3 mousePos = GetMouseWorldPosition();
        Vector3 smokePos = GetClampedSpellPosition(mousePos);
        // Acid rain doubles the base duration from 5 to 10 seconds before spellDurationBonus is
        // added.
        float duration = ((hasDaggerAcidRain && !ignoreSpellUpgrades) ? 10f : 5f) + spellDurationBonus;
        float radius = 3.0f + spellAoeBonus;
        Sprite sprite = Resources.Load<Sprite>("Square") ?? (spriteRenderer != null ? spriteRenderer.sprite : null);

        GameObject smokeObj = new GameObject("SmokescreenVisual");
        smokeObj.transform.position = smokePos;

        GameObject cloudObj = new GameObject("Cloud");
        cloudObj.transform.SetParent(smokeObj.transform, worldPositionStays: false);
        cloudObj.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        SpriteRenderer cloudSr = cloudObj.AddComponent<SpriteRenderer>();
        cloudSr.sprite = smokescreen;
        cloudSr.color = new Color(0.32f, 0.05f, 0.42f, 0.45f);
        cloudSr.sortingOrder = 3;

        float barWidth = 2.13f;
        GameObject durContainer = new GameObject("DurContainer");
        durContainer.transform.SetParent(smokeObj.transform, worldPositionStays: false);
        durContainer.AddComponent<BarVisibility>();
        durContainer.transform.localPosition = new Vector3(0f, radius * 0.75f, 0f);

        GameObject durBgObj = new GameObject("Dur_Bg");
        durBgObj.transform.SetParent(durContainer.transform, worldPositionStays: false);
        durBgObj.transform.localPosition = Vector3.zero;
        durBgObj.transform.localScale = new Vector3(barWidth + 0.1f, 0.26f, 1f);
        SpriteRenderer durBgSr = durBgObj.AddComponent<SpriteRenderer>();
        durBgSr.sprite = GetBoxSprite();
        durBgSr.color = new Color(0f, 0f, 0f, 0.75f);
        durBgSr.sortingOrder = 20;

        GameObject durFillObj = new GameObject("Dur_Fill");
        durFillObj.transform.SetParent(durContainer.transform, worldPositionStays: false);
        durFillObj.transform.localPosition = Vector3.zero;
        durFillObj.transform.localScale = new Vector3(barWidth, 0.2f, 1f);
        SpriteRenderer durFillSr = durFillObj.AddComponent<SpriteRenderer>();
        durFillSr.sprite = GetBoxSprite();
        durFillSr.color = new Color(0.7f, 0.2f, 0.9f, 0.95f);
        durFillSr.sortingOrder = 21;
        Transform durFillTrans = durFillObj.transform;

        float remaining = duration;
        float tickElapsed = 0f;

        while (remaining > 0f)
        {
            float dt = Time.deltaTime;
            remaining -= dt;
            tickElapsed += dt;

            if (durFillTrans != null && duration > 0f)
            {
                float ratio = Mathf.Clamp01(remaining / duration);
                Vector3 s = durFillTrans.localScale;
                s.x = barWidth * ratio;
                durFillTrans.localScale = s;
                Vector3 p = durFillTrans.localPosition;
                p.x = -0.5f * (barWidth * (1f - ratio));
                durFillTrans.localPosition = p;
            }

            if (cloudSr != null)
            {
                // Alpha oscillates between 0.32 and 0.48 at 5 radians per second; with animations
                // off it holds at 0.4.
                float pulse = 0.4f + ((!VisualSettings.ShowAnimations) ? 0f : (Mathf.Sin(Time.time * 5f) * 0.08f));
                cloudSr.color = new Color(0.32f, 0.05f, 0.42f, pulse);
            }

            // With caustic gas, direct damage is twice the bonus, or 1 when the bonus is zero.
            // Without it, damage equals the bonus, so at zero bonus the cloud only poisons. A
            // bonus of 2 gives 4 with caustic gas and 2 without.
            int basePoison = (SpellDamageBonus > 0) ? (2 * SpellDamageBonus) : 1;
            int basePure = ((SpellDamageBonus > 0) ? SpellDamageBonus : 0);
            int gasDmg = ((hasDaggerCausticGas && !ignoreSpellUpgrades) ? basePoison : basePure);
            if (tickElapsed >= 1f)
            {
                tickElapsed -= 1f;
                Collider2D[] hits = Physics2D.OverlapCircleAll(smokePos, radius);
                foreach (Collider2D col in hits)
                {
                    Enemy enemy = col.GetComponent<Enemy>();
                    if (enemy != null)
                    {
                        if (enemy.StatusEffects != null)
                        {
                            // The poison call runs before the direct damage for each enemy;
                            // enemies without StatusEffects still take the direct damage.
                            enemy.StatusEffects.ApplyPoison(1, true, DamageSource.Spell);
                        }
                        // Skips TakeDamage entirely when no direct damage applies.
                        if (gasDmg > 0)
                        {
                            enemy.TakeDamage(gasDmg, null, DamageSource.Spell);
                        }
                    }
                }
            }
            yield return null;
        }
        if (smokeObj != null)
        {
            Object.Destroy(smokeObj);
        }
    }

    /// <summary>
    /// Moves the player to the clamped form of the given point and returns that point, so callers
    /// know where the player actually landed.
    /// </summary>
    private Vector3 TeleportPlayerToPosition(Vector3 position)
    {
        Vector3 clampedPos = GetClampedPlayerPosition(position);
        if (rb != null)
        {
            // Both the rigidbody and the transform are moved and the velocity is cleared, so
            // physics does not pull the player back or carry old momentum.
            rb.position = clampedPos;
            rb.linearVelocity = Vector2.zero;
        }
        transform.position = clampedPos;
        // Pushes the new transform into the physics scene at once, so overlap queries made later
        // in the same frame see the player at the new place.
        Physics2D.SyncTransforms();
        // Clears automatic movement so it does not carry the player on from the teleport point.
        autoMoveVelocity = Vector3.zero;
        return clampedPos;
    }
}
