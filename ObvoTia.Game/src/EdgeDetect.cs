using UnityEngine;

/// <summary>
/// The camera of a preview picture: it renders every frame only while asked to, and otherwise
/// once on each call to Render.
/// </summary>
[RequireComponent(typeof(Camera))]
public class EdgeDetect : MonoBehaviour
{
	private Camera previewCamera;

	private Camera PreviewCamera => previewCamera ? previewCamera : (previewCamera = GetComponent<Camera>());

	public bool IsConstantRenderingEnabled
	{
		set
		{
			PreviewCamera.enabled = value;
		}
	}

	public void Render()
	{
		PreviewCamera.Render();
	}
}
