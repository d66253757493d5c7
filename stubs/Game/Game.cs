// Stand-in for the host game's own classes that the plug-in calls (global namespace, as in the game):
// the level generator and its path points, the chat manager's self-destruct, the player controller.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LevelPoint : MonoBehaviour { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;

    private void Awake() => Instance = this;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Component playerAvatar;

    private void Awake() => instance = this;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    /// <summary>Stand-in only: how many times the local player died this way.</summary>
    public static int SelfDestructions;

    private void Awake() => instance = this;

    /// <summary>The local player dies.</summary>
    public void PossessSelfDestruction()
    {
        SelfDestructions++;
        Console.WriteLine("[Game] The local player self-destructed.");
    }
}
