// The start (stand-in for the Unity player): builds the first scene from the Player's table and runs the player loop.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Valvator.Player
{
    public static class Program
    {
        // Usage: Player [--frames N] [-batchmode]   (-batchmode, or VALVATOR_HEADLESS=1, starts headless)
        public static int Main(string[] args)
        {
            int frames = 600;
            int at = Array.IndexOf(args, "--frames");
            if (at >= 0 && at + 1 < args.Length)
            {
                frames = int.Parse(args[at + 1]);
            }

            Start();
            for (int i = 0; i < frames && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.Step();
            }
            Debug.Log($"[Player] Stopped after {Time.frameCount} frames.");
            return 0;
        }

        // What the player does before the first frame: the engine's set-up, then the scene with build index 0.
        public static void Start()
        {
            EngineLoop.Install();
            Table.Install();
            Table.ProvideContentPack();
            EngineLoop.RunInitializeOnLoadMethods(Table.GameAssembly, afterSceneLoad: false);
            SceneManager.LoadScene(0);
            EngineLoop.RunInitializeOnLoadMethods(Table.GameAssembly, afterSceneLoad: true);
        }
    }
}
