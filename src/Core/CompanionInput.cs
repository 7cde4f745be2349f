/*
 * Turns configuration text into Unity key codes and modifier hotkeys, formats them back into text,
 * and polls Unity's legacy Input API for them. ParseHotkey splits a combo string into modifier
 * flags plus one key, and it hands each non-modifier token to ParseKey. FormatKeyName and
 * FormatHotkey write strings that the two parsers read back to the same value. Polling goes
 * through the GetKey/GetKeyDown/GetKeyUp wrappers, which treat None and exceptions as not pressed.
 */
using UnityEngine;

namespace PeakCompanion.Core;

/// <summary>
/// A key plus the exact set of required modifiers. A default value has Key equal to None and no
/// modifiers, so IsHotkeyDown never reports it as pressed.
/// </summary>
public struct HotkeyBinding
{
    public UnityEngine.KeyCode Key;
    public bool Alt;
    public bool Ctrl;
    public bool Shift;

    public bool HasModifiers => Alt || Ctrl || Shift;
}

public static class InputKeyHelper
{
    /// <summary>
    /// Trims the input, checks the mouse aliases, then falls back to a case-insensitive enum parse.
    /// Blank input, unknown names and a parse result of None all return fallback.
    /// </summary>
    public static KeyCode ParseKey(string raw, UnityEngine.KeyCode fallback = UnityEngine.KeyCode.C)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        string s = raw.Trim();

        // User-facing names count mouse buttons from 1 while KeyCode counts from 0. So "Mouse4"
        // maps to Mouse3, "Mouse5" to Mouse4, "Mouse6" to Mouse5, "Mouse7" to Mouse6 and "Mouse3"
        // to Mouse2. These aliases must be checked before Enum.TryParse, which would read "Mouse4"
        // as KeyCode.Mouse4.
        if (s.Equals("Mouse4", System.StringComparison.OrdinalIgnoreCase) ||
            s.Equals("XButton1", System.StringComparison.OrdinalIgnoreCase) ||
            s.Equals("MouseBack", System.StringComparison.OrdinalIgnoreCase))
            return UnityEngine.KeyCode.Mouse3;

        if (s.Equals("Mouse5", System.StringComparison.OrdinalIgnoreCase) ||
            s.Equals("XButton2", System.StringComparison.OrdinalIgnoreCase) ||
            s.Equals("MouseForward", System.StringComparison.OrdinalIgnoreCase))
            return UnityEngine.KeyCode.Mouse4;

        if (s.Equals("Mouse6", System.StringComparison.OrdinalIgnoreCase))
            return UnityEngine.KeyCode.Mouse5;
        if (s.Equals("Mouse7", System.StringComparison.OrdinalIgnoreCase))
            return UnityEngine.KeyCode.Mouse6;

