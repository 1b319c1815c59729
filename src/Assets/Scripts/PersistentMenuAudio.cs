/*
 * Keeps a single menu music player alive across scene loads. The first instance survives each load
 * and plays only in the "Menu" and "Castle" scenes, and it takes its volume from
 * AudioManager.MasterVolume. Later copies silence themselves and are destroyed. Loading any other
 * scene destroys the surviving player.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class PersistentMenuAudio : MonoBehaviour
{
    private static PersistentMenuAudio instance;
    private AudioSource audioSource;

    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();

        // A later copy stops and disables its own source before it is destroyed. This way only the
        // surviving instance is heard, even during the frame before Destroy takes effect.
        if (instance != null && instance != this)
        {
            if (audioSource != null)
            {
                audioSource.playOnAwake = false;
                audioSource.Stop();
                audioSource.enabled = false;
            }

            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        if (audioSource != null)
        {
            audioSource.playOnAwake = false;
            // Volume is read again on every matching scene load, so a changed master volume
            // applies at the next Menu or Castle load.
            audioSource.volume = AudioManager.MasterVolume;

            if (IsMenuOrCastleScene(SceneManager.GetActiveScene().name))
            {
                audioSource.Play();
            }
        }

        // Only the kept instance subscribes. OnDestroy unsubscribes it and clears the static slot
        // so that a later copy can take over.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!IsMenuOrCastleScene(scene.name)) 
        {
            // Destroy the entire GameObject, not just the component
            Destroy(gameObject);
            return;
        }

        if (audioSource != null)
        {
            audioSource.volume = AudioManager.MasterVolume;
            if (!audioSource.isPlaying) 
            {
                audioSource.Play();
            }
        }
    }

    private bool IsMenuOrCastleScene(string sceneName) => 
        sceneName == "Menu" || sceneName == "Castle";
}
