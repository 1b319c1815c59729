/*
 * Keeps every enabled Enemy in a list with a matching index dictionary, so that Register and
 * Unregister run in constant time. UpdateAll ticks a copy of the list, so enemies that register or
 * unregister during a tick do not disturb the loop. The static state is cleared on subsystem
 * registration, so nothing survives between play sessions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class EnemyRegistry
{
    private static readonly List<Enemy> enemies = new List<Enemy>();
    private static readonly Dictionary<Enemy, int> enemyIndices = new Dictionary<Enemy, int>();
    private static Enemy[] updateBuffer = Array.Empty<Enemy>();

    internal static List<Enemy> ActiveEnemies => enemies;

    internal static void Register(Enemy enemy)
    {
        if (enemy == null || enemyIndices.ContainsKey(enemy)) return;

        enemyIndices.Add(enemy, enemies.Count);
        enemies.Add(enemy);
    }

    /// <summary>
    /// Swap-remove: the last enemy moves into the freed slot and its stored index is updated, so
    /// the list order is not kept.
    /// </summary>
    internal static void Unregister(Enemy enemy)
    {
        if (enemy == null || !enemyIndices.TryGetValue(enemy, out int index)) return;

        int lastIndex = enemies.Count - 1;
        Enemy movedEnemy = enemies[lastIndex];
        if (index != lastIndex)
        {
            enemies[index] = movedEnemy;
            enemyIndices[movedEnemy] = index;
        }

        enemies.RemoveAt(lastIndex);
        enemyIndices.Remove(enemy);
    }

    internal static void UpdateAll(float deltaTime)
    {
        int count = enemies.Count;
        // The buffer only grows. Entries past count may be stale, and the loop never reads them.
        if (updateBuffer.Length < count) Array.Resize(ref updateBuffer, count);
        enemies.CopyTo(updateBuffer, 0);

        for (int i = 0; i < count; i++)
        {
            Enemy enemy = updateBuffer[i];
            // Skips enemies disabled or destroyed earlier in this pass; enemies added during the
            // pass wait until the next frame.
            if (enemy != null && enemy.isActiveAndEnabled)
            {
                enemy.Tick(deltaTime);
            }
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        enemies.Clear();
        enemyIndices.Clear();
        updateBuffer = Array.Empty<Enemy>();
    }
}
