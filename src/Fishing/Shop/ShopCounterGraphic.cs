/*
 * Builds the counter art as four flat-coloured quads laid out from the top edge of the
 * RectTransform. They are a body reaching up to 76 units below the top, a canopy trapezoid inset
 * 80 units at each side, and two bands from 76 to 98 and from 98 to 105 units down. The colours
 * are fixed, so the Graphic's own color is not applied.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fishing.Shop
{
    /// <summary>Draws the counter canopy and front fascia without adding imported display art.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ShopCounterGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            Add(vh, new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax - 76), new Vector2(r.xMax, r.yMax - 76), new Vector2(r.xMax, r.yMin), new Color32(158, 106, 65, 255));
            Add(vh, new Vector2(r.xMin, r.yMax - 76), new Vector2(r.xMin + 80, r.yMax), new Vector2(r.xMax - 80, r.yMax), new Vector2(r.xMax, r.yMax - 76), new Color32(206, 153, 90, 255));
            Add(vh, new Vector2(r.xMin, r.yMax - 98), new Vector2(r.xMin, r.yMax - 76), new Vector2(r.xMax, r.yMax - 76), new Vector2(r.xMax, r.yMax - 98), new Color32(177, 121, 65, 255));
            Add(vh, new Vector2(r.xMin, r.yMax - 105), new Vector2(r.xMin, r.yMax - 98), new Vector2(r.xMax, r.yMax - 98), new Vector2(r.xMax, r.yMax - 105), new Color32(143, 92, 51, 255));
        }

        /// <summary>
        /// Adds four vertices and two triangles that share vertex a; indices start at
        /// currentVertCount so each quad stays valid after earlier ones.
        /// </summary>
        private static void Add(VertexHelper v, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
        {
            int i = v.currentVertCount;
            v.AddVert(a, color, Vector2.zero);
            v.AddVert(b, color, Vector2.zero);
            v.AddVert(c, color, Vector2.zero);
            v.AddVert(d, color, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2);
            v.AddTriangle(i, i + 2, i + 3);
        }
    }
}
