/*
 * Drives the player's controls on the cats through the test host: E toggles a cat between sitting
 * and standing, X sends owned cats at a valuable, and a grab hands the cat to its holder. Each
 * test loads a level with Host.Level, spawns a cat by breed and advances simulated time with
 * HostDriver frames, so every assertion reads the state after a fixed number of seconds. CatSteps
 * aims the main camera before pressing E, because E acts on the cat in view unless a cat is held.
 */
using MyRepoMod;
using UnityEngine;
using Xunit;

// The player's actions on the cats: E from the camera or the hand, X, being held.
internal static class CatSteps
{
    /// <summary>
    /// Presses E and runs one 60 Hz frame so the press is handled before the caller asserts.
    /// </summary>
    public static void PressE()
    {
        HostDriver.PressKey(KeyCode.E);
        HostDriver.RunFrame(1f / 60f);
    }

    // Turns the camera (a child of the player) to the cat's body.
    public static void Face(Component cat)
    {
        Transform cam = Camera.main.transform;
        // Aims 0.25 m above the cat's position so the look ray meets its body rather than the
        // floor under it.
        cam.rotation = Quaternion.LookRotation(cat.transform.position + Vector3.up * 0.25f - cam.position);
    }

    /// <summary>
    /// Stands a sitting cat with E on the cat in view; J9 shows this also makes the local player
    /// its owner.
    /// </summary>
    public static void Stand(Component cat)
    {
        Face(cat);
        PressE();
    }
}

