/*
 * Covers four areas: death-pin cleanup, removal of berry and trader pins when the large map opens,
 * keeping achievements available on a cheated profile and world, and holding the strength belt's
 * "food" implicit at 3. Pin adds a pin at (x, 0, 0), which is a death pin unless another type is
 * given. Grave builds a tombstone with its owner written to the ZDO and a container holding the
 * given number of items. Tests that change shared game flags or settings reset what they touched
 * before ending.
 */
using System.Linq;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using Xunit;
using static ArcadeHelperMod.ArcadeHelperPlugin;

namespace ArcadeHelper.Tests
{
    public class PinsAndProfileTests : PluginTest
    {
        private static Player Me => Host.World.Player;

        private static Minimap.PinData Pin(float x, string name = "", Minimap.PinType type = Minimap.PinType.Death)
        {
            return Minimap.instance.AddPin(new Vector3(x, 0f, 0f), type, name, true, false);
        }

        private TombStone Grave(Vector3 position, long owner, int items)
        {
            var go = Make("Player_tombstone", position);
            go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner, owner);
            var container = go.AddComponent<Container>();
            for (int i = 0; i < items; i++) container.GetInventory().AddItem(new ItemDrop.ItemData());
            return go.AddComponent<TombStone>();
        }

        [Fact]
        public void Death_KeepsNearestPin_TakingTheGraveRemovesIt()
        {
            // The player dies at (50, 0, 0) carrying an item. Both older death pins are removed
            // ("2"), and the only pin left is the new one at the death point.
            Pin(300f);
            Pin(-400f, "Old death");
            Me.GetInventory().AddItem(new ItemDrop.ItemData());
            Me.transform.position = new Vector3(50f, 0f, 0f);
            Me.Damage(new HitData { m_damage = { m_blunt = 500f } });

            var pin = Assert.Single(Pins);
            Assert.Equal(new Vector3(50f, 0f, 0f), pin.m_pos);
            Assert.Equal("<color=#98FB98>☠ Removed 2 old death marker(s).</color>", Shown.Last());

            var grave = Object.FindObjectOfType<TombStone>();
            // Taking the grave removes its death pin at once. The grave object itself is gone
            // after the next frame.
            Assert.True(grave.Interact(Me, false, false));
            Assert.Empty(Pins);
            Assert.Equal("<color=#98FB98>☠ Death pin removed automatically.</color>", Shown.Last());
            EngineLoop.Step();
            Assert.True(grave == null);
        }

        [Fact]
        public void DeathPins_OnlyLocalDeath_NearestUnder60_OwnGraves_GraveWithItemsKeepsPin()
        {
            Pin(300f);
            Pin(-400f);
            var other = Make("Other", Vector3.zero).AddComponent<Player>();
            // Another player's death leaves the local death pins alone.
            other.Damage(new HitData { m_damage = { m_blunt = 500f } });
            Assert.Equal(2, Pins.Count);
            Pins.Clear();

            // Against a grave at x = 1000, the pins sit 30 m, 50 m and 61 m away. The 50 m pin is
            // an icon pin whose name contains "Death". The 61 m pin is outside the 60 m limit.
            var near = Pin(1030f);
            var farther = Pin(1050f, "Death here", Minimap.PinType.Icon0);
            Pin(1061f);
            // A grave owned by someone else (777) removes nothing.
            Grave(new Vector3(1000f, 0f, 0f), 777L, items: 0);
            EngineLoop.Step();
            Assert.Equal(3, Pins.Count);
            Grave(new Vector3(1000f, 0f, 0f), Me.GetPlayerID(), items: 0);
            EngineLoop.Step();
            Assert.DoesNotContain(near, Pins);
            // An owner of 0 counts as the player's own here, so the next nearest pin, the 50 m
            // one, is removed.
            Grave(new Vector3(1000f, 0f, 0f), 0L, items: 0);
            EngineLoop.Step();
            Assert.DoesNotContain(farther, Pins);
            Assert.Single(Pins);
            Pins.Clear();

            var kept = Pin(5f);
            // A grave that still holds an item keeps the pin 15 m away. The 2.1 s runs let the
            // periodic check pass.
            Grave(new Vector3(20f, 0f, 0f), Me.GetPlayerID(), items: 1);
            Run(2.1f);
            Assert.Contains(kept, Pins);
            Object.FindObjectOfType<TombStone>().GetComponent<Container>().GetInventory().GetAllItems().Clear();
            // Once the grave is empty, both pins (15 m and 25 m away) are gone after the next
            // check.
            Pin(-5f);
            Run(2.1f);
            Assert.Empty(Pins);
        }

        [Fact]
        public void OpenMap_CleansBerryAndTraderPins()
        {
            // Three berry names in different forms are removed, and so are the Hildir and Bog
            // Witch pins. The bare "haldor" stays, and so does "Berry hill", which is not a berry
            // name match. The message counts only the three berry pins.
            Pin(10f, "Blueberries", Minimap.PinType.Icon0);
            Pin(20f, "Малинки", Minimap.PinType.Icon0);
            Pin(30f, "$item_cloudberry", Minimap.PinType.Icon0);
            Pin(40f, "Hildir (shop)", Minimap.PinType.Icon0);
            Pin(50f, "Bog Witch", Minimap.PinType.Icon0);
            Pin(60f, "haldor", Minimap.PinType.Icon0);
            Pin(70f, "Berry hill", Minimap.PinType.Icon0);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Run(5.1f);
            Assert.Equal(new[] { "haldor", "Berry hill" }, Pins.Select(p => p.m_name));
            Assert.Contains("<color=#98FB98>✔ Cleaned 3 berry pins from map.</color>", Shown);
        }

