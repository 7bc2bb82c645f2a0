// Stand-in for the game (RoR2 and its UI, ContentManagement and Audio namespaces, and the boss's
// EntityStates): its assets and content loading, buffs, masters and bodies, health and damage, the
// console, the language tables, sounds, buff icons and the chat box. Only what the plugin and the
// start use, doing the game's part in plain form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.Audio;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool isCooldown;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Make("bdHiddenInvincibility", false, true);
            public static readonly BuffDef PermanentCurse = Make("bdPermanentCurse", true, false);
            public static readonly BuffDef Immune = Make("bdImmune", false, false);

            static BuffDef Make(string name, bool canStack, bool isHidden)
            {
                var b = ScriptableObject.CreateInstance<BuffDef>();
                b.name = name;
                b.canStack = canStack;
                b.isHidden = isHidden;
                b.iconSprite = new Sprite { name = "blank" };
                return b;
            }
        }
    }

    public static class RoR2Application
    {
        public static event Action onLoad;

        /// <summary>The game's own assets, there before any plugin loads.</summary>
        public static void RegisterAssets()
        {
            Addressables.catalog["RoR2/Base/Common/bdImmune.asset"] = RoR2Content.Buffs.Immune;
            Addressables.catalog["RoR2/Base/EclipseRun/bdPermanentCurse.asset"] = RoR2Content.Buffs.PermanentCurse;
            var implosion = new GameObject("NullifierDeathBombExplosion");
            implosion.SetActive(false);
            implosion.AddComponent<EffectComponent>().soundName = "Play_placeholder_implosion";
            Addressables.catalog["RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab"] = implosion;
        }

        /// <summary>Content loading, once: every pack's buffs get indices after the game's own; then onLoad.</summary>
        public static void LoadContent()
        {
            ContentManager.Load();
            onLoad?.Invoke();
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour { }

    public class CharacterMaster : MonoBehaviour
    {
        CharacterBody body;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body ? body : null;

        /// <summary>A new body at full health; its Start runs in the next frame.</summary>
        public CharacterBody SpawnBody(string bodyName, string displayName, float maxHealth, float baseDamage)
        {
            body = new GameObject(bodyName).AddComponent<CharacterBody>();
            body.master = this;
            body.bodyIndex = BodyCatalog.IndexOf(bodyName);
            body.displayName = displayName;
            body.baseMaxHealth = maxHealth;
            body.damage = body.baseDamage = baseDamage;
            HealthComponent hc = body.gameObject.AddComponent<HealthComponent>();
            hc.fullHealth = hc.health = maxHealth;
            return body;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, ImmuneToVoidDeath = 1 }

        public static event Action<CharacterBody> onBodyStartGlobal;

        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        readonly List<(BuffDef buff, float end)> timedBuffs = new List<(BuffDef, float)>();
        bool statsDirty;

        public CharacterMaster master;
        public BodyIndex bodyIndex = BodyIndex.None;
        public BodyFlags bodyFlags;
        public string displayName;
        public float baseMaxHealth;
        public float baseDamage;
        public float damage { get; set; }
        public float oneShotProtectionFraction { get; private set; }
        public bool hasOneShotProtection { get; private set; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public string GetDisplayName() => displayName;

        public int GetBuffCount(BuffDef buffDef) => buffDef && buffs.TryGetValue(buffDef.buffIndex, out int n) ? n : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddBuff(BuffDef buffDef) { if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) + 1); }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) - 1); }

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType == BuffIndex.None) return;
            buffs[buffType] = Math.Max(0, newCount);
            statsDirty = true;
        }

        // The stack goes when its time runs out.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            AddBuff(buffDef);
            timedBuffs.Add((buffDef, Time.fixedTime + duration));
        }

        public void MarkAllStatsDirty() { statsDirty = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            HealthComponent hc = healthComponent;
            // Full health depends only on base health and curse stacks, and damage is reset to
            // baseDamage: level, items and other buffs, which the game's RecalculateStats also
            // counts, play no part here.
            float full = baseMaxHealth / (1f + GetBuffCount(RoR2Content.Buffs.PermanentCurse) / 100f);
            if (full > hc.fullHealth) hc.health += full - hc.fullHealth;
            hc.fullHealth = full;
            hc.health = Math.Min(hc.health, full);
            damage = baseDamage;
            // The game's own one-shot protection, for players.
            hasOneShotProtection = isPlayerControlled;
            oneShotProtectionFraction = isPlayerControlled ? 0.1f : 0f;
        }

        void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            foreach (var timed in timedBuffs.Where(t => t.end <= Time.fixedTime).ToList())
            {
                timedBuffs.Remove(timed);
                RemoveBuff(timed.buff);
            }
            if (statsDirty) RecalculateStats();
        }
    }

    [Flags]
    public enum DamageType : uint { Generic = 0, NonLethal = 1, VoidDeath = 2 }

    [Flags]
    public enum DamageTypeExtended : ulong { Generic = 0, InstantKill = 1, GenericInstantKill = 2 }

    public struct DamageTypeSet
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public bool rejected;
        public DamageTypeSet damageType;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float fullHealth;

        public CharacterBody body => GetComponent<CharacterBody>();
        /// <summary>
        /// Shields are left out: the game adds the full shield to this value, this stub gives full
        /// health alone.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public bool alive => health > 0f;
        public float Networkhealth { get => health; set => health = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo.rejected || !alive) return;
            CharacterBody b = body;
            bool voidDeath = (damageInfo.damageType.damageType & DamageType.VoidDeath) != 0
                && (b.bodyFlags & CharacterBody.BodyFlags.ImmuneToVoidDeath) == 0;
            bool instantKill = (damageInfo.damageType.damageTypeExtended
                & (DamageTypeExtended.InstantKill | DamageTypeExtended.GenericInstantKill)) != 0;
            if (voidDeath || instantKill) { health = 0f; return; }
            if (b.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return;
            // No armor, shield, barrier or other damage reduction is applied before the
            // subtraction, unlike the game's TakeDamage.
            float left = health - damageInfo.damage;
            float protectedHealth = fullCombinedHealth * b.oneShotProtectionFraction;
            if (b.hasOneShotProtection && health > protectedHealth) left = Math.Max(left, protectedHealth);
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) left = Math.Max(left, 1f);
            health = Math.Max(0f, left);
        }
    }

    public static class BodyCatalog
    {
        static readonly List<string> names = new List<string>();

        public static string GetBodyName(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < names.Count ? names[(int)bodyIndex] : null;

        /// <summary>The index of a body name; a new name is added.</summary>
        public static BodyIndex IndexOf(string bodyName)
        {
            if (!names.Contains(bodyName)) names.Add(bodyName);
            return (BodyIndex)names.IndexOf(bodyName);
        }
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef { get; set; }
    }

    public class NetworkUser : MonoBehaviour
    {
        public CharacterMaster master;
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public CharacterBody cachedBody => currentNetworkUser && currentNetworkUser.master ? currentNetworkUser.master.GetBody() : null;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => localUsers;
    }

    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1 }

    public struct ConCommandArgs
    {
        public NetworkUser sender;
    }

    public class Console : MonoBehaviour
    {
        public class ConCommand
        {
            public ConVarFlags flags;
            public string helpText;
            public Action<ConCommandArgs> action;
        }

        public static Console instance { get; private set; }
        public readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>();

        void Awake() { instance = this; }

        // The game runs as host, so every command runs here at once.
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit)
        {
            string name = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            // Only the first word is used, and ConCommandArgs carries only the sender, so the
            // words after the name never reach the command, unlike the game, which passes them on
            // as its arguments.
            if (concommandCatalog.TryGetValue(name, out ConCommand command)) command.action(new ConCommandArgs { sender = sender });
            else System.Console.WriteLine($"Unknown command \"{name}\".");
        }
    }

    public class Language
    {
        static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();

        public static Language currentLanguage { get; private set; } = new Language();
        public static event Action onCurrentLanguageChanged;
        public readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token) => stringsByToken.TryGetValue(token, out string s) ? s : token;

        /// <summary>Switches to the named language, each with its own table.</summary>
        public static void SetCurrentLanguage(string languageName)
        {
            if (!languages.TryGetValue(languageName, out Language language)) languages[languageName] = language = new Language();
            currentLanguage = language;
            onCurrentLanguageChanged?.Invoke();
        }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
    }

    public class EffectComponent : MonoBehaviour
    {
        public string soundName;
    }
}

