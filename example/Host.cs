// The host's part that the game and its mod loader would do: load the plugins from Juice.dll, build a
// level from the game's stand-ins, run frames and walk the player. Used by the start and the tests.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    /// <summary>As the chainloader does: each BaseUnityPlugin type with [BepInPlugin] on one kept manager object.</summary>
    public static GameObject LoadPlugins(string dllPath)
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (var type in Assembly.LoadFrom(dllPath).GetTypes())
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                manager.AddComponent(type);
        return manager;
    }

    /// <summary>Loads a scene and builds a level in it: ground, path points along x (truck at the origin), the
    /// local player and the chat manager. The level is marked generated when <paramref name="generated"/>.</summary>
    public static PlayerController BuildLevel(string sceneName, int pathPoints = 6, bool generated = true)
    {
        SceneManager.LoadScene(sceneName);
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.transform.localScale = new Vector3(100f, 1f, 100f);

        var generator = new GameObject("LevelGenerator").AddComponent<LevelGenerator>();
        generator.LevelPathTruck = new GameObject("Truck").AddComponent<LevelPoint>();
        for (int i = 1; i <= pathPoints; i++)
        {
            var point = new GameObject("LevelPoint_" + i).AddComponent<LevelPoint>();
            point.transform.position = new Vector3(i * 4f, 0f, 0f);
            generator.LevelPathPoints.Add(point);
        }

        var player = new GameObject("Player") { tag = "Player" };
        player.transform.position = new Vector3(-10f, 0f, 0f);
        player.AddComponent<CharacterController>().center = new Vector3(0f, 1f, 0f);
        var controller = player.AddComponent<PlayerController>();
        var avatar = new GameObject("PlayerAvatar");
        avatar.transform.SetParent(player.transform, false);
        controller.playerAvatar = avatar.transform;
        new GameObject("ChatManager").AddComponent<ChatManager>();

        generator.Generated = generated;
        return controller;
    }

    /// <summary>Runs frames until the condition holds, at most maxFrames; returns whether it held.</summary>
    public static bool RunUntil(Func<bool> done, int maxFrames = 600)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            Engine.Frame();
        }
        return done();
    }

    /// <summary>Walks the player toward the target a step a frame until the condition holds.</summary>
    public static bool WalkUntil(Transform player, Vector3 target, Func<bool> done, int maxFrames = 600) =>
        RunUntil(() =>
        {
            if (done()) return true;
            player.position = Vector3.MoveTowards(player.position, target, 4f * Time.deltaTime);
            return false;
        }, maxFrames);

    /// <summary>The first object whose name starts with the prefix, or null.</summary>
    public static GameObject Find(string prefix) =>
        UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject).FirstOrDefault(go => go.name.StartsWith(prefix));
}
