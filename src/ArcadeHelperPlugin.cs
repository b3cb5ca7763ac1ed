/*
 * Runs a BepInEx plugin that binds its settings, patches game methods with Harmony and draws
 * on-screen overlays for navigation beacons, portal tags, ward protection, map pin cleanup, a belt
 * food-slot rule, carry weight and achievement flags. Navigation state lives in the static
 * ActiveBeacons dictionary. Map clicks and chat pings add or replace entries through SetWaypoint,
 * Update expires them and handles cancel input, and OnGUI removes arrived ones and draws the HUD
 * and the map button. Every ward rule goes through IsInsideActiveWard, which the damage, sensing,
 * alert-range and spawn patches share. Many readers check the static config entries for null and
 * fall back to a built-in default.
 */
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Reflection;
using System.Collections;

namespace ArcadeHelperMod
{
    /// <summary>
    /// The plugin component itself. Awake stores it in Instance, and the static helpers and nested
    /// patch classes below reach its Logger, its belt patching and its welcome coroutine through
    /// that field.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class ArcadeHelperPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModGUID also names the Harmony instance, so the attribute patches and the two belt
        /// patches added by hand are grouped under this id.
        /// </summary>
        public const string ModGUID = "com.valtazo.arcadehelper";
        public const string ModName = "Arcade Helper";
        public const string ModVersion = "2.7.8";

        /// <summary>
        /// Set at the start of Awake and null until then. Static code that logs, retries the belt
        /// patches or starts the welcome message checks it for null first.
        /// </summary>
        public static ArcadeHelperPlugin Instance;

        /// <summary>
        /// One navigation target. GameObject, Line and Light stay null when EnableLightBeacon is
        /// off or CreateBeaconGameObject failed, so code that destroys the pillar checks GameObject
        /// first.
        /// </summary>
        public class ActiveBeacon
        {
            /// <summary>
            /// Also the key under which the beacon sits in ActiveBeacons. Ids starting with
            /// "teammate" get the teammate color in SetWaypoint unless a color is passed in.
            /// </summary>
            public string Id;
            public string Name;
            public Vector3 Position;
            public Color Color;
            public GameObject GameObject;
            public LineRenderer Line;
            public Light Light;
            /// <summary>
            /// Time.time when SetWaypoint last wrote this beacon. Update removes the beacon once
            /// BeaconDuration seconds have passed since then.
            /// </summary>
            public float CreatedTime;
        }

        /// <summary>
        /// Beacons keyed by id: "local_waypoint" for a map double-click, "local_ping" for the
        /// player's own ping or a middle-click, and "teammate_" plus the sender ID for each
        /// teammate. Setting an id that exists replaces that beacon, so each source holds at most
        /// one. Update, OnGUI and the patches all remove entries, and each finishes its loop or
        /// collects ids before removing, so no foreach sees the dictionary change.
        /// </summary>
        public static readonly Dictionary<string, ActiveBeacon> ActiveBeacons = new Dictionary<string, ActiveBeacon>();

        // Config Entries
        public static ConfigEntry<string> ModLanguage;
        /// <summary>
        /// The portal entries below are read each time DrawNearbyPortalNames runs, so changed
        /// values show on the next drawn frame.
        /// </summary>
        public static ConfigEntry<bool> ShowPortalNames;
        public static ConfigEntry<float> PortalNameDistance;
        public static ConfigEntry<Color> PortalNameColor;
        public static ConfigEntry<int> PortalFontSize;
        public static ConfigEntry<bool> ShowTraderPortalIcons;
        public static ConfigEntry<int> PortalIconSize;
        public static ConfigEntry<bool> ShowPortalTagWithIcon;
        public static ConfigEntry<bool> ShowPortalStatus;
        public static ConfigEntry<bool> EnableLightBeacon;
        public static ConfigEntry<bool> EnableHUDNavigation;
        public static ConfigEntry<bool> SyncTeammatePings;
        public static ConfigEntry<bool> MultiBeaconMode;
        /// <summary>
        /// Checked with Input.GetKeyDown in Update, but only while at least one beacon exists.
        /// </summary>
        public static ConfigEntry<KeyCode> StopNavigationKey;
        public static ConfigEntry<float> ArrivalDistance;
        /// <summary>
        /// Zero turns expiry off, because Update only scans for expired beacons when this value is
        /// above zero.
        /// </summary>
        public static ConfigEntry<float> BeaconDuration;
        public static ConfigEntry<Color> BeaconColor;
        public static ConfigEntry<Color> TeammateBeaconColor;

        // Ward Protection Config
        public static ConfigEntry<bool> EnableWardProtection;
        /// <summary>
        /// ProtectStructures covers hits whose attacker is not a player, including hits with no
        /// attacker at all. ProtectStructuresFromPlayers covers players who have access to the
        /// ward.
        /// </summary>
        public static ConfigEntry<bool> ProtectStructures;
        public static ConfigEntry<bool> ProtectStructuresFromPlayers;
        public static ConfigEntry<bool> ProtectPlayers;
        public static ConfigEntry<bool> ProtectTamedAnimals;
        public static ConfigEntry<bool> TamedImmortalInWard;
        public static ConfigEntry<bool> ProtectTamedFromFireAndPoison;
        public static ConfigEntry<bool> ProtectTamedFromPlayers;
        public static ConfigEntry<bool> PreventMonsterSpawnInWard;
        /// <summary>
        /// Scales each ward's own m_radius inside IsInsideActiveWard, so it widens damage
        /// protection, spawn blocking and the tamed-guard checks alike. That method clamps it to at
        /// least 1 again.
        /// </summary>
        public static ConfigEntry<float> WardRadiusMultiplier;
        public static ConfigEntry<bool> EnableWardGuardAnimals;
        public static ConfigEntry<float> WardGuardSenseRadius;

        // World & Misc
        public static ConfigEntry<float> ExtraCarryWeight;
        /// <summary>
        /// Drives the periodic death pin check in Update, the pruning after the player's death and
        /// the three tombstone patches.
        /// </summary>
        public static ConfigEntry<bool> AutoCleanDeathPin;
        public static ConfigEntry<bool> AutoCleanBerryPins;
        /// <summary>
        /// Read by the achievement, profile, panel-text and spawn patches at the end of this class.
        /// </summary>
        public static ConfigEntry<bool> ReEnableAchievements;
        /// <summary>
        /// Shared by the two reflected postfixes and by EnsureMegingjordItemData, which the equip
        /// and inventory-scan patches call.
        /// </summary>
        public static ConfigEntry<bool> EnsureMegingjordFoodSlots;
        public static ConfigEntry<bool> ShowWelcomeMessage;
        /// <summary>
        /// WelcomeCoroutine compares this entry against its default text literally. While the entry
        /// still holds that default or is empty, the localized WelcomeMsg is shown instead.
        /// </summary>
        public static ConfigEntry<string> WelcomeMessageText;

        /// <summary>
        /// Picks the beacon to treat as the main target: the map waypoint first, then the own ping,
        /// then whichever beacon the dictionary enumerates first. Returns null when no beacon
        /// exists.
        /// </summary>
        public static Vector3? ActiveWaypoint
        {
            get
            {
                if (ActiveBeacons.TryGetValue("local_waypoint", out var beacon)) return beacon.Position;
                if (ActiveBeacons.TryGetValue("local_ping", out var ping)) return ping.Position;
                foreach (var b in ActiveBeacons.Values) return b.Position;
                return null;
            }
        }
        /// <summary>
        /// Same lookup order as ActiveWaypoint, so while the dictionary is unchanged both describe
        /// the same beacon. Returns an empty string when none exists.
        /// </summary>
        public static string ActiveWaypointName
        {
            get
            {
                if (ActiveBeacons.TryGetValue("local_waypoint", out var beacon)) return beacon.Name;
                if (ActiveBeacons.TryGetValue("local_ping", out var ping)) return ping.Name;
                foreach (var b in ActiveBeacons.Values) return b.Name;
                return "";
            }
        }

        /// <summary>
        /// PatchAll in Awake applies the nested [HarmonyPatch] classes. InitBeltFoodSlotFix adds
        /// two more patches through this same instance at run time.
        /// </summary>
        private readonly Harmony harmony = new Harmony(ModGUID);

        /// <summary>
        /// Set to true as soon as either belt target has been patched, and never reset.
        /// </summary>
        private bool beltPatched = false;

        /// <summary>
        /// Runs once when BepInEx loads the plugin. It binds config sections 0 to 5, the portal
        /// icon keywords and the relocate settings, applies the attribute patches, then makes the
        /// first attempt at the belt patches.
        /// </summary>
        private void Awake()
        {
            // LoadEmbeddedTexture, reached through InitPortalIcons below, logs through Instance,
            // so this assignment has to come first.
            Instance = this;

            // General
            ModLanguage = Config.Bind("0. General", "Language", "Auto", new ConfigDescription("Language for interface and notifications (Auto, Bulgarian, English, German).", new AcceptableValueList<string>("Auto", "Bulgarian", "English", "German", "bg", "en", "de")));

            // 1. Portals
            ShowPortalNames = Config.Bind("1. Portals", "ShowPortalNames", true, "Display floating 3D portal destination tags above portals.");
            // AcceptableValueRange keeps the distance between 5 and 100 m. DrawNearbyPortalNames
            // uses it both as the cull radius and as the base of the fade-out band.
            PortalNameDistance = Config.Bind("1. Portals", "PortalNameDistance", 25f, new ConfigDescription("View distance in meters for floating portal names.", new AcceptableValueRange<float>(5f, 100f)));
            PortalNameColor = Config.Bind("1. Portals", "PortalNameColor", new Color(1f, 0.8f, 0.2f, 1f), "Color of the glowing portal text.");
            PortalFontSize = Config.Bind("1. Portals", "PortalFontSize", 18, new ConfigDescription("Font size for portal names.", new AcceptableValueRange<int>(10, 36)));
            ShowTraderPortalIcons = Config.Bind("1. Portals", "ShowTraderPortalIcons", true, "Display floating 3D icons above portals (Traders, Bosses, and custom keywords).");
            PortalIconSize = Config.Bind("1. Portals", "PortalIconSize", 40, new ConfigDescription("Pixel size of the floating icon above the portal.", new AcceptableValueRange<int>(24, 72)));
            ShowPortalTagWithIcon = Config.Bind("1. Portals", "ShowPortalTagWithIcon", true, "Display the portal text name underneath the icon.");
            ShowPortalStatus = Config.Bind("1. Portals", "ShowPortalStatus", true, "Indicate portal connection status (warns if portal has a tag but has no paired destination).");

            // Binds one keyword entry per icon under its own section and loads the embedded
            // textures. It clears the icon list first, so a second call rebuilds the list rather
            // than adding to it.
            InitPortalIcons(Config);

            // 2. Navigation
            EnableLightBeacon = Config.Bind("2. Navigation", "EnableLightBeacon", true, "Project a sky-high light pillar at the active waypoint.");
            // When off, OnGUI skips DrawNavigationHUD. Arrival is checked inside that method, so
            // beacons are then removed only by expiry, cancel input, the map button or
            // replacement.
            EnableHUDNavigation = Config.Bind("2. Navigation", "EnableHUDNavigation", true, "Show 3D directional arrow HUD and distance on screen.");
            SyncTeammatePings = Config.Bind("2. Navigation", "SyncTeammatePings", true, "Synchronize pings from teammates so everyone sees the waypoint beacon and HUD.");
            MultiBeaconMode = Config.Bind("2. Navigation", "MultiBeaconMode", true, "Allow multiple navigation beacons to stay active simultaneously (teammate pings and your waypoints co-exist without erasing each other).");
            StopNavigationKey = Config.Bind("2. Navigation", "StopNavigationKey", KeyCode.F3, "Hotkey to cancel active waypoint navigation.");
            ArrivalDistance = Config.Bind("2. Navigation", "ArrivalDistance", 12f, new ConfigDescription("Distance in meters to consider navigation completed.", new AcceptableValueRange<float>(3f, 30f)));
            BeaconDuration = Config.Bind("2. Navigation", "BeaconDuration", 0f, new ConfigDescription("Auto-expire duration in seconds for beacons (0 = persistent until arrived or canceled with F3).", new AcceptableValueRange<float>(0f, 600f)));
            BeaconColor = Config.Bind("2. Navigation", "BeaconColor", new Color(0.1f, 0.9f, 1f, 0.85f), "Color of your personal waypoint beacon light pillar.");
            TeammateBeaconColor = Config.Bind("2. Navigation", "TeammateBeaconColor", new Color(1f, 0.8f, 0.2f, 0.85f), "Color of teammate waypoint light pillars (distinguishes shared GPS pings from your own).");

            // 3. Ward Protection
            EnableWardProtection = Config.Bind("3. Ward Protection", "EnableWardProtection", true, "Master toggle: Enables enhanced protection inside active Ward areas.");
            ProtectStructures = Config.Bind("3. Ward Protection", "ProtectStructures", true, "Immunity for buildings, walls, crafting tables, and chests inside Ward area against monsters.");
            ProtectStructuresFromPlayers = Config.Bind("3. Ward Protection", "ProtectStructuresFromPlayers", true, "Immunity for buildings, walls, and chests against player weapon swings and destruction.");
            ProtectPlayers = Config.Bind("3. Ward Protection", "ProtectPlayers", true, "Immunity for players inside active Ward area against monsters.");
            ProtectTamedAnimals = Config.Bind("3. Ward Protection", "ProtectTamedAnimals", true, "Immunity for tamed animals (wolves, boars, lox, etc.) inside active Ward against monsters.");
            TamedImmortalInWard = Config.Bind("3. Ward Protection", "TamedImmortalInWard", true, "Absolute immortality for tamed animals: they can NEVER drop below 1 HP or die while inside an active Ward.");
            ProtectTamedFromFireAndPoison = Config.Bind("3. Ward Protection", "ProtectTamedFromFireAndPoison", true, "Prevents tamed animals inside Ward from taking damage from campfires, hearths, smoke, and poison.");
            ProtectTamedFromPlayers = Config.Bind("3. Ward Protection", "ProtectTamedFromPlayers", true, "Prevents accidental or intentional player weapon attacks from hurting tamed animals inside Ward (unless using Butcher Knife).");
            PreventMonsterSpawnInWard = Config.Bind("3. Ward Protection", "PreventMonsterSpawnInWard", true, "Blocks any enemy or hostile creature from spawning inside active Ward area.");
            WardRadiusMultiplier = Config.Bind("3. Ward Protection", "WardRadiusMultiplier", 1f, new ConfigDescription("Radius scale for active Wards (e.g. 1.0 = normal 32m, 1.5 = 48m, 2.0 = 64m).", new AcceptableValueRange<float>(1f, 3f)));
            EnableWardGuardAnimals = Config.Bind("3. Ward Protection", "EnableWardGuardAnimals", true, "Directs tamed animals in active Wards to proactively defend structures and sense enemies through walls.");
            WardGuardSenseRadius = Config.Bind("3. Ward Protection", "WardGuardSenseRadius", 35f, new ConfigDescription("Detection range for tamed guard animals inside active Wards to sense enemies through walls/structures.", new AcceptableValueRange<float>(15f, 60f)));

            // 4. Player & World
            ExtraCarryWeight = Config.Bind("4. Player & World", "ExtraCarryWeight", 200f, new ConfigDescription("Additional carrying capacity weight (e.g. 200 = 500 total).", new AcceptableValueRange<float>(0f, 1000f)));
            AutoCleanDeathPin = Config.Bind("4. Player & World", "AutoCleanDeathPin", true, "Automatically remove skull death pin when grave tombstone is recovered.");
            AutoCleanBerryPins = Config.Bind("4. Player & World", "AutoCleanBerryPins", true, "Automatically remove berry bush pins from the map.");
            ReEnableAchievements = Config.Bind("4. Player & World", "ReEnableAchievements", true, "Re-enable Steam achievements even for characters or worlds that used devcommands/cheats.");
            EnsureMegingjordFoodSlots = Config.Bind("4. Player & World", "EnsureMegingjordFoodSlots", true, "Ensure Trader Megingjord belt always provides all 3 food slots.");

            // 5. Welcome Message
            ShowWelcomeMessage = Config.Bind("5. Welcome Message", "ShowWelcomeMessage", true, "Show welcome notification upon joining the server.");
            WelcomeMessageText = Config.Bind("5. Welcome Message", "WelcomeMessageText", "★ Welcome to ValtaZo! ★", "Text of the welcome message displayed on join.");

            // RelocateSystem receives this ConfigFile here. Its Update is then driven from this
            // plugin's Update every frame.
            RelocateSystem.InitConfig(Config);

            harmony.PatchAll();

            // The ObjectDB.Awake postfix calls this again later.
            InitBeltFoodSlotFix();

            Logger.LogInfo($"Arcade Helper v{ModVersion} successfully loaded!");
        }

