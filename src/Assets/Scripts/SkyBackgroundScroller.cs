/*
 * Scrolls a sprite to the right without end. It moves the object and keeps a generated child copy
 * one tile to its left, wrapping the distance at tileSpacing so the pair repeats with no gap.
 * OnEnable checks the sprite, then creates or reuses the copy and mirrors its render settings.
 * Update advances the distance, and OnDisable restores the start position and hides the copy.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class SkyBackgroundScroller : MonoBehaviour
{
    [Min(0f)]
    [Tooltip("天空向右滚动的速度，单位：世界单位/秒。设为 0 可暂停。")]
    public float scrollSpeed = 0.2f;

    private SpriteRenderer sourceRenderer;
    private SpriteRenderer loopRenderer;
    private Vector3 initialPosition;
    private float initialCenterX;
    private float loopCenterOffsetX;
    private float tileSpacing;
    /// <summary>
    /// A double keeps the accumulated distance precise, and it always stays below tileSpacing.
    /// </summary>
    private double scrollDistance;
    private bool initialized;

    private void OnEnable()
    {
        sourceRenderer = GetComponent<SpriteRenderer>();
        // A zero-width sprite would give a tileSpacing of zero or less, so the component disables
        // itself instead.
        if (sourceRenderer.sprite == null || sourceRenderer.bounds.size.x <= Mathf.Epsilon)
        {
            Debug.LogWarning("天空滚动需要一个有效且宽度大于零的 Sprite。", this);
            enabled = false;
            return;
        }

        initialPosition = transform.position;
        initialCenterX = sourceRenderer.bounds.center.x;
        scrollDistance = 0d;

        // The copy is created once and reused on each later enable.
        if (loopRenderer == null)
        {
            GameObject loopObject = new GameObject("SkyLoopCopy");
            loopObject.layer = gameObject.layer;
            // Parented without keeping world position, so it inherits the parent's scale; its
            // position is rewritten in every ApplyPositions.
            loopObject.transform.SetParent(transform, false);
            loopRenderer = loopObject.AddComponent<SpriteRenderer>();
        }
        loopRenderer.gameObject.SetActive(true);
        loopRenderer.sprite = sourceRenderer.sprite;
        loopRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
        loopRenderer.color = sourceRenderer.color;
        loopRenderer.drawMode = sourceRenderer.drawMode;
        loopRenderer.size = sourceRenderer.size;
        loopRenderer.tileMode = sourceRenderer.tileMode;
        loopRenderer.flipX = sourceRenderer.flipX;
        loopRenderer.flipY = sourceRenderer.flipY;
        loopRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
        loopRenderer.sortingOrder = sourceRenderer.sortingOrder;
        loopRenderer.spriteSortPoint = sourceRenderer.spriteSortPoint;
        loopRenderer.maskInteraction = sourceRenderer.maskInteraction;
        loopRenderer.renderingLayerMask = sourceRenderer.renderingLayerMask;
        loopRenderer.enabled = sourceRenderer.enabled;

        float spriteWidth = sourceRenderer.bounds.size.x;
        // The overlap is 5% of one sprite pixel in world units. A sprite 10 units wide and 1000 px
        // across overlaps by 0.0005 units, hiding the seam.
        float adjacentOverlap = spriteWidth / sourceRenderer.sprite.rect.width * 0.05f;
        tileSpacing = spriteWidth - adjacentOverlap;
        // The copy is placed by its visual centre, so this offset between bounds centre and pivot
        // is subtracted later.
        loopCenterOffsetX = loopRenderer.bounds.center.x - loopRenderer.transform.position.x;
        initialized = true;
        ApplyPositions();
    }

    private void Update()
    {
        Advance(Time.deltaTime);
    }

    private void Advance(float deltaTime)
    {
        if (!initialized) return;
        // Negative speeds count as 0. With a spacing of 9.9995, a distance of 9.9 plus 0.2 wraps
        // to about 0.1005.
        scrollDistance = (scrollDistance + (double)Mathf.Max(0f, scrollSpeed) * deltaTime) % tileSpacing;
        ApplyPositions();
    }
    private void ApplyPositions()
    {
        float scrolledX = (float)scrollDistance;
        // The parent is moved first; the copy's world position is then set directly, overriding
        // the movement it inherited from the parent.
        transform.position = initialPosition + Vector3.right * scrolledX;
        // The copy's centre sits one spacing left of the source's centre. When the distance wraps,
        // the source jumps back onto the spot the copy held, and since both show the same image,
        // nothing visibly changes.
        loopRenderer.transform.position = new Vector3(
            initialCenterX + scrolledX - tileSpacing - loopCenterOffsetX,
            initialPosition.y,
            initialPosition.z);
    }

    private void OnDisable()
    {
        // 退出运行时恢复原始本地状态。
        if (!initialized) return;
        transform.position = initialPosition;
        if (loopRenderer != null) loopRenderer.gameObject.SetActive(false);
        initialized = false;
    }
}
