using UnityEngine;

// The castle's block pool: GameManager refills it with Setup and asks it before the castle takes damage.
public class CastleBarricade : MonoBehaviour
{
    private int maxBlock;
    private int remainingBlock;

    public int RemainingBlock => remainingBlock;
    public int MaxBlock => maxBlock;

    public void Setup(int maxBlock)
    {
        this.maxBlock = maxBlock;
        remainingBlock = this.maxBlock;
    }

    /// <summary>
    /// All-or-nothing: a request larger than the remaining block fails and leaves the pool
    /// unchanged.
    /// </summary>
    public bool TryConsumeBlock(int amount, Enemy enemy)
    {
        if (remainingBlock <= 0 || amount > remainingBlock)
        {
            return false;
        }

        remainingBlock -= amount;
        return true;
    }
}
