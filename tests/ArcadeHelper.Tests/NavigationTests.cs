/*
 * Drives navigation beacons through simulated mouse, keyboard and chat input. Each source writes
 * its own key in ActiveBeacons: "local_waypoint" from a map double-click, "local_ping" from an own
 * ping, and "teammate_<id>" from a teammate's chat ping. The HUD label describes the leading
 * beacon with an arrow, distance and side. Beacons are cleared by the stop key, Delete or
 * Backspace on the open map, a right-click, the map button, expiry and teardown. Click and Press
 * each feed one input and then advance one engine step, so the plugin reacts within that single
 * frame. Distances are measured on the map plane wherever heights differ.
 */
using System.Linq;
using ArcadeHelperMod;
using UnityEngine;
using Xunit;
using static ArcadeHelperMod.ArcadeHelperPlugin;

namespace ArcadeHelper.Tests
{
    public class NavigationTests : PluginTest
    {
        // On the open map the screen centre shows the world origin at 4 m a pixel.
        private static Vector3 ScreenOf(float worldX, float worldZ) => new Vector3(960f + worldX / 4f, 540f + worldZ / 4f, 0f);

        private static void Click(int button, Vector3 screen)
        {
            Input.ClickMouse(button, screen);
            EngineLoop.Step();
        }

        private static void Press(KeyCode key)
        {
            Input.PressKey(key);
            EngineLoop.Step();
        }

        /// <summary>
        /// The HUD navigation line is taken to be the last label drawn in the frame.
        /// </summary>
        private static string HudText() => GUI.Drawn.Last(d => d.Kind == "Label").Text;

        [Fact]
        public void MapDoubleClick_SetsBeaconAtNearestPinOrClickedPoint()
        {
            // The Mine pin is about 22 m from the click at (200, 100), since √(20² + 10²) ≈ 22.4.
            // The boss pin is 400 m away, so the beacon snaps to Mine.
            Minimap.instance.AddPin(new Vector3(180f, 0f, 110f), Minimap.PinType.Icon0, "Mine", true, false);
            Minimap.instance.AddPin(new Vector3(600f, 0f, 100f), Minimap.PinType.Boss, "", true, false);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);

            // Two clicks on the same spot make the double-click.
            Click(0, ScreenOf(200f, 100f));
            Click(0, ScreenOf(200f, 100f));
            var beacon = ActiveBeacons["local_waypoint"];
            Assert.Equal(("Mine", new Vector3(180f, 0f, 110f)), (beacon.Name, beacon.Position));
            // The beam's second point is the beacon position raised to 3000 m. The light uses the
            // BeaconColor setting and sits on the beacon's own object.
            Assert.Equal(new Vector3(180f, 3000f, 110f), beacon.Line.GetPosition(1));
            Assert.Equal(BeaconColor.Value, beacon.Light.color);
            Assert.Equal(beacon.GameObject, beacon.Light.gameObject);
            // With the player at the origin, the distance to (180, 110) is √44500 ≈ 210.95, which
            // shows as 211m.
            Assert.Equal("<color=#00FFFF>◆ Navigating to:</color>\n<b>Mine</b> <color=#FFE066>(211m)</color>\n"
                + "<size=14><color=#AAAAAA>Press [F3] or click map button to stop.</color></size>", Shown.Last());

            // 250 m or more from every pin: the clicked point itself.
            Click(0, ScreenOf(1000f, -400f));
            // Mine is 820 m away and the boss pin is √(400² + 500²) ≈ 640 m away, so nothing is in
            // range and the beacon takes the name "Location".
            Click(0, ScreenOf(1000f, -400f));
            beacon = ActiveBeacons["local_waypoint"];
            Assert.Equal(("Location", new Vector3(1000f, 0f, -400f)), (beacon.Name, beacon.Position));

            Click(0, ScreenOf(590f, 100f));
            // The boss pin has an empty name, so it is named "Boss" after its type. Replacing
            // local_waypoint must also destroy the old beam, leaving exactly one LineRenderer.
            Click(0, ScreenOf(590f, 100f));
            Assert.Equal("Boss", ActiveBeacons["local_waypoint"].Name);
            Assert.Single(ActiveBeacons);
            Assert.Single(Object.FindObjectsOfType<LineRenderer>());

            // A map point has no height and a grave's pin keeps its own: the nearest on the map wins.
            Minimap.instance.AddPin(new Vector3(-200f, 90f, 0f), Minimap.PinType.Death, "Grave", true, false);
            Minimap.instance.AddPin(new Vector3(-240f, 0f, 0f), Minimap.PinType.Icon0, "Field", true, false);
            // On the map the grave is 5 m from the click and Field is 35 m away. Counting the
            // grave's 90 m height (about 90.1 m in 3D) would have picked Field instead.
            Click(0, ScreenOf(-205f, 0f));
            Click(0, ScreenOf(-205f, 0f));
            Assert.Equal("Grave", ActiveBeacons["local_waypoint"].Name);
        }

