/*
 * Watches one scene's ship sequence and loads the next scene through the loading screen once the
 * trigger's condition holds. Trigger selects both the condition and the destination scene. When
 * the fishing ship leaves, the caught fish are first turned into counts per shop item and imported
 * into the shop ledger under a voyage id created once per instance; the load only proceeds if that
 * import succeeds. Errors are logged once per distinct message.
 */
using System.Linq;
using Fishing.Shop;
using UnityEngine;
using UnityEngine.SceneManagement;

[DefaultExecutionOrder(1800)]
[DisallowMultipleComponent]
public sealed class GameSceneFlow : MonoBehaviour
{
    /// <summary>
    /// These paths must be in the build list, because CanLoad checks each one with
    /// Application.CanStreamedLevelBeLoaded.
    /// </summary>
    public const string HarbourScene = "Assets/Scenes/SampleScene.unity";
    public const string FishingScene = "Assets/Scenes/scene2_streaming.unity";
    public const string ArrivalScene = "Assets/Scenes/scene3.unity";
    public const string ShopScene = "Assets/Scenes/scene4.unity";

    public enum TransitionTrigger
    {
        ShipLeavingHarbour,
        FishingShipLeaving,
        ShipDocked,
        NextTradingDay
    }

    public TransitionTrigger Trigger;
    public ShipDepartureSequence Departure;
    public FishingEndDeparture FishingDeparture;
    public Scene3ArrivalSequence Arrival;
    public SpriteRenderer Hull;
    public Camera ViewCamera;
    public bool AutomaticTransitions = true;

    [Header("Scene3停船后等待")]
    [Min(0f)] public float DockedDelaySeconds = 3f;

    /// <summary>
    /// A reused buffer for the six frustum planes, so the per-frame visibility test allocates
    /// nothing new.
    /// </summary>
    private readonly Plane[] cameraPlanes = new Plane[6];
    private string voyageId;

    public float DockedDelayElapsed { get; private set; }
    public bool TransitionRequested { get; private set; }
    public string LastError { get; private set; }
    public static bool IsLoading => SceneLoadingScreen.IsLoading;
    public CaughtFishList CatchSource;
    public ShopCatalog Catalog;
    public Scene4PlaytestConfig Settings;

    private void Awake()
    {
        // A new id on each Awake identifies this voyage's catch when it is imported into the
        // ledger.
        voyageId = System.Guid.NewGuid().ToString("N");
    }

    public string Destination
    {
        get
        {
            // NextTradingDay, and any other value, goes to the harbour scene.
            return Trigger switch
            {
                TransitionTrigger.ShipLeavingHarbour => FishingScene,
                TransitionTrigger.FishingShipLeaving => ArrivalScene,
                TransitionTrigger.ShipDocked => ShopScene,
                _ => HarbourScene
            };
        }
    }

    private void LateUpdate()
    {
        // The docking delay grows only while the ship is docked and stopped; any movement resets
        // it, so the wait starts over.
        bool waitingForArrival = Trigger == TransitionTrigger.ShipDocked
            && Arrival != null
            && Arrival.isActiveAndEnabled
            && Arrival.State == Scene3ArrivalSequence.ArrivalState.Docked
            && Mathf.Abs(Arrival.CurrentSpeed) < 0.001f;
        DockedDelayElapsed = waitingForArrival
            ? DockedDelayElapsed + Time.deltaTime
            : 0f;
        if (AutomaticTransitions) EvaluateTransition();
    }

