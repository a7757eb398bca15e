/*
 * Tracks two kinds of claim on a fishing hook: a short list of fish behaviours allowed to approach
 * or investigate it, and a single Fish holding the hook, with an optional QTE reservation owner.
 * Investigation slots are refused while any hook reservation exists, and a successful TryClaim
 * empties the investigator list. Stale investigators are pruned lazily on reads. Disabling the
 * sensor drops every claim and calls OnQteFail on a still-spawned held fish.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Tracks which fish may investigate the hook and which fish currently holds the hook claim.
/// </summary>
[DisallowMultipleComponent]
public sealed class FishHookSensor : MonoBehaviour
{
    [Range(1, 2)] public int MaximumAttractedFish = 2;
    public FishingCastController Cast;
    public FishingEquipment Equipment;
    private Object qteReservation;

    /// <summary>
    /// Returns the first still-valid entry without removing stale ones; AttractedFishCount prunes
    /// before counting.
    /// </summary>
    public FishBehaviour Investigator => investigators.FirstOrDefault(IsValidInvestigator);
    public int AttractedFishCount { get { PruneInvestigators(); return investigators.Count; } }
    /// <summary>
    /// A current fish that is not spawned or not in the Hooked state does not count as a
    /// reservation.
    /// </summary>
    public bool HasHookReservation => qteReservation != null || CurrentFish != null && CurrentFish.IsSpawned && CurrentFish.State == Fish.FishState.Hooked;
    public Fish CurrentFish { get; private set; }

    private void Awake()
    {
        if (Cast == null) Cast = GetComponentInParent<FishingCastController>();
        if (Equipment == null && Cast != null) Equipment = Cast.GetComponent<FishingEquipment>();
    }

    /// <summary>
    /// Setting always replaces the owner; clearing only works for the owner that set it, so one
    /// caller cannot drop another's reservation.
    /// </summary>
    public void SetQteReservation(Object owner, bool reserved)
    {
        if (reserved) qteReservation = owner;
        else if (qteReservation == owner) qteReservation = null;
    }

    /// <summary>
    /// Refused while the cast is out of water, while a QTE reservation exists (unless this fish is
    /// already current), or while a different spawned fish is Hooked.
    /// </summary>
    public bool TryClaim(Fish fish)
    {
        if (Cast != null && !Cast.IsUnderwater) return false;
        if (qteReservation != null && fish != CurrentFish) return false;
        if (CurrentFish != null && CurrentFish.IsSpawned && CurrentFish.State == Fish.FishState.Hooked && CurrentFish != fish) return false;
        CurrentFish = fish; investigators.Clear(); return true;
    }

    /// <summary>Reserves a bounded waiting/bite slot before the fish commits. It never steals a hook claim.</summary>
    public bool TryReserveInvestigation(FishBehaviour candidate)
    {
        if (candidate == null || !candidate.isActiveAndEnabled || HasHookReservation || Cast != null && !Cast.IsUnderwater) return false;
        PruneInvestigators();
        if (investigators.Contains(candidate)) return true;
        // The clamp keeps the limit at 1 or 2 even if the field is set out of range.
        if (investigators.Count >= Mathf.Clamp(MaximumAttractedFish, 1, 2)) return false;
        investigators.Add(candidate); return true;
    }

    public bool IsInvestigator(FishBehaviour candidate) => investigators.Contains(candidate) && IsValidInvestigator(candidate);
    public void ReleaseInvestigation(FishBehaviour candidate) => investigators.Remove(candidate);
    private bool IsValidInvestigator(FishBehaviour candidate) =>
        candidate != null && candidate.isActiveAndEnabled && candidate.Actor != null && candidate.Actor.IsSpawned &&
        (candidate.State == FishBehaviour.BehaviourState.Approach || candidate.State == FishBehaviour.BehaviourState.Investigate);
    private void PruneInvestigators() => investigators.RemoveAll(candidate => !IsValidInvestigator(candidate));

    /// <summary>
    /// Ignores any fish other than the current one.
    /// </summary>
    public void Release(Fish fish) { if (CurrentFish == fish) CurrentFish = null; }

    private void OnDisable()
    {
        var fish = CurrentFish;
        // Cleared before OnQteFail is called, so the sensor no longer reports that fish as current
        // during the call.
        CurrentFish = null;
        investigators.Clear();
        if (fish != null && fish.IsSpawned) fish.OnQteFail();
    }

    private readonly List<FishBehaviour> investigators = new List<FishBehaviour>(2);
}