        /// <summary>
        /// Patches the belt methods by reflected name. beltPatched is set once either target is
        /// patched, which stops repeat calls from patching twice. If neither is found, the next
        /// ObjectDB.Awake tries again.
        /// </summary>
        private void InitBeltFoodSlotFix()
        {
            // Once any belt target is patched, later calls return here and add no second postfix.
            if (beltPatched) return;
            // With the option off nothing is patched, and beltPatched stays false, so each later
            // ObjectDB.Awake checks the option again.
            if (EnsureMegingjordFoodSlots != null && !EnsureMegingjordFoodSlots.Value) return;

            // AccessTools.TypeByName and AccessTools.Method return null when nothing matches, so a
            // missing type or method just skips that target without throwing.
            try
            {
                // 1. Patch PassiveTree.Belts.FoodCells
                Type bType = AccessTools.TypeByName("PassiveTree.Belts");
                if (bType != null)
                {
                    // The parameter list must match exactly: a FoodCells overload taking a single
                    // ItemData.
                    MethodInfo mInfo = AccessTools.Method(bType, "FoodCells", new Type[] { typeof(ItemDrop.ItemData) });
                    if (mInfo != null)
                    {
                        // The postfix is looked up by its method name, so renaming
                        // Patch_FoodCells_Postfix would stop this patch from applying.
                        harmony.Patch(mInfo, postfix: new HarmonyMethod(typeof(ArcadeHelperPlugin), "Patch_FoodCells_Postfix"));
                        beltPatched = true;
                    }
                }

                // 2. Patch PassiveTree.Implicits.Value(ItemData, Def)
                Type iType = AccessTools.TypeByName("PassiveTree.Implicits");
                // The plus sign is the reflection separator for a nested type, here a type Def
                // declared inside Implicits.
                Type defType = AccessTools.TypeByName("PassiveTree.Implicits+Def");
                if (iType != null && defType != null)
                {
                    MethodInfo mInfo = AccessTools.Method(iType, "Value", new Type[] { typeof(ItemDrop.ItemData), defType });
                    if (mInfo != null)
                    {
                        // Same lookup by name as above, here for Patch_Implicits_Value_Postfix.
                        harmony.Patch(mInfo, postfix: new HarmonyMethod(typeof(ArcadeHelperPlugin), "Patch_Implicits_Value_Postfix"));
                        beltPatched = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged. If the first patch succeeded before the exception,
                // beltPatched is already true and no retry follows.
                Logger.LogWarning("Belt food slot patch init: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony postfix for FoodCells. It raises the result to 3 for the belt, matched by its
        /// shared name token or by its drop prefab name. Values of 3 or more are left alone, so 1
        /// becomes 3 and 4 stays 4. It is referenced only by name from InitBeltFoodSlotFix.
        /// </summary>
        public static void Patch_FoodCells_Postfix(ItemDrop.ItemData item, ref int __result)
        {
            if (item == null) return;
            if (EnsureMegingjordFoodSlots != null && !EnsureMegingjordFoodSlots.Value) return;

            // Either name may be null. The null-conditional operators then leave the string null,
            // and the comparisons below fail.
            string sharedName = item.m_shared?.m_name;
            string prefabName = item.m_dropPrefab?.name;

            if (sharedName == "$item_beltstrength" || prefabName == "BeltStrength")
            {
                if (__result < 3)
                {
                    __result = 3;
                }
            }
        }

        /// <summary>
        /// Postfix for Implicits.Value. The def parameter is typed object because the Def type is
        /// only found at run time, and its Id is read through reflection. Only the belt's food
        /// implicit is raised, to at least 3.
        /// </summary>
        public static void Patch_Implicits_Value_Postfix(ItemDrop.ItemData item, object def, ref int __result)
        {
            if (item == null || def == null) return;
            if (EnsureMegingjordFoodSlots != null && !EnsureMegingjordFoodSlots.Value) return;

            string sharedName = item.m_shared?.m_name;
            string prefabName = item.m_dropPrefab?.name;

            if (sharedName == "$item_beltstrength" || prefabName == "BeltStrength")
            {
                // GetField looks for a public field named Id. If Def has none, or its value is not
                // a string, defId is null and the result stays unchanged.
                string defId = def.GetType().GetField("Id")?.GetValue(def) as string;
                if (defId == "food")
                {
                    if (__result < 3)
                    {
                        __result = 3;
                    }
                }
            }
        }

        public static void EnsureMegingjordItemData(ItemDrop.ItemData item)
        {
            if (item == null) return;
            // Unlike the two postfixes, this returns while the entry is still null, so nothing is
            // written before Awake binds it.
            if (EnsureMegingjordFoodSlots == null || !EnsureMegingjordFoodSlots.Value) return;

            string sharedName = item.m_shared?.m_name;
            string prefabName = item.m_dropPrefab?.name;

            // The belt is matched the same two ways as in the postfixes.
            if (sharedName == "$item_beltstrength" || prefabName == "BeltStrength")
            {
                if (item.m_customData == null)
                {
                    item.m_customData = new Dictionary<string, string>();
                }

                // A missing key and a key holding null both end in the else branch that writes
                // "food:3".
                if (item.m_customData.TryGetValue("pt.implicit", out string implicitStr) && implicitStr != null)
                {
                    // A stored value already containing food:3 leaves the data untouched.
                    if (!implicitStr.Contains("food:3"))
                    {
                        if (!string.IsNullOrEmpty(implicitStr))
                        {
                            // Rewrites an existing food count in the comma-separated list, or
                            // appends one when none is present. For example, "hp:5,food:2" becomes
                            // "hp:5,food:3", and "hp:5," has its trailing comma trimmed and
                            // becomes "hp:5,food:3". A food entry with any other count leaves the
                            // string as it was.
                            if (implicitStr.Contains("food:1"))
                                implicitStr = implicitStr.Replace("food:1", "food:3");
                            else if (implicitStr.Contains("food:2"))
                                implicitStr = implicitStr.Replace("food:2", "food:3");
                            else if (!implicitStr.Contains("food:"))
                                implicitStr = (implicitStr.TrimEnd(',') + ",food:3").TrimStart(',');
                            // Written back even when none of the branches above changed the
                            // string.
                            item.m_customData["pt.implicit"] = implicitStr;
                        }
                        else
                        {
                            // An empty stored value is simply replaced with the single food entry.
                            item.m_customData["pt.implicit"] = "food:3";
                        }
                    }
                }
                else
                {
                    item.m_customData["pt.implicit"] = "food:3";
                }
            }
        }

        /// <summary>
        /// Rallies tamed creatures against a hostile that struck something. Players and tamed
        /// attackers are ignored, as is every call while either ward toggle is off. Each living
        /// tamed creature within radius of the attack point, or standing in any active ward however
        /// far away, is woken if its MonsterAI sleeps, then alerted and aimed at the attacker when
        /// it has no living target. Any exception ends the scan silently.
        /// </summary>
        public static void AlertNearbyTamedGuardians(Character attacker, Vector3 attackPoint, float radius = 50f)
        {
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return;
            if (EnableWardProtection == null || !EnableWardProtection.Value) return;
            if (EnableWardGuardAnimals == null || !EnableWardGuardAnimals.Value) return;

            try
            {
                // Walks every loaded character and may call IsInsideActiveWard once per tamed
                // creature outside the radius, so cost grows with both characters and wards.
                var chars = Character.GetAllCharacters();
                if (chars == null) return;

                for (int i = 0; i < chars.Count; i++)
                {
                    var tamed = chars[i];
                    if (tamed == null || !tamed.IsTamed() || tamed.IsDead()) continue;

                    float distToAttack = Vector3.Distance(tamed.transform.position, attackPoint);
                    // Example: with radius 50, a wolf 70 m from the hit still responds if it
                    // stands inside any active player ward.
                    if (distToAttack <= radius || IsInsideActiveWard(tamed.transform.position, out _))
                    {
                        BaseAI tamedAI = tamed.GetBaseAI();
                        if (tamedAI != null)
                        {
                            var ma = tamedAI as MonsterAI;
                            if (ma != null && ma.IsSleeping())
                            {
                                // Wakeup and SetTarget are called by name through Traverse. A
                                // failure for one creature is swallowed so the loop goes on.
                                try { Traverse.Create(ma).Method("Wakeup").GetValue(); } catch { }
                            }

                            tamedAI.Alert();
                            if (ma != null)
                            {
                                var curTarget = ma.GetTargetCreature();
                                // A creature already fighting a living target keeps it. Only idle
                                // creatures, or those whose target died, switch to the attacker.
                                if (curTarget == null || curTarget.IsDead())
                                {
                                    try { Traverse.Create(ma).Method("SetTarget", new object[] { attacker }).GetValue(); } catch { }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Decides whether a player counts as allowed at a ward. Non-players and null arguments
        /// give false. If the ward's Piece reports IsCreator, the answer is true without looking at
        /// the attacker's ID. Otherwise the attacker's player ID goes to the ward's IsPermitted
        /// method through Traverse. Any exception counts as no access.
        /// </summary>
        public static bool HasPlayerAccess(PrivateArea area, Character attacker)
        {
            if (area == null || attacker == null) return false;
            var player = attacker as Player;
            if (player == null) return false;

            try
            {
                var piece = area.GetComponent<Piece>();
                if (piece != null && piece.IsCreator()) return true;

                long playerID = player.GetPlayerID();
                return Traverse.Create(area).Method("IsPermitted", new object[] { playerID }).GetValue<bool>();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the first player-faction ward in PrivateArea's static m_allAreas list that is
        /// switched on and whose scaled radius covers the point. Distance is measured on X and Z
        /// only, so height never matters. Example: m_radius 32 and multiplier 1.5 give 48, so a
        /// point 40 m away counts. Returns false with activeWard null when protection is off, no
        /// ward matches or reflection fails.
        /// </summary>
        public static bool IsInsideActiveWard(Vector3 point, out PrivateArea activeWard)
        {
            activeWard = null;
            // Only an entry that exists and is false turns the check off. Callers such as the
            // spawn patch are thereby switched off by the same master toggle.
            if (EnableWardProtection != null && !EnableWardProtection.Value)
            {
                return false;
            }

            try
            {
                // m_allAreas is read by field name through Traverse on every call.
                var areas = Traverse.Create(typeof(PrivateArea)).Field("m_allAreas").GetValue<List<PrivateArea>>();
                if (areas == null || areas.Count == 0) return false;

                var multiplier = WardRadiusMultiplier != null ? Mathf.Max(1f, WardRadiusMultiplier.Value) : 1f;

                for (int i = 0; i < areas.Count; i++)
                {
                    var area = areas[i];
                    if (area == null) continue;
                    if (area.m_ownerFaction != Character.Faction.Players) continue;

                    bool isActive = false;
                    var nv = area.GetComponent<ZNetView>();
                    // The enabled flag is read from the ward's network object when that is valid,
                    // and from IsEnabled through reflection otherwise.
                    if (nv != null && nv.IsValid() && nv.GetZDO() != null)
                    {
                        isActive = nv.GetZDO().GetBool(ZDOVars.s_enabled, false);
                    }
                    else
                    {
                        isActive = Traverse.Create(area).Method("IsEnabled").GetValue<bool>();
                    }

                    if (!isActive) continue;

                    // The multiplier is clamped to at least 1, so a ward's covered radius is never
                    // smaller than its own m_radius.
                    float radius = area.m_radius * multiplier;
                    Vector3 center = area.transform.position;

                    float dist = Utils.DistanceXZ(center, point);
                    if (dist <= radius)
                    {
                        // The first matching ward in list order is returned, even when several
                        // overlap the point.
                        activeWard = area;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Last flash time per ward, keyed by Unity instance ID, so FlashWard can throttle each
        /// ward separately.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastWardFlashTime = new Dictionary<int, float>();

        /// <summary>
        /// Flashes a ward's shield at most once every 4 seconds. Hits at 10 s, 12 s and 15 s flash
        /// at 10 s and 15 s: the call at 12 s returns before storing its time, so 15 s is measured
        /// from 10 s. FlashShield is called through Traverse with true.
        /// </summary>
        public static void FlashWard(PrivateArea ward)
        {
            if (ward == null) return;
            try
            {
                int wid = ward.GetInstanceID();
                float now = Time.time;
                if (s_lastWardFlashTime.TryGetValue(wid, out float lastFlash) && now - lastFlash < 4f)
                {
                    return;
                }
                s_lastWardFlashTime[wid] = now;
                Traverse.Create(ward).Method("FlashShield", new object[] { true }).GetValue();
            }
            catch { }
        }

        /// <summary>
        /// Treats a tombstone as the local player's when its owner ID matches or is 0. It also
        /// returns true when there is no local player or no network object to read, so it leans
        /// toward true whenever ownership cannot be read.
        /// </summary>
        public static bool IsPlayerTombstone(TombStone ts)
        {
            if (ts == null) return false;
            if (Player.m_localPlayer == null) return true;
            var nv = ts.GetComponent<ZNetView>();
            if (nv == null || nv.GetZDO() == null) return true;
            long ownerID = nv.GetZDO().GetLong(ZDOVars.s_owner, 0L);
            return ownerID == 0L || ownerID == Player.m_localPlayer.GetPlayerID();
        }

        /// <summary>
        /// Counts a tombstone as empty when it, its Container or its inventory is missing, or when
        /// the inventory holds no items.
        /// </summary>
        public static bool IsTombstoneEmpty(TombStone ts)
        {
            if (ts == null) return true;
            var inv = ts.GetComponent<Container>();
            if (inv == null || inv.GetInventory() == null) return true;
            return inv.GetInventory().NrOfItems() <= 0;
        }

        /// <summary>
        /// Removes the one death pin nearest to pos, if it lies strictly within maxDist on X and Z,
        /// and shows a notice. A pin counts as a death pin by its type, or by a name containing
        /// "death" in any letter case. Example: with death pins 20 m and 50 m away and the default
        /// 60 m limit, only the 20 m one goes.
        /// </summary>
        public static void RemoveDeathPinNear(Vector3 pos, float maxDist = 60f)
        {
            if (Minimap.instance == null) return;
            try
            {
                // m_pins is read by field name through Traverse, as in the other pin helpers.
                var pins = Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
                if (pins == null) return;

                Minimap.PinData closest = null;
                float minDist = maxDist;

                foreach (var p in pins)
                {
                    if (p == null) continue;
                    bool isDeath = (p.m_type == Minimap.PinType.Death);
                    if (!isDeath && p.m_name != null && p.m_name.ToLower().Contains("death"))
                        isDeath = true;

                    if (isDeath)
                    {
                        float dist = Utils.DistanceXZ(p.m_pos, pos);
                        if (dist < minDist)
                        {
                            minDist = dist;
                            closest = p;
                        }
                    }
                }

                if (closest != null)
                {
                    Minimap.instance.RemovePin(closest);
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                            "<color=#98FB98>" + Loc.T("DeathPinRemoved") + "</color>");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs every 2 seconds from Update. Each Death-type pin within 12 m of the living local
        /// player is removed unless one of the player's non-empty tombstones lies within 30 m of
        /// that pin. Unlike RemoveDeathPinNear, only the pin type counts here, not the name.
        /// </summary>
        public static void CheckProximityDeathPins()
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;
            if (Minimap.instance == null) return;
            try
            {
                var pins = Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
                if (pins == null) return;

                Vector3 playerPos = Player.m_localPlayer.transform.position;
                List<Minimap.PinData> toRemove = null;

                foreach (var p in pins)
                {
                    if (p == null) continue;
                    bool isDeath = (p.m_type == Minimap.PinType.Death);

                    if (isDeath)
                    {
                        float distToPin = Utils.DistanceXZ(p.m_pos, playerPos);
                        if (distToPin <= 12f)
                        {
                            // Check if there is actually an uncollected player tombstone nearby
                            bool hasNearbyTombstone = false;
                            // FindObjectsOfType searches the whole scene again for each death pin
                            // near the player.
                            TombStone[] tombs = UnityEngine.Object.FindObjectsOfType<TombStone>();
                            if (tombs != null)
                            {
                                foreach (var ts in tombs)
                                {
                                    if (ts != null && IsPlayerTombstone(ts) && !IsTombstoneEmpty(ts))
                                    {
                                        // The 30 m tolerance is measured from the pin, not from
                                        // the player, so a pin and its tombstone need not
                                        // coincide.
                                        if (Utils.DistanceXZ(ts.transform.position, p.m_pos) <= 30f)
                                        {
                                            hasNearbyTombstone = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (!hasNearbyTombstone)
                            {
                                // Removal waits until the loop ends, so the m_pins list being
                                // enumerated is not changed during the foreach. The list is only
                                // allocated when a pin qualifies.
                                if (toRemove == null) toRemove = new List<Minimap.PinData>();
                                toRemove.Add(p);
                            }
                        }
                    }
                }

                // One notice covers the whole batch, however many pins were removed.
                if (toRemove != null)
                {
                    foreach (var p in toRemove)
                    {
                        Minimap.instance.RemovePin(p);
                    }
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                            "<color=#98FB98>" + Loc.T("DeathPinRemoved") + "</color>");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Time.time of the last run of each periodic cleanup in Update. Starting at 0, each
        /// cleanup may run as soon as game time passes its interval.
        /// </summary>
        private static float lastBerryCleanTime = 0f;
        private static float lastTraderCleanTime = 0f;
        private static float lastDeathPinCheckTime = 0f;

        /// <summary>
        /// Removes every pin whose lowercased name contains one of the English or Bulgarian berry
        /// stems or berry item tokens, and returns how many went. The stems are partial words, so
        /// "blueberr" matches singular and plural alike, and any custom pin with such text in its
        /// name is removed too. The notice appears only when showNotice is set and at least one pin
        /// went.
        /// </summary>
        public static int CleanAllBerryPins(bool showNotice = false)
        {
            int count = 0;
            if (Minimap.instance == null) return count;

            try
            {
                var pins = Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
                if (pins != null)
                {
                    List<Minimap.PinData> toRemove = new List<Minimap.PinData>();
                    foreach (var p in pins)
                    {
                        if (p == null) continue;
                        // A null name becomes empty, so the checks below need no null test.
                        string name = (p.m_name ?? "").ToLower();
                        
                        bool isBerry = name.Contains("blueberr") ||
                                       name.Contains("боровинк") ||
                                       name.Contains("raspberr") ||
                                       name.Contains("малинк") ||
                                       name.Contains("cloudberr") ||
                                       name.Contains("къпинк") ||
                                       name.Contains("lingonberr") ||
                                       name.Contains("$item_blueberries") ||
                                       name.Contains("$item_raspberries") ||
                                       name.Contains("$item_cloudberry");

                        if (isBerry)
                        {
                            toRemove.Add(p);
                        }
                    }

                    if (toRemove.Count > 0)
                    {
                        foreach (var p in toRemove)
                        {
                            Minimap.instance.RemovePin(p);
                            count++;
                        }
                        if (showNotice && MessageHud.instance != null)
                        {
                            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                                "<color=#98FB98>" + Loc.T("BerryPinsCleaned", count) + "</color>");
                        }
                    }
                }
            }
            catch { }
            // Returns 0 when the map is missing or reflection fails.
            return count;
        }

        /// <summary>
        /// Removes pins whose lowercased names contain trader or witch terms in English or
        /// Bulgarian, with no notice, and returns the count. The English names Haldor and Hildir
        /// only match when followed by " (", so a pin named just "haldor" stays.
        /// </summary>
        public static int CleanTraderPins()
        {
            int count = 0;
            if (Minimap.instance == null) return count;

            try
            {
                var pins = Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
                if (pins != null)
                {
                    List<Minimap.PinData> toRemove = new List<Minimap.PinData>();
                    foreach (var p in pins)
                    {
                        if (p == null) continue;
                        string name = (p.m_name ?? "").ToLower();

                        bool isTrader = name.Contains("търговец") ||
                                        name.Contains("хилдир") ||
                                        name.Contains("вещица") ||
                                        name.Contains("bog witch") ||
                                        name.Contains("haldor (") ||
                                        name.Contains("hildir (");
                        bool isBogWitch = name.Contains("bog witch (");

                        if (isTrader || isBogWitch)
                        {
                            toRemove.Add(p);
                        }
                    }

                    foreach (var p in toRemove)
                    {
                        Minimap.instance.RemovePin(p);
                        count++;
                    }
                }
            }
            catch { }
            return count;
        }

        /// <summary>
        /// Creates or replaces the beacon with the given id and announces it. An empty name becomes
        /// the localized Waypoint text. Outside MultiBeaconMode every beacon is cleared first, so
        /// only this one remains and the replace branch below is not reached. Replacing keeps the
        /// same ActiveBeacon object but resets its time, so a BeaconDuration countdown starts over.
        /// </summary>
        public static void SetWaypoint(Vector3 pos, string name, string id = "local_waypoint", Color? customColor = null)
        {
            if (string.IsNullOrEmpty(id)) id = "local_waypoint";
            if (string.IsNullOrEmpty(name)) name = Loc.T("Waypoint");

            bool isMulti = (MultiBeaconMode != null && MultiBeaconMode.Value);
            if (!isMulti)
            {
                ClearAllWaypoints();
            }

            // Color order: the caller's color, then TeammateBeaconColor for ids starting with
            // "teammate", then BeaconColor, then a built-in fallback when the entries are not
            // bound.
            Color color = customColor ?? (id.StartsWith("teammate") && TeammateBeaconColor != null
                ? TeammateBeaconColor.Value
                : (BeaconColor != null ? BeaconColor.Value : new Color(0.1f, 0.9f, 1f, 0.85f)));

            if (ActiveBeacons.TryGetValue(id, out var existing))
            {
                // The old pillar is destroyed before the fields change. It is only rebuilt when
                // EnableLightBeacon is on, so with the option off, setting the same id again
                // leaves the beacon without one.
                if (existing != null && existing.GameObject != null)
                {
                    UnityEngine.Object.Destroy(existing.GameObject);
                    existing.GameObject = null;
                }
                existing.Position = pos;
                existing.Name = name;
                existing.Color = color;
                existing.CreatedTime = Time.time;

                if (EnableLightBeacon != null && EnableLightBeacon.Value)
                {
                    CreateBeaconGameObject(existing);
                }
            }
            else
            {
                var newBeacon = new ActiveBeacon
                {
                    Id = id,
                    Name = name,
                    Position = pos,
                    Color = color,
                    CreatedTime = Time.time
                };

                if (EnableLightBeacon != null && EnableLightBeacon.Value)
                {
                    CreateBeaconGameObject(newBeacon);
                }

                // The pillar is built before the beacon is stored. A failed build still stores the
                // beacon, just without a visible pillar.
                ActiveBeacons[id] = newBeacon;
            }

            if (MessageHud.instance != null)
            {
                // Distance is on X and Z from the local player. Without a player, the position is
                // measured against itself and the message shows 0m.
                float dist = Utils.DistanceXZ(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : pos, pos);
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    $"<color=#00FFFF>{Loc.T("NavigatingTo")}</color>\n" +
                    $"<b>{name}</b> <color=#FFE066>({Mathf.RoundToInt(dist)}m)</color>\n" +
                    $"<size=14><color=#AAAAAA>{Loc.T("StopHint")}</color></size>");
            }
        }

        /// <summary>
        /// Destroys each pillar, then empties the dictionary after the loop. Called by the cancel
        /// key, the map button, SetWaypoint outside MultiBeaconMode, ClearWaypoint and
        /// Game.OnDestroy.
        /// </summary>
        public static void ClearAllWaypoints()
        {
            foreach (var b in ActiveBeacons.Values)
            {
                if (b != null && b.GameObject != null)
                {
                    UnityEngine.Object.Destroy(b.GameObject);
                }
            }
            ActiveBeacons.Clear();
        }

        /// <summary>
        /// Does nothing for an id that is not present.
        /// </summary>
        public static void RemoveBeacon(string id)
        {
            if (ActiveBeacons.TryGetValue(id, out var b))
            {
                if (b != null && b.GameObject != null)
                {
                    UnityEngine.Object.Destroy(b.GameObject);
                }
                ActiveBeacons.Remove(id);
            }
        }

        /// <summary>
        /// Clears every beacon, the same as ClearAllWaypoints.
        /// </summary>
        public static void ClearWaypoint()
        {
            ClearAllWaypoints();
        }

        /// <summary>
        /// Builds a beacon's visible pillar: a camera-facing line at the beacon's X and Z from
        /// height -100 to 3000, so it shows whatever the terrain height, plus a point light at the
        /// beacon. Any pillar the beacon already has is destroyed first. Errors are logged, and
        /// whatever part was already built stays in place.
        /// </summary>
        private static void CreateBeaconGameObject(ActiveBeacon b)
        {
            if (b == null) return;
            if (b.GameObject != null)
            {
                UnityEngine.Object.Destroy(b.GameObject);
                b.GameObject = null;
            }

            try
            {
                b.GameObject = new GameObject($"Arcade_Beacon_{b.Id}");
                b.GameObject.transform.position = b.Position;

                b.Line = b.GameObject.AddComponent<LineRenderer>();
                
                // Find a usable shader, falling back to a copy of an existing material
                Shader safeShader = Shader.Find("UI/Default") ?? 
                                    Shader.Find("Particles/Standard Unlit") ?? 
                                    Shader.Find("Custom/LitParticles") ?? 
                                    Shader.Find("Sprites/Default") ??
                                    Shader.Find("Standard");

                // Shader.Find returns null for shaders missing from the build, so each name is
                // tried in turn. If all fail, a copy of the first scene Renderer's material is
                // used, and with none found the line keeps its default material.
                Material mat = null;
                if (safeShader != null)
                {
                    mat = new Material(safeShader);
                }
                else
                {
                    var rend = UnityEngine.Object.FindObjectOfType<Renderer>();
                    if (rend != null && rend.sharedMaterial != null)
                    {
                        mat = new Material(rend.sharedMaterial);
                    }
                }

                Color col = b.Color;
                if (mat != null)
                {
                    mat.color = col;
                    b.Line.material = mat;
                }

                b.Line.useWorldSpace = true;
                b.Line.alignment = LineAlignment.View; // Always faces the camera
                b.Line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                b.Line.receiveShadows = false;
                b.Line.generateLightingData = false;
                b.Line.startColor = col;
                // The top end fades to 0.15 alpha while the width grows from 2.4 to 14, so the
                // pillar is solid at the base and faint and wide high up.
                b.Line.endColor = new Color(col.r, col.g, col.b, 0.15f);
                b.Line.startWidth = 2.4f;
                b.Line.endWidth = 14f;
                b.Line.positionCount = 2;

                // World-space endpoints under useWorldSpace, so moving the GameObject does not
                // move the line.
                b.Line.SetPosition(0, new Vector3(b.Position.x, -100f, b.Position.z));
                b.Line.SetPosition(1, new Vector3(b.Position.x, 3000f, b.Position.z));

                b.Light = b.GameObject.AddComponent<Light>();
                b.Light.color = col;
                // A range of 35 with no shadows keeps the light confined to the area around the
                // beacon.
                b.Light.range = 35f;
                b.Light.intensity = 2.5f;
                b.Light.shadows = LightShadows.None;

                if (Instance != null)
                {
                    Instance.Logger.LogInfo($"[ArcadeHelper] Navigation beacon '{b.Id}' spawned at {b.Position} ('{b.Name}')");
                }
            }
            catch (Exception ex)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning($"[ArcadeHelper] Could not create beacon '{b.Id}': {ex}");
                }
            }
        }

        /// <summary>
        /// Restarts the welcome message. StopAllCoroutines stops every coroutine running on this
        /// plugin, so a spawn before the 3.5 s delay ends replaces the pending message instead of
        /// adding a second one.
        /// </summary>
        public void StartWelcomeSequence()
        {
            StopAllCoroutines();
            StartCoroutine(WelcomeCoroutine());
        }

        /// <summary>
        /// After 3.5 seconds, clears trader pins once. It then shows either the configured welcome
        /// text or, while that entry is empty or still at its default, the localized WelcomeMsg.
        /// </summary>
        private IEnumerator WelcomeCoroutine()
        {
            yield return new WaitForSeconds(3.5f);
            CleanTraderPins();

            if (ShowWelcomeMessage != null && ShowWelcomeMessage.Value && MessageHud.instance != null)
            {
                string msg = (WelcomeMessageText != null && !string.IsNullOrEmpty(WelcomeMessageText.Value) && WelcomeMessageText.Value != "★ Welcome to ValtaZo! ★")
                    ? WelcomeMessageText.Value 
                    : Loc.T("WelcomeMsg");
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "<color=#FFD700>" + msg + "</color>");
            }
        }

        /// <summary>
        /// Runs every frame. Beacon expiry and cancel input are handled whenever a beacon exists.
        /// Everything after the text-input check pauses while chat, console or a text box is open.
        /// Death pins are checked every 2 s, while berry and trader pins are cleaned every 4 s and
        /// 5 s, and only while the map is open.
        /// </summary>
        private void Update()
        {
            RelocateSystem.Update();

            // 1. Multi-Beacon expiry and navigation controls
            if (ActiveBeacons.Count > 0)
            {
                // Ids are collected first and removed after the loop. Example: with a 60 s
                // duration, a beacon set at 100 s is removed on the first frame after 160 s.
                if (BeaconDuration != null && BeaconDuration.Value > 0f)
                {
                    List<string> expired = null;
                    foreach (var kvp in ActiveBeacons)
                    {
                        if (Time.time - kvp.Value.CreatedTime > BeaconDuration.Value)
                        {
                            if (expired == null) expired = new List<string>();
                            expired.Add(kvp.Key);
                        }
                    }
                    if (expired != null)
                    {
                        foreach (var id in expired) RemoveBeacon(id);
                    }
                }

                // The cancel key works anywhere, while Delete and Backspace only count with the
                // map open. Either one clears every beacon.
                if ((StopNavigationKey != null && Input.GetKeyDown(StopNavigationKey.Value)) ||
                    (Minimap.IsOpen() && (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace))))
                {
                    ClearAllWaypoints();
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                            "<color=#FFA500>" + Loc.T("NavStopped") + "</color>");
                    }
                }
                else if (Minimap.IsOpen() && Input.GetMouseButtonDown(1))
                {
                    // Right-click with the map open removes the single beacon nearest the clicked
                    // map point, within 250 m on X and Z. The point comes from Minimap's
                    // ScreenToWorldPoint through Traverse, and failures are swallowed.
                    if (Minimap.instance != null)
                    {
                        try
                        {
                            Vector3 mouseWorld = Traverse.Create(Minimap.instance).Method("ScreenToWorldPoint", new object[] { Input.mousePosition }).GetValue<Vector3>();
                            string closestId = null;
                            float minDist = 250f;
                            foreach (var kvp in ActiveBeacons)
                            {
                                float d = Utils.DistanceXZ(kvp.Value.Position, mouseWorld);
                                if (d < minDist)
                                {
                                    minDist = d;
                                    closestId = kvp.Key;
                                }
                            }
                            if (closestId != null)
                            {
                                RemoveBeacon(closestId);
                                if (MessageHud.instance != null)
                                {
                                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                                        "<color=#FFA500>" + Loc.T("NavStopped") + "</color>");
                                }
                            }
                        }
                        catch { }
                    }
                }
            }

            // Skip background map-cleaning and auto-pin logic if chat is open
            if ((Chat.instance != null && Chat.instance.IsChatDialogWindowVisible()) ||
                Console.IsVisible() ||
                TextInput.IsVisible())
            {
                // Returning here also skips the death pin check, so no pins are cleaned while
                // typing.
                return;
            }

            // 2. Proximity Death Pin Cleanup
            if (AutoCleanDeathPin != null && AutoCleanDeathPin.Value)
            {
                if (Time.time - lastDeathPinCheckTime > 2f)
                {
                    lastDeathPinCheckTime = Time.time;
                    CheckProximityDeathPins();
                }
            }

            // 3. Berry Pin cleaning
            if (IsMapOpen())
            {
                if (AutoCleanBerryPins != null && AutoCleanBerryPins.Value)
                {
                    // The berry notice is requested here, so it can reappear every 4 s while the
                    // map stays open and new berry pins keep showing up.
                    if (Time.time - lastBerryCleanTime > 4f)
                    {
                        lastBerryCleanTime = Time.time;
                        CleanAllBerryPins(showNotice: true);
                    }
                }

                // 4. Trader / Witch pin cleaning
                if (Time.time - lastTraderCleanTime > 5f)
                {
                    // Trader cleanup shows no notice and, unlike berry cleanup, has no config
                    // switch.
                    lastTraderCleanTime = Time.time;
                    CleanTraderPins();
                }
            }
        }


        /// <summary>
        /// Any one of three signals counts as the large map being open: IsOpen, the Large map mode,
        /// or the large root being active in the hierarchy.
        /// </summary>
        private static bool IsMapOpen()
        {
            // Large map hides small map, so we check the map mode and the parent root's activeInHierarchy.
            if (Minimap.IsOpen()) return true;
            if (Minimap.instance != null)
            {
                if (Minimap.instance.m_mode == Minimap.MapMode.Large) return true;
                if (Minimap.instance.m_largeRoot != null && Minimap.instance.m_largeRoot.activeInHierarchy) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever the portal tags and navigation HUD should not be drawn: no player
        /// or camera, teleporting or dead, HUD hidden, a free cursor, inventory or achievements
        /// panel, the map, menus, store, text input, console, focused chat or a text viewer.
        /// Because an open map also returns true, any unlocked cursor hides them.
        /// </summary>
        private static bool ShouldHideWorldGUI()
        {
            if (Player.m_localPlayer == null || Camera.main == null) return true;
            if (Player.m_localPlayer.IsTeleporting() || Player.m_localPlayer.IsDead()) return true;
            if (Hud.IsUserHidden()) return true;
            if (Cursor.lockState != CursorLockMode.Locked && !IsMapOpen()) return true;
            if (InventoryGui.IsVisible()) return true;
            if (InventoryGui.instance != null && InventoryGui.instance.m_achievementsPanel != null && InventoryGui.instance.m_achievementsPanel.gameObject.activeInHierarchy) return true;
            if (IsMapOpen()) return true;

            // Block ALL 3D overlays behind any menu/textbox/chat!
            if (Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return true;

            return false;
        }

        // ==============================================================
        // Portal Icon Registry
        // ==============================================================
        public class PortalIconEntry
        {
            /// <summary>
            /// Used as the config key under "1.1. Portal Icons - Keywords".
            /// </summary>
            public string Id;
            public string ResourceName;
            /// <summary>
            /// Used only when Config is null; once bound, the config value is read instead.
            /// </summary>
            public string DefaultKeywords;
            public ConfigEntry<string> Config;
            /// <summary>
            /// Null when the embedded image is missing or fails to load, which turns off this
            /// entry's matching entirely.
            /// </summary>
            public Texture2D Texture;

            public PortalIconEntry(string id, string resourceName, string defaultKeywords)
            {
                Id = id;
                ResourceName = resourceName;
                DefaultKeywords = defaultKeywords;
            }

            /// <summary>
            /// Expects a tag already lowercased by the caller. The keyword list is split on commas,
            /// and each word is trimmed and lowercased before a substring test, so empty words are
            /// skipped. Example: keywords "bog, witch" match the tag "swamp witch hut" on "witch".
            /// Short words such as "king" match any tag containing them.
            /// </summary>
            public bool Matches(string lowerTag)
            {
                if (Texture == null) return false;
                string kw = Config != null ? Config.Value : DefaultKeywords;
                if (string.IsNullOrEmpty(kw)) return false;
                string[] words = kw.Split(',');
                for (int i = 0; i < words.Length; i++)
                {
                    string w = words[i].Trim().ToLowerInvariant();
                    if (w.Length > 0 && lowerTag.Contains(w))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Order matters: GetTraderIcon returns the first match, so an earlier entry wins when a
        /// tag matches several. Example: the tag "trader bonemass" gets the Haldor icon.
        /// </summary>
        private static readonly List<PortalIconEntry> s_portalIcons = new List<PortalIconEntry>();

        public static void InitPortalIcons(ConfigFile config)
        {
            // Clearing first lets a repeated call rebuild the list instead of duplicating it.
            s_portalIcons.Clear();
            AddPortalIcon(config, "Haldor", "ArcadeHelper.Icons.haldor.png", "haldor, халдор, trader, търговец, merchant", "Keywords for Haldor merchant icon");
            AddPortalIcon(config, "Hildir", "ArcadeHelper.Icons.hildir.png", "hildir, хилдир", "Keywords for Hildir merchant icon");
            AddPortalIcon(config, "BogWitch", "ArcadeHelper.Icons.bog_witch.png", "bog, witch, вещиц", "Keywords for Bog Witch merchant icon");
            AddPortalIcon(config, "Boss_Eikthyr", "ArcadeHelper.Icons.boss_eikthyr.png", "eikthyr, ейктир, елен", "Keywords for Eikthyr boss icon");
            AddPortalIcon(config, "Boss_Elder", "ArcadeHelper.Icons.boss_elder.png", "elder, древен, древния", "Keywords for The Elder boss icon");
            AddPortalIcon(config, "Boss_Bonemass", "ArcadeHelper.Icons.boss_bonemass.png", "bonemass, боунмас, костелив, кокали", "Keywords for Bonemass boss icon");
            AddPortalIcon(config, "Boss_Moder", "ArcadeHelper.Icons.boss_moder.png", "moder, модер, дракон", "Keywords for Moder boss icon");
            AddPortalIcon(config, "Boss_Yagluth", "ArcadeHelper.Icons.boss_yagluth.png", "yagluth, яглут", "Keywords for Yagluth boss icon");
            AddPortalIcon(config, "Boss_Queen", "ArcadeHelper.Icons.boss_queen.png", "queen, кралица, кралицата", "Keywords for The Queen boss icon");
            AddPortalIcon(config, "Boss_Fader", "ArcadeHelper.Icons.boss_fader.png", "fader, фейдър", "Keywords for Fader boss icon");
            AddPortalIcon(config, "Boss_FrozenKing", "ArcadeHelper.Icons.boss_frozen_king.png", "frozen, king, леден, северен", "Keywords for Frozen King boss icon");
        }

        /// <summary>
        /// Binds the keyword entry, loads the texture and appends the entry. The resource name must
        /// equal the embedded manifest resource name, or Texture stays null.
        /// </summary>
        private static void AddPortalIcon(ConfigFile config, string name, string resourceName, string defaultKeywords, string desc)
        {
            var entry = new PortalIconEntry(name, resourceName, defaultKeywords);
            entry.Config = config.Bind("1.1. Portal Icons - Keywords", name, defaultKeywords, desc);
            entry.Texture = LoadEmbeddedTexture(resourceName);
            s_portalIcons.Add(entry);
        }

        /// <summary>
        /// Reads an embedded image from this assembly into a new texture. Returns null when the
        /// resource is absent or LoadImage rejects the data. Exceptions are logged through Instance
        /// and also give null.
        /// </summary>
        private static Texture2D LoadEmbeddedTexture(string resourceName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (tex.LoadImage(data))
                    {
                        return tex;
                    }
                }
            }
            catch (Exception e)
            {
                if (Instance != null) Instance.Logger.LogWarning($"[ArcadeHelper] Could not load embedded icon '{resourceName}': {e.Message}");
            }
            return null;
        }

        /// <summary>
        /// Returns the texture of the first registry entry whose keywords occur in the tag, boss
        /// entries included. Returns null for an empty tag or no match.
        /// </summary>
        public static Texture2D GetTraderIcon(string rawTag)
        {
            if (string.IsNullOrEmpty(rawTag)) return null;
            string lower = rawTag.ToLowerInvariant().Trim();

            for (int i = 0; i < s_portalIcons.Count; i++)
            {
                if (s_portalIcons[i].Matches(lower))
                {
                    return s_portalIcons[i].Texture;
                }
            }
            return null;
        }

        // ==============================================================
        // Portal Cache & Rendering
        // ==============================================================
        private static TeleportWorld[] s_cachedPortals = null;
        /// <summary>
        /// DrawNearbyPortalNames rescans the scene for portals once more than 1.5 s have passed
        /// since this time.
        /// </summary>
        private static float s_lastPortalScanTime = 0f;
        /// <summary>
        /// Shared label styles, built inside OnGUI where GUI.skin is available. Their text colors
        /// are set again before each draw.
        /// </summary>
        private static GUIStyle s_portalStyle = null;
        private static GUIStyle s_portalShadowStyle = null;
        /// <summary>
        /// Font size the styles were built with. A different PortalFontSize value triggers a
        /// rebuild.
        /// </summary>
        private static int s_cachedFontSize = 0;

        /// <summary>
        /// Cleared on each draw, so a second portal with the same network ID is skipped within that
        /// frame.
        /// </summary>
        private static readonly HashSet<ZDOID> s_seenPortals = new HashSet<ZDOID>();

        /// <summary>
        /// One tag to draw this frame. distSq is measured from the player and drives the fade.
        /// </summary>
        private struct PortalRenderItem
        {
            public Vector3 center;
            public string tag;
            public Texture2D icon;
            public string status;
            public float distSq;
        }
        /// <summary>
        /// Reused across frames and cleared at the start of each draw, so no new list is allocated
        /// per frame.
        /// </summary>
        private static readonly List<PortalRenderItem> s_portalRenderItems = new List<PortalRenderItem>();

        /// <summary>
        /// Picks the point the tag floats at. A candidate counts only if its height differs from
        /// the portal root by more than 0.8 m: first the m_target_found transform, then the model
        /// bounds center. Otherwise the root is raised along its up axis by 2.45 m for portals that
        /// allow all items or whose object name contains "stone", and by 1.55 m for the rest.
        /// Example: with the root at y 30, a target at 30.3 is rejected and a model center at 31.6
        /// is used.
        /// </summary>
        private static Vector3 GetPortalCenter(TeleportWorld portal)
        {
            if (portal == null) return Vector3.zero;
            float heightOffset = portal.m_allowAllItems ? 2.45f : 1.55f;
            if (portal.gameObject.name.ToLower().Contains("stone")) heightOffset = 2.45f;

            // Prefer paired target destination (where the active loop plane floats!)
            if (portal.m_target_found != null && portal.m_target_found.transform != null)
            {
                Vector3 targetCenter = portal.m_target_found.transform.position;
                if (Mathf.Abs(targetCenter.y - portal.transform.position.y) > 0.8f)
                {
                    return targetCenter;
                }
            }

            // Check renderer model center and ensure it is NOT on the floor
            if (portal.m_model != null)
            {
                Vector3 modelCenter = portal.m_model.bounds.center;
                if (Mathf.Abs(modelCenter.y - portal.transform.position.y) > 0.8f)
                {
                    return modelCenter;
                }
            }

            // Safe fallback to elevated default offset
            return portal.transform.position + portal.transform.up * heightOffset;
        }

        /// <summary>
        /// Draws floating tags and icons above portals near the player in three passes: gather and
        /// cull, merge items at the same spot, then draw. Distance is measured from the player, but
        /// facing, occlusion and screen position are taken from the camera.
        /// </summary>
        private void DrawNearbyPortalNames(Vector3 playerPos)
        {
            float radius = PortalNameDistance != null ? PortalNameDistance.Value : 25f;
            Color col = PortalNameColor != null ? PortalNameColor.Value : new Color(1f, 0.8f, 0.2f, 1f);
            int fontSize = PortalFontSize != null ? PortalFontSize.Value : 18;
            bool showIcons = ShowTraderPortalIcons != null ? ShowTraderPortalIcons.Value : true;
            float iconPx = PortalIconSize != null ? PortalIconSize.Value : 40f;

            Camera cam = Camera.main;
            if (cam == null) return;

            // Rescan portals (1.5-second cache interval)
            if (s_cachedPortals == null || Time.time - s_lastPortalScanTime > 1.5f)
            {
                // FindObjectsOfType is costly, so the array is kept between scans. Portals
                // destroyed in between compare equal to null and fail the check below.
                s_lastPortalScanTime = Time.time;
                s_cachedPortals = UnityEngine.Object.FindObjectsOfType<TeleportWorld>();
            }

            if (s_cachedPortals == null || s_cachedPortals.Length == 0) return;

            // Initialize GUIStyles if needed
            if (s_portalStyle == null || s_cachedFontSize != fontSize)
            {
                // Rebuilt when the configured font size changes. The shadow style copies the main
                // style, so both measure text the same way.
                s_cachedFontSize = fontSize;
                s_portalStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = fontSize,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    richText = true,
                    clipping = TextClipping.Overflow,
                    wordWrap = false
                };
                s_portalShadowStyle = new GUIStyle(s_portalStyle);
            }

            // Compared against squared distances, which avoids a square root per portal.
            float maxDistSq = radius * radius;
            Vector3 cameraPos = cam.transform.position;

            s_seenPortals.Clear();
            s_portalRenderItems.Clear();

            // STAGE 1: Spatial Culling & Deduplication + layers bit-mask
            int geoMask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");

            for (int i = 0; i < s_cachedPortals.Length; i++)
            {
                var portal = s_cachedPortals[i];
                if (portal == null || !portal.gameObject.activeInHierarchy) continue;

                var zView = portal.GetComponent<ZNetView>();
                // Portals without a valid network object are skipped, because their ZDO ID is
                // needed for deduplication.
                if (zView == null || !zView.IsValid() || zView.GetZDO() == null) continue;

                ZDOID zid = zView.GetZDO().m_uid;
                if (!s_seenPortals.Add(zid)) continue;

                string rawTag = portal.GetText();
                // A portal without a tag gets no label.
                if (string.IsNullOrEmpty(rawTag)) continue;



                Vector3 portalCenter = GetPortalCenter(portal);

                // Distance culling
                float distSq = (playerPos - portalCenter).sqrMagnitude;
                // Example: with the default 25 m radius, a portal 26 m away is culled.
                if (distSq > maxDistSq) continue;

                // Directional culling (skip portals facing away from the camera)
                Vector3 toCam = cameraPos - portalCenter;
                float toCamMag = toCam.magnitude;
                // Skips a portal whose front faces away from the camera by more than a right
                // angle, meaning a dot product below -0.1. Within 1 m of the camera the facing
                // test is skipped.
                if (toCamMag > 1f && Vector3.Dot(portal.transform.forward, toCam.normalized) < -0.1f)
                    continue;

                // Wall collision raycast against geometry layers
                if (toCamMag > 1.2f && Physics.Raycast(cameraPos, (portalCenter - cameraPos).normalized, out RaycastHit hit, toCamMag - 0.5f, geoMask))
                {
                    // The ray runs from the camera toward the center but stops 0.5 m short, and it
                    // is skipped within 1.2 m. Any geometry hit on the way hides the tag.
                    continue;
                }

                // Icon lookup is skipped entirely when icons are turned off.
                Texture2D icon = showIcons ? GetTraderIcon(rawTag) : null;

                // A tagged portal with no pair, or whose pair is not loaded yet, says so under its tag.
                string status = null;
                if (ShowPortalStatus != null && ShowPortalStatus.Value)
                {
                    // A portal with no target at all reads as unconnected. One whose target exists
                    // but whose TargetFound, called by name through Traverse, reports false reads
                    // as searching.
                    if (!portal.HaveTarget()) status = Loc.T("PortalUnconnected");
                    else if (!Traverse.Create(portal).Method("TargetFound").GetValue<bool>()) status = Loc.T("PortalSearching");
                }

                s_portalRenderItems.Add(new PortalRenderItem
                {
                    center = portalCenter,
                    tag = rawTag,
                    icon = icon,
                    status = status,
                    distSq = distSq
                });
            }

            // Nothing passed culling.
            if (s_portalRenderItems.Count == 0) return;

            // STAGE 2: Merge Coinciding Visual Items (Same location, e.g. Stone & Stick)
            for (int i = 0; i < s_portalRenderItems.Count; i++)
            {
                // j runs downward, so RemoveAt(j) never shifts an item not yet compared with i.
                // When j replaces i, the new item at i is then compared with the remaining lower j
                // values.
                for (int j = s_portalRenderItems.Count - 1; j > i; j--)
                {
                    // Items within 0.35 m collapse into one. An item with an icon beats one
                    // without; otherwise the longer tag wins, and on equal length the earlier item
                    // stays.
                    if (Vector3.Distance(s_portalRenderItems[i].center, s_portalRenderItems[j].center) < 0.35f)
                    {
                        bool iHasIcon = s_portalRenderItems[i].icon != null;
                        bool jHasIcon = s_portalRenderItems[j].icon != null;

                        if (jHasIcon && !iHasIcon)
                        {
                            s_portalRenderItems[i] = s_portalRenderItems[j];
                            s_portalRenderItems.RemoveAt(j);
                        }
                        else if (iHasIcon && !jHasIcon)
                        {
                            s_portalRenderItems.RemoveAt(j);
                        }
                        else
                        {
                            if (s_portalRenderItems[j].tag.Length > s_portalRenderItems[i].tag.Length)
                            {
                                s_portalRenderItems[i] = s_portalRenderItems[j];
                                s_portalRenderItems.RemoveAt(j);
                            }
                            else
                            {
                                s_portalRenderItems.RemoveAt(j);
                            }
                        }
                    }
                }
            }

            // STAGE 3: Screen Rendering Pass
            for (int i = 0; i < s_portalRenderItems.Count; i++)
            {
                var item = s_portalRenderItems[i];
                Vector3 screenPos = cam.WorldToScreenPoint(item.center);
                // Points behind the camera, or closer than 0.2 in front of it, are skipped.
                if (screenPos.z <= 0.2f) continue;

                float dist = Mathf.Sqrt(item.distSq);
                float alpha = 1f;
                // Fades over the last quarter of the radius. Example: a radius of 25 keeps full
                // alpha up to 18.75 m, gives 0.5 at 21.875 m, and drops below the 0.05 cutoff just
                // short of 24.7 m.
                if (dist > radius * 0.75f)
                {
                    alpha = 1f - ((dist - radius * 0.75f) / (radius * 0.25f));
                }
                if (alpha <= 0.05f) continue;

                bool hasIconTex = (item.icon != null);
                // When set, the status goes on a second line under the tag.
                string label = item.status != null ? item.tag + "\n" + item.status : item.tag;

                // Calculate text size
                Vector2 textSize = s_portalStyle.CalcSize(new GUIContent(label));
                
                // Height of the icon, a 4 px gap and the text together, used to center the whole
                // stack on the projected point.
                float stackHeight = hasIconTex ? (iconPx + 4 + textSize.y) : textSize.y;

                float sx = screenPos.x;
                // WorldToScreenPoint counts y from the bottom while GUI counts from the top, so
                // the value is flipped.
                float sy_bottom = Screen.height - screenPos.y;
                float sy_center = sy_bottom - stackHeight / 2;

                // 1. Draw Icon (if applicable)
                if (hasIconTex)
                {
                    float iconX = sx - iconPx / 2;
                    float iconY = sy_center;
                    
                    // Draw drop shadow using the icon texture
                    Color prevColor = GUI.color;
                    // The shadow is the icon itself tinted black and offset by 1.5 px. GUI.color
                    // is restored after both draws.
                    GUI.color = new Color(0f, 0f, 0f, alpha * 0.85f);
                    GUI.DrawTexture(new Rect(iconX + 1.5f, iconY + 1.5f, iconPx, iconPx), item.icon, ScaleMode.ScaleToFit, true);
                    
                    GUI.color = new Color(1f, 1f, 1f, alpha);
                    GUI.DrawTexture(new Rect(iconX, iconY, iconPx, iconPx), item.icon, ScaleMode.ScaleToFit, true);
                    GUI.color = prevColor;

                    // Moves the text start below the icon and its 4 px gap.
                    sy_center += iconPx + 4;
                }

                // With ShowPortalTagWithIcon off, a label with an icon draws the icon alone.
                if (hasIconTex && ShowPortalTagWithIcon != null && !ShowPortalTagWithIcon.Value) continue;

                // 2. Draw Text Tag
                float boxW = Mathf.Max(textSize.x + 40, 80f);
                // The box is at least 80 px wide, padded 40 px wider and 14 px taller than the
                // text. MiddleCenter alignment centers the label inside it.
                float boxH = textSize.y + 14f;
                
                float x = sx - boxW / 2;
                float y = sy_center;

                // The configured alpha is multiplied by the fade, so a translucent color fades
                // further.
                Color textCol = new Color(col.r, col.g, col.b, col.a * alpha);
                // Both styles are static and shared, so their text colors are set again for every
                // item.
                s_portalShadowStyle.normal.textColor = new Color(0f, 0f, 0f, alpha * 0.95f);

                // Draw black drop shadow
                GUI.Label(new Rect(x + 1.5f, y + 1.5f, boxW, boxH), label, s_portalShadowStyle);

                // Draw main tag text
                s_portalStyle.normal.textColor = textCol;
                GUI.Label(new Rect(x, y, boxW, boxH), label, s_portalStyle);
            }
        }

        /// <summary>
        /// Removes every beacon within ArrivalDistance (on XZ, as map points have no height) and
        /// shows a message for each. It then draws one line for a single focus beacon. Because this
        /// runs from OnGUI after ShouldHideWorldGUI, arrival is not checked while the map or any
        /// menu is open.
        /// </summary>
        private void DrawNavigationHUD(Vector3 playerPos)
        {
            if (ActiveBeacons.Count == 0) return;

            // Clean up arrived waypoints that are within ArrivalDistance
            float arrivalDist = ArrivalDistance != null ? ArrivalDistance.Value : 12f;
            // Ids are gathered first and removed afterwards, so the dictionary is not changed
            // during its foreach.
            List<string> arrivedIds = null;
            foreach (var kvp in ActiveBeacons)
            {
                float d = Utils.DistanceXZ(playerPos, kvp.Value.Position);
                if (d <= arrivalDist)
                {
                    if (arrivedIds == null) arrivedIds = new List<string>();
                    arrivedIds.Add(kvp.Key);
                }
            }

            if (arrivedIds != null)
            {
                foreach (var id in arrivedIds)
                {
                    if (ActiveBeacons.TryGetValue(id, out var b))
                    {
                        if (MessageHud.instance != null)
                        {
                            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                                "<color=#00FF99>" + Loc.T("NavArrived") + "</color>\n<b>" + b.Name + "</b>");
                        }
                        RemoveBeacon(id);
                    }
                }
            }

            // Arrivals may have emptied the dictionary.
            if (ActiveBeacons.Count == 0) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            // Focus follows the same priority as ActiveWaypoint, except that without the map
            // waypoint or own ping it picks the nearest beacon on X and Z instead of the first one
            // enumerated.
            ActiveBeacon focus = null;
            if (ActiveBeacons.TryGetValue("local_waypoint", out var own))
            {
                focus = own;
            }
            else if (ActiveBeacons.TryGetValue("local_ping", out var ping))
            {
                focus = ping;
            }
            else
            {
                float nearest = float.MaxValue;
                foreach (var b in ActiveBeacons.Values)
                {
                    float d = Utils.DistanceXZ(playerPos, b.Position);
                    if (d < nearest)
                    {
                        nearest = d;
                        focus = b;
                    }
                }
            }

            if (focus == null) return;

            Vector3 wpPos = focus.Position;
            // Distance is taken from the player on X and Z, while the direction below is taken
            // from the camera.
            float dist = Utils.DistanceXZ(playerPos, wpPos);

            Vector3 dirToWaypoint = (wpPos - cam.transform.position).normalized;
            Vector3 camForward = cam.transform.forward;
            // Flattening both vectors onto the ground plane makes the angle depend on heading
            // only, not on camera pitch or the target's height.
            camForward.y = 0f;
            camForward.Normalize();

            Vector3 dirFlat = dirToWaypoint;
            dirFlat.y = 0f;
            dirFlat.Normalize();

            // SignedAngle around the up axis is positive to the right of the camera heading. It is
            // sorted into eight 45° sectors centered on front, the diagonals, the sides and back.
            // Examples: 80° gives the right arrow and -130° back-left. Exactly 22.5° still counts
            // as in front, and anything beyond ±157.5° counts as behind.
            float angle = Vector3.SignedAngle(camForward, dirFlat, Vector3.up);
            string arrow;
            string relDirText;

            if (Mathf.Abs(angle) <= 22.5f)
            {
                arrow = "▲";
                relDirText = Loc.T("DirInFront");
            }
            else if (angle > 22.5f && angle <= 67.5f)
            {
                arrow = "↗";
                relDirText = Loc.T("DirFrontRight");
            }
            else if (angle > 67.5f && angle <= 112.5f)
            {
                arrow = "▶";
                relDirText = Loc.T("DirRight");
            }
            else if (angle > 112.5f && angle <= 157.5f)
            {
                arrow = "↘";
                relDirText = Loc.T("DirBackRight");
            }
            else if (angle < -22.5f && angle >= -67.5f)
            {
                arrow = "↖";
                relDirText = Loc.T("DirFrontLeft");
            }
            else if (angle < -67.5f && angle >= -112.5f)
            {
                arrow = "◀";
                relDirText = Loc.T("DirLeft");
            }
            else if (angle < -112.5f && angle >= -157.5f)
            {
                arrow = "↙";
                relDirText = Loc.T("DirBackLeft");
            }
            else
            {
                arrow = "▼";
                relDirText = Loc.T("DirBehind");
            }

            string multiText = "";
            // Counts the other beacons: with three beacons, the suffix reports 2.
            if (ActiveBeacons.Count > 1)
            {
                multiText = "  <color=#FFD700><size=13>(" + Loc.T("OtherBeaconsCount", ActiveBeacons.Count - 1) + ")</size></color>";
            }

            Color c = focus.Color;
            // ToHtmlStringRGB drops alpha, so the arrow uses the beacon's color at full opacity.
            string colorHex = ColorUtility.ToHtmlStringRGB(c);

            string hudText = $"<color=#{colorHex}><size=26><b>{arrow}</b></size></color>  " +
                             $"<color=#FFFFFF><b>{focus.Name}</b></color>  " +
                             $"<color=#FFE066>[{Mathf.RoundToInt(dist)}m]</color>  " +
                             $"<color=#AAAAAA><size=13>({relDirText})</size></color>" + multiText;

            // Built on first use inside OnGUI, where GUI.skin is available, and kept afterwards.
            if (s_hudStyle == null)
            {
                s_hudStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 16,
                    alignment = TextAnchor.MiddleCenter,
                    richText = true
                };
                s_hudShadow = new GUIStyle(s_hudStyle);
                s_hudShadow.normal.textColor = Color.black;
            }

            Vector2 size = s_hudStyle.CalcSize(new GUIContent(hudText));
            size.x += 30f;
            size.y += 10f;

            // Centered horizontally, 55 px from the top. The map button sits at 40 px, but the two
            // never show together because this HUD is hidden while the map is open.
            float x = Screen.width / 2f - size.x / 2f;
            float y = 55f;

            Color prevCol = GUI.color;
            // A dark box, then a slightly larger box tinted in the beacon color at half alpha
            // drawn over it as a border.
            GUI.color = new Color(0.05f, 0.08f, 0.12f, 0.88f);
            GUI.Box(new Rect(x, y, size.x, size.y), GUIContent.none);
            GUI.color = new Color(c.r, c.g, c.b, 0.5f);
            GUI.Box(new Rect(x - 1f, y - 1f, size.x + 2f, size.y + 2f), GUIContent.none);
            GUI.color = prevCol;

            // A shadow label offset by 1 px, then the main label.
            GUI.Label(new Rect(x + 1, y + 1, size.x, size.y), hudText, s_hudShadow);
            GUI.Label(new Rect(x, y, size.x, size.y), hudText, s_hudStyle);
        }

        /// <summary>
        /// Created lazily by DrawNavigationHUD.
        /// </summary>
        private static GUIStyle s_hudStyle = null;
        private static GUIStyle s_hudShadow = null;


        /// <summary>
        /// Unity may call this several times per frame, once per GUI event. The map button is drawn
        /// before the hide check because ShouldHideWorldGUI returns true while the map is open. The
        /// portal tags and HUD only draw with the map closed and no menu or text box active.
        /// </summary>
        private void OnGUI()
        {
            if (Player.m_localPlayer == null || Camera.main == null) return;

            bool isMapOpen = IsMapOpen();
            if (ActiveBeacons.Count > 0 && isMapOpen)
            {
                DrawMapNavigationControls();
            }

            if (ShouldHideWorldGUI()) return;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            if (ShowPortalNames != null && ShowPortalNames.Value)
            {
                DrawNearbyPortalNames(playerPos);
            }

            if (EnableHUDNavigation != null && EnableHUDNavigation.Value)
            {
                DrawNavigationHUD(playerPos);
            }
        }

        /// <summary>
        /// Draws one button near the top center while the map is open; clicking it clears every
        /// beacon. The label names the count when more than one beacon exists. A new GUIStyle is
        /// made on every call.
        /// </summary>
        private void DrawMapNavigationControls()
        {
            int count = ActiveBeacons.Count;
            if (count == 0) return;

            float btnWidth = 260f;
            float btnHeight = 34f;
            float x = Screen.width / 2f - btnWidth / 2f;
            float y = 40f;
            
            Rect btnRect = new Rect(x, y, btnWidth, btnHeight);

            // Box backing
            Color prevCol = GUI.color;
            GUI.color = new Color(0.06f, 0.08f, 0.12f, 0.9f);
            GUI.Box(btnRect, GUIContent.none);
            GUI.color = new Color(1f, 0.55f, 0.15f, 0.65f);
            GUI.Box(new Rect(btnRect.x - 1, btnRect.y - 1, btnRect.width + 2, btnRect.height + 2), GUIContent.none);
            GUI.color = prevCol;

            var btnStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                richText = true
            };
            btnStyle.normal.textColor = new Color(1f, 0.92f, 0.5f, 1f);
            btnStyle.hover.textColor = new Color(1f, 0.35f, 0.35f, 1f);

            string btnText = count > 1 
                ? Loc.T("ClearAllNavBtn", count) 
                : Loc.T("CancelNavBtn");

            if (GUI.Button(btnRect, btnText, btnStyle))
            {
                ClearAllWaypoints();
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                        $"<color=#FFA500>{Loc.T("NavStopped")}</color>");
                }
            }
        }

        // ==============================================================
        // Harmony Patches
        // ==============================================================

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        public static class Humanoid_EquipItem_Patch
        {
            /// <summary>
            /// Runs before the original EquipItem, so the belt's stored implicit data is already
            /// updated when equipping proceeds.
            /// </summary>
            public static void Prefix(ItemDrop.ItemData item)
            {
                EnsureMegingjordItemData(item);
            }
        }

        /// <summary>
        /// Once a second, applies EnsureMegingjordItemData to every item in the local player's
        /// inventory, so a belt that is only carried is updated as well.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        public static class Player_MegingjordInventory_Patch
        {
            /// <summary>
            /// Shared by all Player instances, but only the local player gets past the check that
            /// updates it.
            /// </summary>
            private static float s_lastMegingjordScan = 0f;
            public static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (Time.time - s_lastMegingjordScan < 1.0f) return;
                s_lastMegingjordScan = Time.time;

                Inventory inv = __instance.GetInventory();
                if (inv == null) return;

                var items = inv.GetAllItems();
                if (items == null) return;

                for (int i = 0; i < items.Count; i++)
                {
                    EnsureMegingjordItemData(items[i]);
                }
            }
        }

        /// <summary>
        /// Calls InitBeltFoodSlotFix after each ObjectDB.Awake. The null-conditional skips the call
        /// if the plugin has not run Awake yet.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        public static class ObjectDB_Awake_BeltPatch
        {
            public static void Postfix()
            {
                Instance?.InitBeltFoodSlotFix();
            }
        }

        /// <summary>
        /// Prefix on building damage; returning false skips the game's Damage. With protection on,
        /// a piece that is not itself a ward and stands in an active ward takes no damage from
        /// non-players while ProtectStructures is on. Nor does it take damage from players with
        /// access while ProtectStructuresFromPlayers is on. Players without access damage it
        /// normally.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        public static class WearNTear_Damage_Patch
        {
            public static bool Prefix(WearNTear __instance, HitData hit)
            {
                if (__instance == null || hit == null) return true;
                if (EnableWardProtection == null || !EnableWardProtection.Value) return true;

                // Allow Ward (PrivateArea) to take damage normally so it can get hurt and burned!
                if (__instance.GetComponent<PrivateArea>() != null) return true;

                if (IsInsideActiveWard(__instance.transform.position, out PrivateArea activeWard))
                {
                    if (activeWard.m_ownerFaction != Character.Faction.Players) return true; // Don't protect enemy structures

                    // A null attacker counts as a non-player, so hits with no attacker fall under
                    // ProtectStructures.
                    Character attacker = hit.GetAttacker();
                    bool isPlayer = (attacker != null && attacker.IsPlayer());

                    if (isPlayer && !HasPlayerAccess(activeWard, attacker))
                    {
                        return true; // Enemy player raid: allow normal damage!
                    }

                    if (!isPlayer && ProtectStructures != null && ProtectStructures.Value)
                    {
                        // Natural lightning does not flash the ward shield.
                        bool isLightning = (attacker == null && hit.m_damage.m_lightning > 0f);
                        // Lightning with no attacker is blocked silently, without a shield flash.
                        if (!isLightning)
                        {
                            FlashWard(activeWard);
                        }
                        // The hit data is zeroed as well as the original call being skipped.
                        hit.ApplyModifier(0f); // Negate any structural damage from monsters
                        // Tamed attackers are not rallied against; AlertNearbyTamedGuardians would
                        // ignore them anyway.
                        if (attacker != null && !attacker.IsTamed())
                        {
                            AlertNearbyTamedGuardians(attacker, __instance.transform.position, 50f);
                        }
                        return false; // Skip original Damage call entirely
                    }
                    else if (isPlayer && ProtectStructuresFromPlayers != null && ProtectStructuresFromPlayers.Value)
                    {
                        if (HasPlayerAccess(activeWard, attacker))
                        {
                            FlashWard(activeWard);
                            hit.ApplyModifier(0f);
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Prefix on creature damage; returning false cancels the hit. Only targets in an active
        /// ward are affected, and of those only tamed creatures and players. Other creatures take
        /// damage as usual.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Character_Damage_Patch
        {
            public static bool Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null) return true;
                // Unlike the structure patch, a null master entry lets the checks go on here;
                // IsInsideActiveWard applies the same rule.
                if (EnableWardProtection != null && !EnableWardProtection.Value) return true;

                if (IsInsideActiveWard(__instance.transform.position, out PrivateArea activeWard))
                {
                    Character attacker = hit.GetAttacker();
                    // A missing attacker counts as monster or wildlife, so damage with no attacker
                    // is blocked by ProtectTamedAnimals and by ProtectPlayers.
                    bool isMonsterOrWildlife = (attacker == null || !attacker.IsPlayer());

                    // 1. Tamed Animals
                    if (__instance.IsTamed())
                    {
                        // Checks for tamed creatures run in order: hostile hits, then fire, poison
                        // and spirit, then player weapons, then the lethal-hit guard. The first
                        // one that cancels ends the method.
                        if (isMonsterOrWildlife && ProtectTamedAnimals != null && ProtectTamedAnimals.Value)
                        {
                            FlashWard(activeWard);
                            hit.ApplyModifier(0f);
                            // The struck creature is set on its attacker even when it already has
                            // a target, unlike AlertNearbyTamedGuardians, which only retargets
                            // idle creatures.
                            if (attacker != null)
                            {
                                // The damaged tamed creature is woken and turns on whoever hit it.
                                BaseAI tamedAI = __instance.GetBaseAI();
                                if (tamedAI != null)
                                {
                                    var tamedMa = tamedAI as MonsterAI;
                                    if (tamedMa != null && tamedMa.IsSleeping())
                                    {
                                        try { Traverse.Create(tamedMa).Method("Wakeup").GetValue(); } catch { }
                                    }

                                    tamedAI.Alert();
                                    if (tamedMa != null)
                                    {
                                        try { Traverse.Create(tamedMa).Method("SetTarget", new object[] { attacker }).GetValue(); } catch { }
                                    }
                                }
                                // Other guardians are rallied within 40 m, less than the 50 m used
                                // for hits on players and structures.
                                AlertNearbyTamedGuardians(attacker, __instance.transform.position, 40f);
                            }
                            return false; // Cancel attack
                        }

                        // Block fire, poison and spirit damage
                        if (ProtectTamedFromFireAndPoison != null && ProtectTamedFromFireAndPoison.Value)
                        {
                            // Zeroes those three damage types but lets the rest of the hit
                            // through. This step only runs when the hostile-hit block above did
                            // not apply.
                            if (hit.m_damage.m_fire > 0f || hit.m_damage.m_poison > 0f || hit.m_damage.m_spirit > 0f)
                            {
                                hit.m_damage.m_fire = 0f;
                                hit.m_damage.m_poison = 0f;
                                hit.m_damage.m_spirit = 0f;
                            }
                        }

                        // Guard tamed animals from friendly player weapon hits
                        if (attacker != null && attacker.IsPlayer() && ProtectTamedFromPlayers != null && ProtectTamedFromPlayers.Value)
                        {
                            var humanAttacker = attacker as Humanoid;
                            var weapon = humanAttacker != null ? humanAttacker.GetCurrentWeapon() : null;
                            // A weapon whose drop prefab name contains "butcher", in any letter
                            // case, is let through, so such a hit can still damage the creature.
                            bool isButcherKnife = (weapon != null && weapon.m_dropPrefab != null &&
                                                   weapon.m_dropPrefab.name.ToLower().Contains("butcher"));

                            if (!isButcherKnife)
                            {
                                FlashWard(activeWard);
                                hit.ApplyModifier(0f);
                                return false; // Cancel attack
                            }
                        }

                        // Absolute 100% Immortality inside Ward
                        if (TamedImmortalInWard != null && TamedImmortalInWard.Value)
                        {
                            float totalDmg = hit.GetTotalDamage();
                            // Compares the raw total, after fire, poison and spirit were zeroed
                            // above, with current health, and cancels the whole hit if it would
                            // reach it. Example: at 40 health, a total of 55 is cancelled while 30
                            // goes through.
                            if (totalDmg >= __instance.GetHealth())
                            {
                                hit.ApplyModifier(0f);
                                FlashWard(activeWard);
                                return false;
                            }
                        }
                    }
                    // 2. Players
                    else if (__instance.IsPlayer())
                    {
                        // Hits from one player on another inside a ward are not touched here.
                        if (isMonsterOrWildlife && ProtectPlayers != null && ProtectPlayers.Value)
                        {
                            FlashWard(activeWard);
                            hit.ApplyModifier(0f);
                            if (attacker != null) AlertNearbyTamedGuardians(attacker, __instance.transform.position, 50f);
                            return false; // Cancel attack
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Postfix that only ever turns a failed sense into success, never the reverse. A tamed
        /// creature senses an enemy within WardGuardSenseRadius in straight-line distance, walls or
        /// not, when either the creature or the enemy stands in an active ward. Example: at the
        /// default 35, an enemy 30 m away behind a wall becomes sensed.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", new Type[] { typeof(Character), typeof(bool) })]
        public static class BaseAI_CanSenseTarget_Patch
        {
            public static void Postfix(BaseAI __instance, Character target, bool passiveAggresive, ref bool __result)
            {
                if (__result) return;

                if (__instance == null || target == null || target.IsDead()) return;

                Character owner = __instance.GetComponent<Character>();
                if (owner == null || !owner.IsTamed()) return;

                if (EnableWardProtection == null || !EnableWardProtection.Value) return;
                if (EnableWardGuardAnimals == null || !EnableWardGuardAnimals.Value) return;

                // BaseAI.IsEnemy decides hostility, so creatures it does not count as enemies are
                // never reported.
                if (!BaseAI.IsEnemy(owner, target)) return;

                if (IsInsideActiveWard(__instance.transform.position, out _) ||
                    IsInsideActiveWard(target.transform.position, out _))
                {
                    float guardRadius = WardGuardSenseRadius != null ? WardGuardSenseRadius.Value : 35f;
                    float dist = Vector3.Distance(__instance.transform.position, target.transform.position);
                    if (dist <= guardRadius)
                    {
                        __result = true;
                    }
                }
            }
        }

        /// <summary>
        /// Widens a tamed creature's alert range to at least 50 while its UpdateAI runs inside an
        /// active ward, then restores the old value. __state carries the original range from prefix
        /// to postfix, and -1 means nothing was changed. Example: a range of 20 reads as 50 during
        /// UpdateAI and is back to 20 afterwards.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        public static class MonsterAI_UpdateAI_Patch
        {
            public static void Prefix(MonsterAI __instance, out float __state)
            {
                __state = -1f;
                if (__instance == null) return;

                Character owner = __instance.GetComponent<Character>();
                if (owner == null || !owner.IsTamed()) return;

                if (EnableWardProtection == null || !EnableWardProtection.Value) return;
                if (EnableWardGuardAnimals == null || !EnableWardGuardAnimals.Value) return;

                if (IsInsideActiveWard(__instance.transform.position, out _))
                {
                    __state = __instance.m_alertRange;
                    // Ranges already at 50 or more are left as they are, but they are still
                    // recorded and written back.
                    if (__instance.m_alertRange < 50f)
                    {
                        __instance.m_alertRange = 50f;
                    }
                }
            }

            public static void Postfix(MonsterAI __instance, float __state)
            {
                if (__state >= 0f && __instance != null)
                {
                    __instance.m_alertRange = __state;
                }
            }
        }

        /// <summary>
        /// Cancels a spawn whenever the spawn point lies in an active ward, whatever creature it
        /// would be. Turning off the master ward toggle also stops this, because IsInsideActiveWard
        /// then returns false.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        public static class SpawnSystem_Spawn_Patch
        {
            public static bool Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
            {
                if (PreventMonsterSpawnInWard != null && PreventMonsterSpawnInWard.Value)
                {
                    if (IsInsideActiveWard(spawnPoint, out _))
                    {
                        return false; // Cancel monster spawn!
                    }
                }
                return true;
            }
        }

        // On player death, keep only the death pin nearest to the player
        [HarmonyPatch(typeof(Player), "OnDeath")]
        public static class Player_OnDeath_Patch
        {
            /// <summary>
            /// After the local player dies, keeps only the Death-type pin nearest to where the
            /// player fell and removes the rest, with one notice for all of them. Example: death
            /// pins at 5 m, 400 m and 900 m leave just the 5 m one. Nothing happens with one pin or
            /// none.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (AutoCleanDeathPin == null || !AutoCleanDeathPin.Value) return;

                try
                {
                    if (Minimap.instance == null) return;
                    var pins = Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
                    if (pins == null) return;

                    // Only the pin type counts here; names are not checked.
                    List<Minimap.PinData> deathPins = new List<Minimap.PinData>();
                    foreach (var p in pins)
                    {
                        if (p == null) continue;
                        if (p.m_type == Minimap.PinType.Death)
                        {
                            deathPins.Add(p);
                        }
                    }

                    if (deathPins.Count > 1)
                    {
                        Vector3 playerPos = __instance.transform.position;
                        Minimap.PinData closest = null;
                        float minDist = float.MaxValue;

                        foreach (var p in deathPins)
                        {
                            float dist = Utils.DistanceXZ(p.m_pos, playerPos);
                            if (dist < minDist)
                            {
                                minDist = dist;
                                closest = p;
                            }
                        }

                        int removedCount = 0;
                        foreach (var p in deathPins)
                        {
                            if (p != closest)
                            {
                                Minimap.instance.RemovePin(p);
                                removedCount++;
                            }
                        }

                        if (removedCount > 0 && MessageHud.instance != null)
                        {
                            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                                "<color=#98FB98>" + Loc.T("DeathPinsRemoved", removedCount) + "</color>");
                        }
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
        public static class TombStone_OnTakeAllSuccess_Patch
        {
            /// <summary>
            /// After a successful take-all from the player's own tombstone, removes the nearest
            /// death pin within 60 m.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(TombStone __instance)
            {
                if (__instance == null || AutoCleanDeathPin == null || !AutoCleanDeathPin.Value) return;
                if (IsPlayerTombstone(__instance))
                {
                    RemoveDeathPinNear(__instance.transform.position);
                }
            }
        }

        [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
        public static class TombStone_UpdateDespawn_Patch
        {
            /// <summary>
            /// Runs before every UpdateDespawn call on a tombstone. Once the player's tombstone is
            /// empty, the nearest death pin within 60 m is removed.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(TombStone __instance)
            {
                if (__instance == null || AutoCleanDeathPin == null || !AutoCleanDeathPin.Value) return;
                if (IsPlayerTombstone(__instance) && IsTombstoneEmpty(__instance))
                {
                    RemoveDeathPinNear(__instance.transform.position);
                }
            }
        }

        [HarmonyPatch(typeof(TombStone), "Interact")]
        public static class TombStone_Interact_Patch
        {
            /// <summary>
            /// Same ownership and emptiness check as the despawn patch, run after each Interact.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(TombStone __instance)
            {
                if (__instance == null || AutoCleanDeathPin == null || !AutoCleanDeathPin.Value) return;
                if (IsPlayerTombstone(__instance) && IsTombstoneEmpty(__instance))
                {
                    RemoveDeathPinNear(__instance.transform.position);
                }
            }
        }

        // Map Waypoint Hooks
        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        public static class Minimap_OnMapDblClick_Patch
        {
            /// <summary>
            /// After a map double-click, sets the map waypoint on the nearest existing pin within
            /// 250 m of the clicked point on X and Z, named after the pin or its type. With no pin
            /// that close, the waypoint goes on the point itself. It uses the default id, so it
            /// replaces the previous map waypoint.
            /// </summary>
            public static void Postfix(Minimap __instance)
            {
                if (__instance == null) return;
                try
                {
                    // Converts the current mouse position to a world point through Minimap's
                    // ScreenToWorldPoint via Traverse.
                    Vector3 pos = Traverse.Create(__instance).Method("ScreenToWorldPoint", new object[] { Input.mousePosition }).GetValue<Vector3>();
                    
                    var pins = Traverse.Create(__instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
                    if (pins == null) return;

                    Minimap.PinData nearestPin = null;
                    float minDist = 250f;
                    
                    foreach (var p in pins)
                    {
                        if (p == null) continue;
                        float dist = Utils.DistanceXZ(p.m_pos, pos);
                        if (dist < minDist)
                        {
                            minDist = dist;
                            nearestPin = p;
                        }
                    }

                    if (nearestPin != null)
                    {
                        // A pin without a name falls back to its type's enum name.
                        string pinName = !string.IsNullOrEmpty(nearestPin.m_name) ? nearestPin.m_name : nearestPin.m_type.ToString();
                        SetWaypoint(nearestPin.m_pos, pinName);
                        return;
                    }
                    
                    SetWaypoint(pos, Loc.T("Location"));
                }
                catch (Exception e)
                {
                    if (Instance != null) Instance.Logger.LogWarning("[ArcadeHelper] OnMapDblClick waypoint error: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapMiddleClick")]
        public static class Minimap_OnMapMiddleClick_Patch
        {
            /// <summary>
            /// A middle-click on the map sets the own ping beacon at the clicked point, replacing
            /// any earlier one.
            /// </summary>
            public static void Postfix(Minimap __instance)
            {
                if (__instance == null) return;
                try
                {
                    Vector3 pos = Traverse.Create(__instance).Method("ScreenToWorldPoint", new object[] { Input.mousePosition }).GetValue<Vector3>();
                    SetWaypoint(pos, Loc.T("Ping"), "local_ping");
                }
                catch (Exception e)
                {
                    if (Instance != null) Instance.Logger.LogWarning("[ArcadeHelper] OnMapMiddleClick waypoint error: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Chat), "SendPing")]
        public static class Chat_SendPing_Patch
        {
            /// <summary>
            /// The player's own pings share the "local_ping" id with the map middle-click, so the
            /// newer of the two replaces the other.
            /// </summary>
            public static void Postfix(Vector3 position)
            {
                try
                {
                    SetWaypoint(position, Loc.T("Ping"), "local_ping");
                }
                catch (Exception e)
                {
                    if (Instance != null) Instance.Logger.LogWarning("[ArcadeHelper] Chat.SendPing waypoint error: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Chat), "OnNewChatMessage")]
        public static class Chat_OnNewChatMessage_Patch
        {
            /// <summary>
            /// Turns a teammate's ping chat message into a beacon with the id "teammate_" plus the
            /// sender ID, so each teammate keeps one beacon that their next ping moves. Pings from
            /// sender 0 or from the local player are ignored, and the player's own pings go through
            /// the SendPing patch instead. With SyncTeammatePings off, nothing is added.
            /// </summary>
            public static void Postfix(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
            {
                try
                {
                    // Process only if SyncTeammatePings is enabled and it is a player ping
                    if (SyncTeammatePings != null && !SyncTeammatePings.Value) return;
                    if (type != Talker.Type.Ping) return;
                    if (senderID == 0 || (Player.m_localPlayer != null && senderID == Player.m_localPlayer.GetPlayerID()))
                    {
                        return;
                    }

                    // Without a sender name, "Player_" plus the numeric ID is used.
                    string senderName = sender != null && !string.IsNullOrEmpty(sender.Name) ? sender.Name : "Player_" + senderID;
                    string waypointName = senderName + " (" + Loc.T("Ping") + ")";

                    // Set waypoint from teammate with unique beacon id per sender!
                    string senderBeaconId = "teammate_" + senderID;
                    // Matches the color SetWaypoint would pick for a teammate id anyway, with the
                    // same fallback.
                    Color pingColor = TeammateBeaconColor != null ? TeammateBeaconColor.Value : new Color(1f, 0.8f, 0.2f, 0.85f);
                    SetWaypoint(pos, waypointName, senderBeaconId, pingColor);
                }
                catch (Exception e)
                {
                    if (Instance != null) Instance.Logger.LogWarning("[ArcadeHelper] OnNewChatMessage ping error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Clears every beacon and destroys their pillars when the Game object is destroyed, so
        /// none carry into the next session.
        /// </summary>
        [HarmonyPatch(typeof(Game), "OnDestroy")]
        public static class Game_OnDestroy_Patch
        {
            public static void Postfix()
            {
                ClearAllWaypoints();
            }
        }

        /// <summary>
        /// Adds ExtraCarryWeight to whatever the game computed. Example: a base of 300 plus the
        /// default 200 gives 500.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        public static class Player_GetMaxCarryWeight_Patch
        {
            public static void Postfix(ref float __result)
            {
                float extra = ExtraCarryWeight != null ? ExtraCarryWeight.Value : 200f;
                __result += extra;
            }
        }

        // Steam Achievements Re-enable Patches
        [HarmonyPatch(typeof(Achievements), "CanGetAchievements")]
        public static class Achievements_CanGetAchievements_Patch
        {
            /// <summary>
            /// With ReEnableAchievements on, the prefix sets the result and returns false, so the
            /// original method is skipped; with it off, the original runs.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(ref bool __result)
            {
                if (ReEnableAchievements != null && ReEnableAchievements.Value)
                {
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Achievements), "IsCheatedAtAll")]
        public static class Achievements_IsCheatedAtAll_Patch
        {
            /// <summary>
            /// Same pattern as the prefix above, but reporting false.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(ref bool __result)
            {
                if (ReEnableAchievements != null && ReEnableAchievements.Value)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Achievements), "IsWorldCheated")]
        public static class Achievements_IsWorldCheated_Patch
        {
            /// <summary>
            /// Same pattern again, reporting false for the world check.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(ref bool __result)
            {
                if (ReEnableAchievements != null && ReEnableAchievements.Value)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Clears m_usedCheats on the profile before each SavePlayerData runs while the option is
        /// on.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), "SavePlayerData")]
        public static class PlayerProfile_SavePlayerData_Patch
        {
            [HarmonyPrefix]
            public static void Prefix(PlayerProfile __instance)
            {
                if (__instance != null && ReEnableAchievements != null && ReEnableAchievements.Value)
                {
                    __instance.m_usedCheats = false;
                }
            }
        }

        /// <summary>
        /// Clears the same flag right after LoadPlayerData, so the loaded profile also holds it
        /// cleared.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
        public static class PlayerProfile_LoadPlayerData_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(PlayerProfile __instance)
            {
                if (__instance != null && ReEnableAchievements != null && ReEnableAchievements.Value)
                {
                    __instance.m_usedCheats = false;
                }
            }
        }

        /// <summary>
        /// Empties the text of the achievements panel's m_achievementsCheatedText after the list
        /// updates. The field and its text property are reached by name, and failures are ignored.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateAchievementsList")]
        public static class InventoryGui_UpdateAchievementsList_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(InventoryGui __instance)
            {
                if (ReEnableAchievements == null || !ReEnableAchievements.Value || __instance == null) return;
                try
                {
                    var cheatedText = Traverse.Create(__instance).Field("m_achievementsCheatedText").GetValue();
                    if (cheatedText != null)
                    {
                        Traverse.Create(cheatedText).Property("text").SetValue("");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Each time the local player spawns, sets the unique key and clears the profile flag while
        /// the option is on, then starts the welcome sequence.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class Player_OnSpawned_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;

                if (ReEnableAchievements != null && ReEnableAchievements.Value)
                {
                    try
                    {
                        __instance.AddUniqueKeyValue("bypasscheatchecks", "1");
                        if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
                        {
                            Game.instance.GetPlayerProfile().m_usedCheats = false;
                        }
                    }
                    catch { }
                }

                if (Instance != null)
                {
                    Instance.StartWelcomeSequence();
                }
            }
        }
    }
}
