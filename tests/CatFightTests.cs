/*
 * Checks how a standing cat fights enemies: when it strikes, how the enemy answers, how damage,
 * fleeing and healing run, and which enemies each breed will take on. Each test places the level's
 * enemy at chosen spots and sets hp fields directly, then advances time and reads cat and enemy
 * state.
 */
using MyRepoMod;
using UnityEngine;
using Xunit;

public class CatFightTests
{
    [Fact]
    public void J11_AStandingCatStrikesTheEnemyWhichTurnsOnItAndChases()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Orange);
        Enemy enemy = level.Enemy.GetComponent<Enemy>();
        int health = level.Enemy.health;
        CatSteps.Stand(cat);
        HostDriver.Run(0.7f); // the enemy list is refreshed every 0.45 s

        Assert.True(cat.IsSpinAttacking);
        // Struck, the enemy chases the cat's owner and has moved toward the player, below z 9.5.
        Assert.Equal(EnemyState.Chase, enemy.CurrentState);
        Assert.Same(level.Player.GetComponent<PlayerAvatar>(), enemy.targetPlayer);
        Assert.True(enemy.transform.position.z < 9.5f);
        HostDriver.Run(2.5f);
        // Over 3.2 s in all the cat has dealt at least 6 damage.
        Assert.InRange(level.Enemy.health, 0, health - 6);
    }

    [Fact]
    public void J13_HitsLandOncePer07sThenTheCatFleesAndSitsToHealUntilFleePlus25()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.White);
        CatSteps.Stand(cat);
        level.Enemy.transform.position = new Vector3(0.8f, 0f, -2.4f); // touching it

        HostDriver.Run(0.6f);
        // The ranges fit one 18 HP touch by 0.6 s and a second by 1.0 s, since hits land at most
        // once per 0.7 s.
        Assert.InRange(cat.currentHp, 160f, 170f);
        HostDriver.Run(0.4f);
        Assert.InRange(cat.currentHp, 136f, 153f);

        // Just above the 50 HP line, so the next hit puts it below and starts the flee.
        cat.currentHp = 51f;
        HostDriver.Run(0.7f);
        Assert.True(cat.currentHp < 50f);
        Assert.False(cat.IsSpinAttacking);
        Vector3 danger = level.Enemy.transform.position;
        Object.DestroyImmediate(level.Enemy.gameObject); // gone, so the cat may sit
        HostDriver.Run(1f);
        // It has run more than 4 m from where the enemy stood.
        Assert.True(Vector3.Distance(danger, cat.transform.position) > 4f);
        // Waits up to 5 s for the cat to sit down to heal.
        for (int i = 0; i < 100 && !cat.IsSitting; i++) HostDriver.RunFrame(0.05f);
        Assert.True(cat.IsSitting);
        Assert.True(cat.currentHp < 50f);
        for (int i = 0; i < 300 && cat.IsSitting; i++) HostDriver.RunFrame(0.05f);
        Assert.False(cat.IsSitting);
        // Healing stops at 75, the 50 HP flee line plus 25, and the cat stands again.
        Assert.InRange(cat.currentHp, 75f, 76f);
    }

    [Fact]
    public void J14_ACatHitTo0HpBreaksAndIsGone()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Black);
        var detector = cat.GetComponent<PhysGrabObjectImpactDetector>();
        cat.currentHp = 10f; // one 18 HP touch
        level.Enemy.transform.position = new Vector3(-1.5f, 0f, 2.6f);

        // 0.2 s is enough for one touch; hp drops below 0 and the cat breaks exactly once.
        HostDriver.Run(0.2f);
        Assert.Equal(1, detector.breakCount);
        // Unity's overloaded == reports a destroyed object as null; the cat has also left
        // ActiveCats.
        Assert.True(cat == null);
        Assert.DoesNotContain(cat, CatPoseController.ActiveCats);
    }

    [Fact]
    public void OrangeStopsAt50DamageToOneEnemyAndRests()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Orange);
        level.Enemy.health = 200;
        level.Enemy.GetComponent<Rigidbody>().isKinematic = true; // no push to slide it away
        CatSteps.Stand(cat);
        cat.currentHp = 5000f; // the enemy's hits must not send it fleeing

        // Runs until the enemy has lost 50 hp, for at most 30 s.
        for (int i = 0; i < 600 && level.Enemy.health > 150; i++) HostDriver.RunFrame(0.05f);
        for (int i = 0; i < 120; i++) // 6 s, past its 3.5 s rest
        {
            HostDriver.RunFrame(0.05f);
            Assert.False(cat.IsSpinAttacking);
        }
        // Exactly 50 damage: the Orange cat stops at the cap and never strikes during its rest.
        Assert.Equal(150, level.Enemy.health);
    }

    [Fact]
    public void BlackEngagesOnlyEnemiesAt50HpOrLess()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Black);
        level.Enemy.health = 51;
        CatSteps.Stand(cat);

        HostDriver.Run(2f);
        // At 51 hp the enemy is left alone.
        Assert.Equal(51, level.Enemy.health);
        Assert.False(cat.IsSpinAttacking);
        level.Enemy.health = 50;
        HostDriver.Run(1.5f);
        // One hp lower, the Black cat engages within 1.5 s.
        Assert.True(cat.IsSpinAttacking);
        Assert.True(level.Enemy.health < 50);
    }

    [Fact]
    public void WhiteEngagesOnlyEnemiesWithin45mOfItsOwner()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.White);
        CatSteps.Stand(cat);
        // The enemy 2 m from the cat, 6 m from the owner; then the owner walks up to it.
        level.Player.transform.position = new Vector3(0f, 0f, 3f);
        level.Enemy.transform.position = new Vector3(0.8f, 0f, -3f);

        HostDriver.Run(1f);
        Assert.False(cat.IsSpinAttacking);
        // The owner is now 1.5 m from the enemy, and the cat engages.
        level.Player.transform.position = new Vector3(0.8f, 0f, -1.5f);
        HostDriver.Run(1.5f);
        Assert.True(cat.IsSpinAttacking);
    }
}
