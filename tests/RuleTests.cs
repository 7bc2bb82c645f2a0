/*
 * Checks the edge cases the jobs depend on, using the same Run, Count, Set and After helpers: keys
 * that are blocked or collide, body and scene name matching, key labels, bodies immune to void
 * death, and the start's replies to lines it cannot parse.
 */
using RoR2;
using Xunit;

namespace Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests : Started
    {
        [Fact]
        public void A_key_press_is_ignored_in_the_chat_when_not_ready_and_when_its_setting_is_off()
        {
            using (After("chat close"))
            {
                // An open chat swallows the key, so Ready is kept.
                Run("spawn CommandoBody Commando 100", "chat open", "press G");
                Assert.Equal((1, 0), (Count("bdOSPReady"), Count("bdOSPEmpower")));
            }
            // Once the shield has fired, Ready is gone and the empower key does nothing.
            Run("press H", "press G");
            Assert.Equal((1, 0), (Count("bdOSPActive"), Count("bdOSPEmpower")));
            using (Set("Empower", "Enabled", "false"))
            {
                Run("spawn CommandoBody Commando 100", "press G");
                Assert.Equal((1, 0), (Count("bdOSPReady"), Count("bdOSPEmpower")));
            }
        }

        [Fact]
        public void The_empower_key_wins_over_the_same_shield_key()
        {
            using (After("option 2 H"))
            {
                // Both keys are G here; only the empower runs.
                Run("option 2 G", "spawn CommandoBody Commando 100", "press G");
                Assert.Equal((1, 0), (Count("bdOSPEmpower"), Count("bdOSPActive")));
            }
        }

        [Fact]
        public void Listed_bodies_recharge_below_full_health_by_part_of_their_body_or_display_name()
        {
            // The NoFullHealthNeeded entry Acolyte matches part of the body name or of the display
            // name, with any case; 1.5 s takes a stack off without a heal.
            foreach (string spawn in new[] { "spawn AcolyteBody Priest 100", "spawn MonkBody DarkACOLYTE 100" })
            {
                Run(spawn, "hit player 500", "wait 3.2", "wait 1.5");
                Assert.Equal(11, Count("bdOSPCooldown"));
            }
        }

        [Fact]
        public void The_void_scene_list_ignores_case_and_blank_entries()
        {
            using (After("scene plains"))
            using (Set("Void", "Scenes", "arena,, VoidStage"))
            {
                Run("scene VOIDSTAGE", "spawn CommandoBody Commando 100", "hit player 500", "wait 3.2");
                Assert.Equal(10, Count("bdOSPCooldown"));
                // With no current scene, the normal 12 s cooldown applies.
                SceneCatalog.mostRecentSceneDef = null;
                Run("spawn CommandoBody Commando 100", "hit player 500", "wait 3.2");
                Assert.Equal(12, Count("bdOSPCooldown"));
            }
        }

        [Fact]
        public void Key_labels_shorten_sides_and_digits()
        {
            using (After("option 1 G", "option 2 H"))
                Assert.Contains("bdOSPReady x1 [1/LShift+A]", Run("option 1 Alpha1", "option 2 A+LeftShift", "spawn CommandoBody Commando 100", "hud"));
        }

        [Fact]
        public void A_void_death_on_a_body_immune_to_it_is_left_as_it_is()
        {
            using (After("scene plains", "voidling 0"))
            {
                Run("scene voidstage", "voidling 40", "spawn CommandoBody Commando 100");
                Player.bodyFlags = CharacterBody.BodyFlags.ImmuneToVoidDeath;
                Run("hit player 10 void");
                // The void hit deals only its 10 damage, and Ready is not used.
                Assert.Equal((90f, 1), (Health(), Count("bdOSPReady")));
            }
        }

        [Fact]
        public void The_start_answers_a_wrong_line_with_its_usage_and_goes_on()
        {
            Assert.Contains("usage: hit <player|monster>", Run("hit"));
            Assert.Contains("usage: wait <seconds>", Run("wait soon"));
            Assert.Contains("usage: spawn | hit", Run("fly away"));
            Assert.Contains("player Commando 100/100", Run("spawn CommandoBody Commando 100"));
        }
    }
}
