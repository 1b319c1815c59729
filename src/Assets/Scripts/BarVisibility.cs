using UnityEngine;

// Sits on a health/duration bar container: its bars show only while health and duration bars are on.
public class BarVisibility : MonoBehaviour
{
    private void Start()
    {
        Refresh();
    }

    private void Update()
    {
        Refresh();
    }

    private void Refresh()
    {
        bool show = VisualSettings.ShowHealthBars;
        for (int i = 0; i < transform.childCount; i++)
        {
            GameObject child = transform.GetChild(i).gameObject;
            // This runs every frame, so only children whose state differs are toggled.
            if (child.activeSelf != show)
            {
                child.SetActive(show);
            }
        }
    }
}
