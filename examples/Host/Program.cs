// The start. Does the loader's part (finds the [BepInPlugin] class in ArcadeHelper.dll and adds
// it to a GameObject, as BepInEx does) and the game's part (the least world the plug-in needs,
// the local player's spawn and the frames), then nothing more. The log source and the message HUD
// print as they go.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            LoadPlugin();
            World.Create();
            World.SpawnLocalPlayer();
            for (int frame = 0; frame < 250; frame++) EngineLoop.Step(0.02f);
        }

        /// <summary>Loads the plug-in as the loader does, at the game's start.</summary>
        public static BaseUnityPlugin LoadPlugin()
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ArcadeHelper.dll"));
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }
    }

    /// <summary>The least world the plug-in needs, as the game builds it when a world loads.</summary>
    public static class World
    {
        public static Player Player;
        public static Camera Camera;

        public static void Create()
        {
            new GameObject("_GameMain").AddComponent<Game>();
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            Localization.instance = new Localization();

            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera = camera.AddComponent<Camera>();
        }

        /// <summary>Spawns the local player at the origin with the camera behind its head.</summary>
        public static void SpawnLocalPlayer()
        {
            Player = new GameObject("Viking").AddComponent<Player>();
            Player.m_playerID = 1001L;
            Player.m_localPlayer = Player;
            Camera.transform.position = new Vector3(0f, 2f, -3f);
            Player.OnSpawned();
        }
    }
}
