/*
 * Runs the player's boarding step: a Space press at the jump zone on the bridge drops the player
 * through the bridge, and touching or passing the ship's landing zone puts the player aboard.
 * TryBeginBoarding switches to Falling, moves the player to a physics layer that must ignore the
 * bridge and raises its sorting above the bridge. FixedUpdate and the trigger callbacks detect
 * landing, and LandOnShip freezes the body, parents it to the ship and hands it to the ship
 * sequence. If no landing happens within fallTimeout, or the component is disabled mid-fall,
 * CancelFall restores the values captured in Awake and puts the player back at the drop point.
 * Nothing in this class leaves the Aboard state.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 独立挂载在 Player 根物体，按空格从木桥落下，并在限制时间内登上船只。
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerController2D), typeof(Rigidbody2D), typeof(UnityEngine.Rendering.SortingGroup))]
public sealed class PlayerBoardingController : MonoBehaviour
{
    public enum BoardingState { OnBridge, Falling, Aboard }

    [Header("判定区与船只")]
    [SerializeField] private Collider2D jumpZone;
    [SerializeField] private Collider2D bridgeCollider;
    [SerializeField] private Collider2D shipLandingZone;
    [SerializeField] private ShipDepartureSequence shipSequence;
    [SerializeField] private UnityEngine.Rendering.SortingGroup playerSorting;
    [SerializeField] private SpriteRenderer bridgeRenderer;
    [SerializeField] private SpriteRenderer boatRenderer;

    [Header("下落设置")]
    [SerializeField] private string fallingPhysicsLayer = "PlayerBoarding";
    [SerializeField] private string jumpState = "Base Layer.jump";
    [SerializeField] private string idleState = "Base Layer.idle";
    /// <summary>
    /// Seconds of falling before the fall is cancelled; never below 1.
    /// </summary>
    [SerializeField, Min(1f)] private float fallTimeout = 8f;

    public BoardingState State { get; private set; }
    public bool IsAboard => State == BoardingState.Aboard;
    public bool IsBoardingButtonHeld { get; private set; }
    public float BoardingHoldElapsed { get; private set; }

    [HideInInspector] public float BoardingHoldSeconds;

    [Header("按下空格登船")] [Tooltip("打开背包时隐藏登船提示，并阻止空格输入。")] public Scene1BackpackInteraction BackpackInteraction;
    public Scene1DeparturePayment DeparturePayment;

    private PlayerController2D movement;
    private Rigidbody2D body;
    private CapsuleCollider2D capsule;
    private Animator animator;
    private int originalLayer, originalSortingLayer, originalSortingOrder;
    private Transform originalParent;
    private Vector3 dropStart;
    private float fallingTime;
    private float previousBottom;
    /// <summary>
    /// Reaching the point is not enough when a payment component is assigned; it must also report
    /// CanBoard.
    /// </summary>
    public bool CanStartBoarding => CanReachBoardingPoint && (DeparturePayment == null || DeparturePayment.CanBoard);

    /// <summary>
    /// Re-evaluated on every read. The backpack must be closed, the ship must accept a passenger,
    /// and the distance test passes when the capsule overlaps the jump zone or is within 0.025
    /// units of it, while also touching the bridge.
    /// </summary>
    public bool CanReachBoardingPoint =>
        State == BoardingState.OnBridge
        && isActiveAndEnabled
        && body != null
        && movement != null
        && !movement.MovementLocked
        && Time.timeScale > 0f
        && (BackpackInteraction == null || BackpackInteraction.BackpackRoot == null || !BackpackInteraction.BackpackRoot.activeInHierarchy)
        && jumpZone != null
        && bridgeCollider != null
        && shipLandingZone != null
        && shipSequence != null
        && shipSequence.CanAcceptPassenger
        && jumpZone.enabled
        && jumpZone.gameObject.activeInHierarchy
        && bridgeCollider.enabled
        && shipLandingZone.enabled
        && shipLandingZone.gameObject.activeInHierarchy
        && capsule.Distance(jumpZone).distance <= 0.025f
        && capsule.IsTouching(bridgeCollider);

    private void Awake()
    {
        movement = GetComponent<PlayerController2D>();
        body = GetComponent<Rigidbody2D>();
        capsule = GetComponent<CapsuleCollider2D>();
        animator = GetComponent<Animator>();
        // Falls back to the required SortingGroup on this object when none is assigned.
        if (playerSorting == null) playerSorting = GetComponent<UnityEngine.Rendering.SortingGroup>();
        // These originals are what CancelFall restores; the layer is also restored on landing.
        originalLayer = gameObject.layer;
        originalParent = transform.parent;
        originalSortingLayer = playerSorting.sortingLayerID;
        originalSortingOrder = playerSorting.sortingOrder;
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        // Without focus, without a keyboard, or with a menu open, both input flags are false.
        bool focusedInput = Application.isFocused && keyboard != null && !GameFrontEnd.IsMenuOpen;
        AdvanceBoardingInput(
            focusedInput && keyboard.spaceKey.wasPressedThisFrame,
            focusedInput && keyboard.spaceKey.isPressed,
            Time.deltaTime);

        // Scaled frame time, so a paused game with timeScale 0 does not advance the timeout.
        if (State != BoardingState.Falling) return;
        fallingTime += Time.deltaTime;
        if (fallingTime >= fallTimeout) CancelFall();
    }

    public void AdvanceBoardingInput(bool pressedThisFrame, bool held, float deltaTime)
    {
        // 登船采用“按下即执行”，不需要长按计时。
        ResetBoardingInput();

        // Boarding fires on the frame Space goes down; the hold properties are cleared on every
        // call, so they read false and zero.
        if (pressedThisFrame && CanStartBoarding) TryBeginBoarding();
    }

    private void ResetBoardingInput()
    {
        IsBoardingButtonHeld = false;
        BoardingHoldElapsed = 0f;
    }

    private void OnApplicationFocus(bool focused)
    {
        // Losing focus clears the hold state.
        if (!focused) ResetBoardingInput();
    }

    public bool TryBeginBoarding()
    {
        if (!CanStartBoarding) return false;
        int fallingLayer = LayerMask.NameToLayer(fallingPhysicsLayer);
        // The attempt is refused before any state changes unless the boarding layer exists and
        // ignores collisions with the bridge's layer.
        if (fallingLayer < 0 || !Physics2D.GetIgnoreLayerCollision(fallingLayer, bridgeCollider.gameObject.layer))
        {
            Debug.LogError("PlayerBoarding 物理层必须忽略 WoodenBridge。", this); return false;
        }
        if (!animator.HasState(0, Animator.StringToHash(jumpState)))
        {
            Debug.LogError("Player Animator 缺少 jump 状态。", this); return false;
        }

        // Drop start is where CancelFall puts the player back; the previous bottom seeds the
        // crossing test in FixedUpdate.
        dropStart = transform.position;
        previousBottom = capsule.bounds.min.y;
        fallingTime = 0f;
        State = BoardingState.Falling;
        ResetBoardingInput();
        // Locking also zeroes horizontal speed and the Speed value in the movement controller.
        movement.SetMovementLocked(true);
        gameObject.layer = fallingLayer;
        // Same sorting layer as the bridge and one order above it, so the player draws in front of
        // the bridge while falling.
        playerSorting.sortingLayerID = bridgeRenderer.sortingLayerID;
        playerSorting.sortingOrder = bridgeRenderer.sortingOrder + 1;
        // Horizontal speed is dropped and vertical speed capped at -0.5 so the fall starts at
        // once: 0 becomes -0.5, while -2 stays -2.
        body.linearVelocity = new Vector2(0f, Mathf.Min(body.linearVelocity.y, -0.5f));
        animator.Play(jumpState, 0, 0f);
        return true;
    }

    private void FixedUpdate()
    {
        if (State != BoardingState.Falling || shipLandingZone == null) return;
        Bounds player = capsule.bounds;
        Bounds landing = shipLandingZone.bounds;
        // Swept test: a step from above the landing top to at or below it counts even without a
        // reported contact. E.g. top 1.0, previous bottom 1.1, current bottom 0.9 gives true.
        bool crosses = previousBottom >= landing.max.y && player.min.y <= landing.max.y;
        bool horizontallyAligned = player.max.x >= landing.min.x && player.min.x <= landing.max.x;
        // Either landing route also needs a non-rising body and horizontal overlap with the zone.
        bool canLand = shipLandingZone.enabled && shipLandingZone.gameObject.activeInHierarchy
            && body.linearVelocity.y <= 0f && horizontallyAligned;
        if (canLand && (capsule.IsTouching(shipLandingZone) || crosses)) LandOnShip();
        // Stored after the check so the next step compares against this step's bottom.
        previousBottom = player.min.y;
    }

    private void OnTriggerEnter2D(Collider2D other) => CheckLanding(other);
    private void OnTriggerStay2D(Collider2D other) => CheckLanding(other);

    /// <summary>
    /// Trigger route to landing with the same falling and downward-velocity conditions; once
    /// aboard, LandOnShip's guard returns at once.
    /// </summary>
    private void CheckLanding(Collider2D other)
    {
        if (State == BoardingState.Falling && other == shipLandingZone && body.linearVelocity.y <= 0f) LandOnShip();
    }

    private void LandOnShip()
    {
        // State becomes Aboard right after this guard, so later trigger or FixedUpdate calls stop
        // here.
        if (State != BoardingState.Falling || !shipSequence.CanAcceptPassenger) return;
        // 落到船上时播放跳跃/落地音色，表达上船动作。
        GetComponent<Scene1PlayerAudio>()?.PlayShipJump();
        State = BoardingState.Aboard;
        body.linearVelocity = Vector2.zero;
        body.angularVelocity = 0f;
        // Offset from body position down to the collider bottom; e.g. zone top 2.0 and offset -0.5
        // give y 2.505, leaving the feet 0.005 above the zone.
        float feetOffset = capsule.bounds.min.y - body.position.y;
        Vector3 landingPosition = transform.position;
        landingPosition.y = shipLandingZone.bounds.max.y - feetOffset + 0.005f;

        // 上船后由船脚本统一移动整条船；角色作为船的子物体共用碰撞体本地坐标。
        body.bodyType = RigidbodyType2D.Kinematic;
        // Kinematic, unsimulated and fully frozen, so neither gravity nor contacts act on the
        // player while aboard.
        body.simulated = false;
        body.constraints = RigidbodyConstraints2D.FreezeAll;
        body.interpolation = RigidbodyInterpolation2D.None;
        transform.position = landingPosition;
        // True keeps the world position just set while making the player a child of the ship.
        transform.SetParent(shipSequence.transform, true);

        // Layer goes back to the original, but movement stays locked aboard.
        gameObject.layer = originalLayer;
        movement.SetMovementLocked(true);
        animator.SetFloat("Speed", 0f);
        animator.Play(idleState, 0, 0f);
        playerSorting.sortingLayerID = boatRenderer.sortingLayerID;
        // One order below the boat renderer, so the boat draws over the player.
        playerSorting.sortingOrder = boatRenderer.sortingOrder - 1;
        // Called last, after the player is placed, parented and frozen.
        shipSequence.BeginBoarding(this);
    }

    /// <summary>
    /// Undoes TryBeginBoarding: restores layer, parent, drop position and sorting, then unlocks
    /// movement.
    /// </summary>
    private void CancelFall()
    {
        if (State != BoardingState.Falling) return;
        gameObject.layer = originalLayer;
        body.linearVelocity = Vector2.zero;
        transform.SetParent(originalParent, true);
        // Moves the rigidbody itself back to the drop point.
        body.position = dropStart;
        playerSorting.sortingLayerID = originalSortingLayer;
        playerSorting.sortingOrder = originalSortingOrder;
        State = BoardingState.OnBridge;
        movement.SetMovementLocked(false);
        animator.Play(idleState, 0, 0f);
    }

    private void OnDisable()
    {
        ResetBoardingInput();
        // A disable mid-fall returns the player to the bridge instead of leaving it on the
        // boarding layer with movement locked.
        if (State == BoardingState.Falling && body != null) CancelFall();
    }
}
