/*
 * Checks the labels drawn over portals in view: the tag text, a trader icon chosen by keywords,
 * and the connection status. Labels are culled by distance, facing and walls, merged when portals
 * stand at one place, and faded near the edge of the radius. Portal builds a tagged "portal_wood"
 * whose default yaw of 180° turns it toward the player. The first Run of 1.6 s lets the portal
 * scan find new portals before labels are read.
 */
using System.Linq;
using ArcadeHelperMod;
using UnityEngine;
using Xunit;

namespace ArcadeHelper.Tests
{
    public class PortalTests : PluginTest
    {
        // The player stands at the origin, the camera 3 m behind looking along +z.
        private TeleportWorld Portal(string tag, Vector3 position, float yaw = 180f)
        {
            var go = Make("portal_wood", position);
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            go.AddComponent<ZNetView>();
            var portal = go.AddComponent<TeleportWorld>();
            portal.SetText(tag);
            return portal;
        }

        /// <summary>
        /// The same text may be drawn more than once, so Distinct keeps each label once.
        /// </summary>
        private static string[] Labels() => GUI.Drawn.Where(d => d.Kind == "Label").Select(d => d.Text).Distinct().ToArray();

        [Fact]
        public void Frame_DrawsTagIconAndConnectionStatus()
        {
            // A lone portal shows "(Unconnected)". The "Haldor" tag draws the Haldor icon twice.
            Portal("Haldor trader", new Vector3(0f, 0f, 8f));
            Run(1.6f);
            Assert.Equal(new[] { "Haldor trader\n<i>(Unconnected)</i>" }, Labels());
            Assert.Equal(2, GUI.Drawn.Count(d => d.Kind == "Texture" && d.Image == ArcadeHelperPlugin.GetTraderIcon("haldor")));

            // A second portal with the same tag pairs with it, and the status line disappears.
            var pair = Portal("Haldor trader", new Vector3(0f, 0f, 500f));
            Run(0.1f);
            Assert.Equal(new[] { "Haldor trader" }, Labels());

            Object.Destroy(pair.gameObject);
            // Once the partner is destroyed, the status changes to "(Connecting...)" rather than
            // returning to unconnected.
            Run(0.1f);
            Assert.Equal(new[] { "Haldor trader\n<i>(Connecting...)</i>" }, Labels());

            ArcadeHelperPlugin.ShowPortalTagWithIcon.Value = false;
            // Turning off ShowPortalTagWithIcon removes the text labels, but icons are still
            // drawn.
            Run(0.1f);
            Assert.Empty(Labels());
            Assert.Contains(GUI.Drawn, d => d.Kind == "Texture");

            // A world without a map keeps the map mode None: labels still show.
            Minimap.instance.SetMapMode(Minimap.MapMode.None);
            Run(0.1f);
            Assert.Contains(GUI.Drawn, d => d.Kind == "Texture");
        }

        [Fact]
        public void Icons_MatchKeywordsInOrder()
        {
            // "Home" matches no keyword. "Trader King" gets Haldor's icon, while "King" alone gets
            // a different one, so the earlier keyword list wins when both match.
            Assert.Null(ArcadeHelperPlugin.GetTraderIcon("Home"));
            Assert.NotNull(ArcadeHelperPlugin.GetTraderIcon("Елен"));
            Assert.Same(ArcadeHelperPlugin.GetTraderIcon("haldor"), ArcadeHelperPlugin.GetTraderIcon("Trader King"));
            Assert.NotSame(ArcadeHelperPlugin.GetTraderIcon("haldor"), ArcadeHelperPlugin.GetTraderIcon("King"));
        }

        [Fact]
        public void Labels_AreCulledByDistanceFacingAndWalls()
        {
            ArcadeHelperPlugin.ShowPortalStatus.Value = false;
            // Far is 30 m away, beyond the 25 m radius. Away is turned from the viewer. The empty
            // tag has no text. Walled is hidden by a collider on the "piece" layer at z = 6. Open
            // is about 11.3 m away and is not blocked.
            Portal("Far", new Vector3(0f, 0f, 30f));
            Portal("Away", new Vector3(3f, 0f, 8f), yaw: 0f);
            Portal("", new Vector3(-3f, 0f, 8f));
            Portal("Walled", new Vector3(0f, 0f, 12f));
            var wall = Make("wall", new Vector3(0f, 1.5f, 6f));
            wall.layer = LayerMask.NameToLayer("piece");
            wall.AddComponent<BoxCollider>().size = new Vector3(2f, 3f, 0.2f);
            Portal("Open", new Vector3(-8f, 0f, 8f));
            Run(1.6f);
            Assert.Equal(new[] { "Open" }, Labels());
        }

        [Fact]
        public void Labels_MergeAtOnePlaceAndFadeAtTheEdge()
        {
            ArcadeHelperPlugin.ShowPortalStatus.Value = false;
            Portal("Stone", new Vector3(0f, 0f, 8f));
            // Portals 0.1 m apart produce a single label, here "Bog" and "Longer one".
            Portal("Bog", new Vector3(0.1f, 0f, 8f));
            Portal("Short", new Vector3(-6f, 0f, 8f));
            Portal("Longer one", new Vector3(-6f, 0f, 8.1f));
            // 21.875 m from the player: alpha 0.5 with the default 25 m radius.
            Portal("Faint", new Vector3(0f, 0f, Mathf.Sqrt(21.875f * 21.875f - 1.55f * 1.55f)));
            Run(1.6f);
            Assert.Equal(new[] { "Bog", "Longer one", "Faint" }, Labels());
            var faint = GUI.Drawn.Last(d => d.Text == "Faint");
            Assert.Equal(0.5f, faint.Color.a, 2);
        }
    }
}
