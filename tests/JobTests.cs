/*
 * Drives the plugin through the shared start, one test per job: each test feeds it command lines
 * with Run and reads the player's buff stacks, health and damage back with Count, Health and
 * Player. Run returns what was said while the lines ran, so sounds and usage lines can be checked
 * as text. Set changes one setting for the length of its using block, and After names lines that
 * put shared state back when the block ends. Most tests begin with a spawn, so each one starts
 * from a fresh body.
 */
using System.IO;
using System.Linq;
using RiskOfOptions;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>One test a job, through the start.</summary>
    public class JobTests : Started
    {
        static readonly string[] OwnBuffs = { "bdOSPReady", "bdOSPActive", "bdOSPCooldown", "bdOSPEmpower" };

        /// <summary>
        /// Reads a token's text in the current language, so a test sees what a tooltip would show.
        /// </summary>
        static string Token(string token) => Language.currentLanguage.GetLocalizedStringByToken(token);

        [Fact]
        public void Loading_writes_the_settings_uses_the_edited_one_and_registers_buffs_and_commands()
        {
            // Keeps only the setting lines: comment lines start with "#", and every written value
            // has " = " in it, even an empty one such as "SoundEventOverride = ".
            string[] settings = File.ReadAllLines(ConfigPath).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
            // The file holds 23 settings, while the list below names only 20 of them: section
            // headers let the same key appear more than once (Key = G and Key = H, two
            // CooldownTime lines).
            Assert.Equal(23, settings.Length);
            foreach (string setting in new[]
            {
                "DisableVanillaOneShotProtection = true", "PlayersOnly = true", "SelfDamageCountsAsHit = false",
                "RemoveCurseOnTrigger = true", "InvincibilityDuration = 3", "CooldownTime = 12", "NoFullHealthNeeded = Acolyte",
                "Key = G", "Duration = 5", "StartDamageMultiplier = 4", "EndDamageMultiplier = 24", "SoundEvent = @voidling_spinbeam",
                "Key = H", "ScreenTint = true", "ScreenTintStrength = 0.55", "SoundEventOverride = ",
                "Scenes = arena,voidstage,voidraid", "CooldownTime = 10", "InstantFromVoidlingPhase9 = true",
                "EmpowerVolumeWithoutCooldown = 0.5",
            })
                Assert.Contains(setting, settings);
            // Three sections share the key Enabled, so the line is counted here rather than
            // checked once with Contains.
            Assert.Equal(3, settings.Count(s => s == "Enabled = true"));
            // The cooldown tooltip has to show the CooldownTime of 12 read from the file.
            Assert.Contains("12", Token("LG_TOKEN_DESCRIPTION_bdOSPCooldown"));

            // Each of the plugin's four buffs must be found exactly once by name (Single throws
            // otherwise), sit after the game's own Immune buff and have an index of its own.
            var indices = OwnBuffs.Select(n => (int)ContentManager.buffDefs.Single(b => b.name == n).buffIndex).ToArray();
            Assert.All(indices, i => Assert.True(i > (int)RoR2Content.Buffs.Immune.buffIndex));
            Assert.Equal(4, indices.Distinct().Count());
            Assert.Contains("osp_empower", RoR2.Console.instance.concommandCatalog.Keys);
            Assert.Contains("osp_shield", RoR2.Console.instance.concommandCatalog.Keys);
        }

        [Fact]
        public void A_fatal_hit_while_ready_leaves_1_HP_and_triggers_the_protection()
        {
            // 25 curse stacks take the 100 full health down to 80, which the trigger later
            // restores.
            Run("spawn CommandoBody Commando 100", "curse 25", "wait 0.1");
            Assert.Equal(80f, Player.healthComponent.fullHealth);
            // The 500 damage would kill, so the body is left on 1 HP; the curse goes
            // (RemoveCurseOnTrigger = true), Ready turns into Active, and hidden invincibility is
            // added.
            string said = Run("hit player 500", "wait 0.02");
            Assert.Equal(1f, Health());
            Assert.Equal((0, 100f), (Count("bdPermanentCurse"), Player.healthComponent.fullHealth));
            Assert.Equal((1, 1, 0), (Count("bdOSPActive"), Count("bdHiddenInvincibility"), Count("bdOSPReady")));
            Assert.Contains("[Sound] play Play_placeholder_implosion on CommandoBody", said);

            // A second fatal hit 0.02 s into the trigger changes nothing, and at about 2.82 s the
            // invincibility still holds; at about 3.02 s it has ended, after the 3 s
            // InvincibilityDuration.
            Run("hit player 500", "wait 2.8");
            Assert.Equal((1f, 1), (Health(), Count("bdHiddenInvincibility")));
            Run("wait 0.2");
            Assert.Equal((0, 0), (Count("bdOSPActive"), Count("bdHiddenInvincibility")));
        }

        [Fact]
        public void The_protection_recharges_at_full_health_without_hits()
        {
            // Once the 3 s of invincibility are over, the body holds 12 cooldown stacks, one for
            // each second of CooldownTime.
            Run("spawn CommandoBody Commando 100", "hit player 500", "wait 3.2");
            Assert.Equal(12, Count("bdOSPCooldown"));
            // Still 12 after a second, because the body is on 1 HP and the recharge waits for full
            // health.
            Run("wait 1");
            Assert.Equal(12, Count("bdOSPCooldown"));
            Run("heal", "wait 1.5");
            Assert.Equal(11, Count("bdOSPCooldown"));
            // A hit restarts the count at 12 even when the body is healed straight away.
            Run("hit player 10", "heal", "wait 0.5");
            Assert.Equal(12, Count("bdOSPCooldown"));
            // Eleven more seconds at full health leave 1 stack; the last one goes within 0.6 s and
            // Ready comes back.
            Run("wait 11");
            Assert.Equal(1, Count("bdOSPCooldown"));
            Run("wait 0.6");
            Assert.Equal((0, 1), (Count("bdOSPCooldown"), Count("bdOSPReady")));
        }

        [Fact]
        public void Empower_raises_damage_over_its_duration_with_the_beam_sound_then_recharges()
        {
            Run("spawn CommandoBody Commando 100");
            // With base damage 12 and StartDamageMultiplier 4, damage starts at 12 × 4 = 48.
            string said = Run("press G", "wait 0.02");
            Assert.Equal((1, 0), (Count("bdOSPEmpower"), Count("bdOSPReady")));
            Assert.Equal(48f, Player.damage, 0.5f);
            Assert.Contains("play Play_placeholder_beam_loop on OSPEmpowerSound", said);
            Run("wait 2.5");
            // Halfway through the 5 s Duration the multiplier is midway between 4 and 24, that is
            // 14, so 12 × 14 = 168; the 3 point tolerance allows for the frames past 2.5 s.
            Assert.Equal(168f, Player.damage, 3f);
            // By about 5.1 s the empower is over, damage is back at its base of 12, and a full 12
            // s cooldown has begun.
            said = Run("wait 2.6");
            Assert.Equal(12f, Player.damage);
            Assert.Equal((0, 12), (Count("bdOSPEmpower"), Count("bdOSPCooldown")));
            Assert.Contains("play Stop_placeholder_beam_loop", said);
            Assert.Contains("[Sound] stop ", said);

            // The console command has the same effect as the key on a new body.
            Run("spawn CommandoBody Commando 100", "osp_empower", "wait 0.02");
            Assert.Equal(48f, Player.damage, 0.5f);
        }

        [Fact]
        public void The_shield_key_and_command_trigger_the_invincibility_at_once()
        {
            Run("spawn CommandoBody Commando 100", "press H");
            Assert.Equal((1, 1), (Count("bdOSPActive"), Count("bdHiddenInvincibility")));
            Run("spawn CommandoBody Commando 100", "osp_shield");
            Assert.Equal((1, 1), (Count("bdOSPActive"), Count("bdHiddenInvincibility")));
        }

        [Fact]
        public void The_games_own_protection_is_removed_unless_the_setting_keeps_it()
        {
            Run("spawn CommandoBody Commando 100");
            Assert.False(Player.hasOneShotProtection);
            // With the game's protection kept, that protection handles the hit first: the body
            // stays on 10 of its 100 HP and Ready is not used.
            using (Set("General", "DisableVanillaOneShotProtection", "false"))
            {
                Run("spawn CommandoBody Commando 100", "hit player 500");
                Assert.True(Player.hasOneShotProtection);
                Assert.Equal((10f, 1), (Health(), Count("bdOSPReady")));
            }
        }

        [Fact]
        public void Monsters_get_the_protection_only_when_PlayersOnly_is_off()
        {
            Run("spawn LemurianBody Lemurian 100 monster", "hit monster 500");
            Assert.Equal(0f, Health(Game.Monster));
            using (Set("General", "PlayersOnly", "false"))
            {
                Run("spawn LemurianBody Lemurian 100 monster", "hit monster 500");
                Assert.Equal((1f, 1), (Health(Game.Monster), Count("bdOSPActive", Game.Monster)));
            }
        }

        [Fact]
        public void Self_damage_restarts_the_recharge_only_when_it_counts_as_a_hit()
        {
            // Self damage comes 4.5 s into the recharge, when 12 − 4 = 8 stacks are left: when it
            // does not count, 8 stay; when it counts, the recharge restarts at 12.
            foreach (var (counts, stacks) in new[] { ("false", 8), ("true", 12) })
                using (Set("General", "SelfDamageCountsAsHit", counts))
                {
                    Run("spawn CommandoBody Commando 100", "hit player 500", "wait 3.2", "heal", "wait 4.5", "hit player 10 self", "wait 0.02");
                    Assert.Equal(stacks, Count("bdOSPCooldown"));
                }
        }

        [Fact]
        public void Void_stages_recharge_faster_and_from_fight_stage_40_nothing_gets_through()
        {
            using (After("scene plains", "voidling 0"))
            {
                // Void scenes use the Void section's CooldownTime of 10 in place of 12.
                Run("scene voidstage", "spawn CommandoBody Commando 100", "hit player 500", "wait 3.2");
                Assert.Equal(10, Count("bdOSPCooldown"));
                // Unlike the plains run, one more second takes a stack off here with no heal, so 9
                // are left.
                Run("wait 1");
                Assert.Equal(9, Count("bdOSPCooldown"));

                // From fight stage 40 the protection is ready at once (InstantFromVoidlingPhase9),
                // a void hit is held at 1 HP, and even an instakill cannot get through.
                Run("voidling 40", "wait 0.02");
                Assert.Equal(1, Count("bdOSPReady"));
                Run("hit player 10 void");
                Assert.Equal((1f, 1), (Health(), Count("bdOSPActive")));
                Run("hit player 10 void");
                Assert.Equal(1f, Health());
                Run("wait 3.1", "heal", "hit player 500 instakill");
                Assert.Equal((1f, 1), (Health(), Count("bdOSPActive")));
                Run("wait 3.1");
                // Without a cooldown the empower sound plays at EmpowerVolumeWithoutCooldown, 0.5.
                Assert.Matches(@"volume of \d+ at \d+: 0.5\b", Run("press G"));
            }
        }

        [Fact]
        public void Tooltips_answer_the_tokens_and_follow_settings_and_languages()
        {
            string[] tokens = OwnBuffs.SelectMany(b => new[] { "LG_TOKEN_NAME_" + b, "LG_TOKEN_DESCRIPTION_" + b }).ToArray();
            // A token that has no text would come back as the token itself.
            Assert.All(tokens, t => Assert.NotEqual(t, Token(t)));
            string ready = Token("LG_TOKEN_DESCRIPTION_bdOSPReady");
            // A changed InvincibilityDuration shows in the tooltip at once, and once the block
            // ends the text matches the earlier one again.
            using (Set("Timing", "InvincibilityDuration", "7"))
                Assert.Contains("7s", Token("LG_TOKEN_DESCRIPTION_bdOSPReady"));
            Assert.Equal(ready, Token("LG_TOKEN_DESCRIPTION_bdOSPReady"));
            using (After("language en"))
            {
                Run("language fr");
                Assert.All(tokens, t => Assert.True(Language.currentLanguage.stringsByToken.ContainsKey(t)));
            }
            // The hud line shows the stack count and the two key labels, empower first.
            Assert.Contains("bdOSPReady x1 [G/H]", Run("spawn CommandoBody Commando 100", "hud"));
        }

        [Fact]
        public void The_settings_menu_lists_the_keys_and_checkboxes_and_its_changes_apply()
        {
            Assert.False(string.IsNullOrEmpty(ModSettingsManager.description));
            Assert.Equal(
                new[] { "KeyBindOption Empower.Key", "KeyBindOption ManualShield.Key", "CheckBoxOption Empower.Enabled", "CheckBoxOption ManualShield.Enabled", "CheckBoxOption Visuals.ScreenTint" },
                ModSettingsManager.options.Select(o => $"{o.GetType().Name} {o.entry.Section}.{o.entry.Key}"));
            using (After("option 1 G"))
            {
                Run("option 1 J", "spawn CommandoBody Commando 100", "press J");
                Assert.Equal(1, Count("bdOSPEmpower"));
            }
        }

        [Fact]
        public void A_new_body_starts_ready_whatever_the_old_one_left()
        {
            Run("spawn CommandoBody Commando 100", "press G", "wait 0.1");
            Assert.Equal(1, Count("bdOSPEmpower"));
            // Respawning clears the empower, stops its beam sound and gives the new body Ready.
            string said = Run("respawn");
            Assert.Equal((1, 0), (Count("bdOSPReady"), Count("bdOSPEmpower")));
            Assert.Contains("play Stop_placeholder_beam_loop", said);
        }

        [Fact]
        public void The_screen_is_tinted_while_active_and_while_empowered_unless_turned_off()
        {
            Run("spawn CommandoBody Commando 100", "hit player 500", "wait 0.02");
            // While protection is active, one tint is drawn with the ScreenTintStrength of 0.55 as
            // its alpha; an empowered body gets a lighter pink tint instead.
            Assert.Equal("RGBA(0.20, 0.00, 0.32, 0.55)", GUI.drawn.Single().color.ToString());
            Run("spawn CommandoBody Commando 100", "press G");
            Assert.Equal("RGBA(1.00, 0.35, 0.75, 0.33)", GUI.drawn.Single().color.ToString());
            using (Set("Visuals", "ScreenTint", "false"))
            {
                Run("spawn CommandoBody Commando 100", "press G");
                Assert.Equal(1, Count("bdOSPEmpower"));
                Assert.Empty(GUI.drawn);
            }
        }
    }
}
