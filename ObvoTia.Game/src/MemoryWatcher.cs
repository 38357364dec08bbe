using TMPro;
using UnityEngine;

/// <summary>
/// Displays how many object are loaded in memory.
/// </summary>
public class MemoryWatcher : MonoBehaviour
{
    public TextMeshProUGUI textMesh;
    private string format;

    private void Start()
    {
        // The label's initial text is the format string: {0} receives the object count and {1} the
        // first object's name.
        format = textMesh.text;
    }

    private void Update()
    {
        var objects = FindObjectsOfType(typeof(Object));
        textMesh.text = string.Format(format, objects.Length, objects[0].name);
    }
}
