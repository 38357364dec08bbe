/*
 * Gives a model a constant small roll wobble. Unless doNotGraze is set, it also periodically rolls
 * a random chance to blend one blend shape between 0 and 100, flipping isGrazing each time.
 */
using UnityEngine;

public class CowGrazeAnimation : MonoBehaviour
{
    [SerializeField]
    private int blendShapeIndex = 1;  
    [SerializeField]
    private SkinnedMeshRenderer skinnedMeshRenderer;
    [SerializeField]
    private float changePositionEverySecond = 3f;
    [SerializeField]
    private float chancesToChangePosition = 0.3f;
    [SerializeField]
    private bool doNotGraze;
    [SerializeField]
    private bool isGrazing;

    private float seed;
    private float timer;
    
    void Awake()
    {
        seed = Random.value;
        // The timer starts at a random value in 0–1, so instances don't reach their checks on the
        // same frame.
        timer = seed;
        skinnedMeshRenderer.SetBlendShapeWeight(blendShapeIndex, isGrazing ? 100 : 0);
    }

    void Update()
    {
        // Mathf.Sin is used directly as degrees, so the roll swings only ±1°. The seed shifts the
        // phase per instance.
        transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, transform.localEulerAngles.y, Mathf.Sin(Time.time * 4 + seed));
        if (doNotGraze) return;

        timer += Time.deltaTime;
        if (timer > changePositionEverySecond)
        {
            timer = 0;
            // With the defaults, a 0.3 chance per 3 s check gives about one switch every 10 s on
            // average (3 / 0.3).
            if (Random.value < chancesToChangePosition)
            {
                if (isGrazing)
                {
                    StartCoroutine(BlendTo(0));
                }
                else
                {
                    StartCoroutine(BlendTo(100));
                }
                // The flag flips immediately, before the blend has finished.
                isGrazing = !isGrazing;
            }
        }
    }

    System.Collections.IEnumerator BlendTo(float value)
    {
        var startValue = skinnedMeshRenderer.GetBlendShapeWeight(blendShapeIndex);
        float duration = 1;
        float time = 0;
    
        while (time < duration)
        {
            skinnedMeshRenderer.SetBlendShapeWeight(blendShapeIndex, Mathf.Lerp(startValue, value, time));
            // Time advances at 0.5–1× real time, so each blend takes roughly 1–2 s.
            time+= Time.deltaTime * (Random.value * 0.5f + 0.5f);
            yield return new WaitForEndOfFrame();
        }
    }
}
