/*
 * Holds one fish species' tuning as an editor-created asset: level, spawn weight, habitat band,
 * bite nature, preferred rod speed, perception, movement, schooling and line length. Two methods
 * turn the tuning into bite factors. BaitMultiplier scores a bait by size limit and type, and
 * SpeedMultiplier scores bait speed against the preferred band. Properties clamp assigned values,
 * and renamed fields keep their saved data through FormerlySerializedAs.
 */
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "Fishing/Fish Species", fileName = "FishSpecies")]
public sealed class FishSpeciesDefinition : ScriptableObject {
    /// <summary>
    /// FormerlySerializedAs lets assets saved under the old public field name load into this
    /// private field.
    /// </summary>
    [SerializeField, FormerlySerializedAs("Level"), Range(1, 12)] private int level = 1;
    /// <summary>
    /// Range only limits the inspector, so the setter clamps code assignments to 1..12 as well.
    /// </summary>
    public int Level { get => level; set => level = Mathf.Clamp(value, 1, 12); }
    public string DisplayName;
    [Min(0.01f)] public float SpawnWeight = 1f;
    [Tooltip("Vertical range within the assigned layer: 0 is its bottom and 1 is its top.")]
    public Vector2 HabitatHeight = new Vector2(0.15f, 0.85f);

    [HideInInspector] public int BaitBalanceVersion;
    public FishSchoolStyle SchoolStyle;

    [Header("Biting: fish nature")]
    [Range(0f, 1f)] public float BaseBiteChance = 0.85f;
    [Range(0.05f, 0.95f)] public float MaximumBiteChance = 0.95f;
    [Range(0f, 1f)] public float Caution = 0.4f;
    [Range(0.2f, 2f)] public float Appetite = 1f;
    [Range(1, 5)] public int MaximumBaitSize = 3;
    public BaitPreference[] Baits = System.Array.Empty<BaitPreference>();

    [Header("Rod-controlled bait speed, world units per second")]
    public Vector2 PreferredSpeed = new Vector2(0f, 0.12f);
    [Min(0.1f)] public float SpeedTolerance = 0.8f;
    [Range(0f, 1f)] public float PoorSpeedMultiplier = 0.2f;

    [Header("Perception and one-roll investigation")]
    [Min(0.2f)] public float DetectionRadius = 3f;
    [Min(0.05f)] public float MouthContactDistance = 0.18f;
    public Vector2 InvestigationSeconds = new Vector2(0.8f, 1.6f);
    public Vector2 RejectedBaitCooldown = new Vector2(4f, 8f);
    [Min(0.5f)] public float ApproachTimeout = 12f;

    [Header("Movement and school")]
    [SerializeField, FormerlySerializedAs("CruiseSpeed"), Min(0f)] private float cruiseSpeed = 1.5f;
    public float CruiseSpeed { get => cruiseSpeed; set => cruiseSpeed = Mathf.Max(0f, value); }
    [SerializeField, FormerlySerializedAs("ApproachSpeed"), Min(0f)] private float approachSpeed = 2f;
    public float ApproachSpeed { get => approachSpeed; set => approachSpeed = Mathf.Max(0f, value); }
    [SerializeField, FormerlySerializedAs("FleeSpeed"), Min(0f)] private float fleeSpeed = 4.5f;
    public float FleeSpeed { get => fleeSpeed; set => fleeSpeed = Mathf.Max(0f, value); }
    [Min(0.1f)] public float SchoolRadius = 6f;
    [Min(0.1f)] public float SchoolTargetSeconds = 5f;
    [Min(0.05f)] public float SeparationDistance = 0.65f;
    [Min(0f)] public float AlarmPropagationRadius = 6f;
    [Min(0f)] public float AlarmRecoveryPerSecond = 0.045f;

    [Header("Gear comparison")]
    [Min(1f)] public float MinimumLineLength = 30f;

    /// <summary>
    /// Integer division groups levels: 1–4 give tier 0, 5–8 give 1, 9–12 give 2.
    /// </summary>
    public int Tier => Mathf.Clamp((Level - 1) / 4, 0, 2);

    public float BaitMultiplier(FishingBaitDefinition bait) {
        // A null bait, or one larger than the species accepts, cannot be bitten at all.
        if (bait == null || bait.Size > MaximumBaitSize) return 0f;
        // Worms skip the Baits list entirely, so a Worm entry there has no effect.
        if (bait.Type == FishingBaitType.Worm) return 0.75f * Mathf.Max(0f, bait.Attraction);
        if (Baits != null) {
            // The first entry with a matching type wins, later duplicates are ignored, and no
            // match falls through to zero.
            foreach (BaitPreference preference in Baits) {
                if (preference != null && preference.Type == bait.Type) return Mathf.Max(0f, preference.Multiplier) * Mathf.Max(0f, bait.Attraction);
            }
        }
        return 0f;
    }

    public float SpeedMultiplier(float speed) {
        // Sorting and flooring the pair lets an inverted or negative range work: (0.3, 0.1) gives
        // low 0.1 and high 0.3.
        float low = Mathf.Max(0f, Mathf.Min(PreferredSpeed.x, PreferredSpeed.y));
        float high = Mathf.Max(low, Mathf.Max(PreferredSpeed.x, PreferredSpeed.y));
        float distance = speed < low ? low - speed : speed > high ? speed - high : 0f;
        // With defaults (0–0.12, tolerance 0.8, poor 0.2), speed 0.52 is 0.4 outside, so t is 0.5
        // and the factor is 0.6; speeds of 0.92 or more give 0.2.
        return Mathf.Lerp(1f, PoorSpeedMultiplier, Mathf.Clamp01(distance / Mathf.Max(0.1f, SpeedTolerance)));
    }

    [System.Serializable] public sealed class BaitPreference { public FishingBaitType Type; [Range(0f, 2f)] public float Multiplier = 1f; }
}
