/*
 * Moves the player left and right with A and D along the bridge while the Rigidbody2D's gravity
 * handles vertical motion. Update reads the keys, zeroes input when the next fixed step would pass
 * a bridge edge, feeds its magnitude to the Speed float and mirrors the root scale. FixedUpdate
 * snaps the body back inside the edge limits and sets the horizontal velocity. Both use
 * TryGetCenterLimits, which derives limits from the current bridge and player collider bounds.
 * SetMovementLocked, called by the boarding controller, zeroes input and horizontal velocity, and
 * both update methods skip movement while locked.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 锁定角色只在木桥轨道上左右移动，同时只根据横向输入驱动 Animator。
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(CapsuleCollider2D))]
public sealed class PlayerController2D : MonoBehaviour
{
    [Header("移动设置")]
    [Tooltip("玩家左右移动速度，单位：世界单位/秒。")]
    public float moveSpeed = 1f;

    [Tooltip("角色与桥左右边缘之间保留的安全距离（世界单位）。")]
    [SerializeField, Min(0f)] private float bridgeEdgePadding = 0.02f;

    [Header("移动边界")]
    [Tooltip("移动平台的 BoxCollider2D；留空时自动查找 wooden_bridge。")]
    [SerializeField] private BoxCollider2D bridgeCollider;

    [Header("Animator 参数")]
    [Tooltip("Animator 中用于控制 Idle/Walk 的 Float 参数名称。")]
    [SerializeField] private string speedParameter = "Speed";

    private Rigidbody2D body;
    private CapsuleCollider2D playerCollider;
    private Animator animator;
    private Vector3 initialLocalScale;
    private int speedParameterHash;
    private float horizontalInput;
    private bool hasSpeedParameter;
    public bool MovementLocked { get; private set; }
    /// <summary>
    /// True only with input, horizontal speed above 0.05, contact with the enabled bridge, and feet
    /// no more than 0.08 below the bridge top.
    /// </summary>
    public bool IsWalkingOnBridge =>
        !MovementLocked && Mathf.Abs(horizontalInput) >= 0.01f
        && body != null && playerCollider != null && bridgeCollider != null && bridgeCollider.enabled
        && playerCollider.IsTouching(bridgeCollider)
        && Mathf.Abs(body.linearVelocity.x) > 0.05f
        && playerCollider.bounds.min.y >= bridgeCollider.bounds.max.y - 0.08f;

    public void SetMovementLocked(bool locked)
    {
        // Locking and unlocking both clear input, horizontal velocity and the Speed value, so no
        // earlier walk carries over.
        MovementLocked = locked;
        horizontalInput = 0f;
        if (body != null) body.linearVelocity = new Vector2(0f, body.linearVelocity.y);
        if (hasSpeedParameter && animator != null) animator.SetFloat(speedParameterHash, 0f);
    }

    private void Awake()
    {
        body = GetComponent<Rigidbody2D>();
        playerCollider = GetComponent<CapsuleCollider2D>();
        animator = GetComponent<Animator>();

        if (bridgeCollider == null)
        {
            // Fallback lookup by object name; if nothing is found, no limits apply and movement is
            // unclamped.
            GameObject bridge = GameObject.Find("wooden_bridge");
            if (bridge != null)
            {
                bridgeCollider = bridge.GetComponent<BoxCollider2D>();
            }
        }

        initialLocalScale = transform.localScale;
        speedParameterHash = Animator.StringToHash(speedParameter);
        // Checked once; every later Speed write is skipped when the parameter is missing or not a
        // float.
        hasSpeedParameter = HasFloatParameter(animator, speedParameterHash);

        // 重力由 Rigidbody2D 提供；横向约束由碰撞体扫描边界负责，避免两套限制互相打架。
        body.bodyType = RigidbodyType2D.Dynamic;
        body.simulated = true;
        // Clears any Y freeze and adds a rotation freeze while keeping other existing constraint
        // flags.
        body.constraints = (body.constraints & ~RigidbodyConstraints2D.FreezePositionY)
            | RigidbodyConstraints2D.FreezeRotation;
        // A zero or negative gravity scale is replaced with 1 so the body falls.
        if (body.gravityScale <= 0f) body.gravityScale = 1f;

        if (!hasSpeedParameter)
        {
            Debug.LogError($"Animator 缺少 Float 参数 '{speedParameter}'，请检查 Animator Controller。", this);
        }
    }

    private void Update()
    {
        // Input is dropped while locked or while a menu is open.
        if (MovementLocked || GameFrontEnd.IsMenuOpen)
        {
            horizontalInput = 0f;
            return;
        }

        horizontalInput = LimitInputAtBridgeEdge(ReadHorizontalInput());

        if (hasSpeedParameter)
            animator.SetFloat(speedParameterHash, Mathf.Abs(horizontalInput));

        // Facing changes only on nonzero input, so the last direction is kept while idle.
        if (!Mathf.Approximately(horizontalInput, 0f))
            FlipRootOnly(horizontalInput);
    }

    private void FixedUpdate()
    {
        if (body == null || MovementLocked) return;

        // 使用当前碰撞体与桥梁真实边界计算角色可到达的左右点；
        // 中心点到边缘的距离等于 (桥宽 - 角色宽) / 2 - 安全边距。
        if (!TryGetCenterLimits(out float leftLimit, out float rightLimit))
        {
            // Without usable limits, velocity is applied unclamped.
            body.linearVelocity = new Vector2(horizontalInput * moveSpeed, body.linearVelocity.y);
            return;
        }

        Vector2 position = body.position;
        // The body is snapped back inside the limits before the move is predicted.
        float clampedX = Mathf.Clamp(position.x, leftLimit, rightLimit);
        if (!Mathf.Approximately(position.x, clampedX))
        {
            position.x = clampedX;
            body.position = position;
        }

        float horizontalVelocity = horizontalInput * moveSpeed;
        // A step that would cross a limit is cancelled whole rather than shortened, so the body
        // may stop up to one step short: with moveSpeed 1 and a 0.02 step, x at rightLimit - 0.01
        // predicts rightLimit + 0.01 and stops.
        float nextX = clampedX + horizontalVelocity * Time.fixedDeltaTime;

        // 到达左右极限时保留垂直速度，让角色继续下落；再次按左右键可以离开边缘。
        bool movingLeftIntoLimit = horizontalVelocity < 0f && nextX < leftLimit;
        bool movingRightIntoLimit = horizontalVelocity > 0f && nextX > rightLimit;
        if (movingLeftIntoLimit || movingRightIntoLimit)
        {
            horizontalVelocity = 0f;
            // Update re-reads the keys next frame, where LimitInputAtBridgeEdge blocks the same
            // direction again.
            horizontalInput = 0f;
            if (hasSpeedParameter) animator.SetFloat(speedParameterHash, 0f);
        }

        body.linearVelocity = new Vector2(horizontalVelocity, body.linearVelocity.y);
    }

    private float LimitInputAtBridgeEdge(float input)
    {
        if (Mathf.Approximately(input, 0f) || !TryGetCenterLimits(out float leftLimit, out float rightLimit))
            return input;

        // Uses the fixed step so it predicts the move FixedUpdate will make; blocking here also
        // keeps the walk animation off at the edge.
        float nextX = body.position.x + input * moveSpeed * Time.fixedDeltaTime;
        // Being at or already past a limit also counts as blocked in that direction.
        bool movingLeftIntoLimit = input < 0f && (body.position.x <= leftLimit || nextX < leftLimit);
        bool movingRightIntoLimit = input > 0f && (body.position.x >= rightLimit || nextX > rightLimit);
        return movingLeftIntoLimit || movingRightIntoLimit ? 0f : input;
    }

    private bool TryGetCenterLimits(out float leftLimit, out float rightLimit)
    {
        leftLimit = rightLimit = 0f;
        if (bridgeCollider == null || !bridgeCollider.enabled || !bridgeCollider.gameObject.activeInHierarchy
            || playerCollider == null || !playerCollider.enabled)
        {
            return false;
        }

        Bounds bridgeBounds = bridgeCollider.bounds;
        Bounds playerBounds = playerCollider.bounds;

        // 角色碰撞体可能有非零偏移；先扣掉偏移，再由 Rigidbody2D 的中心停在左右边缘内。
        float colliderOffsetX = transform.TransformVector((Vector3)playerCollider.offset).x;
        // E.g. bridge x from -5 to 5, player extents 0.3, padding 0.02 and no offset give limits
        // -4.68 and 4.68.
        leftLimit = bridgeBounds.min.x + playerBounds.extents.x + bridgeEdgePadding - colliderOffsetX;
        rightLimit = bridgeBounds.max.x - playerBounds.extents.x - bridgeEdgePadding - colliderOffsetX;
        // False when the bridge is narrower than the player plus padding on both sides, which
        // turns clamping off.
        return leftLimit <= rightLimit;
    }

    private static float ReadHorizontalInput()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || !Application.isFocused)
            return 0f;

        float axis = 0f;
        // A and D held together cancel to 0.
        if (keyboard.aKey.isPressed) axis -= 1f;
        if (keyboard.dKey.isPressed) axis += 1f;
        return Mathf.Clamp(axis, -1f, 1f);
    }

    /// <summary>
    /// 严禁修改 SpriteRenderer.flipX 或 transform.rotation。
    /// 该方法只修改根物体 local scale.x 的符号，保持缩放与 Y 轴不变。
    /// </summary>
    private void FlipRootOnly(float direction)
    {
        Vector3 scale = transform.localScale;
        // Built from the initial absolute x, so repeated flips never compound and y and z stay
        // unchanged.
        float absX = Mathf.Abs(initialLocalScale.x);
        float sign = direction < 0f ? -1f : 1f;
        scale.x = absX * sign;
        transform.localScale = scale;
    }

    private static bool HasFloatParameter(Animator targetAnimator, int parameterHash)
    {
        if (targetAnimator == null) return false;
        AnimatorControllerParameter[] parameters = targetAnimator.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            // Both the name hash and the Float type must match; a same-named int or bool parameter
            // does not count.
            if (parameters[i].nameHash == parameterHash && parameters[i].type == AnimatorControllerParameterType.Float)
                return true;
        }
        return false;
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus) return;
        // Losing focus stops walking at once; ReadHorizontalInput also returns 0 while unfocused.
        horizontalInput = 0f;
        if (body != null) body.linearVelocity = new Vector2(0f, body.linearVelocity.y);
        if (hasSpeedParameter && animator != null) animator.SetFloat(speedParameterHash, 0f);
    }

    private void OnDisable()
    {
        horizontalInput = 0f;
        if (body != null) body.linearVelocity = new Vector2(0f, body.linearVelocity.y);
        if (hasSpeedParameter && animator != null) animator.SetFloat(speedParameterHash, 0f);
    }
}
