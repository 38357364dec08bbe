/*
 * Makes the attached camera render a depth texture at startup, leaving any mode already requested
 * untouched.
 */
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(Camera))]
public class EnableCameraDepthInForward : MonoBehaviour
{
  private void Start()
  {
    Set();
  }

  void Set()
  {
    if(GetComponent<Camera>().depthTextureMode == DepthTextureMode.None){
        GetComponent<Camera>().depthTextureMode = DepthTextureMode.Depth;
    }
  }
}
