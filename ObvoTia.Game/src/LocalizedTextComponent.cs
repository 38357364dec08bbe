/*
 * Shows the line named by lineID in a TextMeshPro text on the same object. It refreshes on every
 * language change until destroyed.
 */
using System;
using UnityEngine;


public class LocalizedTextComponent : MonoBehaviour
{
    public string lineID = string.Empty;
    private TMPro.TextMeshProUGUI textMesh;

    void Start()
    {
        // An empty lineID throws before subscribing.
        if (lineID.Length <= 0)
            throw new Exception("NO LOC FOR " + gameObject.name);

        textMesh = GetComponent<TMPro.TextMeshProUGUI>();
        UpdateText();
        Localization.onLanguageChanged += UpdateText;
    }

    private void OnDestroy()
    {
        Localization.onLanguageChanged -= UpdateText;
    }

    void UpdateText()
    {
        textMesh.text = Localization.Get(lineID.ToUpper());
        textMesh.enabled = false;
        textMesh.enabled = true;
    }
}
