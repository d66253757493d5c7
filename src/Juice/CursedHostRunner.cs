/*
 * Keeps one hidden CursedHostRunner alive across scenes; either the plugin's Awake or Boot creates
 * it, whichever finds Instance unset first.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace Juice
{
    internal sealed class CursedHostRunner : MonoBehaviour
    {
        internal static CursedHostRunner Instance;

        void Awake() => hideFlags = HideFlags.HideAndDontSave;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Prevents a second runner when the plugin's Awake has already made one.
            if (Instance != null) return;
            var go = new GameObject("CursedHostRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<CursedHostRunner>();
        }
    }
}