        if (s.Equals("MiddleMouse", System.StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Mouse3", System.StringComparison.OrdinalIgnoreCase))
            return UnityEngine.KeyCode.Mouse2;

        // The None check stops the literal text "None" from replacing the fallback.
        if (System.Enum.TryParse(s, true, out UnityEngine.KeyCode parsed) && parsed != UnityEngine.KeyCode.None)
            return parsed;

        return fallback;
    }

    /// <summary>
    /// Inverse of the alias table in ParseKey, so Mouse3 prints as "Mouse4" and ParseKey reads that
    /// back as Mouse3. Every other key uses its enum name, which Enum.TryParse reads back directly.
    /// </summary>
    public static string FormatKeyName(UnityEngine.KeyCode key)
    {
        return key switch
        {
            UnityEngine.KeyCode.Mouse3 => "Mouse4",
            UnityEngine.KeyCode.Mouse4 => "Mouse5",
            UnityEngine.KeyCode.Mouse5 => "Mouse6",
            UnityEngine.KeyCode.Mouse6 => "Mouse7",
            UnityEngine.KeyCode.Mouse2 => "MiddleMouse",
            _ => key.ToString(),
        };
    }

    /// <summary>
    /// Modifier words only set flags. Every other token goes through ParseKey with None as its
    /// fallback, and the last recognised key wins, so "A+B" yields B. Unrecognised tokens are
    /// ignored. If no key token is recognised, the whole fallback is returned, so "Ctrl+Alt" alone
    /// gives back fallback and not a modifier-only binding.
    /// </summary>
    public static HotkeyBinding ParseHotkey(string raw, HotkeyBinding fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        // Splitting on both '+' and space makes "Ctrl+Shift+F5" and "ctrl shift f5" equal, and
        // RemoveEmptyEntries drops the gaps left by doubled separators.
        string[] parts = raw.Split(new[] { '+', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return fallback;

        var binding = new HotkeyBinding();
        UnityEngine.KeyCode keyCode = UnityEngine.KeyCode.None;

        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i].Trim();

            // Left and right variants fold into one side-independent flag, which matches IsAltHeld
            // accepting either side; Ctrl and Shift below work the same way.
            if (part.Equals("Alt", System.StringComparison.OrdinalIgnoreCase) ||
                part.Equals("LeftAlt", System.StringComparison.OrdinalIgnoreCase) ||
                part.Equals("RightAlt", System.StringComparison.OrdinalIgnoreCase))
            {
                binding.Alt = true;
                continue;
            }

            if (part.Equals("Ctrl", System.StringComparison.OrdinalIgnoreCase) ||
                part.Equals("Control", System.StringComparison.OrdinalIgnoreCase) ||
                part.Equals("LeftControl", System.StringComparison.OrdinalIgnoreCase) ||
                part.Equals("RightControl", System.StringComparison.OrdinalIgnoreCase))
            {
                binding.Ctrl = true;
                continue;
            }

            if (part.Equals("Shift", System.StringComparison.OrdinalIgnoreCase) ||
                part.Equals("LeftShift", System.StringComparison.OrdinalIgnoreCase) ||
                part.Equals("RightShift", System.StringComparison.OrdinalIgnoreCase))
            {
                binding.Shift = true;
                continue;
            }

            // Using None as the fallback lets an unrecognised token pass without overwriting a key
            // found earlier.
            UnityEngine.KeyCode parsedKey = ParseKey(part, UnityEngine.KeyCode.None);
            if (parsedKey != UnityEngine.KeyCode.None)
                keyCode = parsedKey;
        }

        if (keyCode == UnityEngine.KeyCode.None)
            return fallback;

        binding.Key = keyCode;
        return binding;
    }

    /// <summary>
    /// Modifiers are always written in the order Ctrl, Alt, Shift, then the key. For example,
    /// Alt+Ctrl on Mouse3 becomes "Ctrl+Alt+Mouse4", which ParseHotkey turns back into the same
    /// binding.
    /// </summary>
    public static string FormatHotkey(HotkeyBinding binding)
    {
        var parts = new System.Collections.Generic.List<string>(4);
        if (binding.Ctrl) parts.Add("Ctrl");
        if (binding.Alt) parts.Add("Alt");
        if (binding.Shift) parts.Add("Shift");
        parts.Add(FormatKeyName(binding.Key));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Either physical side counts; the Ctrl and Shift checks below follow the same rule.
    /// </summary>
    public static bool IsAltHeld()
    {
        return GetKey(UnityEngine.KeyCode.LeftAlt) || GetKey(UnityEngine.KeyCode.RightAlt);
    }

    public static bool IsCtrlHeld()
    {
        return GetKey(UnityEngine.KeyCode.LeftControl) || GetKey(UnityEngine.KeyCode.RightControl);
    }

    public static bool IsShiftHeld()
    {
        return GetKey(UnityEngine.KeyCode.LeftShift) || GetKey(UnityEngine.KeyCode.RightShift);
    }

    /// <summary>
    /// True only on the frame the key goes down, and only if the held modifiers match the binding
    /// exactly. Extra modifiers also fail, so plain H does not fire on Alt+H, and Ctrl+H does not
    /// fire on Ctrl+Shift+H.
    /// </summary>
    public static bool IsHotkeyDown(HotkeyBinding binding)
    {
        if (binding.Key == UnityEngine.KeyCode.None)
            return false;

        if (!GetKeyDown(binding.Key))
            return false;

        if (binding.Alt != IsAltHeld()) return false;
        if (binding.Ctrl != IsCtrlHeld()) return false;
        if (binding.Shift != IsShiftHeld()) return false;

        return true;
    }

    /// <summary>
    /// True when <paramref name="plainKey"/> is the panel key but the hotkey also includes modifiers
    /// (e.g. panel H vs Alt+H) and every required modifier is held — avoids e.g. Alt+H companion toggle.
    /// </summary>
    public static bool IsHotkeyModifierSuppressingPlainKey(UnityEngine.KeyCode plainKey, HotkeyBinding panelHotkey)
    {
        // A panel hotkey without modifiers, or one on a different key, never suppresses anything.
        if (plainKey == UnityEngine.KeyCode.None || panelHotkey.Key != plainKey || !panelHotkey.HasModifiers)
            return false;

        // A modifier that is not required counts as satisfied. Unlike IsHotkeyDown, extra held
        // modifiers are ignored here, and the key's own state is not checked.
        bool altOk = !panelHotkey.Alt || IsAltHeld();
        bool ctrlOk = !panelHotkey.Ctrl || IsCtrlHeld();
        bool shiftOk = !panelHotkey.Shift || IsShiftHeld();

        return altOk && ctrlOk && shiftOk;
    }

    /// <summary>
    /// A None key short-circuits to false, and any exception from Input is swallowed as false, so
    /// polling never throws into callers; GetKey and GetKeyUp below follow the same pattern.
    /// </summary>
    public static bool GetKeyDown(UnityEngine.KeyCode key)
    {
        if (key == UnityEngine.KeyCode.None) return false;
        try { return Input.GetKeyDown(key); }
        catch { return false; }
    }

    public static bool GetKey(UnityEngine.KeyCode key)
    {
        if (key == UnityEngine.KeyCode.None) return false;
        try { return Input.GetKey(key); }
        catch { return false; }
    }

    public static bool GetKeyUp(UnityEngine.KeyCode key)
    {
        if (key == UnityEngine.KeyCode.None) return false;
        try { return Input.GetKeyUp(key); }
        catch { return false; }
    }
}
