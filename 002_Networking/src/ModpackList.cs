using UnityEngine;
using TMPro;

/// <summary>
/// Clones one template text per mod, either the party's list or the locally loaded packs.
/// </summary>
public class ModpackList : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI modListExample;
    [SerializeField] private bool displayLobbyModList;
    [SerializeField] private Canvas canvas;

    private void OnEnable()
    {
        canvas.enabled = Disk.ModState != Disk.EModState.VANILLA;
        if (canvas.enabled)
        {
            if (displayLobbyModList)
            {
                // Each enable adds new clones without removing older ones.
                foreach (string s in Game.party.mods)
                {
                    Instantiate(modListExample.gameObject, modListExample.transform.parent).GetComponent<TextMeshProUGUI>().text = s;
                }
            }
            else
            {
                foreach (Disk.LoadedModPack loadedModPack in Disk.LoadedModPacks)
                {
                    // Version is shown only when above 1, for example "Name 2 (Author)".
                    string modText = loadedModPack.info.Name + (loadedModPack.info.Version > 1 ? $" {loadedModPack.info.Version}" : string.Empty)
                       + " (" + loadedModPack.info.Author + ")";
                    Instantiate(modListExample.gameObject, modListExample.transform.parent).GetComponent<TextMeshProUGUI>().text = modText;
                }
            }
            modListExample.enabled = false;
        }
    }
}
