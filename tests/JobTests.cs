using System.Linq;
using Alranix.JuiceSynced;
using Juice;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static TestHost;

/// <summary>One test for each job of shared/JOBS.md, through the plug-in as the host joins it.</summary>
public class JobTests
{
    [Fact]
    public void Load_BothPluginsLoadOnceAndSurviveSceneLoads()
    {
        var manager = Manager;
        // Two loads in a row: the first also runs the AfterSceneLoad start-up methods. The checks
        // below therefore catch both a plug-in destroyed by a load and a runner added twice, which
        // Assert.Single would reject.
        SceneManager.LoadScene("Level A");
        SceneManager.LoadScene("Level B");

        Assert.True(manager.GetComponent<Juice.Juice>() != null);
        Assert.True(manager.GetComponent<BeetlejuiceSyncedPlugin>() != null);
        Assert.NotNull(Juice.Juice.Instance.Harmony);
        var kept = Host.Find("Alranix_Beetlejuice_Host");
        Assert.True(kept.GetComponent<BeetleEventRouter>() != null);
        Assert.True(kept.GetComponent<PortalEventRouter>() != null);
        Assert.Single(Object.FindObjectsOfType<CursedHostRunner>(true));
        Assert.Contains("Belririx.Juice v1.0 has loaded!", Log.ToString());
    }

    [Fact]
    public void SpawnChance_ComesFromTheConfigFileKeptInRange()
    {
        _ = Manager;
        Assert.Equal(1f, BeetlejuiceSyncedPlugin.PortalSpawnChanceCfg.Value);
    }

    [Fact]
    public void PortalSpawn_HostBuildsThePortalOnceTheLevelIsGeneratedAndTellsTheOthers()
    {
        Reset(1, 1, 2);
        Host.BuildLevel("Level", generated: false);
        // The predicate is never true, so this just runs the 10 frames, showing that no portal
        // appears while the level is not yet generated.
        Host.RunUntil(() => false, 10);
        Assert.Null(Portal());

        LevelGenerator.Instance.Generated = true;
        // Also waits for a played sound, so the looping-audio check below has an entry to find.
        Assert.True(Host.RunUntil(() => Portal() != null && AudioSource.Played.Count > 0, 60));
        var portal = Portal();
        Assert.InRange(portal.transform.position.x, 15f, 25f);
        Assert.Equal(0.05f, portal.transform.position.y, 3);
        Assert.True(portal.GetComponentsInChildren<CapsuleCollider>(true).Single().isTrigger);
        Assert.Single(portal.GetComponentsInChildren<Spinner>(true), s => s.name == "portal(Clone)");
        Assert.Contains(AudioSource.Played, l => l.StartsWith("Play PortalAudio_portal sound.ogg loop=True on " + portal.name));
        var create = Sent(PortalEventRouter.Ev.PortalCreate).Single();
        Assert.Equal(ReceiverGroup.Others, create.Receivers);
        // The first payload item is the portal's id; the object's name is that id after the
        // AlranixPortal_ prefix, which is how the client test below finds its portal.
        Assert.Equal(portal.name, "AlranixPortal_" + ((object[])create.Payload)[0]);

        // Single player with no connection and no room spawns as well.
        Photon.Pun.PhotonNetwork.Disconnect();
        Host.BuildLevel("Level");
        Assert.True(Host.RunUntil(() => Portal() != null, 10));
    }

    [Fact]
    public void ClientPortal_IsBuiltFromTheMastersPortalCreate()
    {
        Reset(2, 1, 1);
        Host.BuildLevel("Level");
        Host.RunUntil(() => false, 5);
        Assert.Null(Portal());

        // The sent y of 0.25 is not kept: Near expects 0.05, the same height the host's own portal
        // gets in the spawn test.
        Receive(PortalEventRouter.Ev.PortalCreate, new object[] { "abc", new Vector3(8f, 0.25f, 0f), Quaternion.identity }, 1);
        Near(new Vector3(8f, 0.05f, 0f), Host.Find("AlranixPortal_abc").transform.position);
    }

    [Fact]
    public void Entering_WalkingIntoThePortalCursesThePlayerThenThePortalCloses()
    {
        var player = EnterPortalOffline(out _);
        // The maze sits far above the level (1500 in the curse test), so a y over 1000 shows the
        // player was moved into it.
        Assert.True(player.transform.position.y > 1000f);
        Assert.Contains(AudioSource.Played, l => l.StartsWith("PlayOneShot PortalAudio_inside.ogg"));
        Assert.True(Host.RunUntil(() => Portal() == null, 60));
    }

