/*
 * Tracks every enabled Projectile, CastleProjectile and CastleGateProjectile in static
 * collections, and UpdateAll calls Tick on each of them. Each kind has a list for iteration, a
 * dictionary from object to list index for constant-time removal, and a reusable snapshot array
 * used during updates. Objects add and remove themselves through Register and Unregister, as
 * Projectile does from OnEnable and OnDisable. Reset empties everything when the runtime starts.
 */
using UnityEngine;
using System.Collections.Generic;

internal static class ProjectileRegistry
{
    /// <summary>
    /// Invariant: projectileIndices maps each registered projectile to its current position in
    /// projectiles; Register and Unregister keep the two in step.
    /// </summary>
    private static readonly List<Projectile> projectiles = new List<Projectile>();
    private static readonly Dictionary<Projectile, int> projectileIndices = new Dictionary<Projectile, int>();
    /// <summary>
    /// Snapshot array for UpdateAll; it grows to fit and never shrinks.
    /// </summary>
    private static Projectile[] updateBuffer = System.Array.Empty<Projectile>();

    private static readonly List<CastleProjectile> castleProjectiles = new List<CastleProjectile>();
    private static readonly Dictionary<CastleProjectile, int> castleProjectileIndices = new Dictionary<CastleProjectile, int>();
    private static CastleProjectile[] castleProjectileBuffer = System.Array.Empty<CastleProjectile>();

    private static readonly List<CastleGateProjectile> castleGateProjectiles = new List<CastleGateProjectile>();
    private static readonly Dictionary<CastleGateProjectile, int> castleGateProjectileIndices = new Dictionary<CastleGateProjectile, int>();
    private static CastleGateProjectile[] castleGateProjectileBuffer = System.Array.Empty<CastleGateProjectile>();

    internal static void Register(Projectile projectile)
    {
        // Null and already-registered objects are ignored, so a second Register call adds no
        // duplicate entry.
        if (projectile == null || projectileIndices.ContainsKey(projectile))
        {
            return;
        }

        projectileIndices.Add(projectile, projectiles.Count);
        projectiles.Add(projectile);
    }

    /// <summary>
    /// Swap-and-pop removal: the last element moves into the freed slot and its stored index is
    /// updated. Example: removing A from [A, B, C] gives [C, B] with C at index 0. List order is
    /// therefore not preserved.
    /// </summary>
    internal static void Unregister(Projectile projectile)
    {
        if (projectile == null || !projectileIndices.TryGetValue(projectile, out int index))
        {
            return;
        }

        int lastIndex = projectiles.Count - 1;
        Projectile lastProjectile = projectiles[lastIndex];
        // When the removed object is already last, nothing needs moving; the removal below handles
        // both cases.
        if (index != lastIndex)
        {
            projectiles[index] = lastProjectile;
            projectileIndices[lastProjectile] = index;
        }

        projectiles.RemoveAt(lastIndex);
        projectileIndices.Remove(projectile);
    }

    /// <summary>
    /// Castle projectiles use the same list, index map and swap-and-pop scheme as plain
    /// projectiles.
    /// </summary>
    internal static void Register(CastleProjectile projectile)
    {
        if (projectile == null || castleProjectileIndices.ContainsKey(projectile))
        {
            return;
        }

        castleProjectileIndices.Add(projectile, castleProjectiles.Count);
        castleProjectiles.Add(projectile);
    }

    internal static void Unregister(CastleProjectile projectile)
    {
        if (projectile == null || !castleProjectileIndices.TryGetValue(projectile, out int index))
        {
            return;
        }

        int lastIndex = castleProjectiles.Count - 1;
        CastleProjectile lastProjectile = castleProjectiles[lastIndex];
        if (index != lastIndex)
        {
            castleProjectiles[index] = lastProjectile;
            castleProjectileIndices[lastProjectile] = index;
        }

        castleProjectiles.RemoveAt(lastIndex);
        castleProjectileIndices.Remove(projectile);
    }

    internal static void Register(CastleGateProjectile projectile)
    {
        if (projectile == null || castleGateProjectileIndices.ContainsKey(projectile))
        {
            return;
        }

        castleGateProjectileIndices.Add(projectile, castleGateProjectiles.Count);
        castleGateProjectiles.Add(projectile);
    }

    internal static void Unregister(CastleGateProjectile projectile)
    {
        if (projectile == null || !castleGateProjectileIndices.TryGetValue(projectile, out int index))
        {
            return;
        }

        int lastIndex = castleGateProjectiles.Count - 1;
        CastleGateProjectile lastProjectile = castleGateProjectiles[lastIndex];
        if (index != lastIndex)
        {
            castleGateProjectiles[index] = lastProjectile;
            castleGateProjectileIndices[lastProjectile] = index;
        }

        castleGateProjectiles.RemoveAt(lastIndex);
        castleGateProjectileIndices.Remove(projectile);
    }

    /// <summary>
    /// Ticks plain projectiles, then castle ones, then castle gate ones. Each pass iterates a
    /// snapshot, so objects that register or unregister during a Tick, for example by being
    /// disabled, don't disturb the loop.
    /// </summary>
    internal static void UpdateAll(float deltaTime)
    {
        int count = CopyToBuffer(projectiles, ref updateBuffer);
        for (int i = 0; i < count; i++)
        {
            Projectile projectile = updateBuffer[i];
            // Unity's null check skips destroyed objects, and isActiveAndEnabled skips ones
            // disabled since the snapshot was taken.
            if (projectile != null && projectile.isActiveAndEnabled)
            {
                projectile.Tick(deltaTime);
            }
        }

        count = CopyToBuffer(castleProjectiles, ref castleProjectileBuffer);
        for (int i = 0; i < count; i++)
        {
            CastleProjectile projectile = castleProjectileBuffer[i];
            if (projectile != null && projectile.isActiveAndEnabled)
            {
                projectile.Tick(deltaTime);
            }
        }

        count = CopyToBuffer(castleGateProjectiles, ref castleGateProjectileBuffer);
        for (int i = 0; i < count; i++)
        {
            CastleGateProjectile projectile = castleGateProjectileBuffer[i];
            if (projectile != null && projectile.isActiveAndEnabled)
            {
                projectile.Tick(deltaTime);
            }
        }
    }

    /// <summary>
    /// Copies the live list into the array, enlarging it if too small. Entries past count may hold
    /// stale references from earlier frames, so callers read only up to the returned count.
    /// </summary>
    private static int CopyToBuffer<T>(List<T> registered, ref T[] updateBuffer) where T : MonoBehaviour
    {
        int count = registered.Count;
        if (updateBuffer.Length < count)
        {
            System.Array.Resize(ref updateBuffer, count);
        }

        registered.CopyTo(updateBuffer, 0);
        return count;
    }

    /// <summary>
    /// Runs at subsystem registration, before the first scene loads, so static state from an
    /// earlier play session in the editor is not carried over when domain reload is disabled.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        projectiles.Clear();
        projectileIndices.Clear();
        updateBuffer = System.Array.Empty<Projectile>();

        castleProjectiles.Clear();
        castleProjectileIndices.Clear();
        castleProjectileBuffer = System.Array.Empty<CastleProjectile>();

        castleGateProjectiles.Clear();
        castleGateProjectileIndices.Clear();
        castleGateProjectileBuffer = System.Array.Empty<CastleGateProjectile>();
    }
}