    public bool IsReadyToTransition
    {
        get
        {
            // A paused game, with timeScale 0, never transitions.
            if (!isActiveAndEnabled || Time.timeScale <= 0f) return false;

            switch (Trigger)
            {
                // Leaving the harbour needs the ship departing at positive speed with its hull
                // fully outside the camera view.
                case TransitionTrigger.ShipLeavingHarbour:
                    return Departure != null
                        && Departure.isActiveAndEnabled
                        && Departure.State == ShipDepartureSequence.DepartureState.Departing
                        && Departure.CurrentSpeed > 0f
                        && IsHullOutsideView();
                case TransitionTrigger.FishingShipLeaving:
                    return FishingDeparture != null && FishingDeparture.isActiveAndEnabled &&
                           FishingDeparture.HasDeparted && FishingDeparture.CurrentSpeed > 0f &&
                           IsHullOutsideView();
                case TransitionTrigger.ShipDocked:
                    return Arrival != null
                        && Arrival.isActiveAndEnabled
                        && Arrival.State == Scene3ArrivalSequence.ArrivalState.Docked
                        && Mathf.Abs(Arrival.CurrentSpeed) < 0.001f
                        && DockedDelayElapsed >= Mathf.Max(0f, DockedDelaySeconds);
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Tests the hull's axis-aligned bounds against the camera frustum; a missing hull or camera
    /// counts as still visible.
    /// </summary>
    private bool IsHullOutsideView()
    {
        if (Hull == null || ViewCamera == null || !ViewCamera.isActiveAndEnabled)
        {
            return false;
        }

        GeometryUtility.CalculateFrustumPlanes(ViewCamera, cameraPlanes);
        return !GeometryUtility.TestPlanesAABB(cameraPlanes, Hull.bounds);
    }

    public void EvaluateTransition()
    {
        // TransitionRequested latches after a successful load request, so the scene is requested
        // only once.
        if (TransitionRequested || IsLoading || !IsReadyToTransition) return;

        // Use the same gates as TryLoad to produce a specific diagnostic.
        if (!CanLoad(Destination, out string reason))
        {
            ReportError(reason);
            return;
        }
        // Only the fishing-departure trigger saves the catch, and a failed save blocks the
        // transition.
        if (Trigger == TransitionTrigger.FishingShipLeaving
            && !SaveVoyageCatch(out reason))
        {
            ReportError(reason);
            return;
        }

        if (TryLoad(Destination, out reason)) TransitionRequested = true;
        else ReportError(reason);
    }

    public bool SaveCurrentVoyage(out string reason)
    {
        return SaveVoyageCatch(out reason);
    }

    /// <summary>
    /// Maps each catch entry's species to a shop fish id and sums counts per id: entries of 3 and 2
    /// of one species give 5. Overflow in checked arithmetic throws and is reported as a failure.
    /// </summary>
    private bool SaveVoyageCatch(out string reason)
    {
        reason = "";
        if (Catalog == null || Settings == null || CatchSource == null)
        {
            reason = "出海鱼获与商店配置缺失，暂不切换以免丢失鱼获。"; return false;
        }
        try
        {
            var counts = new System.Collections.Generic.Dictionary<string, int>();
            foreach (CaughtFishList.CatchEntry entry in CatchSource.GetCatchSnapshot())
            {
                MarketFish fish = Catalog.Fish.FirstOrDefault(
                    f => f != null && entry.Species != null && f.Species == entry.Species);
                // An unmatched species stops the save entirely rather than dropping those fish.
                if (fish == null)
                {
                    reason = "商店尚未配置鱼种：" + entry.ChineseName;
                    return false;
                }
                counts[fish.Id] = checked((counts.TryGetValue(fish.Id, out int c) ? c : 0) + entry.Count);
            }
            var ledger = new Scene4Ledger(Catalog, Settings, Scene4Ledger.DefaultSavePath);
            return ledger.ImportVoyageCatch(voyageId, counts, out reason);
        }
        catch (System.Exception ex)
        {
            reason = "鱼获保存失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Identical consecutive messages are logged once, since EvaluateTransition can fail every
    /// frame.
    /// </summary>
    private void ReportError(string reason)
    {
        if (LastError == reason) return;
        LastError = reason;
        Debug.LogError(reason, this);
    }

    /// <summary>
    /// Checks run in order: bankruptcy, a load already in progress, then whether the scene is in
    /// the build list.
    /// </summary>
    public static bool CanLoad(string path, out string reason)
    {
        reason = "";
        if (BankruptcyScreen.IsActive) { reason = "你已经破产"; return false; }
        if (IsLoading) { reason = "正在切换场景，请稍候。"; return false; }
        if (!Application.CanStreamedLevelBeLoaded(path))
        {
            reason = "场景未加入构建列表：" + path;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs the same checks as CanLoad, then hands the path to the loading screen, which reports
    /// its own failure reason.
    /// </summary>
    public static bool TryLoad(string path, out string reason)
    {
        if (!CanLoad(path, out reason)) return false;
        return SceneLoadingScreen.TryBegin(path, out reason);
    }
}
