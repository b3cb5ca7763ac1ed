/*
 * Exercises the relocate tool on a player-built chest. Pressing G on the hovered chest picks it
 * up, it follows the camera's aim, scrolling turns it in 22.5° steps, and a left-click places it
 * and writes its position and rotation to the ZDO. A right-click, Escape or disabling the setting
 * puts it back. A ward owned by someone else refuses placement. The camera sits at (0, 2, -3)
 * looking along +z, and the ground's top is at y = 0. Frame applies at most one key, click and
 * scroll, then steps one frame.
 */
using System.Linq;
using ArcadeHelperMod;
using UnityEngine;
using Xunit;

namespace ArcadeHelper.Tests
{
    public class RelocateTests : PluginTest
    {
        private readonly GameObject m_chest;

        // A chest 5 m ahead of the camera, on the ground; the player stands in reach of it.
        public RelocateTests()
        {
            var ground = Make("terrain", new Vector3(0f, -0.5f, 0f));
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

            m_chest = Make("Chest", new Vector3(0f, 2f, 2f));
            m_chest.layer = LayerMask.NameToLayer("piece");
            m_chest.AddComponent<BoxCollider>();
            m_chest.AddComponent<ZNetView>();
            m_chest.AddComponent<Piece>().SetCreator(Host.World.Player.GetPlayerID());
            // One short step lets the hover register the chest before a test starts.
            Run(0.04f);
        }

        private static void Frame(KeyCode key = KeyCode.None, int mouse = -1, float scroll = 0f)
        {
            if (key != KeyCode.None) Input.PressKey(key);
            if (mouse >= 0) Input.ClickMouse(mouse, Input.mousePosition);
            if (scroll != 0f) Input.SetAxis("Mouse ScrollWheel", scroll);
            EngineLoop.Step();
        }

        private PrivateArea Ward(Vector3 position, float radius)
        {
            var go = Make("guard_stone", position);
            go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
            // The ward is enabled and was built by id 5005, not by the player.
            go.AddComponent<Piece>().SetCreator(5005L);
            var ward = go.AddComponent<PrivateArea>();
            ward.m_radius = radius;
            return ward;
        }

        /// <summary>
        /// Tilting 45° down makes the aim ray from (0, 2, -3) reach the ground at (0, 0, -1).
        /// </summary>
        private static void LookDown() { Host.World.Camera.transform.rotation = Quaternion.Euler(45f, 0f, 0f); }

        [Fact]
        public void Relocate_HoverKeyMoveRotateClickPlaces()
        {
            // Hovering the chest adds the G prompt to its name.
            Assert.Equal("Chest\n[<color=yellow><b>G</b></color>] Relocate", Hud.instance.m_hoverName.text);

            Frame(KeyCode.G);
            Assert.Equal("<color=#FFFFFF>" + Loc.T("RelocateHint") + "</color>", Shown.Last());
            LookDown();
            // While the chest is carried, the prompt is gone, and one scroll step of 0.1 turns it
            // by 22.5°.
            Frame(scroll: 0.1f);
            Assert.DoesNotContain("Relocate", Hud.instance.m_hoverName.text);
            Frame(mouse: 0);

            var zdo = m_chest.GetComponent<ZNetView>().GetZDO();
            // Placement lands on the ground hit (0, 0, -1). The ZDO and the transform agree on
            // both position and yaw, and the collider is turned back on.
            Assert.Equal(0f, Vector3.Distance(new Vector3(0f, 0f, -1f), m_chest.transform.position), 3);
            Assert.Equal(m_chest.transform.position, zdo.GetPosition());
            Assert.Equal(22.5f, Vector3.SignedAngle(Vector3.forward, zdo.GetRotation() * Vector3.forward, Vector3.up), 3);
            Assert.Equal(22.5f, Vector3.SignedAngle(Vector3.forward, m_chest.transform.forward, Vector3.up), 3);
            Assert.True(m_chest.GetComponent<BoxCollider>().enabled);
            Assert.Equal("<color=#98FB98>✔ Structure moved successfully.</color>", Shown.Last());
        }

        [Fact]
        public void Cancel_PutsItBack()
        {
            // Each round uses one cancel route: right-click, Escape, or disabling the setting
            // during the carry.
            foreach (var cancel in new System.Action[] { () => Frame(mouse: 1), () => Frame(KeyCode.Escape), () => { RelocateSystem.EnableRelocate.Value = false; Frame(); } })
            {
                RelocateSystem.EnableRelocate.Value = true;
                Host.World.Camera.transform.rotation = Quaternion.identity;
                Run(0.04f);
                Frame(KeyCode.G);
                LookDown();
                // Scrolling -0.1 turns the chest the other way, and the aim has already moved it
                // from its start.
                Frame(scroll: -0.1f);
                Assert.NotEqual(new Vector3(0f, 2f, 2f), m_chest.transform.position);
                cancel();
                // Cancelling restores both the original position and a yaw of 0.
                Assert.Equal((new Vector3(0f, 2f, 2f), 0f), (m_chest.transform.position, Vector3.SignedAngle(Vector3.forward, m_chest.transform.forward, Vector3.up)));
                Assert.Equal("<color=#FFA500>✖ Relocation canceled.</color>", Shown.Last());
            }
        }

        [Fact]
        public void Access_RefusedAtPickUpAndAtPlacement_NoStartWhileChatOpen()
        {
            // A 32 m ward covering everything stops the carry, and the chest never leaves (0, 2,
            // 2).
            var ward = Ward(Vector3.zero, 32f);
            Frame(KeyCode.G);
            LookDown();
            Frame();
            Assert.Equal(new Vector3(0f, 2f, 2f), m_chest.transform.position);
            Assert.Equal("<color=#FFA500>✖ Cannot place here (no build permissions).</color>", Shown.Last());
            Object.Destroy(ward.gameObject);

            // G is ignored while the chat dialog is open.
            Chat.instance.m_dialogVisible = true;
            Host.World.Camera.transform.rotation = Quaternion.identity;
            Run(0.04f);
            Frame(KeyCode.G);
            Chat.instance.m_dialogVisible = false;
            LookDown();
            Frame();
            Assert.Equal(new Vector3(0f, 2f, 2f), m_chest.transform.position);

            // This 2 m ward covers only the target (0, 0, -1), about 3.6 m from the chest. Pickup
            // is allowed, but the click is refused.
            Ward(new Vector3(0f, 0f, -1f), 2f);
            Host.World.Camera.transform.rotation = Quaternion.identity;
            Run(0.04f);
            Frame(KeyCode.G);
            LookDown();
            Frame(mouse: 0);
            Assert.Equal("<color=#FFA500>✖ Cannot place here (no build permissions).</color>", Shown.Last());
            // After the refusal the chest is still carried at the aim point. Escape then cancels.
            Frame();
            Assert.Equal(-1f, m_chest.transform.position.z, 3);
            Frame(KeyCode.Escape);
        }

        [Fact]
        public void Shift_SwitchesBetweenClippingAndFloatingAtPickUpDistance()
        {
            Frame(KeyCode.G);
            LookDown();
            Frame(KeyCode.LeftShift);
            // 5 m along the view from the camera, below the ground.
            Assert.Equal(-1.536f, m_chest.transform.position.y, 3);
            Assert.Equal(0.536f, m_chest.transform.position.z, 3);
            // Pressing Shift again returns to resting on the surface, y = 0.
            Frame(KeyCode.RightShift);
            Assert.Equal(0f, m_chest.transform.position.y, 3);
            Frame(KeyCode.Escape);
        }
    }
}
