/*
 * Asset storing a rod's display name and a level that the property setter clamps into 0–14.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Fishing/Rod Type", fileName = "Rod")]
public sealed class FishingRodDefinition : ScriptableObject
{
    public string DisplayName;
    [SerializeField, Range(0f, 14f)] private float level;

    public float Level
    {
        get => level;
        set => level = Mathf.Clamp(value, 0f, 14f);
    }
}
