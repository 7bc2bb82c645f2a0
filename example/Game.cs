/*
 * Drives the game from standard input: the constructor loads the plugins and content and creates
 * the console and chat box, then Main hands each line to Run. Run drops a trailing # comment,
 * splits the line into words, sends words listed in usage to Command, and sends any other known
 * word, as the whole line, to the game console. Commands share one player master and one monster
 * master, and step the frame loop where a new body or a key press needs a frame. Parse errors
 * print the command's usage; a missing character prints a hint instead of the status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using OneShotRework;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using VoidlingRework;

namespace Example
{
    /// <summary>
    /// The start: loads the plugins as the loader does, then runs the game on the stand-ins from
    /// typed lines, one command a line, with a status line after each.
    /// </summary>
    public class Game
    {
        const float BaseDamage = 12f;

        /// <summary>
        /// Keys are the commands Run handles itself; any other word is tried against the console
        /// catalog. A value is printed when its command's words fail to parse or are too few.
        /// </summary>
        static readonly Dictionary<string, string> usage = new Dictionary<string, string>
        {
            ["spawn"] = "spawn <bodyName> <displayName> <maxHealth> [monster]",
            ["hit"] = "hit <player|monster> <damage> [self] [void] [instakill]",
            ["wait"] = "wait <seconds>",
            ["press"] = "press <Key>[+<Modifier>...]",
            ["chat"] = "chat open|close",
            ["heal"] = "heal",
            ["curse"] = "curse <stacks>",
            ["scene"] = "scene <name>",
            ["voidling"] = "voidling <stage>",
            ["respawn"] = "respawn",
            ["language"] = "language <name>",
            ["options"] = "options",
            ["option"] = "option <n> <value>",
            ["hud"] = "hud",
        };

        readonly ChatBox chat;
        CharacterMaster playerMaster;
        CharacterMaster monsterMaster;

        public CharacterBody Player => playerMaster ? playerMaster.GetBody() : null;
        public CharacterBody Monster => monsterMaster ? monsterMaster.GetBody() : null;

        public Game()
        {
            RoR2Application.RegisterAssets();
            // Both plugins are created before LoadContent, so any handlers they attach to
            // collectContentPackProviders or onLoad are in place when content loading raises those
            // events.
            Load<RiskOfOptionsPlugin>();
            Load<OneShotReworkPlugin>();
            NetworkServer.active = true;
            RoR2Application.LoadContent();
            // Console's Awake sets Console.instance, which Run reads for every word not in usage.
            new GameObject("Console").AddComponent<RoR2.Console>();
            chat = new GameObject("ChatBox").AddComponent<ChatBox>();
            new GameObject("Camera").AddComponent<AkAudioListener>();
            SetScene("plains");
            FrameLoop.Step();
        }

        public static void Main()
        {
            var game = new Game();
            for (string line; (line = System.Console.ReadLine()) != null;) game.Run(line);
        }

        // As the loader does: listed first, then created on a GameObject of its own.
        static void Load<T>() where T : BaseUnityPlugin
        {
            BepInPlugin metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo();
            // The plugin is listed under its GUID before its component is created, so a lookup in
            // Chainloader.PluginInfos during creation already finds it; Instance stays null until
            // AddComponent returns.
            Chainloader.PluginInfos[metadata.GUID] = info;
            info.Instance = new GameObject(metadata.Name).AddComponent<T>();
        }

        public void Run(string line)
        {
            // Everything after the first # goes, then empty words from repeated spaces: "hit
            // monster 40  # test" gives hit, monster, 40.
            string[] w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            try
            {
                if (!usage.ContainsKey(w[0]))
                {
                    if (!RoR2.Console.instance.concommandCatalog.ContainsKey(w[0]))
                    {
                        System.Console.WriteLine("usage: " + string.Join(" | ", usage.Keys.Concat(RoR2.Console.instance.concommandCatalog.Keys)));
                        return;
                    }
                    // The first local user is the player that Spawn registered; before any player
                    // exists it is null and the command has no sender.
                    LocalUser user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault();
                    RoR2.Console.instance.SubmitCmd(user?.currentNetworkUser, string.Join(" ", w), true);
                }
                else Command(w);
            }
            catch (InvalidOperationException e)
            {
                System.Console.WriteLine(e.Message);
                return;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                // Bad numbers (FormatException), unknown keys, sides, flags or chat words
                // (ArgumentException, Enum.Parse included) and too few words
                // (IndexOutOfRangeException on w) all print this usage instead of a status.
                System.Console.WriteLine("usage: " + usage[w[0]]);
                return;
            }
            System.Console.WriteLine(Status());
        }

        void Command(string[] w)
        {
            switch (w[0])
            {
                case "spawn": Spawn(w[1], w[2], Number(w[3]), w.Length > 4 && w[4] == "monster"); break;
                case "hit": Hit(Side(w[1]), Number(w[2]), w.Skip(3).ToArray()); break;
                case "wait":
                    // Seconds become whole fixed steps, rounded to nearest: with a fixedDeltaTime
                    // of 0.02, wait 1 runs 50 steps and wait 0.005 runs none; zero or negative
                    // times step nothing.
                    for (int i = (int)Math.Round(Number(w[1]) / Time.fixedDeltaTime); i > 0; i--) FrameLoop.Step();
                    break;
                // Words joined by + become key codes, case-insensitively: press g+leftshift
                // presses G while LeftShift is held.
                case "press": Press(w[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray()); break;
                case "chat": chat.showInput = w[1] switch { "open" => true, "close" => false, _ => throw new ArgumentException(w[1]) }; break;
                case "heal":
                    HealthComponent hc = Need(Player, "player").healthComponent;
                    hc.Networkhealth = hc.fullHealth;
                    break;
                // Sets the stack count outright rather than adding; full health follows only when
                // the body next recalculates its stats, so the status printed right after may
                // still show the old value.
                case "curse": Need(Player, "player").SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, int.Parse(w[1])); break;
                case "scene": SetScene(w[1]); break;
                case "voidling": VoidlingReworkPlugin.FightStage = int.Parse(w[1]); break;
                case "respawn":
                    CharacterBody old = Need(Player, "player");
                    // The new body is built on the same master from the old one's body name,
                    // display name and base maximum health, so buffs and curse stacks are not
                    // carried over and it starts at full health.
                    UnityEngine.Object.Destroy(old.gameObject);
                    playerMaster.SpawnBody(BodyCatalog.GetBodyName(old.bodyIndex), old.GetDisplayName(), old.baseMaxHealth, BaseDamage);
                    FrameLoop.Step();
                    break;
                case "language": Language.SetCurrentLanguage(w[1]); break;
                case "options":
                    System.Console.WriteLine(ModSettingsManager.description);
                    int n = 0;
                    foreach (BaseOption option in ModSettingsManager.options)
                        System.Console.WriteLine($"{++n}. {option.GetType().Name} [{option.entry.Section}] {option.entry.Key} = {option.entry.ValueText}");
                    break;
                // The index is 1-based, as options numbers them; the remaining words are joined
                // with single spaces, so option 3 G + LeftShift sets the text "G + LeftShift", and
                // no value words give an empty text.
                case "option": ModSettingsManager.options[int.Parse(w[1]) - 1].SetValue(string.Join(" ", w, 2, w.Length - 2)); break;
                case "hud": Hud(Need(Player, "player")); break;
            }
        }

        void Spawn(string bodyName, string displayName, float maxHealth, bool monster)
        {
            var master = new GameObject(displayName + "Master").AddComponent<CharacterMaster>();
            if (monster) monsterMaster = master;
            else
            {
                // One local player: the earlier one goes.
                if (Player) UnityEngine.Object.Destroy(Player.gameObject);
                if (playerMaster) UnityEngine.Object.Destroy(playerMaster.gameObject);
                // This component makes the body player-controlled, which turns on the one-shot
                // protection in RecalculateStats.
                master.gameObject.AddComponent<PlayerCharacterMasterController>();
                var user = master.gameObject.AddComponent<NetworkUser>();
                user.master = master;
                // The local user list is emptied and refilled so its only entry points at this
                // master; Run sends console commands as this user.
                LocalUserManager.localUsers.Clear();
                LocalUserManager.localUsers.Add(new LocalUser { currentNetworkUser = user });
                // Set only after the old objects are destroyed, since Player reads playerMaster to
                // find the old body.
                playerMaster = master;
            }
            master.SpawnBody(bodyName, displayName, maxHealth, BaseDamage);
            FrameLoop.Step();
        }

        void Hit(CharacterBody target, float damage, string[] flags)
        {
            if (flags.Except(new[] { "self", "void", "instakill" }).Any()) throw new ArgumentException(flags[0]);
            // With self the target hits itself; otherwise the other side attacks, so the monster
            // hits the player and the player hits the monster. If that side was never spawned,
            // attacker stays null.
            CharacterBody attacker = flags.Contains("self") ? target : target == Player ? Monster : Player;
            var info = new DamageInfo { damage = damage, attacker = attacker ? attacker.gameObject : null };
            if (flags.Contains("void")) info.damageType.damageType |= DamageType.VoidDeath;
            if (flags.Contains("instakill")) info.damageType.damageTypeExtended |= DamageTypeExtended.InstantKill;
            target.healthComponent.TakeDamage(info);
        }

        // The modifiers held and the key pressed, for one frame.
        static void Press(KeyCode[] keys)
        {
            var keyboard = (Keyboard)UnityInput.Current;
            keyboard.held.UnionWith(keys.Skip(1));
            keyboard.down.Add(keys[0]);
            FrameLoop.Step();
            // Both sets are cleared after the single step, so the key neither stays held nor reads
            // as pressed in later frames.
            keyboard.held.Clear();
            keyboard.down.Clear();
        }

        static void SetScene(string name)
        {
            var scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.cachedName = name;
            SceneCatalog.mostRecentSceneDef = scene;
        }

        // The buff bar: each shown buff with its count, its icon's stack text and its tooltip.
        static void Hud(CharacterBody body)
        {
            var bar = new GameObject("BuffBar");
            Language language = Language.currentLanguage;
            // Hidden buffs and buffs at zero are left out; the rest come in buff index order.
            foreach (BuffDef buff in ContentManager.buffDefs.Where(b => !b.isHidden && body.GetBuffCount(b) > 0))
            {
                var icon = bar.AddComponent<BuffIcon>();
                icon.buffDef = buff;
                icon.buffCount = body.GetBuffCount(buff);
                // shownText stays empty unless the buff stacks and the count is above 1, so a
                // single stack prints [].
                icon.UpdateIcon();
                // A token missing from the current language table prints as the token itself.
                System.Console.WriteLine($"  {buff.name} x{icon.buffCount} [{icon.shownText}] {language.GetLocalizedStringByToken("LG_TOKEN_NAME_" + buff.name)}: {language.GetLocalizedStringByToken("LG_TOKEN_DESCRIPTION_" + buff.name)}");
            }
            UnityEngine.Object.Destroy(bar);
        }

        CharacterBody Side(string side) =>
            side == "player" ? Need(Player, side) : side == "monster" ? Need(Monster, side) : throw new ArgumentException(side);

        /// <summary>
        /// Run prints this exception's message in place of the status line.
        /// </summary>
        static CharacterBody Need(CharacterBody body, string side) => body ? body : throw new InvalidOperationException($"no {side}: spawn one first");

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// The player part is always present, as "player none" before a spawn; the monster part
        /// only when a monster exists; then one tint per GUI.drawn entry.
        /// </summary>
        string Status()
        {
            string status = Describe("player", Player);
            if (Monster) status += " | " + Describe("monster", Monster);
            foreach (var drawn in GUI.drawn) status += $" | tint {drawn.color}";
            return status;
        }

        static string Describe(string side, CharacterBody body)
        {
            if (!body) return side + " none";
            IEnumerable<string> buffs = ContentManager.buffDefs.Where(b => body.GetBuffCount(b) > 0).Select(b => $"{b.name} x{body.GetBuffCount(b)}");
            // Unlike the hud, hidden buffs are listed too; numbers print with at most two
            // decimals, so 83.3333 shows as 83.33 and 100 as 100.
            return FormattableString.Invariant($"{side} {body.GetDisplayName()} {body.healthComponent.health:0.##}/{body.healthComponent.fullHealth:0.##} damage {body.damage:0.##} buffs [{string.Join(", ", buffs)}]");
        }
    }
}
