// The start: the host's part for a single-player round, as the game would play it with the plug-in.
using System;
using System.IO;
using Photon.Pun;
using UnityEngine;

Console.WriteLine("[Host] Loading the plugins from Juice.dll");
Host.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Juice.dll"));

Console.WriteLine("[Host] Single player: offline mode, creating the room");
PhotonNetwork.OfflineMode = true;
PhotonNetwork.CreateRoom("single player");

PlayerController player = null;
GameObject portal = null;
// Each pass builds a fresh level and gives it 30 frames to spawn a portal; the loop stops at the
// first level that has one, or after level 20 with portal still null.
for (int level = 1; level <= 20 && portal == null; level++)
{
    Console.WriteLine($"[Host] Loading level {level}");
    player = Host.BuildLevel($"Level {level}");
    Host.RunUntil(() => Host.Find("AlranixPortal_") != null, 30);
    portal = Host.Find("AlranixPortal_");
}
if (portal == null)
{
    Console.WriteLine("[Host] No portal spawned in 20 levels.");
    return 1;
}
Vector3 portalPos = portal.transform.position;
Console.WriteLine($"[Host] Portal stands at {portalPos}; player at {player.transform.position}");

Console.WriteLine("[Host] Walking the player into the portal");
Host.WalkUntil(player.transform, portalPos, () => Host.Find("CursedMaze_ClientOnly") != null);
// Gives at most 10 frames for the player's y to pass 1000 before the floor is read.
Host.RunUntil(() => player.transform.position.y > 1000f, 10);
var floor = Host.Find("CursedMaze_Floor").transform;
Console.WriteLine($"[Host] Inside the maze: player at {player.transform.position}, floor top at {floor.position.y + floor.localScale.y / 2f:F2}");
Console.WriteLine($"[Host] Maze floor {floor.localScale.x:F0} x {floor.localScale.z:F0} units, {Host.Find("CursedMaze_Hazards").GetComponentsInChildren<Collider>(true).Length} hazards");

// The condition never holds, so exactly 120 frames run before the portal is looked up again.
Host.RunUntil(() => false, 120);
Console.WriteLine($"[Host] Portal still standing after the entry window: {Host.Find("AlranixPortal_") != null}");

Console.WriteLine("[Host] Moving the player onto the maze exit");
player.transform.position = Host.Find("CursedMazeExitTrigger").transform.position + Vector3.down * 0.3f;
bool ended = Host.RunUntil(() => Host.Find("CursedMaze_ClientOnly") == null, 10);
Console.WriteLine($"[Host] Curse ended: {ended}; player at {player.transform.position}, portal was at {portalPos}");

Console.WriteLine($"[Host] Self-destructs by hazards: {ChatManager.SelfDestructions}");
Console.WriteLine("[Host] Audio played:");
foreach (var line in AudioSource.Played) Console.WriteLine("  " + line);
return ended ? 0 : 1;
