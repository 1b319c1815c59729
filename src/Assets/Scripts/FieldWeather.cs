/*
 * Stores three on/off weather options, rain, lightning and shadow, in PlayerPrefs as 1 or 0. An
 * option never set reads as on, and each change is saved at once.
 */
using UnityEngine;

public static class FieldWeather
{
    private const string RainEnabledKey = "WeatherRain";
    private const string LightningEnabledKey = "WeatherLightning";
    private const string ShadowEnabledKey = "WeatherShadow";

    public static bool RainEnabled
    {
        get => GetSetting(RainEnabledKey);
        set => SetSetting(RainEnabledKey, value);
    }

    public static bool LightningEnabled
    {
        get => GetSetting(LightningEnabledKey);
        set => SetSetting(LightningEnabledKey, value);
    }

    public static bool ShadowEnabled
    {
        get => GetSetting(ShadowEnabledKey);
        set => SetSetting(ShadowEnabledKey, value);
    }

    private static bool GetSetting(string key)
    {
        // Any stored value other than 0 counts as on.
        return PlayerPrefs.GetInt(key, 1) != 0;
    }

    private static void SetSetting(string key, bool value)
    {
        PlayerPrefs.SetInt(key, value ? 1 : 0);
        PlayerPrefs.Save();
    }
}