        [Fact]
        public void Achievements_StayAvailableForCheatedProfileAndWorld()
        {
            var profile = Game.instance.GetPlayerProfile();
            profile.m_usedCheats = true;
            Game.instance.m_worldCheated = true;
            // With ReEnableAchievements on, achievements stay available and both cheat checks
            // report false, even though both flags are set.
            Assert.Equal((true, false, false), (Achievements.CanGetAchievements(), Achievements.IsCheatedAtAll(), Achievements.IsWorldCheated()));

            // Saving writes the saved cheat flag as false, and loading clears the live flag.
            profile.SavePlayerData(Me);
            Assert.False(profile.m_savedUsedCheats);
            profile.m_savedUsedCheats = true;
            profile.LoadPlayerData(Me);
            Assert.False(profile.m_usedCheats);

            profile.m_usedCheats = true;
            InventoryGui.instance.UpdateAchievementsList();
            // The inventory screen's "cheats used" text stays empty.
            Assert.Equal("", Traverse.Create(InventoryGui.instance).Field("m_achievementsCheatedText").Property("text").GetValue<string>());

            // Spawning sets the "bypasscheatchecks" unique key to "1" and clears the flag.
            Me.OnSpawned();
            Assert.Equal("1", Me.m_uniques["bypasscheatchecks"]);
            Assert.False(profile.m_usedCheats);

            // With the setting off, the game's own cheat results and text come back.
            ReEnableAchievements.Value = false;
            profile.m_usedCheats = true;
            InventoryGui.instance.UpdateAchievementsList();
            Assert.Equal((false, true, true), (Achievements.CanGetAchievements(), Achievements.IsCheatedAtAll(), Achievements.IsWorldCheated()));
            Assert.Equal("$menu_cheatsused", Traverse.Create(InventoryGui.instance).Field("m_achievementsCheatedText").Property("text").GetValue<string>());
            Game.instance.m_worldCheated = false;
            profile.m_usedCheats = false;
        }

        /// <summary>
        /// The implicit string is a comma-separated list of "id:value" entries kept under
        /// "pt.implicit". Passing null leaves the key out entirely.
        /// </summary>
        private static ItemDrop.ItemData Belt(string implicits)
        {
            var belt = new ItemDrop.ItemData { m_shared = { m_name = "$item_beltstrength", m_itemType = ItemDrop.ItemData.ItemType.Utility } };
            if (implicits != null) belt.m_customData["pt.implicit"] = implicits;
            return belt;
        }

        [Fact]
        public void StrengthBelt_KeepsThreeFoodSlots()
        {
            // Equipping rewrites food:1 to food:3 in place, and the other entries keep their
            // order.
            var worn = Belt("a:1,food:1");
            Me.EquipItem(worn);
            Assert.Equal(("a:1,food:3", 3), (worn.m_customData["pt.implicit"], Belts.FoodCells(worn)));

            var carried = Belt("a:1");
            Me.GetInventory().AddItem(carried);
            // A belt that is only carried is rewritten after about a second. The inventory is
            // emptied afterwards.
            Run(1.1f);
            Me.GetInventory().GetAllItems().Clear();
            Assert.Equal("a:1,food:3", carried.m_customData["pt.implicit"]);
        }

        [Fact]
        public void StrengthBelt_RewritesFindsByPrefabAndStaysOffWhenDisabled()
        {
            var empty = Belt("");
            EnsureMegingjordItemData(empty);
            var none = Belt(null);
            EnsureMegingjordItemData(none);
            var two = Belt("food:2,b:4");
            EnsureMegingjordItemData(two);
            // An empty or missing string becomes "food:3". An existing food entry is replaced in
            // place, so "b:4" stays after it.
            Assert.Equal(new[] { "food:3", "food:3", "food:3,b:4" }, new[] { empty, none, two }.Select(b => b.m_customData["pt.implicit"]));

            // A belt recognised only by its drop prefab name, with no custom data, reports 3 food
            // cells and a "food" implicit of 3, but 0 for other ids.
            var byPrefab = new ItemDrop.ItemData { m_dropPrefab = new GameObject("BeltStrength") };
            Assert.Equal(3, Belts.FoodCells(byPrefab));
            Assert.Equal(3, Implicits.Value(byPrefab, new Implicits.Def { Id = "food" }));
            Assert.Equal(0, Implicits.Value(byPrefab, new Implicits.Def { Id = "a" }));
            Assert.Equal(0, Belts.FoodCells(new ItemDrop.ItemData { m_customData = { ["pt.implicit"] = "food:0" } }));

            EnsureMegingjordFoodSlots.Value = false;
            var off = Belt("food:1");
            Me.EquipItem(off);
            // With the setting off, an equipped belt keeps food:1.
            Assert.Equal(("food:1", 1), (off.m_customData["pt.implicit"], Belts.FoodCells(off)));
        }
    }
}
