/*
 * Calls a static method named StopPlayingID on a type named AkSoundEngine, found by reflection
 * across the loaded assemblies and cached in static fields. It first looks for the overload taking
 * a single uint. If that is missing, it uses any overload whose first parameter is uint and fills
 * the other arguments with defaults. Every exception is swallowed.
 */
using System;
using System.Reflection;

namespace OneShotRework;

internal static class AkStop {
    private static MethodInfo stop;
    private static MethodInfo stopAny;
    /// <summary>
    /// Set before the lookup runs, so the single-uint search happens once per process even if it
    /// finds nothing or throws.
    /// </summary>
    private static bool searched;

    internal static void Stop(uint id) {
        // An id of zero returns at once and triggers no lookup.
        if (id == 0) return;
        try {
            if (!searched) {
                searched = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    Type t = null;
                    try { t = asm.GetType("AkSoundEngine", false); } catch { }
                    if (t == null) continue;
                    stop = t.GetMethod("StopPlayingID", new[] { typeof(uint) });
                    if (stop != null) break;
                }
            }
            if (stop != null) {
                stop.Invoke(null, new object[] { id });
                return;
            }
            // Unlike the first search, this one repeats on every call until a match is found.
            if (stopAny == null) {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    Type t = null;
                    try { t = asm.GetType("AkSoundEngine", false); } catch { }
                    if (t == null) continue;
                    foreach (var m in t.GetMethods()) {
                        var ps = m.GetParameters();
                        if (m.Name == "StopPlayingID" && ps.Length != 0 && ps[0].ParameterType == typeof(uint)) { stopAny = m; break; }
                    }
                    if (stopAny != null) break;
                }
            }
            if (stopAny != null) {
                var ps = stopAny.GetParameters();
                var args = new object[ps.Length];
                args[0] = id;
                for (int i = 1; i < ps.Length; i++) {
                    // Parameters after the id get 0 for int, a default instance for other value
                    // types and null otherwise; for example, parameters (uint, int, string)
                    // receive (id, 0, null).
                    args[i] = ps[i].ParameterType == typeof(int) ? 0
                        : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                }
                stopAny.Invoke(null, args);
            }
        } catch { }
    }
}