namespace RoR2.Audio
{
    public class LoopSoundDef : ScriptableObject
    {
        public string startSoundName;
        public string stopSoundName;
    }
}

namespace EntityStates.VoidRaidCrab
{
    public class SpinBeamAttack
    {
        public static string enterSoundString = "Play_placeholder_beam_enter";
        public static LoopSoundDef loopSound = Loop();

        static LoopSoundDef Loop()
        {
            var loop = ScriptableObject.CreateInstance<LoopSoundDef>();
            loop.startSoundName = "Play_placeholder_beam_loop";
            loop.stopSoundName = "Stop_placeholder_beam_loop";
            return loop;
        }
    }
}

namespace RoR2.UI
{
    public class StackCountText : MonoBehaviour
    {
        public string text { get; set; }
    }

    public class BuffIcon : MonoBehaviour
    {
        public BuffDef buffDef;
        public int buffCount;
        StackCountText stackCount;

        void Awake()
        {
            var label = new GameObject("StackCount");
            label.transform.SetParent(transform, false);
            stackCount = label.AddComponent<StackCountText>();
        }

        /// <summary>The stack text as the icon shows it; empty while it is hidden.</summary>
        public string shownText => stackCount.enabled && stackCount.gameObject.activeInHierarchy ? stackCount.text : string.Empty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateIcon()
        {
            stackCount.enabled = buffDef && buffDef.canStack && buffCount > 1;
            if (stackCount.enabled) stackCount.text = buffCount.ToString();
        }
    }

