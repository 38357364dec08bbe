/*
 * Animates a TextMeshPro label by shifting each visible character's quad vertically along a sine
 * wave that is offset per letter, while shouldWave is set. Update restarts the AnimateText
 * coroutine on every frame that the flag is on and stops it when the flag is off. Each frame the
 * coroutine forces TextMeshPro to regenerate the mesh, moves every character's four vertices
 * around their centre, and pushes the edited vertex arrays back into the rendered meshes.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using System.Linq;

[RequireComponent(typeof(TextMeshProUGUI))]
public class TextWave : MonoBehaviour
{
  public bool shouldWave;
  TextMeshProUGUI mesh;

  private void Awake()
  {
    mesh = GetComponent<TextMeshProUGUI>();
  }

  private void Update()
  {
    if(shouldWave)
    {
      if(routine != null) StopCoroutine(routine);
      routine = StartCoroutine(AnimateText());
    }
    else
    {
      if(routine != null) StopCoroutine(routine);
    }
  }

  Coroutine routine;

  /// <summary>
  /// Per-character state; originalVertices keeps the first vertex array fetched for that character
  /// and is reused on later frames.
  /// </summary>
  struct VertexAnim
  {
    public float angleRange;
    public float angle;
    public float speed;
    public Vector3[] originalVertices; 
  }

  IEnumerator AnimateText()
  {
    TMP_TextInfo textInfo = mesh.textInfo;
    // The buffer is sized for 1024 characters and indexed by character position in the text.
    VertexAnim[] vertexAnim = new VertexAnim[1024];
    for(int i = 0; i < 1024; i++)
    {
      vertexAnim[i].angleRange = Random.Range(10f, 25f);
      vertexAnim[i].speed = Random.Range(1f, 3f);
    }


    System.Action<bool> animate = (bool isRandom) =>
    {
      if(!mesh.isActiveAndEnabled) return;
      
      TMP_MeshInfo[] cachedMeshInfoVertexData = textInfo.CopyMeshInfoVertexData();

      for(int i = 0; i < textInfo.characterInfo.Length; i++)
      {
        if(!textInfo.characterInfo[i].isVisible) continue;

        VertexAnim vertex = vertexAnim[i];

        int materialIndex = textInfo.characterInfo[i].materialReferenceIndex;
        int vertexIndex = textInfo.characterInfo[i].vertexIndex;
        // The first pass stores a copy of the vertex data, and later passes read that stored
        // array, so each frame transforms from the same source positions rather than from already
        // moved ones.
        Vector3[] vertices = vertex.originalVertices == null ? cachedMeshInfoVertexData[materialIndex].vertices.ToArray() : vertex.originalVertices;
        vertex.originalVertices = vertices;

        // The offset is the midpoint of corners 0 and 2, the quad's diagonal, kept to x and y;
        // subtracting it centres the quad on the origin for the transform, and adding it back
        // afterwards restores its place.
        Vector3 offset = (Vector2)((vertices[vertexIndex] + vertices[vertexIndex + 2]) / 2);
        Vector3[] destinationVertices = textInfo.meshInfo[materialIndex].vertices;

        destinationVertices[vertexIndex] = vertices[vertexIndex] - offset;
        destinationVertices[vertexIndex + 1] = vertices[vertexIndex + 1] - offset;
        destinationVertices[vertexIndex + 2] = vertices[vertexIndex + 2] - offset;
        destinationVertices[vertexIndex + 3] = vertices[vertexIndex + 3] - offset;

        vertex.angle = Mathf.SmoothStep(-vertex.angleRange, vertex.angleRange, Random.value);
      
        Vector3 randPos = new Vector3(Random.Range(-0.25f, 0.25f), Random.Range(-0.25f, 0.25f), 0);
        // In wave mode the vertical shift is sin(time * waveSpeed + i * waveShiftBetweenLetters)
        // times waveForce; with the defaults at time 0, letter 1 moves sin(2) * 10, about 9.1
        // units.
        if(!isRandom)
          randPos = new Vector3(0, Mathf.Sin(Time.time * waveSpeed + i * waveShiftBetweenLetters), 0);
      
        var matrix = Matrix4x4.TRS(randPos * waveForce, Quaternion.Euler(0, 0, 0), Vector3.one);

        destinationVertices[vertexIndex] = matrix.MultiplyPoint3x4(destinationVertices[vertexIndex]);
        destinationVertices[vertexIndex + 1] = matrix.MultiplyPoint3x4(destinationVertices[vertexIndex + 1]);
        destinationVertices[vertexIndex + 2] = matrix.MultiplyPoint3x4(destinationVertices[vertexIndex + 2]);
        destinationVertices[vertexIndex + 3] = matrix.MultiplyPoint3x4(destinationVertices[vertexIndex + 3]);

        destinationVertices[vertexIndex] += offset;
        destinationVertices[vertexIndex + 1] += offset;
        destinationVertices[vertexIndex + 2] += offset;
        destinationVertices[vertexIndex + 3] += offset;

        vertexAnim[i] = vertex;
      }

      // Writes the edited vertices into each sub-mesh, one per material, and uploads them to the
      // renderer.
      for(int i = 0; i < textInfo.meshInfo.Length; i++)
      {
        textInfo.meshInfo[i].mesh.vertices = textInfo.meshInfo[i].vertices;
        mesh.UpdateGeometry(textInfo.meshInfo[i].mesh, i);
      }
    };

    while(true)
    {
      // Regenerating first resets the vertices, so the wave is applied to fresh geometry each
      // frame.
      mesh.ForceMeshUpdate(false, false);
      animate(false);
      yield return new WaitForEndOfFrame();
    }
  }

  public float waveForce = 10.0f;
  public float waveShiftBetweenLetters = 2.0f;
  [Range(0.3f, 10f)]
  public float waveSpeed = 1.0f;
}
