using UnityEngine;

/// <summary>Keeps struggle travel inside its task box for every heading.</summary>
public static class FishStruggleMotion {
    // cos(45deg) plus a small margin: reject only real inward motion after floating-point drift.
    public const float TowardLineLimit = 0.7072f;

    public static bool CanTravel(Vector2 position, Vector2 heading, Vector2 toLine, Rect bounds, float stepDistance) {
        if (bounds.width <= 0f || bounds.height <= 0f || heading.sqrMagnitude < 0.001f) return false;
        heading.Normalize();
        // This rejects any heading within about 45° of the direction toward the line.
        if (toLine.sqrMagnitude > 0.0001f && Vector2.Dot(heading, toLine.normalized) > TowardLineLimit) return false;

        // Clamp the start into the bounds so slight outside drift does not reject an escape.
        float step = Mathf.Clamp(stepDistance, 0.0001f, Mathf.Min(bounds.width, bounds.height) * 0.25f);
        Vector2 origin = new Vector2(Mathf.Clamp(position.x, bounds.xMin, bounds.xMax), Mathf.Clamp(position.y, bounds.yMin, bounds.yMax));
        // The step is capped at a quarter of the box's smaller side, so a long step in a small box
        // still leaves headings that fit.
        Vector2 next = origin + heading * step;
        const float epsilon = 0.00001f;
        return next.x >= bounds.xMin - epsilon && next.x <= bounds.xMax + epsilon
            && next.y >= bounds.yMin - epsilon && next.y <= bounds.yMax + epsilon;
    }

    public static Vector2 ChooseDirection(Vector2 position, Vector2 preferred, Vector2 toLine, Rect bounds, float stepDistance) {
        // The fallback order is the given heading, then directly away from the line, then straight
        // down.
        preferred = preferred.sqrMagnitude > 0.001f ? preferred.normalized : (toLine.sqrMagnitude > 0.001f ? -toLine.normalized : Vector2.down);
        if (CanTravel(position, preferred, toLine, bounds, stepDistance)) return preferred;
        Vector2 best = Vector2.zero;
        float bestDot = float.NegativeInfinity;
        // This tries 16 headings 22.5° apart and keeps the valid one closest to the preferred
        // heading.
        for (int i = 0; i < 16; i++) {
            float angle = i * Mathf.PI / 8f;
            Vector2 candidate = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // Snap tiny trigonometric noise to exact axis directions.
            if (Mathf.Abs(candidate.x) < 0.00001f) candidate.x = 0f;
            if (Mathf.Abs(candidate.y) < 0.00001f) candidate.y = 0f;
            if (!CanTravel(position, candidate, toLine, bounds, stepDistance)) continue;
            float dot = Vector2.Dot(candidate, preferred);
            if (dot > bestDot) { best = candidate; bestDot = dot; }
        }
        // This stays zero when no heading passes, so callers get no movement.
        return best;
    }
}
