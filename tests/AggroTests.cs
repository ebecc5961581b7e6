/*
 * Runs a loaded level and spawned cats through HostDriver and checks CatAggroManager. A fighting
 * cat pulls the enemy's path toward it until its aggro lapses. A Black cat holds aggro longer than
 * an Orange one and can't be displaced. Sitting, dropping below the flee HP or being disabled ends
 * a cat's aggro. The later tests hold the cats in the hand, so the only inputs are their own
 * RegisterAggro calls and the passing time.
 */
using MyRepoMod;
using UnityEngine;
using Xunit;

public class AggroTests
{
    [Fact]
    public void J12_AnEnemyWithLiveAggroHeadsForTheCatUntilItExpires()
    {
        // The enemy walks by its nav agent only (a push would keep it sliding); the fighting cat
        // is then held far to its side while the enemy's own chase aims at the player.
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Orange);
        level.Enemy.GetComponent<Rigidbody>().isKinematic = true;
        CatSteps.Stand(cat);
        HostDriver.Run(0.6f); // the enemy list is refreshed every 0.45 s
        // A spin attack means the cat has fought the enemy, and that fight is the source of the
        // aggro followed below.
        Assert.True(cat.IsSpinAttacking);

        // From here on the cat is held, so no new fight steps refresh its aggro; what follows runs
        // on the time the last step gave.
        cat.GetComponent<PhysGrabObject>().grabbed = true;
        cat.transform.position = new Vector3(8f, 0.05f, 8f);
        Vector3 start = level.Enemy.transform.position;
        HostDriver.Run(1f);
        Vector3 moved = level.Enemy.transform.position - start;
        // The cat sits at x = 8, so moving more than 0.8 along x within a second shows the enemy
        // heading for it.
        Assert.True(moved.x > 0.8f);
        HostDriver.Run(3f); // past the 3.5 s the last fight step gave
        start = level.Enemy.transform.position;
        HostDriver.Run(0.5f);
        moved = level.Enemy.transform.position - start;
        // The aggro has lapsed, so the enemy's path now runs back along negative x instead of
        // toward the cat.
        Assert.True(moved.x < 0f);
    }

    // Two standing cats held in the hand, so only the test registers aggro.
    private static (CatPoseController black, CatPoseController orange, Enemy enemy) HeldCats()
    {
        Scenes.Level level = Host.Level();
        CatPoseController black = Host.Cat(CatBreed.Black), orange = Host.Cat(CatBreed.Orange);
        foreach (CatPoseController cat in new[] { black, orange })
        {
            cat.TogglePose();
            cat.GetComponent<PhysGrabObject>().grabbed = true;
        }
        return (black, orange, level.Enemy.GetComponent<Enemy>());
    }

    [Fact]
    public void ABlackCatHoldsAggro185TimesLongerAndOthersCannotTakeItOver()
    {
        var (black, orange, enemy) = HeldCats();
        CatAggroManager.RegisterAggro(enemy, black);
        CatAggroManager.RegisterAggro(enemy, orange);
        // Black registered first, so it holds; Orange's registration at the start did not take
        // over.
        HostDriver.Run(6.3f, 0.1f);
        // Orange registering while Black holds is dropped, not queued: 0.3 s later nothing holds
        // aggro at all.
        CatAggroManager.RegisterAggro(enemy, orange);
        Assert.True(CatAggroManager.TryGetAggroCat(enemy, out CatPoseController holder));
        Assert.Same(black, holder);
        HostDriver.Run(0.3f, 0.1f);
        // Black's hold therefore ends between 6.3 s and 6.6 s, which fits 3.5 s × 1.85 = 6.475 s.
        Assert.False(CatAggroManager.TryGetAggroCat(enemy, out _));

        CatAggroManager.RegisterAggro(enemy, orange);
        HostDriver.Run(3.4f, 0.1f);
        Assert.True(CatAggroManager.TryGetAggroCat(enemy, out holder));
        Assert.Same(orange, holder);
        HostDriver.Run(0.2f, 0.1f);
        // Orange alone holds between 3.4 s and 3.6 s, matching the 3.5 s in the first test.
        Assert.False(CatAggroManager.TryGetAggroCat(enemy, out _));
    }

    [Fact]
    public void ACatThatSitsFallsBelowFleeHpOrIsDisabledLosesItsAggro()
    {
        var (_, orange, enemy) = HeldCats();
        CatAggroManager.RegisterAggro(enemy, orange);
        // 40 is below Orange's flee threshold of 45, so reading the aggro drops it.
        orange.currentHp = 40f;
        Assert.False(CatAggroManager.TryGetAggroCat(enemy, out _));
        CatAggroManager.RegisterAggro(enemy, orange);
        // The registration made at 40 HP never took, so even full HP (210) brings nothing back.
        orange.currentHp = 210f;
        Assert.False(CatAggroManager.TryGetAggroCat(enemy, out _));

        CatAggroManager.RegisterAggro(enemy, orange);
        orange.gameObject.SetActive(false);
        orange.gameObject.SetActive(true);
        // Disabling and re-enabling in the same frame is enough to clear it.
        Assert.False(CatAggroManager.TryGetAggroCat(enemy, out _));

        CatAggroManager.RegisterAggro(enemy, orange);
        HostDriver.Run(0.4f);
        orange.TogglePose();
        HostDriver.Run(0.4f);
        // The cat stands again, yet having sat for 0.4 s already cost it the aggro.
        orange.TogglePose();
        Assert.False(orange.IsSitting);
        Assert.False(CatAggroManager.TryGetAggroCat(enemy, out _));
    }
}
