/*
 * Scrolls a RectTransform sideways at speed units per second in the direction of limit's sign, and
 * snaps it back to x 0 once |x| passes |limit|. Awake picks a random start between 0 and the
 * unflipped limit.
 */
using UnityEngine;

public class Marquee : MonoBehaviour
{
	public float limit = -279.8f;
	public float speed = 1f;
	public bool reverse = false;
	public bool useOffset = true;

	float offset = 0.0f;

	RectTransform tr;

	// Use this for initialization
	void Awake()
	{
		if (useOffset)
		{
			offset = Random.value * limit;
		}

		if (reverse)
		{
			limit = -limit;
		}

		tr = GetComponent<RectTransform>();

		tr.anchoredPosition = new Vector2(offset, tr.anchoredPosition.y);
	}

	// Update is called once per frame
	void Update()
	{
		tr.anchoredPosition = new Vector2(tr.anchoredPosition.x + Mathf.Sign(limit) * Time.deltaTime * speed, tr.anchoredPosition.y);

		if (Mathf.Abs(tr.anchoredPosition.x) > Mathf.Abs(limit))
		{
			tr.anchoredPosition = new Vector2(0.0f, tr.anchoredPosition.y);
		}
	}
}