public class CatActionTests
{
    [Fact]
    public void J9_ETogglesTheCatInViewOrInHandOnceAndMakesThePresserTheOwner()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Orange);
        Enemy enemy = level.Enemy.GetComponent<Enemy>();

        CatSteps.PressE(); // looking ahead, holding nothing
        Assert.True(cat.IsSitting);
        // Facing the cat, the same key now stands it.
        CatSteps.Stand(cat);
        Assert.False(cat.IsSitting);
        Assert.True(cat.IsOwnedByLocalPlayer());
        CatSteps.PressE(); // within 0.35 s
        // Still standing: the repeat press a frame later did not sit it back, so one press toggles
        // once.
        Assert.False(cat.IsSitting);

        HostDriver.Run(2.5f); // it has run off to fight the enemy: E reaches it in the hand

        // The fight starts music on the cat's AudioSource and registers the cat with
        // CatAggroManager for this enemy.
        Assert.True(cat.IsSpinAttacking);
        Assert.True(CatAggroManager.TryGetAggroCat(enemy, out _));
        Assert.True(cat.GetComponent<AudioSource>().isPlaying);
        // Puts the cat in the local hand; with the camera no longer on it, E must reach it through
        // the grab.
        PhysGrabber.instance.grabbedPhysGrabObject = cat.GetComponent<PhysGrabObject>();
        CatSteps.PressE();
        // Sitting ends the whole fight at once: spin, aggro entry and music all stop together.
        Assert.True(cat.IsSitting);
        Assert.False(cat.IsSpinAttacking);
        Assert.False(CatAggroManager.TryGetAggroCat(enemy, out _));
        Assert.False(cat.GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void J10_AStandingCatFollowsItsOwnerAndTeleportsBeyond16m()
    {
        Scenes.Level level = Host.Level();
        // Removes the enemy so the standing cat has nothing to fight and only follows.
        Object.DestroyImmediate(level.Enemy.gameObject);
        CatPoseController cat = Host.Cat(CatBreed.Black);
        CatSteps.Stand(cat);

        // 7 m away it walks over (no jump); 23 m away it is put next to the owner.
        level.Player.transform.position = new Vector3(-1.5f, 0f, -5.5f);
        // Largest single-frame move over 3 s of 60 Hz frames; a jump or teleport would show as one
        // big step.
        float maxStep = 0f;
        for (int i = 0; i < 180; i++)
        {
            Vector3 before = cat.transform.position;
            HostDriver.RunFrame(1f / 60f);
            maxStep = Mathf.Max(maxStep, Vector3.Distance(before, cat.transform.position));
        }
        Assert.InRange(Vector3.Distance(cat.transform.position, level.Player.transform.position), 0f, 4f);
        // 0.2 m a frame at 60 Hz is 12 m/s, so the 7 m gap must be closed by walking over many
        // frames.
        Assert.InRange(maxStep, 0f, 0.2f);

        // Now about 23 m from the cat, past the 16 m in the test name, so it is placed next to the
        // owner within 0.1 s instead of walking.
        level.Player.transform.position = new Vector3(-1.5f, 0f, -25f);
        HostDriver.Run(0.1f);
        Assert.InRange(Vector3.Distance(cat.transform.position, level.Player.transform.position), 0f, 2f);
    }

    [Fact]
    public void J15_XMakesTheOwnedCatsCutTheNearestValuableOnce()
    {
        // Only the Orange cat is the player's: the other two, unowned, would cut it again.
        Scenes.Level level = Host.Level();
        Object.DestroyImmediate(level.Enemy.gameObject);
        CatSteps.Stand(Host.Cat(CatBreed.Orange));

        // X needs no facing; 3.5 s covers the walk to the valuable and the cut.
        HostDriver.PressKey(KeyCode.X);
        HostDriver.Run(3.5f);
        Assert.InRange(level.Valuable.dollarValueCurrent, 600f, 750f);
        // A single break on the valuable's impact detector shows it was cut once, not once per
        // cat.
        Assert.Equal(1, level.Valuable.GetComponent<PhysGrabObjectImpactDetector>().breakCount);
    }

    [Fact]
    public void J16_AnOrangeCatPullsTheDrawerOutOnce()
    {
        Scenes.Level level = Host.Level();
        Object.DestroyImmediate(level.Enemy.gameObject);
        Object.DestroyImmediate(level.Valuable.gameObject);
        CatSteps.Stand(Host.Cat(CatBreed.Orange));
        // Closed position; the drawer opens toward -z.
        Vector3 closed = level.Drawer.position;

        HostDriver.Run(4f);
        // Pulled more than 0.48 m toward -z within 4 s.
        Assert.True(level.Drawer.position.z < closed.z - 0.48f);
        // Shut again, it stays shut.
        level.Drawer.position = closed;
        level.Drawer.velocity = Vector3.zero;
        HostDriver.Run(4f);
        // Exact equality: after its one pull the cat never touched the drawer again.
        Assert.Equal(closed, level.Drawer.position);
    }

    [Fact]
    public void J22_TheSitBlendDrivesBlendShapesClipsAndStatesAndSpinningTurnsTheModel()
    {
        // The cat takes its animators in Awake: a model with both is spawned from a bought cat.
        Scenes.Level level = Host.Level();
        Object.DestroyImmediate(level.Valuable.gameObject);
        // Moved 25 m off so the cat does not fight during the pose checks.
        level.Enemy.transform.position = new Vector3(0f, 0f, 25f);
        CatPoseController bought = Host.Cat(CatBreed.Orange);
        GameObject visual = bought.visualRoot.gameObject;
        var stand = new AnimationClip();
        var sit = new AnimationClip();
        // The same stand and sit clips go to an Animator controller and to a legacy Animation,
        // where they are named Idle and Rest.
        visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { stand, sit } };
        var legacy = visual.AddComponent<Animation>();
        legacy.AddClip(stand, "Idle");
        legacy.AddClip(sit, "Rest");
        // The copy's Awake finds both animators; the original, built before they were added, is
        // destroyed.
        var cat = Object.Instantiate(bought.gameObject, bought.transform.position, Quaternion.identity).GetComponent<CatPoseController>();
        Object.DestroyImmediate(bought.gameObject);
        var skin = cat.visualRoot.GetComponentInChildren<SkinnedMeshRenderer>();
        // Gives the mesh two blend shapes so indices 0 and 1 can be read.
        skin.sharedMesh = new Mesh { blendShapeCount = 2 };
        legacy = cat.visualRoot.GetComponent<Animation>();

        HostDriver.RunFrame(1f / 60f);
        // A freshly spawned cat sits: blend shape 1 is at full weight, only the sit clip has been
        // sampled on the visual root, and the legacy Rest clip plays.
        Assert.Equal(100f, skin.GetBlendShapeWeight(1));
        Assert.Same(cat.visualRoot.gameObject, sit.sampledObject);
        Assert.Null(stand.sampledObject);
        Assert.Equal("Rest", legacy.playing);
        CatSteps.Stand(cat);
        // After 0.3 s standing, shape 0 reads 0, Idle plays and the stand clip has been sampled on
        // the visual root.
        HostDriver.Run(0.3f);
        Assert.Equal(0f, skin.GetBlendShapeWeight(0));
        Assert.Equal("Idle", legacy.playing);
        Assert.Same(cat.visualRoot.gameObject, stand.sampledObject);

        level.Enemy.transform.position = new Vector3(0f, 0f, 6f); // 1680 degrees a second
        HostDriver.Run(1f);
        Assert.True(cat.IsSpinAttacking);
        Quaternion before = cat.visualRoot.localRotation;
        // At 1680 degrees a second, one 0.05 s frame turns the model 84 degrees, inside the 80 to
        // 88 range.
        HostDriver.RunFrame(0.05f);
        Assert.InRange(Quaternion.Angle(before, cat.visualRoot.localRotation), 80f, 88f);
    }

    [Fact]
    public void J23_AHeldCatTakesItsHolderAsOwnerStopsAndStaysGrabbable()
    {
        Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Orange);
        CatSteps.Stand(cat);
        HostDriver.Run(2.5f);
        Assert.True(cat.IsSpinAttacking);

        // Another player picks it up mid-fight.
        var friend = new GameObject("Friend").AddComponent<PlayerAvatar>();
        friend.playerName = "Friend";
        var hand = friend.gameObject.AddComponent<PhysGrabber>();
        hand.playerAvatar = friend;
        var grab = cat.GetComponent<PhysGrabObject>();
        // Marks the grab as the game does: grabbed flag, the friend's PhysGrabber in the list,
        // grabbing disabled and a heavier body.
        grab.grabbed = true;
        grab.playerGrabbing.Add(hand);
        grab.grabDisable = true;
        cat.GetComponent<Rigidbody>().mass = 5f;
        // Two frames let the cat see the grab and apply the hand-over.
        HostDriver.RunFrame(1f / 60f);
        HostDriver.RunFrame(1f / 60f);

        Assert.False(cat.IsOwnedByLocalPlayer());
        Assert.Equal("Friend", cat.GetComponentInChildren<TextMesh>(true).text);
        Assert.False(cat.IsSpinAttacking);
        Assert.False(grab.grabDisable);
        // The cat clears grabDisable and puts its mass back to 2, the mass every built cat has in
        // J3.
        Assert.Equal(2f, cat.GetComponent<Rigidbody>().mass);
    }
}
