/*
 * Lists the active mods as text rows each time the object is enabled, cloning a template label
 * under its own parent. The rows come from the party's mod names or from the locally loaded mod
 * packs, depending on displayLobbyModList. The whole canvas stays hidden when the mod state is
 * VANILLA. Clones from the previous enable are kept in clones and destroyed first, so rows do not
 * pile up across enables.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class ModpackList : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI modListExample;
    [SerializeField] private bool displayLobbyModList;
    [SerializeField] private Canvas canvas;
    private List<GameObject> clones = new List<GameObject>();

    private void OnEnable()
    {
        // The clones of the last enable give way to the current list.
        foreach (GameObject clone in clones)
        {
            Destroy(clone);
        }
        clones.Clear();
        canvas.enabled = Disk.ModState != Disk.EModState.VANILLA;
        if (canvas.enabled)
        {
            // Shown while cloned, so that the clones are shown too; hidden again below.
            modListExample.enabled = true;
            if (displayLobbyModList)
            {
                foreach (string s in Game.party.mods)
                {
                    GameObject clone = Instantiate(modListExample.gameObject, modListExample.transform.parent);
                    clone.GetComponent<TextMeshProUGUI>().text = s;
                    clones.Add(clone);
                }
            }
            else
            {
                foreach (Disk.LoadedModPack loadedModPack in Disk.LoadedModPacks)
                {
                    // The version is added only when it is above 1. A pack named Foo by Bar reads
                    // "Foo (Bar)" at version 1 and "Foo 3 (Bar)" at version 3.
                    string modText = loadedModPack.info.Name + (loadedModPack.info.Version > 1 ? $" {loadedModPack.info.Version}" : string.Empty)
                       + " (" + loadedModPack.info.Author + ")";
                    GameObject clone = Instantiate(modListExample.gameObject, modListExample.transform.parent);
                    clone.GetComponent<TextMeshProUGUI>().text = modText;
                    clones.Add(clone);
                }
            }
            modListExample.enabled = false;
        }
    }
}
