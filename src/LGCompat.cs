using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;
using HarmonyLib;

namespace OneShotRework
{
    /// <summary>
    /// Language Groovy integration without a hard dependency: supplies our tokens at runtime and draws
    /// computed text on our buff icons.
    /// </summary>
    internal static class LGCompat
    {
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        internal static Dictionary<BuffDef, Func<string>> IconText = new Dictionary<BuffDef, Func<string>>();
        // Supplies the token dictionary; its result is written into the current language on load and
        // re-applied on language change.
        internal static Func<Dictionary<string, string>> Builder;

        static bool hooked;
        internal static void Init(Harmony h)
        {
            // Guard so a repeated Init neither subscribes Apply twice nor patches the methods a
            // second time.
            if (hooked) return;
            hooked = true;
            RoR2Application.onLoad += Apply;
            // A failed subscription is swallowed so the Harmony patches below are still applied.
            try { Language.onCurrentLanguageChanged += Apply; } catch { }
            h.Patch(AccessTools.Method(typeof(Language), "GetLocalizedStringByToken", new[] { typeof(string) }),
                prefix: new HarmonyMethod(typeof(LGCompat), nameof(TokenPrefix)));
            h.Patch(AccessTools.Method(typeof(BuffIcon), "UpdateIcon"),
                postfix: new HarmonyMethod(typeof(LGCompat), nameof(IconPostfix)));
        }

        internal static string KeyName(KeyboardShortcut k)
        {
            string s = KeyLabel(k.MainKey);
            // Each modifier is prepended, so LeftShift with main key A gives "LShift+A".
            foreach (KeyCode m in k.Modifiers) s = KeyLabel(m) + "+" + s;
            return s;
        }
        private static string KeyLabel(KeyCode c)
        {
            string n = c.ToString();
            // Examples: Alpha1 becomes "1", LeftShift becomes "LShift", RightAlt becomes "RAlt".
            if (n.StartsWith("Alpha")) n = n.Substring(5);
            if (n.StartsWith("Left")) n = "L" + n.Substring(4);
            if (n.StartsWith("Right")) n = "R" + n.Substring(5);
            return n;
        }

        internal static void Apply()
        {
            try
            {
                // Clearing first means tokens dropped from the builder's output stop being
                // answered by TokenPrefix.
                tokens.Clear();
                if (Builder != null)
                    foreach (var kv in Builder()) tokens[kv.Key] = kv.Value;
                var lang = Language.currentLanguage;
                if (lang == null || lang.stringsByToken == null) return;
                // With no language loaded yet, only our own store is filled; the prefix still
                // answers from it.
                foreach (var kv in tokens) lang.stringsByToken[kv.Key] = kv.Value;
            }
            catch { }
        }

        // For Language Groovy we supply the referenced tokens (LG_TOKEN_NAME_/LG_TOKEN_DESCRIPTION_<asset>).
        internal static void Add(Dictionary<string, string> d, BuffDef b, string name, string desc)
        {
            if (b) { d["LG_TOKEN_NAME_" + b.name] = name; d["LG_TOKEN_DESCRIPTION_" + b.name] = desc; }
        }

        // Our own tokens are answered directly from our store, skipping the original lookup.
        static bool TokenPrefix(string token, ref string __result)
        {
            string v;
            // Returning false skips the original lookup, so our value wins over any entry the
            // language table holds.
            if (token != null && tokens.TryGetValue(token, out v)) { __result = v; return false; }
            return true;
        }

        static FieldInfo fStack;
        // Draw our computed text in the buff icon's stack-count text component, per icon instance.
        static void IconPostfix(BuffIcon __instance)
        {
            try
            {
                if (!__instance || !__instance.buffDef || !IconText.TryGetValue(__instance.buffDef, out var get)) return;
                // Resolved once and cached; if the field is absent, no text is drawn.
                if (fStack == null) fStack = AccessTools.Field(typeof(BuffIcon), "stackCount");
                // Set the stack-count text directly and make sure it is enabled and active.
                var stackComp = fStack != null ? fStack.GetValue(__instance) as UnityEngine.Component : null;
                if (stackComp)
                {
                    // Re-enabled after every UpdateIcon run, so our text stays visible whatever
                    // state the icon just set.
                    var bh = stackComp as UnityEngine.Behaviour; if (bh) bh.enabled = true;
                    stackComp.gameObject.SetActive(true);
                    // Set by reflection, so any component type with a "text" property works.
                    var pText = stackComp.GetType().GetProperty("text");
                    if (pText != null) pText.SetValue(stackComp, get(), null);
                }
            }
            catch { }
        }
    }
}
