using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

// The plug-in and the game keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArcadeHelper.Tests
{
    /// <summary>
    /// Loads the plug-in once per run as the host does, then gives each test the same start:
    /// default settings, no beacons, pins or messages, the map closed, the player alive at the
    /// origin with the camera behind it. Objects a test makes are destroyed after it.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected static BaseUnityPlugin Plugin;
        private readonly List<GameObject> m_made = new List<GameObject>();

        protected PluginTest()
        {
            if (Plugin == null)
            {
                Plugin = Program.LoadPlugin();
                World.Create();
                World.SpawnLocalPlayer();
            }
            Plugin.StopAllCoroutines();
            foreach (var entry in Plugin.Config.Entries) entry.BoxedValue = entry.DefaultValue;
            ArcadeHelperMod.ArcadeHelperPlugin.ClearAllWaypoints();
            Pins.Clear();
            ZDO.s_all.Clear();
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Shown.Clear();
            World.Player.m_health = 100f;
            World.Player.transform.position = Vector3.zero;
            World.Camera.transform.position = new Vector3(0f, 2f, -3f);
            World.Camera.transform.rotation = Quaternion.identity;
        }

        public void Dispose()
        {
            foreach (var go in m_made) UnityEngine.Object.Destroy(go);
        }

        protected static List<string> Shown => MessageHud.instance.m_shown;
        protected static List<Minimap.PinData> Pins => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();

        protected GameObject Make(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            m_made.Add(go);
            return go;
        }

        protected static void Run(float seconds)
        {
            for (int i = 0; i < Math.Ceiling(seconds / 0.02f); i++) EngineLoop.Step(0.02f);
        }
    }
}
