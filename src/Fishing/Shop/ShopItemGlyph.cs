/*
 * Draws one of several flat pictograms, chosen by Kind, into its RectTransform without a texture.
 * Each shape is given in fractions of the rect, where (0,0) is the bottom-left corner and (1,1)
 * the top-right, and P maps these fractions to local positions. Quad, Line and Disc build on
 * Polygon, which appends a two-triangle quad. Most parts use the Graphic color, while some inner
 * details use fixed colours. Kind is a plain field, so callers must mark vertices dirty after
 * changing it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fishing.Shop
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ShopItemGlyph : MaskableGraphic
    {
        public int Kind;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Kinds 0 to 5 have their own shapes; any other value, negative included, falls to the
            // last branch.
            if (Kind == 0)
            {
                Line(vh, .12f, .15f, .84f, .88f, .045f, color);
                Line(vh, .84f, .88f, .85f, .35f, .018f, color);
                Disc(vh, .34f, .29f, .10f, color);
            }
            else if (Kind == 1)
            {
                Line(vh, .65f, .83f, .65f, .34f, .05f, color);
                Line(vh, .65f, .34f, .45f, .18f, .05f, color);
                Line(vh, .45f, .18f, .25f, .35f, .05f, color);
                Line(vh, .25f, .35f, .25f, .52f, .05f, color);
                Line(vh, .25f, .52f, .37f, .43f, .05f, color);
            }
            else if (Kind == 2)
            {
                Quad(vh, .20f, .20f, .78f, .66f, color);
                Quad(vh, .15f, .66f, .83f, .76f, color);
                Quad(vh, .38f, .32f, .60f, .54f, new Color32(239, 214, 168, 255));
            }
            else if (Kind == 3)
            {
                Quad(vh, .27f, .24f, .73f, .77f, color);
                Quad(vh, .18f, .18f, .82f, .28f, color);
                Quad(vh, .18f, .75f, .82f, .85f, color);
                // Draws four thin strips, each 0.02 of the height, at y 0.33, 0.42, 0.51 and 0.60.
                for (int i = 0; i < 4; i++) Quad(vh, .29f, .33f + i * .09f, .71f, .35f + i * .09f, new Color32(219, 191, 141, 255));
            }
            else if (Kind == 4)
            {
                Quad(vh, .12f, .18f, .88f, .75f, color);
                Quad(vh, .18f, .27f, .82f, .62f, new Color32(109, 173, 178, 255));
                Quad(vh, .35f, .75f, .65f, .82f, color);
            }
            else if (Kind == 5)
            {
                Quad(vh, .25f, .16f, .76f, .72f, color);
                Line(vh, .40f, .72f, .40f, .86f, .045f, color);
                Line(vh, .40f, .86f, .62f, .86f, .045f, color);
                Line(vh, .62f, .86f, .62f, .72f, .045f, color);
                Quad(vh, .35f, .27f, .65f, .43f, new Color32(203, 158, 99, 255));
            }
            else
            {
                Quad(vh, .20f, .17f, .69f, .82f, new Color32(132, 160, 132, 255));
                Quad(vh, .33f, .23f, .82f, .88f, color);
                Disc(vh, .57f, .55f, .12f, new Color32(240, 215, 164, 255));
            }
        }

        private Vector2 P(float x, float y)
        {
            Rect r = rectTransform.rect;
            // For a rect with xMin -50 and width 100, x 0.25 maps to -25.
            return new Vector2(r.xMin + r.width * x, r.yMin + r.height * y);
        }

        private void Quad(VertexHelper v, float x0, float y0, float x1, float y1, Color c)
        {
            Polygon(v, P(x0,y0), P(x0,y1), P(x1,y1), P(x1,y0), c);
        }

        private static void Polygon(VertexHelper v, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint)
        {
            int i = v.currentVertCount;
            v.AddVert(a, tint, Vector2.zero);
            v.AddVert(b, tint, Vector2.zero);
            v.AddVert(c, tint, Vector2.zero);
            v.AddVert(d, tint, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2);
            v.AddTriangle(i, i + 2, i + 3);
        }

        /// <summary>
        /// Strokes a segment as a quad offset along its perpendicular. Width is a fraction of the
        /// rect width only, so on a 100-wide rect a 0.045 stroke is 4.5 units thick whatever the
        /// height.
        /// </summary>
        private void Line(VertexHelper v, float x0, float y0, float x1, float y1, float width, Color c)
        {
            Vector2 a = P(x0, y0), b = P(x1, y1);
            Vector2 n = new Vector2(-(b - a).y, (b - a).x).normalized * (rectTransform.rect.width * width * .5f);
            Polygon(v, a - n, a + n, b + n, b - n, c);
        }

        /// <summary>
        /// Fans 16 triangles from a centre vertex to 17 rim vertices, the first and last at the
        /// same angle to close the ring. P scales the radius on each axis separately, so a
        /// non-square rect turns the disc into an ellipse.
        /// </summary>
        private void Disc(VertexHelper v, float x, float y, float radius, Color c)
        {
            int center = v.currentVertCount;
            Vector2 p = P(x, y);
            v.AddVert(p, c, Vector2.zero);
            for (int i = 0; i <= 16; i++)
            {
                float a = i * Mathf.PI * 2 / 16;
                v.AddVert(P(x + Mathf.Cos(a) * radius, y + Mathf.Sin(a) * radius), c, Vector2.zero);
                // Skips i 0 because the first triangle needs two rim vertices.
                if (i > 0) v.AddTriangle(center, center + i, center + i + 1);
            }
        }
    }
}
