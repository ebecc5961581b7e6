/*
 * Checks the room-property sync between copies of a cat, and the cat's display: hp bar, owner tag
 * and battle music. Each cat's state travels as a pipe-separated string under the room property
 * CatState_ followed by its ViewID: the client with authority writes it, and a copy without
 * authority applies what it reads. Send writes such a property and runs one frame, so the copy has
 * applied it before the assertions.
 */
using ExitGames.Client.Photon;
using MyRepoMod;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class RoomTests
{
    private const float Frame = 1f / 60f;

    [Fact]
    public void J19_TheAuthoritySendsItsStateAndACopyWithoutAuthorityAppliesIt()
    {
        Host.Level();
        CatPoseController orange = Host.Cat(CatBreed.Orange), copy = Host.Cat(CatBreed.Black);
        // Fixed view ids make the property keys known: CatState_3001 and CatState_3002.
        orange.GetComponent<PhotonView>().ViewID = 3001;
        copy.GetComponent<PhotonView>().ViewID = 3002;
        // Not the master client: the scene's cats belong to another client until claimed.
        HostDriver.JoinRoom(PhotonNetwork.NickName, false);
        try
        {
            orange.TogglePose();
            // Toggling claims the cat, so it publishes its state, starting with 0 and the owner's
            // name.
            Assert.StartsWith("0|You|", (string)PhotonNetwork.CurrentRoom.CustomProperties["CatState_3001"]);

            AudioSource music = copy.GetComponent<AudioSource>();
            // The fourth field gives hp and the tenth the breed (2 is White); the copy takes
            // breed, pose, hp, fight state, music and owner name from the string.
            Send(3002, "0|Bob|0|100|1|0|0|1|0|2");
            Assert.Equal(CatBreed.White, copy.Breed);
            Assert.False(copy.IsSitting);
            Assert.Equal(100f, copy.currentHp);
            Assert.True(copy.IsSpinAttacking && music.isPlaying);
            Assert.Equal("Bob", copy.GetComponentInChildren<TextMesh>(true).text);
            // Raising the seventh field from 0 to 1 stops the music, as it does when the shoo
            // sequence starts a flee.
            Send(3002, "0|Bob|0|100|1|0|1|1|0|2");
            Assert.False(music.isPlaying);
            // Hp 0 destroys the copy.
            Send(3002, "0|Bob|0|0|1|0|1|0|0|2");
            Assert.True(copy == null);
        }
        finally
        {
            HostDriver.LeaveRoom();
        }
    }

    [Fact]
    public void J20_HpBarFillScalesWithHpItsColourFollowsPoseAndHpAndTheOwnerNameShows()
    {
        Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Orange);
        Transform fill = cat.transform.Find("CatHpBarRoot/HpBarFillPivot");
        Material colour = fill.GetComponentInChildren<MeshRenderer>().sharedMaterial;
        TextMesh owner = cat.GetComponentInChildren<TextMesh>(true);
        HostDriver.RunFrame(Frame);
        // Sitting at full hp, the fill is green.
        Assert.Equal(new Color(0.2f, 0.92f, 0.35f, 0.95f), colour.color);
        cat.currentHp = 105f;
        HostDriver.RunFrame(Frame);
        // 105 hp fills half the bar, so its full value here is 210.
        Assert.Equal(0.5f, fill.localScale.x, 2);
        // Sitting below full hp it turns light blue, and with no owner the name tag is hidden.
        Assert.Equal(new Color(0.25f, 0.8f, 1f, 0.95f), colour.color);
        Assert.False(owner.gameObject.activeSelf);

        cat.TogglePose();
        HostDriver.RunFrame(Frame);
        // Standing, it is green again and the tag shows the owner.
        Assert.Equal(new Color(0.2f, 0.92f, 0.35f, 0.95f), colour.color);
        Assert.True(owner.gameObject.activeSelf);
        Assert.Equal("You", owner.text);
        cat.currentHp = 30f;
        HostDriver.RunFrame(Frame);
        // At 30 hp it turns red.
        Assert.Equal(new Color(1f, 0.25f, 0.12f, 0.95f), colour.color);
    }

    [Fact]
    public void J21_TheCatFightingAnActiveEnemyLoopsTheBattleTrackAndStopsOtherwise()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Orange);
        AudioSource music = cat.GetComponent<AudioSource>();
        cat.TogglePose();
        HostDriver.Run(1f);
        Assert.True(cat.IsSpinAttacking && music.isPlaying && music.loop);
        // Looped at volume 0.24 with the HardstyleKiller clip.
        Assert.Equal(0.24f, music.volume);
        Assert.Equal("HardstyleKiller", music.clip.name);
        cat.enabled = false;
        // Disabling the component stops the music at once.
        Assert.False(music.isPlaying);
        cat.enabled = true;
        HostDriver.Run(0.5f);
        Assert.True(music.isPlaying);
        level.Enemy.gameObject.SetActive(false);
        HostDriver.RunFrame(Frame);
        // With the enemy inactive, the track stops the next frame.
        Assert.False(music.isPlaying);
    }

    [Fact]
    public void APayloadOfFewerThanSevenFieldsIsIgnoredAndAnUnknownBreedKeepsTheBreed()
    {
        Host.Level();
        CatPoseController copy = Host.Cat(CatBreed.Black);
        copy.GetComponent<PhotonView>().ViewID = 3002;
        HostDriver.JoinRoom(PhotonNetwork.NickName, false);
        try
        {
            // Six fields are dropped: the copy keeps sitting at its 140 hp.
            Send(3002, "0|Bob|0|50|0|0");
            Assert.True(copy.IsSitting);
            Assert.Equal(140f, copy.currentHp);
            // Seven fields are enough to be applied.
            Send(3002, "0|Bob|0|50|0|0|0");
            Assert.False(copy.IsSitting);
            Assert.Equal(50f, copy.currentHp);
            // Breed 7 is unknown, so hp is taken but the breed stays Black.
            Send(3002, "0|Bob|0|60|0|0|0|0|0|7");
            Assert.Equal(60f, copy.currentHp);
            Assert.Equal(CatBreed.Black, copy.Breed);
        }
        finally
        {
            HostDriver.LeaveRoom();
        }
    }

    [Fact]
    public void TheShooSequenceOnlyRisesSoARepeatedOrOlderPayloadNeverStartsTheFleeAgain()
    {
        Host.Level();
        CatPoseController copy = Host.Cat(CatBreed.Black);
        copy.GetComponent<PhotonView>().ViewID = 3002;
        AudioSource music = copy.GetComponent<AudioSource>();
        HostDriver.JoinRoom(PhotonNetwork.NickName, false);
        try
        {
            // Sequence 2 starts a flee, and the music stays off during it.
            Send(3002, "0|Bob|0|100|1|0|2|1|0|1");
            Assert.False(music.isPlaying);
            // Once the 2.2 s flee is over the copy follows the music flag again.
            HostDriver.Run(2.3f);
            // The same sequence again does not restart the flee, so the music follows its flag.
            Send(3002, "0|Bob|0|99|1|0|2|1|0|1");
            Assert.True(music.isPlaying);
            // An older sequence does not restart it either.
            Send(3002, "0|Bob|0|98|1|0|1|1|0|1");
            Assert.True(music.isPlaying);
        }
        finally
        {
            HostDriver.LeaveRoom();
        }
    }

    private static void Send(int viewId, string payload)
    {
        // Photon's Hashtable, the type SetCustomProperties takes.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["CatState_" + viewId] = payload });
        HostDriver.RunFrame(Frame);
    }
}
