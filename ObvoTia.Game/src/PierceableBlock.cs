/*
 * Swaps a track block's mesh between the library's pierced mesh (Pierce) and the mesh it started
 * with (Cap). With ignorePiercingOperations set, every method returns at once and the block keeps
 * its own mesh and material.
 */
using UnityEngine;

public class PierceableBlock : MonoBehaviour
{
    [SerializeField] private MeshFilter meshFilter;
    [SerializeField] private MeshRenderer meshRenderer;
    [SerializeField] private bool ignorePiercingOperations = false;

    private Mesh originalMesh;

    void Awake()
    {
        if (ignorePiercingOperations)
            return;

        // Saved so Cap can restore it after Pierce has replaced the shared mesh.
        originalMesh = meshFilter.sharedMesh;
    }

    void Start()
    {
        if (ignorePiercingOperations)
            return;

        meshRenderer.sharedMaterial = Game.i.library.trackPartMaterial;
    }

    public void Pierce()
    {
        if (ignorePiercingOperations)
            return;
        
        meshFilter.sharedMesh = Game.i.library.piercedBlock;
    }

    public void Cap()
    {
        if (ignorePiercingOperations)
            return;
        
        meshFilter.sharedMesh = originalMesh;
    }
}
