/*
 * Bait asset created from the Fishing/Bait menu. Level is stored privately and clamped to 0–14 on
 * assignment, which matches its inspector range.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Fishing/Bait", fileName = "Bait")]
public sealed class FishingBaitDefinition : ScriptableObject
{
    public string DisplayName;
    public FishingBaitType Type;
    [SerializeField, Range(0f, 14f)] private float level;
    [Range(1, 5)]
    public int Size = 1;
    [Range(0f, 2f)]
    public float Attraction = 1f;

    public float Level
    {
        get => level;
        set => level = Mathf.Clamp(value, 0f, 14f);
    }
}
