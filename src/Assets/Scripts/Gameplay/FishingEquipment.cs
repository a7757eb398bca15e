/*
 * Computes a composite fishing level as a weighted average of rod level, bait level and
 * proficiency mapped onto 0–14. It uses that level to classify an encounter and to scale a copy of
 * baseline QTE settings. Each frame, Update smooths the bait's speed relative to the water current
 * into RodMovementSpeed. That smoothed value and the speed the player commands through the cast
 * controller decide whether the hook counts as slow. EvaluateBite multiplies speed, bait and
 * fish-state factors into a bite probability capped per species, and RecordCatch counts catches
 * and forwards them to the active loadout panel.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Fishing.Shop;

/// <summary>
/// Combines rod, bait and proficiency into a composite level and feeds it into the existing catch flow:
/// bite chance from bait movement, encounter classification and QTE tuning.
/// It deliberately does not duplicate QTE, rarity or capture UI.
/// </summary>
[DisallowMultipleComponent, DefaultExecutionOrder(600)]
public sealed class FishingEquipment : MonoBehaviour
{
    [Header("Existing casting controller")] public FishingCastController Cast;
    [Header("Bait and temporary bonuses")]
    public FishingBaitDefinition Bait;
    public bool BaitAvailable = true;
    [Range(0, 3)] public float SpecialBiteMultiplier = 1f;

    [Header("Composite level: rod type, bait and proficiency")]
    public FishingRodDefinition Rod;
    [Tooltip("Fallback rating used only when no Rod Type asset is assigned."), SerializeField]
    [FormerlySerializedAs("RodLevel"), Range(0, 14)]
    private float rodLevel = 0f;
    [Range(0, 100)] public float Proficiency = 0f;

    public float RodLevel
    {
        // The assigned Rod asset wins; the serialized rodLevel is read only while Rod is null.
        get => Rod != null ? Rod.Level : rodLevel;
        set
        {
            // Clearing Rod makes the getter return the value just set, clamped to the same 0–14
            // range the composite calculation uses.
            Rod = null;
            rodLevel = Mathf.Clamp(value, 0f, 14f);
        }
    }
    [HideInInspector] public float LineLevel = 1f;
    public const float ReservedLineLength = 12f;
    [HideInInspector] public float LineLength = 65f;
    public static float MaximumDepthForLine(float lineLength)
    {
        // The last 12 units of line are held back, so the default 65 reaches a depth of 53 and a
        // line of 12 or shorter reaches 0, never below.
        return Mathf.Max(0f, lineLength - ReservedLineLength);
    }
    public float MaximumFishingDepth => MaximumDepthForLine(LineLength);
    [HideInInspector] public float HookLevel = 1f;
    [Range(0, 1)] public float HookTapGainBonus, HookMistakeReduction;
    [Range(0.1f, 1f)] public float RushDurationMultiplier = 1f;
    public float RodMovementSpeed { get; private set; }
    public int CaughtCount { get; private set; }
    public FishSpeciesDefinition LastCaughtSpecies { get; private set; }
    [System.Serializable]
    public sealed class PowerWeights
    {
        [HideInInspector] public float LineStrength;
        [HideInInspector] public float LineLength;
        [HideInInspector] public float Hook;
        [Min(0f)] public float Rod = .5f;
        [Min(0f)] public float Bait = .3f;
        [Min(0f)] public float Proficiency = .2f;
    }
    public PowerWeights Weights = new PowerWeights();
    /// <summary>
    /// Maps 0–100 linearly onto 0–14, so 50 gives 7.
    /// </summary>
    public float ProficiencyLevel => Mathf.Lerp(0f, 14f, Mathf.Clamp01(Proficiency / 100f));
    public float CompositeLevel => CalculatePower();
    [Header("Bait-speed sampling relative to water")]
    [Min(0f)] public float SpeedResponse = 5f;
    [Tooltip("Tolerates the scene's slow passive sinking; faster residual motion still lowers bite chance."), Min(0f)]
    public float StationarySpeedThreshold = .25f;
    [Range(0, .5f)] public float MovingBiteMultiplier = .08f;

    /// <summary>
    /// True only when the player commands no more than .05 and both the smoothed and the
    /// instantaneous relative speed are under the threshold, floored at .001.
    /// </summary>
    public bool IsHookSlow => CurrentCommandedBaitSpeed <= .05f &&
        Mathf.Max(RodMovementSpeed, CurrentRelativeBaitSpeed) < Mathf.Max(.001f, StationarySpeedThreshold);

    public enum EncounterMode { Qte, AutomaticCatch, GuaranteedEscape }
    [System.Serializable]
    public struct BiteFactors
    {
        public float RodSpeed, Bait, FishNature, Special, Probability;
    }

    void Awake()
    {
        if (Cast == null) Cast = GetComponent<FishingCastController>();
    }

    void Update() { SampleRodSpeed(Time.deltaTime); }

    public void SampleRodSpeed(float deltaTime)
    {
        // The target drops to zero out of the water or while the QTE locks input, so the smoothed
        // speed decays rather than freezing.
        float target = Cast != null && Cast.IsUnderwater && !Cast.QteInputLocked ? CurrentRelativeBaitSpeed : 0f;
        // Exponential smoothing that does not depend on frame rate: with SpeedResponse 5 and a
        // frame of .02 s the step is 1 - e^-0.1 ≈ .095 of the gap. A response of zero or less
        // snaps straight to the target.
        RodMovementSpeed = Mathf.Lerp(RodMovementSpeed, target, SpeedResponse <= 0f ? 1f :
            1f - Mathf.Exp(-SpeedResponse * Mathf.Max(0f, deltaTime)));
    }

    public float RequiredLineLength(Fish fish)
    {
        // A fish with no definition falls back to a minimum of 20.
        float levelRequirement = fish != null && fish.Definition != null ? fish.Definition.MinimumLineLength : 20f;
        // Depth is measured down from the waterline, and a fish above it counts as depth 0.
        float targetDepth = fish != null && Cast != null ? Mathf.Max(0f, Cast.WaterlineY - fish.transform.position.y) : 0f;
        // For example, a minimum of 20 with a fish 15 below the waterline needs max(20, 15 + 12) =
        // 27.
        return Mathf.Max(levelRequirement, targetDepth + ReservedLineLength);
    }

    public float CalculatePower(float requiredLength = 0f)
    {
        return CalculateCompositeLevel(RodLevel, Bait != null ? Bait.Level : 0f,
            Proficiency, Weights);
    }

    public static float CalculateCompositeLevel(float rodLevel, float baitLevel,
        float proficiency, PowerWeights weights)
    {
        // Line Strength, Line Length and Hook weights are kept only for old
        // scene data and take no part in the calculation.
        PowerWeights w = weights ?? new PowerWeights();
        // The rod is clamped to 0–14, while the bait level is used unclamped.
        float rod = Mathf.Clamp(rodLevel, 0f, 14f);
        float bait = baitLevel;
        float skillLevel = Mathf.Lerp(0f, 14f, Mathf.Clamp01(proficiency / 100f));
        // Negative weights count as zero.
        float rodPart = Mathf.Max(0f, w.Rod), baitPart = Mathf.Max(0f, w.Bait),
              skillPart = Mathf.Max(0f, w.Proficiency);
        float sum = rodPart + baitPart + skillPart;
        // When every weight is zero, the result falls back to the plain mean of the three levels.
        if (sum <= .0001f) return (rod + bait + skillLevel) / 3f;
        // With the default weights .5/.3/.2 (sum 1), rod 10, bait 6 and proficiency 50 (level 7)
        // give 5 + 1.8 + 1.4 = 8.2.
        return (rod * rodPart + bait * baitPart + skillLevel * skillPart) / sum;
    }

    public static EncounterMode Classify(float power, int fishLevel)
    {
        // The fish level is clamped to 1–12 before comparing. At power 8.2, a level-5 fish differs
        // by -3.2 and is caught automatically. A level-11 fish differs by 2.8 and always escapes,
        // and anything between plays a QTE.
        float difference = Mathf.Clamp(fishLevel, 1, 12) - power;
        if (difference <= -3f) return EncounterMode.AutomaticCatch;
        if (difference >= 2f) return EncounterMode.GuaranteedEscape;
        return EncounterMode.Qte;
    }

    public BiteFactors EvaluateBite(FishSpeciesDefinition species, float hunger, float appetite, float alarm, float speed)
    {
        var result = default(BiteFactors);
        // Without a species, with bait flagged unavailable, or with no bait, every factor stays
        // zero.
        if (species == null || !BaitAvailable || Bait == null) return result;
        // The largest of the passed speed, the commanded speed and the relative speed is used, so
        // any one of them can mark the line as moving.
        float actualSpeed = Mathf.Max(Mathf.Max(0f, speed), Mathf.Max(CurrentCommandedBaitSpeed, CurrentRelativeBaitSpeed));
        // A moving line never produces a bite; stationary/slow handling can still activate the fish.
        float stationary = StationaryBiteMultiplier(actualSpeed);
        float speedCurve = species.SpeedMultiplier(actualSpeed);
        result.RodSpeed = stationary * speedCurve;
        // Dividing by .75 makes a bait multiplier of .75 neutral (1), and the result is capped at
        // 1.5.
        result.Bait = Mathf.Min(1.5f, species.BaitMultiplier(Bait) / .75f);
        // Hunger moves this factor from .9 to 1.05, and full alarm halves it.
        result.FishNature = Mathf.Max(0f, species.BaseBiteChance * species.Appetite * appetite)
            * Mathf.Lerp(.9f, 1.05f, Mathf.Clamp01(hunger)) * Mathf.Lerp(1f, .5f, Mathf.Clamp01(alarm));
        result.Special = Mathf.Clamp(SpecialBiteMultiplier, 0f, 3f);
        // The stationary factor only gates the probability: any value below 1 zeroes it. So
        // MovingBiteMultiplier affects the reported RodSpeed but never the probability.
        result.Probability = stationary < 1f ? 0f :
            Mathf.Clamp(speedCurve * result.Bait * result.FishNature * result.Special, 0f, species.MaximumBiteChance);
        return result;
    }

    public float CurrentCommandedBaitSpeed => Cast == null || !Cast.IsUnderwater || Cast.QteInputLocked
        ? 0f : Cast.UnderwaterMoveInput.magnitude * Cast.UnderwaterMoveSpeed;
    /// <summary>
    /// The water current is subtracted, so bait drifting with the current reads as stationary.
    /// </summary>
    public float CurrentRelativeBaitSpeed => Cast == null || !Cast.IsUnderwater || Cast.QteInputLocked
        ? 0f : (Cast.Velocity - (Cast.FishingLine != null ? Cast.FishingLine.WaterCurrent : Vector2.zero)).magnitude;

    public float StationaryBiteMultiplier(float speed)
    {
        float threshold = Mathf.Max(.001f, StationarySpeedThreshold);
        // Both the measured speed and the commanded input have to be near zero for the full
        // multiplier.
        if (speed < threshold && CurrentCommandedBaitSpeed <= .05f) return 1f;
        return Mathf.Clamp01(MovingBiteMultiplier);
    }

    public void RecordCatch(Fish fish)
    {
        CaughtCount++;
        LastCaughtSpecies = fish != null ? fish.Definition : null;
        // The panel is notified only when one is active.
        Scene4EquipmentLoadoutPanel.Active?.NotifyFishCaught(fish);
    }

    // Scales the QTE by how far the fish's level exceeds the composite level.
    public FishingQteSession.Settings BuildQteSettings(FishingQteSession.Settings baseline, Fish fish, float power)
    {
        var s = baseline.Copy();
        // h maps the level difference -3..2, the same bounds Classify uses, onto 0..1, so d = -0.5
        // gives h = .5. Each Lerp below runs from its easy end at h = 0 to its hard end at h = 1.
        float d = fish.Level - power, h = Mathf.InverseLerp(-3, 2, d);
        s.InitialProgress = .65f;
        s.ProgressPerTap *= Mathf.Lerp(1.25f, .65f, h) * (1 + Mathf.Clamp01(HookTapGainBonus));
        s.WrongKeyPenalty *= 1f - Mathf.Clamp01(HookMistakeReduction);
        s.MaximumTapInterval *= Mathf.Lerp(1.2f, .7f, h);
        s.SteadyDrain *= Mathf.Lerp(.7f, 1.4f, h);
        s.MissedTapDrain *= Mathf.Lerp(.75f, 1.4f, h);
        s.ReleasedWDrain *= Mathf.Lerp(.8f, 1.35f, h);
        // The direction-change window is overwritten before scaling, so the baseline's value is
        // ignored; at h = 1 it becomes roughly .59–.91 s.
        s.DirectionChangeSeconds = new Vector2(.9f, 1.4f);
        s.DirectionChangeSeconds *= Mathf.Lerp(1.3f, .65f, h);
        // Forces exactly one round whatever the baseline allowed.
        s.MinimumRounds = s.MaximumRounds = 1;
        s.ChangeDirectionDuringRound = true;
        s.SliderSpeed *= Mathf.Lerp(.8f, 1.5f, h);
        // The green zone is scaled around its midpoint, widened 1.25× when easy and narrowed to
        // .65× when hard, then clamped to 0–1. For example, (.4, .6) at h = 1 becomes (.435,
        // .565).
        float mid = (s.GreenRange.x + s.GreenRange.y) * .5f, half = Mathf.Abs(s.GreenRange.y - s.GreenRange.x) * .5f;
        s.GreenRange = new Vector2(Mathf.Clamp01(mid - half * Mathf.Lerp(1.25f, .65f, h)), Mathf.Clamp01(mid + half * Mathf.Lerp(1.25f, .65f, h)));
        return s;
    }
}