        [Fact]
        public void Pings_OwnAndTeammatesBecomeBeacons()
        {
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            // Mouse button 2 on the large map sends the player's own ping at (400, 0, 0).
            Click(2, ScreenOf(400f, 0f));
            // A teammate's ping becomes "<name> (Ping)" and takes the teammate colour.
            Chat.instance.OnNewChatMessage(null, 2002L, new Vector3(0f, 0f, 300f), Talker.Type.Ping, new UserInfo { Name = "Bjorn" }, "");

            Assert.Equal(new[] { "local_ping", "teammate_2002" }, ActiveBeacons.Keys.OrderBy(k => k));
            Assert.Equal(("Ping", new Vector3(400f, 0f, 0f)), (ActiveBeacons["local_ping"].Name, ActiveBeacons["local_ping"].Position));
            Assert.Equal(("Bjorn (Ping)", TeammateBeaconColor.Value), (ActiveBeacons["teammate_2002"].Name, ActiveBeacons["teammate_2002"].Color));
        }

        [Fact]
        public void Pings_IgnoreOwnZeroAndOtherTypes_SingleModeClearsTeammates()
        {
            // A sender id of 0, the player's own id, and non-ping message types are all ignored.
            Chat.instance.OnNewChatMessage(null, 0L, new Vector3(0f, 0f, 300f), Talker.Type.Ping, null, "");
            Chat.instance.OnNewChatMessage(null, Host.World.Player.GetPlayerID(), new Vector3(0f, 0f, 300f), Talker.Type.Ping, null, "");
            Chat.instance.OnNewChatMessage(null, 2002L, new Vector3(0f, 0f, 300f), Talker.Type.Shout, null, "hi");
            Assert.Empty(ActiveBeacons);

            Chat.instance.OnNewChatMessage(null, 2002L, new Vector3(0f, 0f, 300f), Talker.Type.Ping, null, "");
            // Without UserInfo, the name falls back to "Player_" plus the sender id.
            Assert.Equal("Player_2002 (Ping)", ActiveBeacons["teammate_2002"].Name);

            // With multi-beacon mode off, sending an own ping drops the teammate beacon, leaving
            // only local_ping.
            MultiBeaconMode.Value = false;
            Chat.instance.SendPing(new Vector3(50f, 0f, 50f));
            Assert.Equal(new[] { "local_ping" }, ActiveBeacons.Keys);
        }

        [Fact]
        public void Hud_ShowsArrowNameDistanceSideAndOthers()
        {
            // Camp lies straight ahead along +z, so it shows as In Front at 197m. The second
            // beacon is counted in "(+1 GPS)".
            SetWaypoint(new Vector3(0f, 2f, 197f), "Camp");
            SetWaypoint(new Vector3(500f, 0f, 0f), "Far", "teammate_7");
            EngineLoop.Step();
            Assert.Equal("<color=#1AE6FF><size=26><b>▲</b></size></color>  <color=#FFFFFF><b>Camp</b></color>  <color=#FFE066>[197m]</color>  "
                + "<color=#AAAAAA><size=13>(In Front)</size></color>  <color=#FFD700><size=13>(+1 GPS)</size></color>", HudText());

            // With no own beacon the nearest on the map leads, whatever the heights.
            ClearAllWaypoints();
            // High is 100 m away on the map but about 180 m in 3D. Low is 150 m either way. High
            // leads.
            SetWaypoint(new Vector3(0f, 150f, 100f), "High", "teammate_1");
            SetWaypoint(new Vector3(0f, 0f, 150f), "Low", "teammate_2");
            EngineLoop.Step();
            Assert.Contains("<b>High</b>", HudText());
        }

        [Fact]
        public void Hud_NamesEachOfTheEightSides()
        {
            var sides = new[] { "In Front", "Front-Right", "Right", "Back-Right", "Behind", "Back-Left", "Left", "Front-Left" };
            for (int i = 0; i < 8; i++)
            {
                // Index i lies i × 45° clockwise from +z, seen from above, on a 100 m ring centred
                // at z = -3 rather than the origin. So sides[i] names each 45° sector in turn, for
                // example i = 2 is +x, "Right".
                float angle = i * 45f * Mathf.Deg2Rad;
                SetWaypoint(new Vector3(100f * (float)System.Math.Sin(angle), 0f, -3f + 100f * (float)System.Math.Cos(angle)), "T");
                EngineLoop.Step();
                Assert.Contains("(" + sides[i] + ")", HudText());
            }
        }

