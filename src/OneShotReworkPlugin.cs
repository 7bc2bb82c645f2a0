/*
 * Replaces the game's built-in one-shot protection with a per-player protection driven by an
 * OSPState component on each eligible master, which moves between Ready, Active and Empowered
 * phases and a recharge, and is shown through four custom buffs registered from a content pack.
 * Awake binds the config, creates the buffs, resolves reflection setters and installs Harmony
 * patches. A RecalculateStats postfix applies the empower damage ramp and zeroes the vanilla
 * protection fields. A TakeDamage prefix/postfix pair turns a fatal hit on a Ready protection into
 * a 1 HP survival that triggers it. Key presses reach the server as console commands, and
 * void-stage helpers shorten or remove the recharge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace OneShotRework
{
    /// <summary>
    /// Soft dependency: the plugin loads after Risk of Options when it is installed, but also loads
    /// without it.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, "OneShotRework", "1.6.4")]
    public class OneShotReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the Harmony instance id and as the content pack identifier, so both stay tied to
        /// this plugin.
        /// </summary>
        public const string GUID = "custom.OneShotRework";
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Static so the Harmony patches, which run as static methods, and other classes can read
        /// the current values; all are bound in Awake before any patch is installed.
        /// </summary>
        internal static ConfigEntry<bool> DisableVanilla;
        internal static ConfigEntry<bool> PlayersOnly;
        internal static ConfigEntry<bool> CountSelfDamage;
        internal static ConfigEntry<bool> ScreenTint;
        internal static ConfigEntry<float> TintStrength;
        internal static ConfigEntry<float> InvincibleTime;
        internal static ConfigEntry<float> CooldownTime;
        internal static ConfigEntry<string> SoundOverride;
        internal static ConfigEntry<string> ManualSound;
        internal static ConfigEntry<bool> RemoveCurse;
        internal static ConfigEntry<bool> ManualEnabled;
        internal static ConfigEntry<float> ManualDuration;
        internal static ConfigEntry<float> ManualDamageMult;
        internal static ConfigEntry<float> ManualDamageMultEnd;
        internal static ConfigEntry<KeyboardShortcut> ManualKey;
        internal static ConfigEntry<KeyboardShortcut> ShieldKey;
        internal static ConfigEntry<bool> ShieldKeyEnabled;
        internal static ConfigEntry<string> NoFullHpBodies;
        internal static ConfigEntry<bool> VoidEnabled;
        internal static ConfigEntry<string> VoidScenes;
        internal static ConfigEntry<float> VoidCooldown;
        internal static ConfigEntry<bool> VoidInstantFromPhase9;
        internal static ConfigEntry<float> InstantEmpowerVolume;

        /// <summary>
        /// Reflected FightStage property of the optional VoidlingRework plugin; stays null when
        /// that plugin or property is absent.
        /// </summary>
        private static PropertyInfo voidlingStage;
        /// <summary>
        /// Ensures the reflection lookup runs only once, even when it found nothing.
        /// </summary>
        private static bool voidlingLookedUp;
        /// <summary>
        /// Last scene name checked and its result, so the comma-separated scene list is parsed only
        /// when the scene changes.
        /// </summary>
        private static string sceneCache;
        private static bool sceneIsVoid;

        /// <summary>
        /// Setter delegates for CharacterBody's protection properties, built through reflection in
        /// Awake; they stay null if a setter can't be found, and RecalcPostfix then skips that
        /// field.
        /// </summary>
        private static Action<CharacterBody, float> setOspFraction;
        private static Action<CharacterBody, bool> setHasOsp;

        // true while the current scene is one of the configured void stages (if enabled)
        internal static bool InVoidScene()
        {
            // Disabled void handling means no scene counts as void, which also turns off the
            // shorter cooldown and instant recharge.
            if (!VoidEnabled.Value) return false;
            var sd = SceneCatalog.mostRecentSceneDef;
            // With no scene def the name is empty, and since empty entries in the list are
            // skipped, an empty name never matches.
            string name = sd ? sd.cachedName : string.Empty;
            // Only a changed scene name re-parses the list; example: list "arena, VoidRaid" and
            // scene "voidraid" trims to "VoidRaid" and matches ignoring case.
            if (name != sceneCache)
            {
                sceneCache = name;
                sceneIsVoid = false;
                foreach (string s in VoidScenes.Value.Split(','))
                {
                    if (s.Trim().Length > 0 && string.Equals(s.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    {
                        sceneIsVoid = true;
                        break;
                    }
                }
            }
            return sceneIsVoid;
        }

        // VoidlingRework's fight stage (0 = not in the raid); without that mod always 0.
        internal static int VoidlingStage()
        {
            // The flag is set before the lookup so a failed or throwing lookup is not retried on
            // every call.
            if (!voidlingLookedUp)
            {
                voidlingLookedUp = true;
                try
                {
                    // Looked up by name so this plugin has no compile-time reference to
                    // VoidlingRework; a missing type leaves the property null.
                    System.Type t = AccessTools.TypeByName("VoidlingRework.VoidlingReworkPlugin");
                    voidlingStage = t == null ? null : t.GetProperty("FightStage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                }
                catch { }
            }
            // Any failure reading the value, such as a non-int result, is reported as stage 0.
            try { return voidlingStage == null ? 0 : (int)voidlingStage.GetValue(null, null); }
            catch { return 0; }
        }

        // void stage at VoidlingRework's phase 9 or later -> the protection recharges
        // without a cooldown (ready again once its empower/invincibility ends)
        internal static bool InstantRecharge()
        {
            // Needs the void option, the phase option, a void scene and a fight stage value of at
            // least 40 all at once; any one missing means the normal recharge rules apply.
            return VoidEnabled.Value && VoidInstantFromPhase9.Value && InVoidScene() && VoidlingStage() >= 40;
        }

        /// <summary>
        /// Recharge time in seconds: CooldownTime outside void stages, otherwise VoidCooldown
        /// clamped so a negative setting becomes 0.
        /// </summary>
        internal static float EffectiveCooldown()
        {
            if (!InVoidScene()) return CooldownTime.Value;
            return Mathf.Max(0f, VoidCooldown.Value);
        }

        /// <summary>
        /// Order matters here: the buffs must exist before the content pack provider is registered,
        /// since the provider adds those BuffDef objects to its pack.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            DisableVanilla = Config.Bind("General", "DisableVanillaOneShotProtection", true,
                "Remove the vanilla one-shot protection.");
            PlayersOnly = Config.Bind("General", "PlayersOnly", true,
                "Only player-controlled survivors get the reworked protection.");
            CountSelfDamage = Config.Bind("General", "SelfDamageCountsAsHit", false,
                "If true, damage you deal to yourself also resets the timers.");
            InvincibleTime = Config.Bind("Timing", "InvincibilityDuration", 3f,
                "Seconds of invincibility after the protection triggers.");
            CooldownTime = Config.Bind("Timing", "CooldownTime", 20f,
                "Seconds the protection takes to recharge. It only charges while your health is full (shields and barrier don't count; curse lowers the full mark) and restarts every time you are hit.");
            RemoveCurse = Config.Bind("General", "RemoveCurseOnTrigger", true,
                "When the protection saves you from a fatal hit, all curse stacks are removed.");
            ManualEnabled = Config.Bind("Empower", "Enabled", true,
                "Press the key while the protection is ready to spend it on a damage boost instead.");
            ManualKey = Config.Bind("Empower", "Key",
                new KeyboardShortcut(KeyCode.G),
                "Key to spend the ready protection on the damage boost.");
            ManualDuration = Config.Bind("Empower", "Duration", 5f,
                "Seconds the damage boost lasts.");
            ManualDamageMult = Config.Bind("Empower", "StartDamageMultiplier", 4f,
                "Damage multiplier when the boost starts. It rises linearly to EndDamageMultiplier over the boost duration.");
            ManualDamageMultEnd = Config.Bind("Empower", "EndDamageMultiplier", 24f,
                "Damage multiplier reached at the end of the boost.");
            NoFullHpBodies = Config.Bind("Timing", "NoFullHealthNeeded", "Acolyte",
                "Comma-separated survivors (body name or display name, partial match) that recharge without needing full health.");
            ShieldKeyEnabled = Config.Bind("ManualShield", "Enabled", true,
                "Press the key while the protection is ready to trigger its invincibility (and curse removal) right away.");
            ShieldKey = Config.Bind("ManualShield", "Key",
                new KeyboardShortcut(KeyCode.H),
                "Key to trigger the ready protection's invincibility manually.");
            ManualSound = Config.Bind("Empower", "SoundEvent", "@voidling_spinbeam",
                "Sound played while the boost is active. @voidling_spinbeam = the voidling's giant sustained spinning laser (cut off when the boost ends). Any other value is played once as a Wwise event.");
            ScreenTint = Config.Bind("Visuals", "ScreenTint", true,
                "Tint your screen dark purple while the invincibility is active.");
            TintStrength = Config.Bind("Visuals", "ScreenTintStrength", 0.55f,
                "Opacity of the screen tint (0-1).");
            SoundOverride = Config.Bind("Visuals", "SoundEventOverride", string.Empty,
                "Wwise sound event to play on activation. Empty = the Void Reaver implosion sound.");

            VoidEnabled = Config.Bind("Void", "Enabled", true,
                "In the void stages below the protection recharges faster and without full health, and from VoidlingRework's phase 9 on it recharges as soon as it ends.");
            VoidScenes = Config.Bind("Void", "Scenes", "arena,voidstage,voidraid",
                "Comma-separated scene names that count as void stages (Void Fields, Void Locus, Planetarium).");
            VoidCooldown = Config.Bind("Void", "CooldownTime", 10f,
                "Recharge time in the void stages. Full health isn't needed there (getting hit still restarts it).");
            VoidInstantFromPhase9 = Config.Bind("Void", "InstantFromVoidlingPhase9", true,
                "From VoidlingRework's phase 9 on (through to the end of its final battle, phase 12), the protection is ready again as soon as its invincibility or the damage boost ends, and it works against every attack: void implosions (Voidling's and Void Reavers' black holes) and other instant kills trigger it like any fatal hit, and nothing gets through its invincibility.");
            InstantEmpowerVolume = Config.Bind("Void", "EmpowerVolumeWithoutCooldown", 0.5f,
                "Volume of the damage boost's sound while the protection has no cooldown (VoidlingRework's phase 9 on). 1 = normal.");

            // Creates the four BuffDefs up front; their icons are filled in later by asynchronous
            // loads.
            CreateBuffs();

            // The provider hands the buffs to the content system, which assigns their buff
            // indices.
            ContentManager.collectContentPackProviders += add => add(new Provider());
            // Loaded asynchronously; until it completes, or if the prefab has no sound name,
            // ImplosionSound stays null.
            Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab").Completed += h =>
            {
                try
                {
                    EffectComponent e = h.Result ? h.Result.GetComponent<EffectComponent>() : null;
                    if (e && !string.IsNullOrEmpty(e.soundName)) ImplosionSound = e.soundName;
                }
                catch (Exception ex) { Log.LogWarning(ex.Message); }
            };

            // The setters are reached through reflection and called per body from RecalcPostfix to
            // switch off the vanilla protection.
            var ospProp = AccessTools.PropertySetter(typeof(CharacterBody), "oneShotProtectionFraction");
            if (ospProp != null) setOspFraction = (b, v) => ospProp.Invoke(b, new object[] { v });
            var hasProp = AccessTools.PropertySetter(typeof(CharacterBody), "hasOneShotProtection");
            if (hasProp != null) setHasOsp = (b, v) => hasProp.Invoke(b, new object[] { v });

            var harmony = new Harmony(GUID);
            var recalc = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            // Postfix runs after the game computes stats, so the empower multiplier scales the
            // final damage value and the vanilla protection values get overwritten.
            harmony.Patch(recalc, postfix: new HarmonyMethod(typeof(OneShotReworkPlugin), nameof(RecalcPostfix)));

            // Patches TakeDamageProcess when that method exists and falls back to TakeDamage
            // otherwise; both take a single DamageInfo.
            var takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) })
                ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) });
            // Low priority makes this prefix run after most other prefixes, so it sees hits they
            // already rejected; the prefix hands its HitState to the postfix through Harmony's
            // __state.
            harmony.Patch(takeDamage,
                prefix: new HarmonyMethod(typeof(OneShotReworkPlugin), nameof(TakeDamagePrefix)) { priority = Priority.Low },
                postfix: new HarmonyMethod(typeof(OneShotReworkPlugin), nameof(TakeDamagePostfix)));

            // Called for every body that starts, on server and clients, so each one gets its
            // visuals and eligible players get their state.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            LGCompat.Init(harmony);
            // Builds the buff names and descriptions from current config values, so the text
            // reflects the bound keys and numbers each time it is built.
            LGCompat.Builder = () =>
            {
                var d = new Dictionary<string, string>();
                string key = LGCompat.KeyName(ManualKey.Value);
                string skey = LGCompat.KeyName(ShieldKey.Value);
                LGCompat.Add(d, ReadyBuff, "One-Shot Protection Ready",
                    $"A fatal hit leaves you at <style=cIsHealing>1 HP</style> with <style=cIsUtility>{InvincibleTime.Value}s invincibility</style> and <style=cIsUtility>removes all curse</style>.{(!ShieldKeyEnabled.Value ? string.Empty : $" Press <style=cIsDamage>[{skey}]</style> to manually trigger the invincibility.")}{(!ManualEnabled.Value ? string.Empty : $" Press <style=cIsDamage>[{key}]</style> to spend it on a significant damage boost instead.")}");
                LGCompat.Add(d, ActiveBuff, "One-Shot Protection Active",
                    "<style=cIsUtility>Invincible.</style> Recharges afterwards.");
                LGCompat.Add(d, EmpowerBuff, "Empowered",
                    $"Damage multiplier rises from <style=cIsDamage>{ManualDamageMult.Value}x</style> to <style=cIsDamage>{ManualDamageMultEnd.Value}x</style> over <style=cIsUtility>{ManualDuration.Value}s</style>.");
                LGCompat.Add(d, CooldownBuff, "One-Shot Protection Recharging",
                    $"Recharges after <style=cIsUtility>{CooldownTime.Value}s</style> without getting hit while at <style=cIsHealing>full health</style>. Getting hit restarts the timer.");
                return d;
            };
            // Short key label for the Ready buff icon; example: both features on with keys G and H
            // gives "G/H", only one on gives that key, neither gives an empty string.
            LGCompat.IconText[ReadyBuff] = () =>
            {
                string k = ManualEnabled.Value ? LGCompat.KeyName(ManualKey.Value) : null;
                string s = ShieldKeyEnabled.Value ? LGCompat.KeyName(ShieldKey.Value) : null;
                if (k != null && s != null) return $"{k}/{s}";
                return k ?? s ?? string.Empty;
            };
            // Any config change rebuilds the buff texts so new keys or durations show right away.
            Config.SettingChanged += delegate { LGCompat.Apply(); };

            // Risk of Options setup runs only when that plugin is loaded, and a failure there is
            // logged instead of stopping Awake.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
            {
                try { RiskOfOptionsCompat.Init(); }
                catch (Exception ex) { Log.LogWarning("Risk of Options: " + ex.Message); }
            }
        }

        /// <summary>
        /// Time.fixedTime at which each body's empower was first seen by RecalcPostfix; the ramp
        /// progress is measured from it.
        /// </summary>
        internal static readonly Dictionary<CharacterBody, float> empowerStart = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Reused scratch list so FixedUpdate can remove entries from the dictionary while looping
        /// over a copy of its keys.
        /// </summary>
        static readonly List<CharacterBody> empTmp = new List<CharacterBody>();

        // the empower boost fades linearly; every FixedUpdate it is running re-dirties the
        // body stats so the multiplier doesn't freeze at the value it had at stat recalc
        void FixedUpdate()
        {
            // Nothing to do while no body is empowered, which keeps the common case free of
            // allocation.
            if (empowerStart.Count == 0) return;
            empTmp.Clear();
            empTmp.AddRange(empowerStart.Keys);
            foreach (var body in empTmp)
            {
                // Destroyed bodies are dropped here, since RecalcPostfix never runs for them again
                // to remove them.
                if (!body) { empowerStart.Remove(body); continue; }
                body.MarkAllStatsDirty();
            }
        }

        /// <summary>
        /// Checked every frame because the console may not exist yet at Awake; each command is
        /// added only if its name is missing from the catalog.
        /// </summary>
        void Update()
        {
            try
            {
                var con = RoR2.Console.instance;
                // ExecuteOnServer makes a client's call of the command run on the server, where
                // OSPState exists.
                if (con && con.concommandCatalog != null && !con.concommandCatalog.ContainsKey(ShieldCmd))
                    con.concommandCatalog[ShieldCmd] = new RoR2.Console.ConCommand
                    {
                        flags = ConVarFlags.ExecuteOnServer,
                        helpText = "Trigger a ready one-shot protection's invincibility.",
                        action = ShieldCommand,
                    };
                if (con && con.concommandCatalog != null && !con.concommandCatalog.ContainsKey(EmpowerCmd))
                    con.concommandCatalog[EmpowerCmd] = new RoR2.Console.ConCommand
                    {
                        flags = ConVarFlags.ExecuteOnServer,
                        helpText = "Spend a ready one-shot protection on a damage boost.",
                        action = EmpowerCommand,
                    };
            }
            catch { }
        }

        /// <summary>
        /// Spends the sender's ready protection on the damage boost; whether that is allowed in the
        /// current phase is left to OSPState.Empower.
        /// </summary>
        static void EmpowerCommand(ConCommandArgs args)
        {
            try
            {
                // OSPState is only added on the server, so clients and a disabled feature stop
                // here.
                if (!NetworkServer.active || !ManualEnabled.Value) return;
                CharacterMaster m = args.sender ? args.sender.master : null;
                var state = m ? m.GetComponent<OSPState>() : null;
                if (state) state.Empower();
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Unlike the empower command, the phase check is done here: only a Ready protection is
        /// triggered, so repeated presses do nothing during Active or recharge.
        /// </summary>
        static void ShieldCommand(ConCommandArgs args)
        {
            try
            {
                if (!NetworkServer.active || !ShieldKeyEnabled.Value) return;
                CharacterMaster m = args.sender ? args.sender.master : null;
                var state = m ? m.GetComponent<OSPState>() : null;
                if (state && state.phase == OSPState.Phase.Ready) state.Trigger();
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// True only on the frame the main key goes down while every modifier is held; an unbound
        /// key (None) never counts.
        /// </summary>
        internal static bool Pressed(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None) return false;
            BepInEx.IInputSystem input = BepInEx.UnityInput.Current;
            if (!input.GetKeyDown(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers)
            {
                if (!input.GetKey(m)) return false;
            }
            return true;
        }

        // runs the console command over the network so a client's key press empowers the client's own body
        internal static void RequestEmpower(CharacterBody body) => Send(body, EmpowerCmd);
        /// <summary>
        /// Same route as RequestEmpower, but for the manual invincibility command.
        /// </summary>
        internal static void RequestShield(CharacterBody body) => Send(body, ShieldCmd);

        /// <summary>
        /// Sends the command through the local user whose current body is the given one, so in
        /// split-screen only that player's protection is affected; stops at the first match.
        /// </summary>
        static void Send(CharacterBody body, string cmd)
        {
            try
            {
                foreach (var lu in LocalUserManager.readOnlyLocalUsersList)
                {
                    if (lu == null || lu.cachedBody != body || !lu.currentNetworkUser) continue;
                    RoR2.Console.instance.SubmitCmd(lu.currentNetworkUser, cmd, false);
                    break;
                }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        // ---- buffs ----

        internal static BuffDef ReadyBuff, ActiveBuff, CooldownBuff, EmpowerBuff;
        /// <summary>
        /// Console command names; Update registers them and Send submits them, so both must use
        /// these constants.
        /// </summary>
        internal const string EmpowerCmd = "osp_empower";
        internal const string ShieldCmd = "osp_shield";
        /// <summary>
        /// Filled from the Void Reaver death explosion prefab once it loads.
        /// </summary>
        internal static string ImplosionSound;

        /// <summary>
        /// Icons arrive through asynchronous Addressables loads; until those finish, or if an asset
        /// is missing, the buffs have no icon and only a warning is logged.
        /// </summary>
        void CreateBuffs()
        {
            ReadyBuff = MakeBuff("bdOSPReady", new Color(0.8f, 0.7f, 1f), false, false);
            ActiveBuff = MakeBuff("bdOSPActive", new Color(0.72f, 0.18f, 1f), false, false);
            EmpowerBuff = MakeBuff("bdOSPEmpower", new Color(1f, 0.35f, 0.75f), false, false);
            // Only the recharge buff stacks and is flagged as a cooldown.
            CooldownBuff = MakeBuff("bdOSPCooldown", new Color(0.86f, 0.8f, 0.94f), true, true);

            Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/Common/bdImmune.asset").Completed += h =>
            {
                if (!h.Result) { Log.LogWarning("bdImmune not found"); return; }
                ReadyBuff.iconSprite = h.Result.iconSprite;
                ActiveBuff.iconSprite = h.Result.iconSprite;
                EmpowerBuff.iconSprite = h.Result.iconSprite;
            };
            Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/EclipseRun/bdPermanentCurse.asset").Completed += h =>
            {
                if (!h.Result) { Log.LogWarning("bdPermanentCurse not found"); return; }
                CooldownBuff.iconSprite = h.Result.iconSprite;
            };
        }

        /// <summary>
        /// Builds a visible, non-debuff BuffDef; isCooldown is set through reflection and silently
        /// skipped if the field doesn't exist.
        /// </summary>
        static BuffDef MakeBuff(string name, Color color, bool stacks, bool cooldown)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.buffColor = color;
            b.canStack = stacks;
            b.isDebuff = false;
            b.isHidden = false; // visible in the buff bar
            try { AccessTools.Field(typeof(BuffDef), "isCooldown")?.SetValue(b, cooldown); }
            catch { }
            return b;
        }

        // ---- stats ----

        static void RecalcPostfix(CharacterBody __instance)
        {
            if (!__instance) return;
            // The buffIndex check skips the boost until the content pack has registered the buff.
            if (EmpowerBuff && EmpowerBuff.buffIndex != BuffIndex.None && __instance.HasBuff(EmpowerBuff))
            {
                // The first recalc that sees the buff records the start time; later recalcs,
                // forced by FixedUpdate, measure progress from it.
                if (!empowerStart.TryGetValue(__instance, out float start))
                {
                    start = Time.fixedTime;
                    empowerStart[__instance] = start;
                }
                // Progress runs 0 to 1 over the duration, which is floored at 0.1 s to avoid
                // dividing by zero; example: defaults 4x to 24x over 5 s, 2.5 s in gives progress
                // 0.5 and a 14x multiplier.
                float progress = Mathf.Clamp01((Time.fixedTime - start) / Mathf.Max(0.1f, ManualDuration.Value));
                // A negative setting is clamped so damage never becomes negative; past the
                // duration the multiplier holds at the end value while the buff lasts.
                __instance.damage *= Mathf.Max(0f, Mathf.Lerp(ManualDamageMult.Value, ManualDamageMultEnd.Value, progress));
            }
            else empowerStart.Remove(__instance);

            if (!DisableVanilla.Value) return;
            // With PlayersOnly on, non-player bodies keep the vanilla protection.
            if (!__instance.isPlayerControlled && PlayersOnly.Value) return;
            try
            {
                // Zeroing both fields after each recalc switches the vanilla protection off, since
                // the game recomputes them on every recalc.
                if (setOspFraction != null) setOspFraction(__instance, 0f);
                if (setHasOsp != null) setHasOsp(__instance, false);
            }
            catch { }
        }

        static void OnBodyStart(CharacterBody body)
        {
            if (!body) return;
            // Visuals are added on every machine, so clients can show tint and sound too.
            if (!body.GetComponent<OSPVisuals>()) body.gameObject.AddComponent<OSPVisuals>();
            if (!NetworkServer.active) return;
            // State lives on the master, reused across its bodies, and only players qualify while
            // PlayersOnly is on.
            if (!body.master || (PlayersOnly.Value && !body.master.playerCharacterMasterController)) return;
            OSPState st = body.master.GetComponent<OSPState>();
            if (!st) st = body.master.gameObject.AddComponent<OSPState>();
            // Tells the existing or new state about the body it now protects.
            st.OnNewBody(body);
        }

        /// <summary>
        /// Null when any link in health component, body or master is missing or the master has no
        /// state, which the prefix treats as an unprotected target.
        /// </summary>
        internal static OSPState StateFor(HealthComponent hc)
        {
            if (!hc || !hc.body || !hc.body.master) return null;
            return hc.body.master.GetComponent<OSPState>();
        }

        /// <summary>
        /// Passed from prefix to postfix: whether this plugin added NonLethal, and which state to
        /// trigger.
        /// </summary>
        struct HitState
        {
            public bool addedNonLethal;
            public OSPState state;
        }

        // runs late among the prefixes and skips hits that were already rejected
        static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo, out HitState __state)
        {
            // Default state has no OSPState, so the postfix does nothing for any hit skipped here.
            __state = default;
            try
            {
                if (!NetworkServer.active || damageInfo == null || damageInfo.rejected) return;
                OSPState st = StateFor(__instance);
                if (!st || !__instance.alive) return;
                // Self-inflicted hits are ignored unless configured to count, so they neither
                // reset the recharge nor trigger the protection.
                if (damageInfo.attacker && damageInfo.attacker == __instance.gameObject && !CountSelfDamage.Value) return;

                __state.state = st;
                bool instant = InstantRecharge();

                // During Active the hit passes through here unchanged except in the
                // instant-recharge case, where it is rejected outright.
                if (st.phase == OSPState.Phase.Active)
                {
                    if (instant) damageInfo.rejected = true; // invincible: nothing gets through (voidling end fight)
                    return;
                }
                // empower is active: hits still count
                if (st.phase == OSPState.Phase.Empowered) { st.RegisterHit(); return; }

                // A Ready protection doesn't count the hit; it only makes the hit non-lethal so
                // the postfix can check whether it would have killed.
                if (st.phase == OSPState.Phase.Ready)
                {
                    if (instant) MakeInstantKillLethal(__instance, damageInfo);
                    // mark the hit as non-lethal so a fatal hit leaves the body alive
                    if ((damageInfo.damageType.damageType & DamageType.NonLethal) == 0)
                    {
                        damageInfo.damageType.damageType |= DamageType.NonLethal;
                        __state.addedNonLethal = true;
                    }
                }
                else st.RegisterHit();
            }
            catch (Exception e) { Log.LogError(e); }
        }

        // void deaths and instant kills would bypass the protection: their flags are cleared
        // and a void death's damage is raised above full health so it counts as a fatal hit
        static void MakeInstantKillLethal(HealthComponent hc, DamageInfo damageInfo)
        {
            // Runs only for a Ready protection during instant recharge, before NonLethal is added.
            CharacterBody body = hc.body;
            // Void death matters only when the body isn't immune to it; against an immune body it
            // is not raised.
            bool blocked = (damageInfo.damageType.damageType & DamageType.VoidDeath) != 0
                && body && (body.bodyFlags & CharacterBody.BodyFlags.ImmuneToVoidDeath) == 0;
            const DamageTypeExtended finite = DamageTypeExtended.InstantKill | DamageTypeExtended.GenericInstantKill;
            bool extended = (damageInfo.damageType.damageTypeExtended & finite) != 0;
            if (!blocked && !extended) return;
            damageInfo.damageType.damageType &= ~DamageType.VoidDeath;
            damageInfo.damageType.damageTypeExtended &= ~finite;
            // Example: full combined health 500 gives damage of at least 1,005,000, far over full
            // health, so the NonLethal hit drops the body to 1 HP and the postfix triggers.
            if (blocked) damageInfo.damage = Mathf.Max(damageInfo.damage, hc.fullCombinedHealth * 10f + 1000000f);
        }

        static void TakeDamagePostfix(HealthComponent __instance, DamageInfo damageInfo, HitState __state)
        {
            try
            {
                // No state means the prefix skipped this hit.
                if (!__state.state) return;
                // remove the added NonLethal flag again; a hit that left the body at 1 HP triggers the protection
                if (__state.addedNonLethal)
                {
                    // Clears the flag so the DamageInfo doesn't keep NonLethal afterwards.
                    damageInfo.damageType.damageType &= ~DamageType.NonLethal;
                    // 1.001 allows for float error at the 1 HP floor; a rejected hit or a dead
                    // body doesn't trigger.
                    if (__instance.alive && __instance.health <= 1.001f && !damageInfo.rejected)
                        __state.state.Trigger();
                }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        // ---- content pack ----

        private class Provider : IContentPackProvider
        {
            /// <summary>
            /// One pack is built at load and copied into the game's output when the pack is
            /// generated.
            /// </summary>
            private readonly ContentPack pack = new ContentPack();

            public string identifier => GUID;

            public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                try
                {
                    // set the ContentPack identifier to the mod's GUID
                    var idProp = AccessTools.Property(typeof(ContentPack), "identifier");
                    // Wrapped in try because the identifier is set through reflection and may not
                    // be settable.
                    idProp?.SetValue(pack, GUID, null);
                }
                catch { }
                // All four buffs must be created by now, since Awake calls CreateBuffs before
                // registering this provider.
                pack.buffDefs.Add(new[] { ReadyBuff, ActiveBuff, CooldownBuff, EmpowerBuff });
                args.ReportProgress(1f);
                yield break;
            }

            /// <summary>
            /// Copies the prepared pack into the output the game asked for.
            /// </summary>
            public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f);
                yield break;
            }

            /// <summary>
            /// Nothing to finalize; progress is reported as complete right away.
            /// </summary>
            public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }
        }
    }
}
