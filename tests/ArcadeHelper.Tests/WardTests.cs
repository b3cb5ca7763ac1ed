/*
 * Exercises the plugin's ward rules in a simulated world. Helpers place a ward stone, walls and
 * creatures around one anchor point, and each test deals HitData through the game's own Damage
 * calls. The tests then check health, shield flashes, AI targets, spawns and carry weight. They
 * also switch the plugin's static config entries partway through a test, so the same hit can be
 * shown landing once a rule is off. Later assertions in a test depend on those switches and on
 * health already lost to earlier hits.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static ArcadeHelperMod.ArcadeHelperPlugin;

namespace ArcadeHelper.Tests
{
    public class WardTests : PluginTest
    {
        /// <summary>
        /// Anchor for every ward test; the spawner in Spawn_NoCreatureInsideWard sits at the
        /// origin, far from any ward placed here.
        /// </summary>
        private static readonly Vector3 Base = new Vector3(1000f, 0f, 1000f);

        /// <summary>
        /// The ZDO enabled flag is written before PrivateArea is added, and the ward-reach test
        /// later clears the same flag to switch the ward off.
        /// </summary>
        private PrivateArea Ward(Vector3 position, bool enabled = true)
        {
            var go = Make("guard_stone", position);
            go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, enabled);
            go.AddComponent<Piece>().SetCreator(5005L);
            return go.AddComponent<PrivateArea>();
        }

        private WearNTear Wall(Vector3 position) => Make("wood_wall", position).AddComponent<WearNTear>();

        /// <summary>
        /// Tamed creatures are named Wolf, wild ones Greydwarf; MonsterAI is attached so tests can
        /// read targets and sleep state through GetBaseAI.
        /// </summary>
        private Character Creature(Vector3 position, bool tamed = false, float health = 100f)
        {
            var go = Make(tamed ? "Wolf" : "Greydwarf", position);
            var c = go.AddComponent<Character>();
            c.m_tamed = tamed;
            c.m_health = health;
            go.AddComponent<MonsterAI>();
            return c;
        }

        /// <summary>
        /// Only blunt, fire and poison are set, so a hit's total is easy to trace: Hit(m, 25, fire:
        /// 10) carries 35.
        /// </summary>
        private static HitData Hit(Character attacker, float blunt, float fire = 0f, float poison = 0f)
        {
            var hit = new HitData { m_damage = { m_blunt = blunt, m_fire = fire, m_poison = poison } };
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void Damage_InsideWard_SparesStructuresPlayersAndTamed()
        {
            var ward = Ward(Base);
            var wall = Wall(Base + new Vector3(10f, 0f, 0f));
            var wolf = Creature(Base + new Vector3(0f, 0f, 5f), tamed: true);
            var monster = Creature(Base + new Vector3(20f, 0f, 0f));
            Host.World.Player.transform.position = Base;

            wall.Damage(Hit(monster, 50f));
            Host.World.Player.Damage(Hit(monster, 50f));
            wolf.Damage(Hit(monster, 50f));
            // All three 50-point hits from the outside monster are absorbed, so everything stays
            // at full health.
            Assert.Equal((100f, 100f, 100f), (wall.m_health, Host.World.Player.GetHealth(), wolf.GetHealth()));
            // Three blocked hits give just one flash.
            Assert.Equal(1, ward.m_shieldFlashes);
            // The tamed wolf turns on whoever attacked it.
            Assert.Same(monster, ((MonsterAI)wolf.GetBaseAI()).GetTargetCreature());

            wall.Damage(Hit(monster, 50f));
            // The blocked hit just before this adds no flash; after 4.1 seconds the next blocked
            // hit flashes again.
            Run(4.1f);
            wall.Damage(Hit(monster, 50f));
            Assert.Equal(2, ward.m_shieldFlashes);

            // With protection off the same hit lands: 100 - 50 = 50.
            EnableWardProtection.Value = false;
            wall.Damage(Hit(monster, 50f));
            Assert.Equal(50f, wall.m_health);
        }

        [Fact]
        public void Ward_ReachIsScaledOnXZ_DisabledEnemyAndItsOwnPieceUnprotected()
        {
            var ward = Ward(Base);
            var monster = Creature(Base + new Vector3(60f, 0f, 0f));
            var high = Wall(Base + new Vector3(40f, 200f, 0f));
            // At default reach, a wall 40 m away on XZ takes this hit; scaled by 1.5, the same
            // wall is covered despite standing 200 m higher, so health ends at 90.
            high.Damage(Hit(monster, 10f));
            WardRadiusMultiplier.Value = 1.5f;
            high.Damage(Hit(monster, 10f));
            Assert.Equal(90f, high.m_health);

            // A wall on the ward's own object is not shielded by it: 100 - 10 = 90.
            var own = ward.gameObject.AddComponent<WearNTear>();
            own.Damage(Hit(monster, 10f));
            Assert.Equal(90f, own.m_health);

            // Both an enemy-faction ward and a disabled ward let hits through: 90 to 80 to 70.
            ward.m_ownerFaction = Character.Faction.ForestMonsters;
            high.Damage(Hit(monster, 10f));
            ward.m_ownerFaction = Character.Faction.Players;
            ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, false);
            high.Damage(Hit(monster, 10f));
            Assert.Equal(70f, high.m_health);
        }

        [Fact]
        public void Structures_PermittedPlayerSparedRaiderNot()
        {
            var ward = Ward(Base);
            var wall = Wall(Base);
            // A player who is not permitted damages the wall like any raider.
            wall.Damage(Hit(Host.World.Player, 10f));
            Assert.Equal(90f, wall.m_health);

            ward.AddPermitted(Host.World.Player.GetPlayerID(), "Viking");
            wall.Damage(Hit(Host.World.Player, 10f));
            // Only the permitted player's blocked hit flashes, so the count is 1.
            Assert.Equal((90f, 1), (wall.m_health, ward.m_shieldFlashes));
        }

        [Fact]
        public void Tamed_StripsFireAndPoison_KnifeOnly_LethalGuard()
        {
            Ward(Base);
            var monster = Creature(Base + new Vector3(60f, 0f, 0f));
            // With general tamed protection off, the next hit shows only fire and poison being
            // stripped: 10 + 20 + 5 costs just 10.
            ProtectTamedAnimals.Value = false;
            var wolf = Creature(Base, tamed: true);
            wolf.Damage(Hit(monster, 10f, fire: 20f, poison: 5f));
            Assert.Equal(90f, wolf.GetHealth());

            // A player's bare hit does nothing to a tame; only a KnifeButcher in the right hand
            // lets it through.
            wolf.Damage(Hit(Host.World.Player, 10f));
            Assert.Equal(90f, wolf.GetHealth());
            Host.World.Player.m_rightItem = new ItemDrop.ItemData { m_dropPrefab = new GameObject("KnifeButcher") };
            wolf.Damage(Hit(Host.World.Player, 10f));
            Host.World.Player.m_rightItem = null;
            Assert.Equal(80f, wolf.GetHealth());

            // With fire stripped, 25 of 30 health goes through; with it kept, 35 would kill and is refused.
            var boar = Creature(Base, tamed: true, health: 30f);
            boar.Damage(Hit(monster, 25f, fire: 10f));
            Assert.Equal(5f, boar.GetHealth());
            ProtectTamedFromFireAndPoison.Value = false;
            // Health is reset so the second hit starts from the same 30.
            boar.m_health = 30f;
            boar.Damage(Hit(monster, 25f, fire: 10f));
            Assert.Equal(30f, boar.GetHealth());
        }

        [Fact]
        public void Guards_WakeOnAttack_SenseThroughWalls_WiderAlertRange()
        {
            Ward(Base);
            var wolf = Creature(Base + new Vector3(0f, 0f, -30f), tamed: true);
            var ai = (MonsterAI)wolf.GetBaseAI();
            ai.m_sleeping = true;
            var raider = Creature(Base + new Vector3(60f, 0f, 0f));
            Wall(Base).Damage(Hit(raider, 10f));
            Assert.Equal((false, true, raider), (ai.IsSleeping(), ai.m_alerted, ai.GetTargetCreature()));
            // The raider is removed so it cannot compete with the troll as a target below.
            Object.Destroy(raider.gameObject);

            // A troll 30 m off behind a wall: out of the 9 m alert range and out of sight.
            var troll = Creature(Base + new Vector3(0f, 0f, 0f));
            // The stone wall sits on the piece layer at z = -15, between the wolf at -30 and the
            // troll at 0.
            var stone = Make("stone_wall", Base + new Vector3(0f, 1f, -15f));
            stone.layer = LayerMask.NameToLayer("piece");
            stone.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 1f);
            Assert.True(ai.CanSenseTarget(troll, false));
            // One engine step lets the AI act on what it senses.
            EngineLoop.Step();
            Assert.Same(troll, ai.GetTargetCreature());
            Assert.Equal(9f, ai.m_alertRange);

            EnableWardGuardAnimals.Value = false;
            // With guard animals off, the same troll can no longer be sensed.
            Assert.False(ai.CanSenseTarget(troll, false));
        }

        [Fact]
        public void Spawn_NoCreatureInsideWard()
        {
            Ward(Base);
            var spawner = Make("spawner", Vector3.zero).AddComponent<SpawnSystem>();
            var critter = new SpawnSystem.SpawnData { m_name = "Skeleton" };
            // A spawn about 7 m from the ward is refused.
            spawner.Spawn(critter, Base + new Vector3(5f, 0f, 5f), false);
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name == "Skeleton");

            spawner.Spawn(critter, Base + new Vector3(50f, 0f, 5f), false);
            // At 50 m the spawn succeeds; Single also asserts that exactly one skeleton exists,
            // and it is destroyed afterwards.
            var skeleton = Character.GetAllCharacters().Single(c => c.name == "Skeleton");
            Object.Destroy(skeleton.gameObject);
        }

        [Fact]
        public void CarryWeight_AddsTheExtra()
        {
            Assert.Equal(500f, Host.World.Player.GetMaxCarryWeight());
            ExtraCarryWeight.Value = 0f;
            // Removing the extra drops the limit by 200, leaving the base 300.
            Assert.Equal(300f, Host.World.Player.GetMaxCarryWeight());
        }
    }
}