    public class ChatBox : MonoBehaviour
    {
        public bool showInput;
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    // No loading screen shows the progress here.
    public class ContentLoadArgs
    {
        public void ReportProgress(float progress) { }
    }

    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public class FinalizeAsyncArgs : ContentLoadArgs { }
    public class GetContentPackAsyncArgs : ContentLoadArgs
    {
        public ContentPack output { get; internal set; }
    }

    public class AssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) { assets.AddRange(newAssets); }
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; set; }
        public AssetCollection<BuffDef> buffDefs { get; private set; } = new AssetCollection<BuffDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.buffDefs = new AssetCollection<BuffDef>();
            dest.buffDefs.Add(src.buffDefs.ToArray());
        }
    }

    public static class ContentManager
    {
        public static event Action<Action<IContentPackProvider>> collectContentPackProviders;

        /// <summary>Every buff, at its index: the game's own first.</summary>
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();

        internal static void Load()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            buffDefs.AddRange(new[] { RoR2Content.Buffs.HiddenInvincibility, RoR2Content.Buffs.PermanentCurse, RoR2Content.Buffs.Immune });
            foreach (IContentPackProvider provider in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                RunToEnd(provider.GenerateContentPackAsync(args));
                RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                buffDefs.AddRange(args.output.buffDefs);
            }
            for (int i = 0; i < buffDefs.Count; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }

        /// <summary>
        /// Each enumerator is run to its end at once and whatever it yields is ignored, where the
        /// game spreads content loading across frames.
        /// </summary>
        static void RunToEnd(IEnumerator steps) { while (steps.MoveNext()) { } }
    }
}
