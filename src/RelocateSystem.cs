using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ArcadeHelperMod
{
    /// <summary>
    /// Moves a placed structure. The relocate key on a hovered piece picks it up where the player
    /// may build; the piece then follows the view until a left click places it, and a right click
    /// or Esc puts it back where it was.
    /// </summary>
    public static class RelocateSystem
    {
        public static ConfigEntry<bool> EnableRelocate;
        public static ConfigEntry<KeyCode> RelocateKey;

        private static readonly int s_buildMask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");

        private static Piece s_piece;
        private static Collider[] s_colliders;
        private static Vector3 s_originalPos;
        private static Quaternion s_originalRot;
        private static Quaternion s_rotation;
        /// <summary>Camera distance at pick-up; a free-floating piece stays this far along the view.</summary>
        private static float s_holdDistance;
        private static bool s_free;

        public static void InitConfig(ConfigFile config)
        {
            EnableRelocate = config.Bind("6. Relocate", "EnableRelocate", true, "Allow picking up and moving placed structures where you have build permission.");
            RelocateKey = config.Bind("6. Relocate", "RelocateKey", KeyCode.G, "Hotkey to pick up the hovered structure for relocation.");
        }

        /// <summary>
        /// Runs every frame from the plugin's Update. Turning the option off or losing the local
        /// player cancels a move under way.
        /// </summary>
        public static void Update()
        {
            bool enabled = EnableRelocate != null && EnableRelocate.Value;
            if (s_piece != null && (!enabled || Player.m_localPlayer == null))
            {
                Cancel();
                return;
            }
            if (!enabled || Player.m_localPlayer == null) return;

            if (s_piece == null)
            {
                bool inputOpen = (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible()) || Console.IsVisible() || TextInput.IsVisible();
                if (!inputOpen && Input.GetKeyDown(RelocateKey.Value))
                {
                    Piece piece = GetHoveredPiece();
                    if (piece != null) Begin(piece);
                }
                return;
            }

            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel();
                return;
            }
            if (Camera.main == null) return;

            if (Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift)) s_free = !s_free;
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            // One build step of 22.5° per scroll notch, about the vertical axis.
            if (scroll != 0f) s_rotation = Quaternion.Euler(0f, scroll > 0f ? 22.5f : -22.5f, 0f) * s_rotation;

            Transform cam = Camera.main.transform;
            Vector3 target = cam.position + cam.forward * s_holdDistance;
            // Clip mode sits the piece on the surface in view; with nothing in view it floats.
            if (!s_free && Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, s_buildMask)) target = hit.point;

            s_piece.transform.position = target;
            s_piece.transform.rotation = s_rotation;

            if (Input.GetMouseButtonDown(0))
            {
                if (PrivateArea.CheckAccess(target)) Place(target);
                else ShowMessage("#FFA500", Loc.T("RelocateNoAccess"));
            }
        }

        private static Piece GetHoveredPiece()
        {
            GameObject hover = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
            return hover != null ? hover.transform.GetComponentInParent<Piece>() : null;
        }

        private static void Begin(Piece piece)
        {
            if (!PrivateArea.CheckAccess(piece.transform.position))
            {
                ShowMessage("#FFA500", Loc.T("RelocateNoAccess"));
                return;
            }

            s_piece = piece;
            s_originalPos = piece.transform.position;
            s_originalRot = piece.transform.rotation;
            s_rotation = s_originalRot;
            s_holdDistance = Camera.main != null ? Vector3.Distance(Camera.main.transform.position, s_originalPos) : 5f;
            s_free = false;
            // The piece's own colliders are off while it moves, so the view ray passes through it.
            s_colliders = piece.GetComponentsInChildren<Collider>();
            foreach (Collider c in s_colliders) c.enabled = false;
            ShowMessage("#FFFFFF", Loc.T("RelocateHint"));
        }

        private static void Place(Vector3 pos)
        {
            var nview = s_piece.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                nview.GetZDO().SetPosition(pos);
                nview.GetZDO().SetRotation(s_rotation);
            }
            End();
            ShowMessage("#98FB98", Loc.T("RelocateSuccess"));
        }

        private static void Cancel()
        {
            if (s_piece != null)
            {
                s_piece.transform.position = s_originalPos;
                s_piece.transform.rotation = s_originalRot;
            }
            End();
            ShowMessage("#FFA500", Loc.T("RelocateCanceled"));
        }

        private static void End()
        {
            foreach (Collider c in s_colliders)
            {
                if (c != null) c.enabled = true;
            }
            s_colliders = null;
            s_piece = null;
        }

        private static void ShowMessage(string color, string text)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "<color=" + color + ">" + text + "</color>");
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        public static class Hud_UpdateCrosshair_Patch
        {
            /// <summary>
            /// Adds the relocate prompt on its own line under the hover text of a placed piece,
            /// unless a move is already under way.
            /// </summary>
            public static void Postfix(Hud __instance, Player player)
            {
                if (EnableRelocate == null || !EnableRelocate.Value || s_piece != null) return;
                if (player == null || player != Player.m_localPlayer || GetHoveredPiece() == null) return;
                __instance.m_hoverName.text += "\n" + Loc.T("RelocatePrompt", RelocateKey.Value);
            }
        }
    }
}