        [Fact]
        public void Hud_ArrivalRemovesTheBeaconWithAMessage()
        {
            // A target 11 m away counts as reached on the first frame.
            SetWaypoint(new Vector3(0f, 0f, 11f), "Camp");
            EngineLoop.Step();
            Assert.Empty(ActiveBeacons);
            Assert.Equal("<color=#00FF99>★ Arrived at destination:</color>\n<b>Camp</b>", Shown.Last());

            // A point picked on the map has no height: on a hill, distance and arrival go by the map.
            Host.World.Player.transform.position = new Vector3(0f, 40f, 0f);
            SetWaypoint(new Vector3(0f, 0f, 30f), "Hill");
            Assert.Contains("(30m)", Shown.Last());
            EngineLoop.Step();
            Assert.Contains("[30m]", HudText());
            // This leaves 10 m on the map but about 41 m in 3D, and arrival is triggered.
            Host.World.Player.transform.position = new Vector3(0f, 40f, 20f);
            EngineLoop.Step();
            Assert.Empty(ActiveBeacons);
        }

        [Fact]
        public void StopKey_ClearsAllBeacons()
        {
            SetWaypoint(new Vector3(0f, 0f, 300f), "A");
            SetWaypoint(new Vector3(0f, 0f, 400f), "B", "teammate_5");
            var pillar = ActiveBeacons["local_waypoint"].GameObject;
            Press(KeyCode.F3);
            Assert.Empty(ActiveBeacons);
            // Unity's overloaded == reports a destroyed object as null, which shows the pillar
            // object was destroyed.
            Assert.True(pillar == null);
            Assert.Equal("<color=#FFA500>✖ Navigation stopped.</color>", Shown.Last());
        }

        [Fact]
        public void Stop_DeleteOnOpenMap_RightClickNearBeacon_MapButton_Expiry_Teardown()
        {
            SetWaypoint(new Vector3(0f, 0f, 300f), "A");
            // Delete does nothing while the map is small. Backspace on the large map clears the
            // beacons.
            Press(KeyCode.Delete);
            Assert.Single(ActiveBeacons);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Press(KeyCode.Backspace);
            Assert.Empty(ActiveBeacons);

            SetWaypoint(new Vector3(0f, 0f, 300f), "A");
            SetWaypoint(new Vector3(1000f, 0f, 0f), "B", "teammate_5");
            // The nearest beacon is 300 m from this click (B) and none is removed. The next click
            // is √(100² + 100²) ≈ 141 m from B, and only B is removed.
            Click(1, ScreenOf(1000f, 300f));
            Assert.Equal(2, ActiveBeacons.Count);
            Click(1, ScreenOf(1100f, 100f));
            Assert.Equal(new[] { "local_waypoint" }, ActiveBeacons.Keys);
            // A teammate's ping keeps their height: the beacon nearest on the map goes.
            SetWaypoint(new Vector3(0f, 150f, 200f), "C", "teammate_6");
            // C is 10 m from the click on the map but about 150 m in 3D. A is 90 m away on the
            // map, so C is removed.
            Click(1, ScreenOf(0f, 210f));
            Assert.Equal(new[] { "local_waypoint" }, ActiveBeacons.Keys);

            // One step draws the large map's single cancel button. The click lands at its place
            // near the bottom centre of the screen.
            EngineLoop.Step();
            var button = GUI.Drawn.Single(d => d.Kind == "Button");
            Assert.Equal("✖ Cancel Navigation <color=#FF8888>[F3]</color>", button.Text);
            Click(0, new Vector3(960f, 1080f - 50f, 0f));
            Assert.Empty(ActiveBeacons);
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);

            // Setting the beacon again at 0.8 s restarts its 1 s lifetime. At 1.6 s it is still
            // alive, and by 1.9 s it has expired.
            BeaconDuration.Value = 1f;
            SetWaypoint(new Vector3(0f, 0f, 300f), "A");
            Run(0.8f);
            SetWaypoint(new Vector3(0f, 0f, 300f), "A");
            Run(0.8f);
            Assert.Single(ActiveBeacons);
            Run(0.3f);
            Assert.Empty(ActiveBeacons);

            SetWaypoint(new Vector3(0f, 0f, 300f), "A");
            // Destroying the Game object clears every beacon. A new Game is created so the tests
            // that follow still have one.
            Object.Destroy(Game.instance.gameObject);
            Assert.Empty(ActiveBeacons);
            new GameObject("_GameMain").AddComponent<Game>();
        }
    }
}
