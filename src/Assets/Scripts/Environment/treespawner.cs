/*
 * Builds a tree border when the scene starts and places single "inside" trees on request. Start
 * fills staggered rows along the bottom and top edges and columns along the right edge, skipping a
 * band of Y values on the right. The static Instance gives other code one shared spawner; a second
 * copy destroys its own GameObject in Awake.
 */
using UnityEngine;

public class treespawner : MonoBehaviour
{
    [SerializeField] private GameObject treePrefab;
    [SerializeField] private GameObject insideTreePrefab;
    [SerializeField] private float spacing = 2f;
    [SerializeField] private Vector2 min = new Vector2(-10,-6);
    [SerializeField] private Vector2 max = new Vector2(10,6);

    // Exclusion zone on the right wall
    // Tree must be < -2 OR > 2
    [SerializeField] private float noTreeMinY = -2f;
    [SerializeField] private float noTreeMaxY = 2f;

    [SerializeField] private int minTrees = 3;
    [SerializeField] private int maxTrees = 5;

    public static treespawner Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void Start()
    {
        // Top and bottom walls
        for (float x = min.x; x <= max.x; x += spacing + Random.Range(-0.3f, 0.3f))
        {
            // X advances by spacing plus up to ±0.3, so each pass makes three rows 0.5 apart at
            // both the bottom and top edge.
            Spawn(x, min.y);
            Spawn(x, min.y + 0.5f);
            Spawn(x, min.y + 1f);
            Spawn(x, max.y);
            Spawn(x, max.y + 0.5f);
            Spawn(x, max.y + 1f);
        }

        // Right wall — only spawn trees outside the excluded Y range
        for (float y = min.y; y <= max.y; y += spacing + Random.Range(-0.3f, 0.3f))
        {
            if (y < noTreeMinY || y > noTreeMaxY)
            {
                Spawn(max.x, y);
                // The extra trees sit higher, so their shifted Y is tested against the lower
                // bound: with y = -2.2 the base tree spawns but the one at -1.7 would fall in the
                // band and is skipped.
                if (y + 0.5f < noTreeMinY || y > noTreeMaxY) Spawn(max.x + 0.5f, y + 0.5f);
                if (y + 1f < noTreeMinY || y > noTreeMaxY) Spawn(max.x + 1f, y + 1f);
            }
        }
    }

    public void SpawnRandomInsideTree()
    {
        // With the default bounds, x falls in [-9, 8) and y in [-4, 4), away from the walls.
        float x = Random.Range(min.x + 1f, max.x - 2f);
        float y = Random.Range(min.y + 2f, max.y - 2f);
        SpawnInside(x, y);
    }

    void Spawn(float x, float y)
    {
        x += Random.Range(-0.2f, 0.2f);
        y += Random.Range(-0.2f, 0.2f);

        Instantiate(
            treePrefab,
            new Vector3(x, y, 0),
            Quaternion.identity,
            transform
        );

    }

    public void SpawnInsideAt(Vector3 pos)
    {
        GameObject tree = Instantiate(
            insideTreePrefab,
            pos,
            Quaternion.identity,
            transform
        );

        // Multiplies the prefab's own scale, giving trees between half and one and a half times
        // its size.
        tree.transform.localScale *= Random.Range(0.5f, 1.5f);
    }

    public void SpawnInside(float x, float y)
    {
        x += Random.Range(-0.2f, 0.2f);
        y += Random.Range(-0.2f, 0.2f);
        SpawnInsideAt(new Vector3(x, y, 0));
    }
}
