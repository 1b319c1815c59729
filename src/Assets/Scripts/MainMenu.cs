/*
 * Awake wires the buttons and fills the personal-best label once; Continue is shown only while a
 * saved run exists, and a failed resume hides it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// HUD parts, numbered from zero in declared order.
/// </summary>
public enum HudElement
{
	Health,
	Time,
	Level,
	Wave,
	GobbosLeft,
	Spell,
	Item,
	Kills,
	Buttons,
	ExpBar
}

// The "Menu" scene's script: a new run goes to character select ("Castle"), Continue resumes a saved Insane run.
public class MainMenu : MonoBehaviour
{
    [SerializeField] Button newRunButton;
    [SerializeField] Button continueButton;
    [SerializeField] TextMeshProUGUI personalBestText;

    void Awake()
    {
        // Each serialized reference is checked first, so an unassigned one is skipped instead of
        // throwing.
        if (newRunButton)
            newRunButton.onClick.AddListener(OnNewRunClicked);
        if (continueButton)
        {
            continueButton.gameObject.SetActive(RunSaveManager.HasSavedRun);
            continueButton.onClick.AddListener(OnContinueClicked);
        }
        if (personalBestText)
            personalBestText.text = ScoreManager.GetFormattedPersonalBest(true);
    }

    public void OnNewRunClicked()
    {
        SceneManager.LoadScene("Castle");
    }

    public void OnContinueClicked()
    {
        if (RunSaveManager.TryPreparePendingLoad())
            SceneManager.LoadScene("Field");
        else if (continueButton)
            continueButton.gameObject.SetActive(false);
    }
}
