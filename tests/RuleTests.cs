/*
 * Drives the simulated host in TestHost through levels, network events and frames to check the
 * rules for portal spawning, portal entry, maze generation and curse start and end. Each test
 * starts from Reset (directly or through Cursed), which joins a fresh room with a chosen local
 * actor, master and other actors. Incoming events are injected with Receive, and outgoing ones are
 * read back with Sent. Log messages are checked by taking a Mark first and reading LogAfter it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alranix.JuiceSynced;
using Juice;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static TestHost;

/// <summary>The rules, branches and error paths that the jobs rest on, grouped by job.</summary>
public class RuleTests
{
    [Fact]
    public void Spawn_NoneInALobbyNorAtChanceZero_OneTryPerScene_NeverAtTheThreePointsNearestTheTruck()
    {
        Reset();
        Host.BuildLevel("Main Lobby");
        // The condition never holds, so this simply runs the full span of 10 and gives a spawn
        // every chance to happen.
        Host.RunUntil(() => false, 10);
        Assert.Null(Portal());

        // This config value is shared process-wide, so it is saved here and restored in the
        // finally block, keeping later tests from seeing 0.
        var chance = BeetlejuiceSyncedPlugin.PortalSpawnChanceCfg;
        var kept = chance.Value;
        try
        {
            chance.Value = 0f;
            int mark = Mark;
            Host.BuildLevel("Level");
            Host.RunUntil(() => false, 10);
            Assert.Contains("[Portal] Skipping spawn this level", LogAfter(mark));
            // The chance is raised after this scene has already made its one try, so the next run
            // must still produce no portal.
            chance.Value = 1f;
            Host.RunUntil(() => false, 10);
            Assert.Null(Portal());
        }
        finally { chance.Value = kept; }

        // With four path points and the three nearest the truck excluded, one candidate is left;
        // the test expects it at x = 16.
        Host.BuildLevel("Level", pathPoints: 4);
        Assert.True(Host.RunUntil(() => Portal() != null, 10));
        Assert.Equal(16f, Portal().transform.position.x);
    }

    [Fact]
    public void ClientPortal_HostDoesNotBuildFromPortalCreate_ShortPayloadIgnored()
    {
        // Local actor 1 is the master here, so a PortalCreate, even one claiming to come from
        // actor 1, must not build a second portal.
        Reset(1, 1, 2);
        Host.BuildLevel("Level");
        Assert.True(Host.RunUntil(() => Portal() != null, 10));
        Receive(PortalEventRouter.Ev.PortalCreate, new object[] { "again", new Vector3(8f, 0.25f, 0f), Quaternion.identity }, 1);
        Assert.Null(Host.Find("AlranixPortal_again"));

        // As a client, a PortalCreate payload with only two elements (no rotation) is expected to
        // be dropped.
        Reset(2, 1, 1);
        Host.BuildLevel("Level");
        Receive(PortalEventRouter.Ev.PortalCreate, new object[] { "short", new Vector3(8f, 0.25f, 0f) }, 1);
        Assert.Null(Portal());
    }

    [Fact]
    public void Entering_HostLetsEachActorInOnceWithinTheWindowWithOneSeed_ThenClosesForAll()
    {
        Reset(1, 1, 2, 3, 4);
        Host.BuildLevel("Level");
        Assert.True(Host.RunUntil(() => Portal() != null, 10));
        // The portal id is the object name minus the prefix, which is what Enter payloads and
        // PortalDestroy carry.
        var id = Portal().name.Substring("AlranixPortal_".Length);
        object Enter(int claimedActor) => new object[] { id, new Vector3(8f, 0f, 0f), claimedActor };

        Receive(PortalEventRouter.Ev.PortalEnter, Enter(2), 2, 0.02f);
        // Actor 3 claims to be actor 2, but the curse target list below shows the sender's actor
        // is used, not the claimed one.
        Receive(PortalEventRouter.Ev.PortalEnter, Enter(2), 3, 0.1f);
        // Delivered without running a frame, so this repeat from actor 2 is dispatched in the next
        // frame, together with actor 4's request.
        PhotonNetwork.NetworkingClient.DeliverEvent((byte)PortalEventRouter.Ev.PortalEnter, Enter(2), 2);
        // The 0.5 s frame puts actor 4's arrival past the entry window, so neither of its two
        // requests may start a curse.
        Receive(PortalEventRouter.Ev.PortalEnter, Enter(4), 4, 0.5f);
        Receive(PortalEventRouter.Ev.PortalEnter, Enter(4), 4);

        var curses = Sent(BeetleEventRouter.Ev.StartCurse);
        Assert.Equal(new[] { 2, 3 }, curses.Select(c => c.TargetActors.Single()));
        // Both curses share the first payload element, the seed, so every entrant gets the same
        // maze.
        Assert.Equal(((object[])curses[0].Payload)[0], ((object[])curses[1].Payload)[0]);
        Assert.Equal(2, Sent(PortalEventRouter.Ev.PortalEnterSound).Length);
        var destroy = Sent(PortalEventRouter.Ev.PortalDestroy).Single();
        // PortalDestroy goes to Others with the id, and the host removes its own copy locally.
        Assert.Equal((ReceiverGroup.Others, (object)id), (destroy.Receivers, destroy.Payload));
        Assert.Null(Portal());
        Assert.Null(Maze());
    }

    [Fact]
    public void Entering_ClientAsksTheMaster_ThenPlaysTheCloseSoundBeforeRemovingThePortal()
    {
        Reset(2, 1, 1);
        var player = Host.BuildLevel("Level");
        Receive(PortalEventRouter.Ev.PortalCreate, new object[] { "p", new Vector3(8f, 0.25f, 0f), Quaternion.identity }, 1);
        // Walks the client onto the portal until it sends its request; no maze is built until the
        // master answers.
        Assert.True(Host.WalkUntil(player.transform, new Vector3(8f, 0f, 0f), () => Sent(PortalEventRouter.Ev.PortalEnter).Length > 0));
        var ask = Sent(PortalEventRouter.Ev.PortalEnter).Single();
        Assert.Equal(ReceiverGroup.MasterClient, ask.Receivers);
        Assert.Equal(("p", 2), ((string)((object[])ask.Payload)[0], (int)((object[])ask.Payload)[2]));
        Assert.Null(Maze());

        Host.RunUntil(() => false, 10);
        // Cleared so that only sounds caused by the following PortalDestroy are counted.
        AudioSource.Played.Clear();
        Receive(PortalEventRouter.Ev.PortalDestroy, "p", 1);
        Assert.Equal("PlayOneShot PortalAudio_inside.ogg on AlranixPortal_p", AudioSource.Played.Single());
        // The portal must outlive the destroy frame so the close sound can play; it is removed
        // within 60.
        Assert.True(Portal() != null);
        Assert.True(Host.RunUntil(() => Portal() == null, 60));
    }

    private static CursedBeetlejuice.MazeGenerator NewMaze(int seed, int size)
    {
        var maze = new GameObject("TestMaze").AddComponent<CursedBeetlejuice.MazeGenerator>();
        // The requested size; an even value is raised to the next odd one (12 gives 13).
        maze.width = maze.height = size;
        maze.SetDeterministicSeed(seed);
        maze.GenerateMaze(Vector3.zero);
        return maze;
    }

    private static string Layout(CursedBeetlejuice.MazeGenerator maze)
    {
        var text = new StringBuilder();
        // The newline is appended in the loop's increment step, so it ends each row after its
        // cells.
        for (int y = 0; y < maze.Height; y++, text.Append('\n'))
            for (int x = 0; x < maze.Width; x++) text.Append(maze.IsOpen(x, y) ? '.' : '#');
        return text.ToString();
    }

    [Fact]
    public void Maze_SameSeedSameLayout_SolidBorder_EveryOpenCellReachable_EvenSizeMadeOdd()
    {
        Reset();
        Assert.Equal(Layout(NewMaze(7, 13)), Layout(NewMaze(7, 13)));
        // Seeds 7 and 8 are expected to give different layouts at this size.
        Assert.NotEqual(Layout(NewMaze(7, 13)), Layout(NewMaze(8, 13)));

        var even = NewMaze(7, 12);
        Assert.Equal(13, even.Width);
        foreach (var maze in new[] { NewMaze(21, 13), even })
        {
            int w = maze.Width, h = maze.Height;
            for (int i = 0; i < w; i++) Assert.False(maze.IsOpen(i, 0) || maze.IsOpen(i, h - 1));
            for (int i = 0; i < h; i++) Assert.False(maze.IsOpen(0, i) || maze.IsOpen(w - 1, i));

            var seen = new HashSet<Vector2Int> { new Vector2Int(1, 1) };
            // A breadth-first walk from (1,1) over Neighbors4, which has to reach the far corner
            // and exactly as many cells as the layout shows open.
            var todo = new Queue<Vector2Int>(seen);
            while (todo.Count > 0)
                foreach (var n in maze.Neighbors4(todo.Dequeue()))
                    if (seen.Add(n)) todo.Enqueue(n);
            Assert.True(maze.IsOpen(1, 1));
            Assert.Contains(new Vector2Int(w - 2, h - 2), seen);
            Assert.Equal(Layout(maze).Count(c => c == '.'), seen.Count);
        }
    }

    [Fact]
    public void Curse_SecondStartWhileRunningIgnored_StartFromNonMasterIgnored()
    {
        var player = Cursed(5);
        var inMaze = player.transform.position;
        // A second StartCurse with another seed and position arrives while the first curse is
        // still running.
        Receive(BeetleEventRouter.Ev.StartCurse, new object[] { 6, new Vector3(50f, 0f, 50f) }, 1);
        Host.RunUntil(() => false, 5);
        Assert.Equal(1, Count("CursedMaze_ClientOnly"));
        Near(inMaze, player.transform.position);

        Reset(2, 1, 1, 3);
        Host.BuildLevel("Level");
        // Actor 3 is not the master, so its StartCurse must not build a maze.
        Receive(BeetleEventRouter.Ev.StartCurse, new object[] { 5, Vector3.zero }, 3);
        Host.RunUntil(() => false, 5);
        Assert.Null(Maze());
    }

    [Fact]
    public void Escape_MasterTurnsPlayerEscapedAndForceRestoreIntoEndCurseForAll()
    {
        foreach (var request in new[] { BeetleEventRouter.Ev.PlayerEscaped, BeetleEventRouter.Ev.ForceRestore })
        {
            // Local actor 1 is the master, and actor 2 asks it to end the curse.
            var player = Cursed(3, 1, 2);
            Receive(request, 2, 2);
            Assert.Equal(ReceiverGroup.All, Sent(BeetleEventRouter.Ev.EndCurse).Single().Receivers);
            Assert.True(Host.RunUntil(() => Maze() == null, 3), request.ToString());
            // The player is returned to (5, 0, 5), the position carried in Cursed's StartCurse
            // payload.
            Near(new Vector3(5f, 0f, 5f), player.transform.position);
        }
    }

    [Fact]
    public void Escape_ClientAsksTheMaster_NonMasterIgnoresRequestsAndEndCurseFromNonMaster()
    {
        var player = Cursed(3, 2, 1, 3);
        // Placed 0.3 below the exit trigger so that the next frame registers the escape.
        player.transform.position = Host.Find("CursedMazeExitTrigger").transform.position + Vector3.down * 0.3f;
        Engine.Frame();
        var ask = Sent(BeetleEventRouter.Ev.PlayerEscaped).Single();
        Assert.Equal((ReceiverGroup.MasterClient, (object)2), (ask.Receivers, ask.Payload));

        Receive(BeetleEventRouter.Ev.PlayerEscaped, 3, 3);
        Receive(BeetleEventRouter.Ev.ForceRestore, 3, 3);
        Receive(BeetleEventRouter.Ev.EndCurse, null, 3);
        Host.RunUntil(() => false, 3);
        // The only event sent is the earlier request; a non-master neither forwards nor answers
        // actor 3.
        Assert.Single(PhotonNetwork.NetworkingClient.Sent);
        Assert.True(Maze() != null);

        Receive(BeetleEventRouter.Ev.EndCurse, null, 1);
        Assert.True(Host.RunUntil(() => Maze() == null, 3));
    }

    [Fact]
    public void Escape_EndWithNoCurseRunningLeavesThePlayerWhereItStands()
    {
        Reset(2, 1, 1);
        var player = Host.BuildLevel("Level");
        int mark = Mark;
        Receive(BeetleEventRouter.Ev.EndCurse, null, 1);
        Near(new Vector3(-10f, 0f, 0f), player.transform.position);
        // With no curse running, ending it must neither move the player nor log a world restore.
        Assert.DoesNotContain("Restoring world", LogAfter(mark));
    }
}
