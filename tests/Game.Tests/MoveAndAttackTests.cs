/*
 * Moves and fires as a player would, with keys, pointer and mouse clicks sent through the host. It
 * then checks the player's position and aim, the projectile count, and the damage gobbos take.
 * Near allows 0.3 units of slack for positions reached by timed key holds. Projectiles counts the
 * shots still in the scene.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class MoveAndAttackTests : HostTest
{

    static int Projectiles() => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Length;


    static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.3f, expected + 0.3f);

    [Fact]
    public void WasdAndArrowsMoveThePlayerWithinTheFieldAndItAimsAtThePointer()
    {
        StartRun();
        Transform player = Find<PlayerController>().transform;
        // Holding d for 0.5 s moves the player 5 units to x = -5. Up for 0.3 s and left for 0.2 s
        // then reach y = 3 and x = -7, about ten units a second.
        Run("click autoModeToggleButton", "hold d", "wait 0.5", "release d", "wait 0.1");
        Near(-5f, player.position.x);
        Run("hold up", "wait 0.3", "release up", "hold left", "wait 0.2", "release left", "wait 0.1");
        Near(-7f, player.position.x);
        Near(3f, player.position.y);
        // Diagonal input moves at the same speed: 5 units split as 5 × 0.7071 ≈ 3.54 on each axis,
        // to about (-3.46, -0.54).
        Run("hold s", "hold right", "wait 0.5", "release s", "release right", "wait 0.1");
        Near(-7f + 5f * 0.7071f, player.position.x);
        Near(3f - 5f * 0.7071f, player.position.y);
        // Three seconds up-left pin the player to the castle line at x = -16.4 and to the top
        // edge; 0.1 s down then gives 9.2 - 1 = 8.2.
        Run("hold a", "hold w", "wait 3", "release a", "release w", "hold down", "wait 0.1", "release down", "wait 0.1");
        Assert.Equal(-16.4f, player.position.x, 3);
        Near(8.2f, player.position.y);

        // With the pointer at the origin, the aim is the unit vector from the player towards it.
        Run("mouse 0 0");
        Vector2 toPointer = ((Vector2)(-player.position)).normalized;
        Vector2 aim = Find<PlayerController>().GetAimDirection();
        Assert.Equal(toPointer.x, aim.x, 2);
        Assert.Equal(toPointer.y, aim.y, 2);
    }

    [Fact]
    public void MouseSpaceAndJFireProjectilesThatHitWithDamageNumbersAndAutoModeFiresAndKillsForExp()
    {
        StartRun();
        Run("click autoModeToggleButton", "hold a", "wait 1", "release a", "wait 18");
        for (int i = 0; i < 10 && Gobbos().Any(e => e.GobboType == GobboType.Loot); i++) Run("wait 0.5");
        Enemy target = Gobbos().Where(e => e.GobboType == GobboType.Normal).OrderBy(e => e.transform.position.x).First();

        Run(Aim(target), "lmb");
        // Each shot, by mouse, space or j, takes 3 of the target's 10 HP: 10 → 7 → 4 → 1.
        for (int i = 0; i < 30 && target.CurrentHealth == 10; i++) Run("wait 0.05");
        Assert.Equal(7, target.CurrentHealth);
        Assert.Contains(Object.FindObjectsByType<DamageNumber>(FindObjectsSortMode.None), n => n.GetComponent<TMPro.TextMeshPro>().text == "3");
        Run("wait 1", Aim(target), "press space", "wait 1");
        Assert.Equal(4, target.CurrentHealth);
        Run(Aim(target), "press j", "wait 1");
        Assert.Equal(1, target.CurrentHealth);

        // Auto mode then finishes the last 1 HP within 40 × 0.05 = 2 seconds.
        Run("click autoModeToggleButton");
        for (int i = 0; i < 40 && !target.IsDead; i++) Run("wait 0.05");
        Assert.True(target.IsDead);
        string shown = Run("click autoModeToggleButton", "wait 0.3", "show");
        Assert.Contains("gobbosKilledText: GOBBOS KILLED: 1", shown);
        Assert.Contains("ExpBarText: 10% EXP", shown);
        // Ten, not twelve: the last hit's overkill is not counted.
        Assert.Contains("Attack<pos=25%>", shown);
        Assert.Contains("<pos=44%>10<pos=62%>100%", shown);
    }

    [Fact]
    public void AShotThatDoesNotPierceHurtsOnlyOneOfTwoGobbosItReachesTogether()
    {
        StartRun();
        Run("click autoModeToggleButton");
        // Two gobbos stacked on one spot take one shot; exactly one of them is hurt.
        Enemy[] pair = { Gobbo(-4f), Gobbo(-4f) };
        Run(Aim(pair[0]), "lmb", "wait 1");
        Assert.Single(pair, e => e.CurrentHealth < e.MaxHealth);
    }

    [Fact]
    public void AHeldAttackFiresOncePerOneSecondCooldownAndExtraPressesWithinItFireNothing()
    {
        StartRun();
        // Holding space for 2.5 s fires at 0, 1 and 2 s; the count includes all three shots, so
        // they are still in the scene.
        Run("click autoModeToggleButton", "mouse -17 0", "hold space", "wait 2.5", "release space");
        Assert.Equal(3, Projectiles());
        // Presses at 2.5 s fall inside the cooldown of the shot at 2 s; half a second later it has
        // passed and j fires a fourth.
        Run("press j", "lmb", "press space");
        Assert.Equal(3, Projectiles());
        Run("wait 0.5", "press j");
        Assert.Equal(4, Projectiles());
    }

    [Fact]
    public void PlayerIsKeptInsideTheCameraAndNeverLeftOfTheCastleLine()
    {
        StartRun();
        PlayerController player = Find<PlayerController>();
        // The clamp drops z to 0 and keeps x from -16.4 and y from -9.2 to 9.2. The right edge is
        // 10 × 16/9 - 0.8 ≈ 16.98, and a point already inside passes unchanged.
        Assert.Equal(new Vector3(-16.4f, -9.2f, 0f), player.GetClampedPlayerPosition(new Vector3(-30f, -30f, 5f)));
        Vector3 far = player.GetClampedPlayerPosition(new Vector3(30f, 30f, 0f));
        Assert.Equal(10f * 16f / 9f - 0.8f, far.x, 3);
        Assert.Equal(9.2f, far.y, 3);
        Assert.Equal(new Vector3(-3f, 4f, 0f), player.GetClampedPlayerPosition(new Vector3(-3f, 4f, 0f)));
    }
}
