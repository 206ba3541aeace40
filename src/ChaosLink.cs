namespace SpiderJumpscare;

using System;
using System.Reflection;
using UnityEngine;

// Soft link to an optional ChaosMod plugin. We read its static
// ChaosPlugin.Active and ChaosPlugin.Multiplier fields by reflection; when the
// module isn't installed, Active is simply false and the multiplier is 1.
internal static class ChaosLink
{
    private static FieldInfo _active, _mult;
    private static float _nextSearch;

    private static bool Find()
    {
        if (_active != null && _mult != null) return true;
        // Searches at most every 2 s of unscaled time until the plugin type and both fields are found, because
        // scanning every loaded assembly on each call would be costly.
        if (Time.unscaledTime < _nextSearch) return false;
        _nextSearch = Time.unscaledTime + 2f;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t = null;
            try { t = asm.GetType("ChaosMod.ChaosPlugin", false); } catch { }
            if (t == null) continue;
            _active = t.GetField("Active", BindingFlags.Public | BindingFlags.Static);
            _mult = t.GetField("Multiplier", BindingFlags.Public | BindingFlags.Static);
            return _active != null && _mult != null;
        }
        return false;
    }

    internal static bool Active => Find() && (bool)_active.GetValue(null);

    /// <summary>
    /// Clamped to at least 1, so this can only shorten spawn waits, never lengthen them.
    /// </summary>
    internal static float Multiplier => Active ? Mathf.Max(1f, (float)_mult.GetValue(null)) : 1f;
}