    [Fact]
    public void Curse_StartCurseFromTheMasterBuildsTheMazeAndPutsThePlayerOnTheStartCell()
    {
        var player = Cursed(1234);
        foreach (var part in new[] { "CursedMaze_Floor", "CursedMaze_Roof", "CursedPortalFX", "CursedMazeExitTrigger" })
            Assert.True(Host.Find(part) != null, part);
        Assert.Equal(10, Host.Find("CursedMaze_Ambience").GetComponentsInChildren<Renderer>(true).Length);
        Assert.InRange(Host.Find("CursedMaze_Hazards").GetComponentsInChildren<CursedBeetlejuice.CurseManager.HazardKiller>(true).Length, 2, 6);
        // Cell (1,1) of 13 x 13 cells of 3 units, centred 1500 above (5, 0, 5), 0.2 above the floor's top.
        Near(new Vector3(-10f, 1500.2f, -10f), player.transform.position);
    }

    [Fact]
    public void Hazards_PatrolOpenCellsAndKillThePlayerOnTouch()
    {
        var player = Cursed(99);
        var maze = Maze().GetComponent<CursedBeetlejuice.MazeGenerator>();
        var hazards = Host.Find("CursedMaze_Hazards").GetComponentsInChildren<CursedBeetlejuice.CurseManager.HazardKiller>(true);
        // Engine.Frame sits in the loop's step, so there are 300 checks: the start state and then
        // after each of the first 299 frames; the 300th frame runs unchecked.
        for (int frame = 0; frame < 300; frame++, Engine.Frame())
            foreach (var cell in hazards.Select(h => maze.WorldToCell(h.transform.position)))
                Assert.True(maze.IsOpen(cell.x, cell.y), $"hazard on closed cell {cell}");

        // Moves the local player far from every hazard, so the next frames test only the other
        // avatar.
        player.transform.position = new Vector3(0f, 3000f, 0f);
        Engine.Frame();
        int before = ChatManager.SelfDestructions;
        // Tagged Player and given a collider at a hazard, yet the count must not change: a touch
        // from someone else's avatar kills no one here.
        var otherPlayersAvatar = new GameObject("PlayerAvatar") { tag = "Player" };
        otherPlayersAvatar.AddComponent<BoxCollider>();
        otherPlayersAvatar.transform.position = hazards[0].transform.position;
        Engine.Frame();
        Assert.Equal(before, ChatManager.SelfDestructions);
        player.transform.position = hazards[0].transform.position + Vector3.down;
        Engine.Frame();
        Assert.True(ChatManager.SelfDestructions > before);
    }

    [Fact]
    public void Escape_ReachingTheExitEndsTheCurseAndReturnsThePlayerToThePortal()
    {
        // Also with the real map hidden while inside: the local player keeps its collider.
        try
        {
            foreach (var hideMap in new[] { false, true })
            {
                // A static flag, so the finally below puts it back to false even when an assertion
                // fails, and later tests see the default.
                CursedBeetlejuice.CurseManager.hideRealMap = hideMap;
                var player = EnterPortalOffline(out var portalPos);
                // While inside the maze the real ground's renderer is hidden exactly when
                // hideRealMap is set, and after escaping it is shown again either way.
                Assert.Equal(!hideMap, Host.Find("Ground").GetComponent<Renderer>().enabled);
                player.transform.position = Host.Find("CursedMazeExitTrigger").transform.position + Vector3.down * 0.3f;
                Assert.True(Host.RunUntil(() => Maze() == null, 5));
                Near(portalPos, player.transform.position);
                Assert.True(Host.Find("Ground").GetComponent<Renderer>().enabled);
            }
        }
        finally { CursedBeetlejuice.CurseManager.hideRealMap = false; }
    }

    [Fact]
    public void Room_LoadingASceneOrLeavingTheRoomClearsPortalState()
    {
        var create = new object[] { "old", new Vector3(8f, 0.25f, 0f), Quaternion.identity };
        Reset(2, 1, 1);
        Host.BuildLevel("Level");
        Receive(PortalEventRouter.Ev.PortalCreate, create, 1);
        // The same create arrives twice, and a count of 1 shows the repeated id is ignored.
        Receive(PortalEventRouter.Ev.PortalCreate, create, 1);
        Assert.Equal(1, Count("AlranixPortal_old"));
        Host.BuildLevel("Level");
        Receive(PortalEventRouter.Ev.PortalCreate, create, 1);
        // A count of 1 here, neither 0 nor 2, means the load both removed the old portal and
        // forgot its id, so the same create built it again.
        Assert.Equal(1, Count("AlranixPortal_old"));

        // After leaving, the standing portal's id matches nothing: walking into it lets no one in.
        Reset();
        var player = Host.BuildLevel("Level");
        Assert.True(Host.RunUntil(() => Portal() != null && AudioSource.Played.Count > 0, 10));
        Photon.Pun.PhotonNetwork.LeaveRoom();
        // Walks into the standing portal with a predicate that never ends the walk early; the
        // single played entry is the portal's loop, so no inside sound played and no maze was
        // built.
        Host.WalkUntil(player.transform, Portal().transform.position, () => false);
        Assert.Single(AudioSource.Played);
        Assert.Null(Maze());
    }
}
