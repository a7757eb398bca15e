/*
 * TryBegin starts a single-mode async scene load and, only if that starts, builds a full-screen
 * overlay that survives the load. The overlay shows a caption chosen from the target path and a
 * random tip. The static active instance makes IsLoading true from then until the next sceneLoaded
 * event, when Finish unsubscribes, clears active and destroys the overlay. OnDestroy repeats the
 * cleanup if the overlay is destroyed another way.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The loading overlay: every ordinary scene change starts here and is loading until the new scene is in.</summary>
[DisallowMultipleComponent]
public sealed class SceneLoadingScreen : MonoBehaviour
{
    /// <summary>
    /// A high sorting order draws the overlay above other canvases.
    /// </summary>
    const int SortingOrder = 32700;
    static readonly string[] Tips =
    {
        "出海前，在背包中将渔具拖到下方装备栏，即可添加或更换装备。",
        "支付船费后，在登船点按一下空格即可出发。",
        "每成功钓获一条鱼，会消耗一份已携带的饵料。出海前记得检查数量。",
        "鱼线决定鱼钩可下潜的最大深度；出现长度不足提示时，可以换用更长的鱼线。",
        "水箱购买后自动延长鱼获的保存天数，不需要放进出海装备槽。",
        "没有水箱时，未售出的鱼获会在结束当天时清空。",
        "议价从空手开始。点击“抽卡”逐张拿牌，也可以及时收手。",
        "议价先判断是否爆点：超过本轮点数上限，本轮得分为零。",
        "今日市价每天上下浮动，同一天重新查看不会改变价格。",
        "钓鱼时查看背包或鱼类图鉴，钓鱼和QTE会暂停；关闭后继续。",
        "在背包中先选择饵料数量，再拖进装备栏，饵料槽右上角会显示携带量。",
        "在商店确认“结束今天”后，才会进入下一天并返回港口。"
    };

    /// <summary>
    /// If a second load begins, active points to the newer overlay; the older one's cleanup leaves
    /// it alone because of the active == this checks.
    /// </summary>
    static SceneLoadingScreen active;

    public static bool IsLoading => active != null;

    /// <summary>
    /// Clearing at subsystem registration keeps a reference from an earlier play session from
    /// reporting a load in progress.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatic() => active = null;

    static string CaptionFor(string path)
    {
        switch (path)
        {
            case GameSceneFlow.FishingScene: return "正在前往渔场";
            case GameSceneFlow.ArrivalScene: return "正在返航";
            case GameSceneFlow.ShopScene: return "正在前往海上餐厅";
            case GameSceneFlow.HarbourScene: return "新的一天，即将启航";
            // Any path not matched here gets the generic loading caption.
            case "Assets/Scenes/scene0.unity": return "正在返回封面";
            default: return "正在加载";
        }
    }

    public static bool TryBegin(string path, out string reason)
    {
        reason = "";
        // A null operation counts as failure: reason is filled, no overlay is built and IsLoading
        // stays as it was.
        if (SceneManager.LoadSceneAsync(path, LoadSceneMode.Single) == null)
        {
            reason = "无法启动场景加载：" + path;
            return false;
        }
        GameObject root = new GameObject("SceneLoadingScreen", typeof(RectTransform));
        // The root must survive the Single-mode load, which unloads the scene that started it.
        DontDestroyOnLoad(root);
        active = root.AddComponent<SceneLoadingScreen>();
        active.Build(path);
        return true;
    }

    void Build(string path)
    {
        GameFrontEndSettings settings = GameFrontEnd.Active != null && GameFrontEnd.Active.Settings != null
            ? GameFrontEnd.Active.Settings
            : Resources.Load<GameFrontEndSettings>("FrontEnd/GameFrontEndSettings");
        GameMenuUI.Canvas(gameObject, SortingOrder);
        RectTransform overlay = GameMenuUI.Rect(transform, "Overlay", Vector2.zero, Vector2.zero);
        overlay.anchorMin = Vector2.zero;
        overlay.anchorMax = Vector2.one;
        overlay.offsetMin = overlay.offsetMax = Vector2.zero;
        UnityEngine.UI.Image background = overlay.gameObject.AddComponent<UnityEngine.UI.Image>();
        background.color = new Color(0.06f, 0.09f, 0.13f, 1f);
        // A raycast-target image over the whole screen stops clicks reaching UI underneath while
        // loading.
        background.raycastTarget = true;
        GameMenuUI.Text(overlay, "Caption", CaptionFor(path), settings, 56f, new Vector2(0f, 120f), new Vector2(1400f, 90f)).color = Color.white;
        GameMenuUI.Text(overlay, "TipTitle", "航行小贴士", settings, 34f, new Vector2(0f, -40f), new Vector2(1200f, 60f)).color = Color.white;
        // Random.Range with ints excludes the upper bound, so the index is always within the tip
        // array.
        GameMenuUI.Text(overlay, "Tip", Tips[Random.Range(0, Tips.Length)], settings, 30f, new Vector2(0f, -120f), new Vector2(1300f, 110f)).color = Color.white;
        GameMenuUI.Text(overlay, "Hint", "加载完成后自动进入", settings, 24f, new Vector2(0f, -300f), new Vector2(900f, 50f)).color = Color.white;
        // Subscribing last means any scene finishing loading after this point ends the overlay.
        SceneManager.sceneLoaded += Finish;
    }

    void Finish(Scene scene, LoadSceneMode mode)
    {
        // Unsubscribing first keeps Finish from running again for a later scene.
        SceneManager.sceneLoaded -= Finish;
        if (active == this) active = null;
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // Covers destruction without Finish, so no handler is left on a destroyed object.
        SceneManager.sceneLoaded -= Finish;
        if (active == this) active = null;
    }
}
