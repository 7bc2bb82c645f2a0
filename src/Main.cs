/*
 * Runs reworked one-shot protection as a per-master state machine on the server and shows its
 * result on each body. OSPState moves between Ready, Active, Cooldown and Empowered in FixedUpdate
 * and mirrors the phase into buff counts on the current body. Those buffs are the only link to
 * OSPVisuals, which reads them on each client to play sounds, tint the local screen and turn key
 * presses into empower or shield requests. RiskOfOptionsCompat registers the key and toggle
 * settings in the options menu.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;
using HarmonyLib;
using UnityEngine.Networking;

namespace OneShotRework
{
    /// <summary>
    /// Per-master state machine. Phases and the buffs shown on the bar:
    ///   Ready     -> Ready buff shown
    ///   Active    -> Active buff shown, hidden invincibility while the window runs
    ///   Cooldown  -> one Cooldown-buff stack per second remaining
    ///   Empowered -> Empower buff shown until the manual duration runs out
    /// </summary>
    public class OSPState : MonoBehaviour
    {
        public enum Phase { Ready, Active, Cooldown, Empowered }
        public Phase phase = Phase.Ready;
        public float lastHitTime = 0f;
        /// <summary>
        /// Fixed-time moment when the Active or Empowered window ends, checked each tick in
        /// FixedUpdate.
        /// </summary>
        public float activeUntil = 0f;
        /// <summary>
        /// Seconds of counted cooldown so far, compared against EffectiveCooldown to decide when
        /// Cooldown returns to Ready.
        /// </summary>
        public float charge = 0f;

        CharacterMaster master;
        void Awake() { master = GetComponent<CharacterMaster>(); }

        /// <summary>
        /// Any previous phase is discarded, so a fresh body always starts with the Ready buff.
        /// </summary>
        public void OnNewBody(CharacterBody body) { phase = Phase.Ready; ApplyBuffs(body); }
        /// <summary>
        /// Only the charge is reset, so cooldown progress restarts from zero while the phase stays
        /// as it is.
        /// </summary>
        public void RegisterHit() { lastHitTime = Time.fixedTime; charge = 0f; }

        /// <summary>Spend the ready protection on an empowered state.</summary>
        public void Empower()
        {
            CharacterBody body = master ? master.GetBody() : null;
            // Empower does nothing unless protection is Ready and the body is alive, so it cannot
            // cut a cooldown short.
            if (body && phase == Phase.Ready && body.healthComponent && body.healthComponent.alive)
            {
                phase = Phase.Empowered;
                // The 0.1 s floor keeps a zero or negative setting from ending the window on the
                // same tick.
                activeUntil = Time.fixedTime + Mathf.Max(0.1f, OneShotReworkPlugin.ManualDuration.Value);
                ApplyBuffs(body);
                OneShotReworkPlugin.Log.LogInfo("One-shot protection spent on empower by " + body.GetDisplayName());
            }
        }

        public void Trigger()
        {
            CharacterBody body = master ? master.GetBody() : null;
            if (!body) return;
            // No phase check here, so calling Trigger while already Active restarts the window and
            // the invincibility.
            phase = Phase.Active;
            float dur = Mathf.Max(0.1f, OneShotReworkPlugin.InvincibleTime.Value);
            activeUntil = Time.fixedTime + dur;
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, dur);
            if (OneShotReworkPlugin.RemoveCurse.Value && RoR2Content.Buffs.PermanentCurse)
            {
                // Strip a permanent curse, but keep health no higher than it was before the strip.
                try
                {
                    HealthComponent hc = body.healthComponent;
                    // Health is recorded before the curse is removed; the check below can only
                    // lower health back to this value, never raise it.
                    float before = hc ? hc.health : 0f;
                    if (body.GetBuffCount(RoR2Content.Buffs.PermanentCurse) > 0)
                    {
                        body.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, 0);
                        body.RecalculateStats();
                        if (hc && hc.alive && hc.health > before) hc.Networkhealth = before;
                    }
                }
                catch { }
            }
            ApplyBuffs(body);
            OneShotReworkPlugin.Log.LogInfo("One-shot protection triggered for " + body.GetDisplayName());
        }

        void FixedUpdate()
        {
            // Only the server advances phases; clients learn the state from the buffs ApplyBuffs
            // sets.
            if (!NetworkServer.active) return;
            CharacterBody body = master ? master.GetBody() : null;
            float now = Time.fixedTime;
            bool instant = OneShotReworkPlugin.InstantRecharge();
            if ((phase == Phase.Active || phase == Phase.Empowered) && now >= activeUntil)
            {
                // Instant recharge skips the Cooldown phase entirely: straight back to ready.
                phase = instant ? Phase.Ready : Phase.Cooldown;
                // Charge restarts at zero so the full cooldown must be earned after every window.
                lastHitTime = now;
                charge = 0f;
            }
            if (phase == Phase.Cooldown)
            {
                HealthComponent hc = body ? body.healthComponent : null;
                // The 0.01 tolerance absorbs float rounding when health sits at its maximum.
                bool fullHp = hc && hc.alive && hc.health >= hc.fullHealth - 0.01f;
                // Charge counts at full health, for listed "no full HP" bodies, or inside a void scene.
                if (hc && hc.alive)
                {
                    bool count = fullHp || NoFullHp(body) || OneShotReworkPlugin.InVoidScene();
                    // Charge grows only on counted ticks: with a 10 s cooldown, 5 s at full health
                    // and then a hit leaves charge at 5 until health is full again.
                    if (count) charge += Time.fixedDeltaTime;
                }
                // Instant recharge ends Cooldown at once, which also covers the setting being
                // switched on mid-cooldown.
                if (instant || charge >= OneShotReworkPlugin.EffectiveCooldown()) phase = Phase.Ready;
            }
            // Buffs are reapplied every tick so the cooldown stack count follows the remaining
            // time.
            if (body) ApplyBuffs(body);
        }

        // Bodies from the NoFullHpBodies setting (comma-separated), matched case-insensitively
        // against the body name or display name.
        static bool NoFullHp(CharacterBody b)
        {
            string list = OneShotReworkPlugin.NoFullHpBodies.Value;
            if (!b || string.IsNullOrEmpty(list)) return false;
            // Null names become empty strings so the substring checks below never see null.
            string bodyName = BodyCatalog.GetBodyName(b.bodyIndex) ?? string.Empty;
            string dispName = b.GetDisplayName() ?? string.Empty;
            foreach (var raw in list.Split(','))
            {
                string part = raw.Trim();
                // Empty entries, such as from a trailing comma, are skipped; an empty string would
                // match every name through IndexOf.
                if (part.Length <= 0) continue;
                if (bodyName.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dispName.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        int CooldownStacks()
        {
            if (phase != Phase.Cooldown) return 0;
            float remaining = OneShotReworkPlugin.EffectiveCooldown() - charge;
            // Remaining seconds are rounded up with a floor of one: cooldown 10 and charge 3.2
            // give 7 stacks, charge 9.95 gives 1, so the icon never vanishes before Ready.
            return Mathf.Max(1, Mathf.CeilToInt(remaining));
        }

        void ApplyBuffs(CharacterBody body)
        {
            // Buff counts are changed only on the server.
            if (!body || !NetworkServer.active) return;
            // At most one of these three buffs is ever 1, matching the single current phase.
            SetCount(body, OneShotReworkPlugin.ReadyBuff,    phase == Phase.Ready     ? 1 : 0);
            SetCount(body, OneShotReworkPlugin.ActiveBuff,   phase == Phase.Active    ? 1 : 0);
            SetCount(body, OneShotReworkPlugin.EmpowerBuff,  phase == Phase.Empowered ? 1 : 0);
            SetCount(body, OneShotReworkPlugin.CooldownBuff, CooldownStacks());
        }
        static void SetCount(CharacterBody body, BuffDef buff, int count)
        {
            // Buffs without a registered index (BuffIndex.None) are skipped.
            if (!buff || buff.buffIndex == BuffIndex.None) return;
            // Buffs are added or removed one at a time until the count matches, and nothing
            // changes when it already does.
            int have = body.GetBuffCount(buff);
            for (; have < count; have++) body.AddBuff(buff);
            for (; have > count; have--) body.RemoveBuff(buff);
        }
    }

    /// <summary>Local-client presentation: tint + sound + manual press.</summary>
    public class OSPVisuals : MonoBehaviour
    {
        CharacterBody body;
        /// <summary>
        /// Buff states seen last frame, used so sounds and tint react only to changes.
        /// </summary>
        bool wasActive = false;
        bool wasEmpower = false;

        // Beam sound while Empowered, played on this body's own emitter (moves with them).
        uint beamEnterId = 0;
        /// <summary>
        /// Stop event of the beam loop, kept so StopBeam can end the loop it started.
        /// </summary>
        string beamStop = null;
        static Texture2D tintTex;

        // A dedicated child emitter for the empower sounds, so its volume can be set on its own.
        GameObject emitter;
        GameObject Emitter()
        {
            // Created lazily as a child at the body's origin, so the sound follows the body.
            if (!emitter) { emitter = new GameObject("OSPEmpowerSound"); emitter.transform.SetParent(transform, false); }
            return emitter;
        }
        // Set our emitter's output volume: the configured value under instant recharge, otherwise 1.
        void SetEmitterVolume()
        {
            try
            {
                // The configured volume is clamped to 0–4; without instant recharge the emitter
                // plays at normal volume.
                float v = OneShotReworkPlugin.InstantRecharge()
                    ? Mathf.Clamp(OneShotReworkPlugin.InstantEmpowerVolume.Value, 0f, 4f) : 1f;
                ulong go = AkSoundEngine.GetAkGameObjectID(Emitter());
                AkSoundEngine.SetGameObjectOutputBusVolume(go, ulong.MaxValue, v);
                // The same volume is also set toward every audio listener currently in the scene.
                foreach (var l in UnityEngine.Object.FindObjectsOfType<AkAudioListener>())
                    if (l) AkSoundEngine.SetGameObjectOutputBusVolume(go, AkSoundEngine.GetAkGameObjectID(l.gameObject), v);
            }
            catch (Exception e) { OneShotReworkPlugin.Log.LogWarning("Empower volume: " + e.Message); }
        }

        void StartBeam()
        {
            string snd = OneShotReworkPlugin.ManualSound.Value;
            GameObject em = Emitter();
            // Any value other than this special name is played as a single game sound event
            // instead of the boss beam sounds.
            if (snd != "@voidling_spinbeam")
            {
                // Generic: any configured game sound event as a one-shot from our emitter.
                try { RoR2.Util.PlaySound(snd, em); SetEmitterVolume(); } catch { }
                return;
            }
            try
            {
                string enter = EntityStates.VoidRaidCrab.SpinBeamAttack.enterSoundString;
                // The playing ID is kept so StopBeam can cut the enter sound short.
                if (!string.IsNullOrEmpty(enter)) beamEnterId = RoR2.Util.PlaySound(enter, em);
                RoR2.Audio.LoopSoundDef ld = EntityStates.VoidRaidCrab.SpinBeamAttack.loopSound;     // the beam loop
                if (ld)
                {
                    if (!string.IsNullOrEmpty(ld.startSoundName)) RoR2.Util.PlaySound(ld.startSoundName, em);
                    beamStop = ld.stopSoundName;
                }
                SetEmitterVolume();
            }
            catch (Exception e) { OneShotReworkPlugin.Log.LogWarning("Beam sound: " + e.Message); }
        }

        void StopBeam()
        {
            // IDs and stop names are cleared afterwards, so a second StopBeam call plays nothing.
            try { if (beamEnterId != 0) AkStop.Stop(beamEnterId); } catch { }
            beamEnterId = 0;
            // Falls back to the body's own object if the emitter is already gone.
            try { if (!string.IsNullOrEmpty(beamStop)) RoR2.Util.PlaySound(beamStop, emitter ? emitter : gameObject); } catch { }
            beamStop = null;
        }

        /// <summary>
        /// Ends the beam if the body is destroyed while Empowered, otherwise the loop could keep
        /// playing.
        /// </summary>
        void OnDestroy() { if (wasEmpower) StopBeam(); }
        void Awake() { body = GetComponent<CharacterBody>(); }

        bool Active()
        {
            BuffDef d = OneShotReworkPlugin.ActiveBuff;
            return body && d && d.buffIndex != BuffIndex.None && body.HasBuff(d);
        }
        static bool Has(CharacterBody b, BuffDef d)
        {
            return b && d && d.buffIndex != BuffIndex.None && b.HasBuff(d);
        }

        void Update()
        {
            // Manual one-button press — ignored while typing in the chat.
            try
            {
                // The empower key is checked first, so the shield key is considered only when the
                // empower branch does not fire; the short-circuit order also means the chat search
                // runs only after a key press.
                if (OneShotReworkPlugin.ManualEnabled.Value && Has(body, OneShotReworkPlugin.ReadyBuff) &&
                    OneShotReworkPlugin.Pressed(OneShotReworkPlugin.ManualKey.Value) && IsLocalPlayer() && !ChatOpen())
                    OneShotReworkPlugin.RequestEmpower(body);
                else if (OneShotReworkPlugin.ShieldKeyEnabled.Value && Has(body, OneShotReworkPlugin.ReadyBuff) &&
                    OneShotReworkPlugin.Pressed(OneShotReworkPlugin.ShieldKey.Value) && IsLocalPlayer() && !ChatOpen())
                    OneShotReworkPlugin.RequestShield(body);
            }
            catch { }

            bool emp = Has(body, OneShotReworkPlugin.EmpowerBuff);
            // Beam sounds start and stop only when the Empower buff appears or disappears.
            if (emp != wasEmpower)
            {
                wasEmpower = emp;
                if (emp) StartBeam(); else StopBeam();
            }
            bool cur = Active();
            if (cur == wasActive) return;
            wasActive = cur;
            // The implosion sound plays only when the Active buff appears, not when it ends.
            if (!cur) return;
            try
            {
                // An empty override falls back to ImplosionSound, then to a fixed game event.
                string sfx = OneShotReworkPlugin.SoundOverride.Value;
                if (string.IsNullOrEmpty(sfx)) sfx = OneShotReworkPlugin.ImplosionSound;
                if (string.IsNullOrEmpty(sfx)) sfx = "Play_nullifier_death_vortex_explode";
                Util.PlaySound(sfx, gameObject);
            }
            catch (Exception e) { OneShotReworkPlugin.Log.LogWarning(e.Message); }
        }

        /// <summary>True when this body belongs to a local (couch/keyboard) player.</summary>
        bool IsLocalPlayer()
        {
            try
            {
                // A body counts as local when any local user's cached body is this exact body.
                foreach (var u in LocalUserManager.readOnlyLocalUsersList)
                    if (u != null && u.cachedBody == body) return true;
            }
            catch { }
            return false;
        }

        /// <summary>True while any local player's chat input is open.</summary>
        static bool ChatOpen()
        {
            try
            {
                // Any open chat input blocks the manual keys.
                foreach (ChatBox cb in UnityEngine.Object.FindObjectsOfType<ChatBox>())
                    if (cb && cb.showInput) return true;
            }
            catch { }
            return false;
        }

        void OnGUI()
        {
            // Reuses the buff states Update recorded, so the tint shows only while Active or
            // Empowered.
            if (!wasActive && !wasEmpower) return;
            // The camera is the local player's eye, so a screen tint is purely first-person.
            if (!OneShotReworkPlugin.ScreenTint.Value || !IsLocalPlayer()) return;
            // One shared 1x1 white texture, coloured by GUI.color when drawn.
            if (!tintTex) { tintTex = new Texture2D(1, 1); tintTex.SetPixel(0, 0, Color.white); tintTex.Apply(); }
            Color old = GUI.color;
            float strength = Mathf.Clamp01(OneShotReworkPlugin.TintStrength.Value);
            // Protected: purple vortex. Empowered: soft pink.
            GUI.color = wasEmpower ? new Color(1f, 0.35f, 0.75f, strength * 0.60f) : new Color(0.20f, 0.00f, 0.32f, strength);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tintTex);
            GUI.color = old;
        }
    }

    /// <summary>Keeps all Risk of Options references in one non-inlined method, so they load only when it is called.</summary>
    internal static class RiskOfOptionsCompat
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Init()
        {
            // Only the two key binds and three toggles are exposed in the menu; the other settings
            // appear only in the config file.
            RiskOfOptions.ModSettingsManager.SetModDescription("Reworked one-shot protection: recharge at full health, empower and manual shield keys.");
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.KeyBindOption(OneShotReworkPlugin.ManualKey));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.KeyBindOption(OneShotReworkPlugin.ShieldKey));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(OneShotReworkPlugin.ManualEnabled));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(OneShotReworkPlugin.ShieldKeyEnabled));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(OneShotReworkPlugin.ScreenTint));
        }
    }
}
