/*
 * Menu button with a 3D preview. While it is the selected, interactable object, it spins
 * observedObject and grows its RawImage preview toward bigSize. Otherwise it eases the object back
 * to a 180 degree yaw and shrinks the preview to its starting width. Hovering with the pointer
 * selects it, so mouse and gamepad share one highlight path.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FrontEndButton : MonoBehaviour, IPointerEnterHandler, ISelectHandler
{
	public bool interactable
	{
		get
		{
			return button.interactable;
		}
		set
		{
			button.interactable = value;
		}
	}
	public Transform observedObject;
	[SerializeField]
	private EdgeDetect itemCamera;
	private RawImage preview;
	internal Button button;
	/// <summary>
	/// The Button is looked up on demand, so listeners can be added even before Awake has run.
	/// </summary>
	public Button.ButtonClickedEvent onClick
	{
		get
		{
			if (!button)
			{
				button = GetComponent<Button>();
			}
			return button.onClick;
		}
	}
	public float bigSize = 420, smallSize = 320, rotateSpeed = 30, growSpeed = 20;
	private float resetTime = 0;
	private bool isInside
	{
		get
		{
			return interactable && EventSystem.current.currentSelectedGameObject == gameObject;
		}
	}
	public void OnSelect(BaseEventData data)
	{
		SoundPlayer.Play("sfx_ui_navigate");
	}
	public void OnPointerEnter(PointerEventData eventData)
	{
		EventSystem.current.SetSelectedGameObject(gameObject);
	}
	private void Awake()
	{
		button = GetComponent<Button>();
		preview = GetComponentInChildren<RawImage>();
		// The preview's starting width replaces any smallSize value set in the Inspector.
		smallSize = preview.rectTransform.sizeDelta.x;
	}
	internal void Start()
	{
		RenderMiniCamera();
	}
	private void Update()
	{
		if (isInside)
		{
			// Set to 1 on each selected frame and counted down afterwards, so the camera keeps
			// rendering for about one second after deselection and then stops.
			resetTime = 1;
			observedObject.Rotate(Vector3.up, rotateSpeed * Time.deltaTime);
			preview.rectTransform.sizeDelta = Vector2.one * Mathf.SmoothStep(preview.rectTransform.sizeDelta.x,
				bigSize, Time.deltaTime * growSpeed);
		}
		else
		{
			resetTime -= Time.deltaTime;
			observedObject.localRotation = Quaternion.Slerp(observedObject.localRotation,
				Quaternion.Euler(Vector3.up * 180), 10 * Time.deltaTime);
			preview.rectTransform.sizeDelta = Vector2.one * Mathf.SmoothStep(preview.rectTransform.sizeDelta.x,
				smallSize, Time.deltaTime * growSpeed);
		}
		if (resetTime > 0)
		{
			itemCamera.IsConstantRenderingEnabled = true;
		}
		else
		{
			itemCamera.IsConstantRenderingEnabled = false;
		}
	}
	protected void RenderMiniCamera()
	{
		itemCamera.Render();
	}
}
