/*
 * Draws a UI quad that fills its rect as a parallelogram, with the corners offset by skewX
 * horizontally and skewY vertically.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkewedRect : Graphic  {   
    [SerializeField] private float skewX;
    [SerializeField] private float skewY;
     
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        base.OnPopulateMesh(vh);
        var rect = this.GetPixelAdjustedRect();
        var vector = new Vector4(
            rect.x,                           
            rect.y,                        
            rect.x + rect.width,             
            rect.y + rect.height
        );
        var color32 = (Color32)color;
        vh.Clear();
        // Bottom corners shift by -skewX and top corners by +skewX, while left corners shift by
        // -skewY and right corners by +skewY. A 100-wide rect at x 0 with skewX 10 spans -10..90
        // at the bottom and 10..110 at the top.
        vh.AddVert(new Vector3(vector.x - skewX, vector.y - skewY), color32, new Vector2(0f, 0f));
        vh.AddVert(new Vector3(vector.x + skewX, vector.w - skewY), color32, new Vector2(0f, 1f));
        vh.AddVert(new Vector3(vector.z + skewX, vector.w + skewY), color32, new Vector2(1f, 1f));
        vh.AddVert(new Vector3(vector.z - skewX, vector.y + skewY), color32, new Vector2(1f, 0f));
 
        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(2, 3, 0);
    }
}
