/*
 * Stores the player's display toggles in PlayerPrefs as 1 or 0. There are six fixed options plus
 * one per HudElement value, and each one reads as on until it is set. Every setter saves
 * immediately.
 */
using UnityEngine;

public static class VisualSettings
{
    private const string ShowDamageNumbersKey = "ShowDamageNumbers";
    private const string ShowAoeIndicatorsKey = "ShowAoeIndicators";
    private const string ShowHealthBarsKey = "ShowHealthBars";
    private const string ShowAnimationsKey = "ShowAnimations";
    private const string ShowStatusNumbersKey = "ShowStatusNumbers";
    private const string ShowStatusColorsKey = "ShowStatusColors";
    private const string HudVisibleKeyPrefix = "HudVisible_";

    public static bool ShowDamageNumbers
    {
        get => GetSetting(ShowDamageNumbersKey);
        set => SetSetting(ShowDamageNumbersKey, value);
    }

    public static bool ShowAoeIndicators
    {
        get => GetSetting(ShowAoeIndicatorsKey);
        set => SetSetting(ShowAoeIndicatorsKey, value);
    }

    public static bool ShowHealthBars
    {
        get => GetSetting(ShowHealthBarsKey);
        set => SetSetting(ShowHealthBarsKey, value);
    }

    public static bool ShowAnimations
    {
        get => GetSetting(ShowAnimationsKey);
        set => SetSetting(ShowAnimationsKey, value);
    }

    public static bool ShowStatusNumbers
    {
        get => GetSetting(ShowStatusNumbersKey);
        set => SetSetting(ShowStatusNumbersKey, value);
    }

    public static bool ShowStatusColors
    {
        get => GetSetting(ShowStatusColorsKey);
        set => SetSetting(ShowStatusColorsKey, value);
    }

    /// <summary>
    /// The key is HudVisible_ followed by the enum member's name, so renaming a member drops its
    /// stored choice back to on.
    /// </summary>
    public static bool IsHudVisible(HudElement element)
    {
        return GetSetting(HudVisibleKeyPrefix + element);
    }

    public static void SetHudVisible(HudElement element, bool visible)
    {
        SetSetting(HudVisibleKeyPrefix + element, visible);
    }

    // Every setting is on until the player turns it off.
    private static bool GetSetting(string key)
    {
        return PlayerPrefs.GetInt(key, 1) != 0;
    }

    private static void SetSetting(string key, bool value)
    {
        PlayerPrefs.SetInt(key, value ? 1 : 0);
        PlayerPrefs.Save();
    }
}
