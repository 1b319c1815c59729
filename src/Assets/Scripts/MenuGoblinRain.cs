/// <summary>
/// Holds no state, so every call returns without effect.
/// </summary>
public static class MenuGoblinRain
{
    // The goblin rain is menu art that no scene of this project holds, so a draft has nothing to pause.
    public static void SetDraftActive(bool active)
    {
    }
}
