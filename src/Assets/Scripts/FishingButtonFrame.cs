/*
 * Image that draws its sprite as three horizontal strips. The left and right caps come from the
 * first and last 400 sprite pixels and are scaled to the rect's height. The middle strip stretches
 * the 8-pixel column at 300–308 across the remaining width.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/Fishing Button Frame")]
public sealed class FishingButtonFrame : Image
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        if (sprite == null || sprite.texture == null)
            return;

        Rect r = GetPixelAdjustedRect();
        Rect s = sprite.rect;
        // Caps are limited to half the rect width so they never overlap. For a sprite 200 high and
        // a rect of 100×50, the caps are Min(50, 100), which is 50 each, leaving the middle strip
        // 0 wide.
        float frameWidth = Mathf.Min(r.width * 0.5f, r.height * 400f / s.height);
        AddStrip(mesh, new Rect(r.xMin, r.yMin, frameWidth, r.height), s, 0f, 400f);
        AddStrip(mesh, new Rect(r.xMin + frameWidth, r.yMin, r.width - frameWidth * 2f, r.height), s,
            300f, 308f);
        AddStrip(mesh, new Rect(r.xMax - frameWidth, r.yMin, frameWidth, r.height), s,
            s.width - 400f, s.width);
    }

    /// <summary>
    /// Converts sprite-relative pixel columns fromX–toX into UVs over the whole texture, so
    /// atlas-packed sprites sample their own region. Each call adds one quad as two triangles.
    /// </summary>
    private void AddStrip(VertexHelper mesh, Rect destination, Rect source, float fromX, float toX)
    {
        float width = sprite.texture.width;
        float height = sprite.texture.height;
        float u0 = (source.x + fromX) / width;
        float u1 = (source.x + toX) / width;
        float v0 = source.yMin / height;
        float v1 = source.yMax / height;
        // Index base so this quad's triangles point at its own vertices after earlier strips.
        int index = mesh.currentVertCount;
        mesh.AddVert(new Vector3(destination.xMin, destination.yMin), color, new Vector2(u0, v0));
        mesh.AddVert(new Vector3(destination.xMin, destination.yMax), color, new Vector2(u0, v1));
        mesh.AddVert(new Vector3(destination.xMax, destination.yMax), color, new Vector2(u1, v1));
        mesh.AddVert(new Vector3(destination.xMax, destination.yMin), color, new Vector2(u1, v0));
        mesh.AddTriangle(index, index + 1, index + 2);
        mesh.AddTriangle(index + 2, index + 3, index);
    }
}
