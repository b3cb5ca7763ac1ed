/*
 * Checks the plugin's startup and two shared helpers against the simulated game host. Loading must
 * bind every config entry, apply every Harmony patch under the mod's GUID and write one log line.
 * Loc.T must choose its language from the mod setting, then the game's language, then the saved
 * preference. Spawning must show a delayed welcome and remove trader pins. The test that changes
 * the game's language sets it back to English at the end so later tests see the default.
 */
using System.Linq;
using ArcadeHelperMod;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ArcadeHelper.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void Load_BindsEverySettingAppliesEveryPatchAndLogs()
        {
            // Public ConfigEntry<T> fields of the plugin and RelocateSystem are found by
            // reflection, so a newly added setting is checked without editing the test.
            // GetValue(null) reads them as static fields.
            var fields = typeof(ArcadeHelperPlugin).GetFields().Concat(typeof(RelocateSystem).GetFields())
                .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>)).ToList();
            Assert.All(fields, f => Assert.Contains(f.GetValue(null), Plugin.Config.Entries));
            // Beside the named settings, the eleven icon keyword lists.
            Assert.Equal(fields.Count + 11, Plugin.Config.Entries.Count());
            // These defaults are relied on elsewhere: the navigation texts expect the stop key to
            // read [F3].
            Assert.Equal(200f, ArcadeHelperPlugin.ExtraCarryWeight.Value);
            Assert.Equal(KeyCode.F3, ArcadeHelperPlugin.StopNavigationKey.Value);

            // Every type in the plugin assembly that carries a HarmonyPatch attribute counts as a
            // patch class, so the expected 26 must change whenever one is added or removed.
            var patchClasses = typeof(ArcadeHelperPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToList();
            Assert.Equal(26, patchClasses.Count);
            foreach (var patch in patchClasses)
            {
                // The class-level attributes are merged into one target description and resolved
                // to the patched method. Finding the mod's GUID among its owners proves the patch
                // was applied, not only declared.
                var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patch));
                var original = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                Assert.Contains(ArcadeHelperPlugin.ModGUID, Harmony.GetPatchInfo(original).Owners);
            }
            // This method is found by its type-qualified name string, and it only has to carry
            // some patch.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method("PassiveTree.Belts:FoodCells")));

            // The match is exact, including the BepInEx level and source prefix and the version
            // text.
            Assert.Contains("[Info   :Arcade Helper] Arcade Helper v2.7.8 successfully loaded!", ManualLogSource.Written);
        }

        [Fact]
        public void Loc_FollowsSettingThenGameLanguageThenSavedPreference()
        {
            ArcadeHelperPlugin.ModLanguage.Value = "de";
            // A language code in ModLanguage takes priority over anything the game reports.
            Assert.Equal("Wegpunkt", Loc.T("Waypoint"));

            ArcadeHelperPlugin.ModLanguage.Value = "Auto";
            // With "Auto", the game's current language decides, here giving the Bulgarian text.
            Localization.instance.m_language = "Bulgarian";
            Assert.Equal("Маркер", Loc.T("Waypoint"));

            Localization.instance.m_language = "";
            // With an empty game language, the "language" key in PlayerPrefs is used next.
            PlayerPrefs.SetString("language", "German");
            Assert.Equal("Wegpunkt", Loc.T("Waypoint"));

            PlayerPrefs.DeleteKey("language");
            // Any other language gets English.
            Localization.instance.m_language = "Français";
            // An unsupported language falls back to the English text.
            Assert.Equal("Waypoint", Loc.T("Waypoint"));
            Localization.instance.m_language = "English";
        }

        [Fact]
        public void Loc_FormatsArgumentsAndFallsBack()
        {
            // Arguments fill the {0} slot. Without arguments the template comes back unformatted.
            // An unknown key returns the key itself, even when arguments are passed.
            Assert.Equal("✖ Cancel All Navigation (3) <color=#FF8888>[F3]</color>", Loc.T("ClearAllNavBtn", 3));
            Assert.Equal("✖ Cancel All Navigation ({0}) <color=#FF8888>[F3]</color>", Loc.T("ClearAllNavBtn"));
            Assert.Equal("NoSuchKey", Loc.T("NoSuchKey", 1));
        }

        [Fact]
        public void Spawn_ShowsWelcomeAfterThreeAndAHalfSecondsAndCleansTraderPins()
        {
            // Both pins sit at the same spot. Only the one named "Haldor (trader)" is removed,
            // while the bare lowercase "haldor" survives.
            Minimap.instance.AddPin(new Vector3(500f, 0f, 0f), Minimap.PinType.Icon0, "Haldor (trader)", true, false);
            Minimap.instance.AddPin(new Vector3(500f, 0f, 0f), Minimap.PinType.Icon0, "haldor", true, false);

            Host.World.Player.OnSpawned();
            // At 3.4 s, just before the 3.5 s delay, nothing is shown and both pins remain. The
            // next 0.2 s crosses the delay.
            Run(3.4f);
            Assert.Empty(Shown);
            Assert.Equal(2, Pins.Count);

            Run(0.2f);
            Assert.Equal(new[] { "<color=#FFD700>★ Welcome to Arcade Room! ★</color>" }, Shown);
            Assert.Equal("haldor", Assert.Single(Pins).m_name);

            // Custom text replaces the default starred message but keeps the gold colour tag.
            ArcadeHelperPlugin.WelcomeMessageText.Value = "Skål!";
            Host.World.Player.OnSpawned();
            Run(3.6f);
            Assert.Equal("<color=#FFD700>Skål!</color>", Shown.Last());
        }
    }
}
