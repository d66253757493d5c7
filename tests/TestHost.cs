using System;
using System.IO;
using System.Linq;
using Alranix.JuiceSynced;
using Juice;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host as the tests join it: the plugins are loaded once per process, as the game does,
/// with the user's config file; each test then starts a fresh round.</summary>
internal static class TestHost
{
    internal static readonly StringWriter Log = new StringWriter();
    private static GameObject _manager;

    internal static GameObject Manager
    {
        get
        {
            if (_manager != null) return _manager;
            Console.SetOut(Log);
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", BeetlejuiceSyncedPlugin.PluginGuid + ".cfg"), "[Portal]\nSpawnChance = 1.7\n");
            return _manager = Host.LoadPlugins(typeof(Juice.Juice).Assembly.Location);
        }
    }

    /// <summary>Ends what the last test left, then joins a room: offline (actor 1, master) without others,
    /// else as the server puts this client beside the others.</summary>
    internal static void Reset(int local = 1, int master = 1, params int[] others)
    {
        _ = Manager;
        CursedBeetlejuice.CurseManager.EndNetworked();
        PhotonNetwork.LeaveRoom();
        Engine.Frame(1f);
        PhotonNetwork.NetworkingClient.Sent.Clear();
        AudioSource.Played.Clear();
        ChatManager.SelfDestructions = 0;
        PhotonNetwork.OfflineMode = others.Length == 0;
        if (PhotonNetwork.OfflineMode) PhotonNetwork.CreateRoom("test");
        else PhotonNetwork.JoinRoom(local, master, others);
    }

    internal static int Mark => Log.GetStringBuilder().Length;
    internal static string LogAfter(int mark) => Log.ToString().Substring(mark);

    internal static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");

    internal static int Count(string name) => UnityEngine.Object.FindObjectsOfType<Transform>(true).Count(t => t.name == name);

    internal static GameObject Portal() => Host.Find("AlranixPortal_");
    internal static GameObject Maze() => Host.Find("CursedMaze_ClientOnly");

    /// <summary>Delivers an event from another actor and runs the frame in which the client dispatches it.</summary>
    internal static void Receive(Enum code, object payload, int sender, float deltaTime = 1f / 60f)
    {
        PhotonNetwork.NetworkingClient.DeliverEvent(Convert.ToByte(code), payload, sender);
        Engine.Frame(deltaTime);
    }

    internal static SentEvent[] Sent(Enum code) =>
        PhotonNetwork.NetworkingClient.Sent.Where(e => e.Code == Convert.ToByte(code)).ToArray();

    /// <summary>Offline: the player walks into the spawned portal and is run into the maze.</summary>
    internal static PlayerController EnterPortalOffline(out Vector3 portalPos)
    {
        Reset();
        var player = Host.BuildLevel("Level");
        Assert.True(Host.RunUntil(() => Portal() != null, 10));
        portalPos = Portal().transform.position;
        Assert.True(Host.WalkUntil(player.transform, portalPos, () => player.transform.position.y > 1000f));
        return player;
    }

    /// <summary>A curse started by the master's StartCurse, run until the player stands in the maze.</summary>
    internal static PlayerController Cursed(int seed, int local = 2, params int[] others)
    {
        Reset(local, 1, others.Length == 0 ? new[] { 1 } : others);
        var player = Host.BuildLevel("Level");
        Receive(BeetleEventRouter.Ev.StartCurse, new object[] { seed, new Vector3(5f, 0f, 5f) }, 1);
        Assert.True(Host.RunUntil(() => player.transform.position.y > 1000f, 5));
        return player;
    }
}
