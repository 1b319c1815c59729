using UnityEngine;

public static class AudioManager
{
    private const string VolumePercentKey = "VolumePercent";

    public static int VolumePercent
    {
        get => PlayerPrefs.GetInt(VolumePercentKey, 100);
        set
        {
            PlayerPrefs.SetInt(VolumePercentKey, value);
            PlayerPrefs.Save();
            // The sliders only set the percent, so the music that is playing takes it here.
            ApplyVolumeToAllSources();
        }
    }

    public static float MasterVolume => VolumePercent / 100f;

    public static void ApplyVolumeToAllSources()
    {
        float volume = MasterVolume;
        foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
        {
            source.volume = volume;
        }
    }
}
