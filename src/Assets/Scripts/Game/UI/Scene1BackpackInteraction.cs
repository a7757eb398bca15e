/*
 * Runs the scene-1 backpack panel. The button or ToggleBackpack opens and closes it, and Update
 * disables the button and force-closes the panel whenever the boarding state is not OnBridge or a
 * scene load is running. Opening also puts the shop view into backpack mode and shows an equipment
 * hint, which a real-time coroutine hides after EquipmentHintSeconds. Closing, disabling or
 * reopening hides the hint and cancels any pending coroutine.
 */
using Fishing.Shop;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class Scene1BackpackInteraction : MonoBehaviour
{
    [Min(0f)] public float EquipmentHintSeconds = 8f;
    public GameObject BackpackRoot;
    public Scene4PlayableShop BackpackView;
    public Button BackpackButton;
    public PlayerBoardingController Boarding;
    public GameObject EquipmentHint;

    private Coroutine hintRoutine;

    private void Awake()
    {
        if (BackpackRoot != null) BackpackRoot.SetActive(false);
        HideEquipmentHint();
        if (BackpackButton != null)
        {
            // Clearing first leaves ToggleBackpack as the only handler, including any listeners
            // wired in the Inspector.
            BackpackButton.onClick.RemoveAllListeners();
            BackpackButton.onClick.AddListener(ToggleBackpack);
        }
    }

    private void Update()
    {
        // A missing Boarding reference counts as being on the bridge, so the backpack stays usable
        // without it.
        bool deckAvailable = Boarding == null || Boarding.State == PlayerBoardingController.BoardingState.OnBridge;
        if (BackpackButton != null) BackpackButton.interactable = deckAvailable && !GameSceneFlow.IsLoading;
        if (!deckAvailable) { CloseBackpack(); return; }
        // Escape closes the panel only while the application window has focus.
        if (Application.isFocused && Keyboard.current != null &&
            Keyboard.current.escapeKey.wasPressedThisFrame) CloseBackpack();
    }

    public void ToggleBackpack()
    {
        if (BackpackRoot == null || GameSceneFlow.IsLoading || (Boarding != null && Boarding.State != PlayerBoardingController.BoardingState.OnBridge)) return;
        UIAudioPlayer.PlayClick();
        bool open = !BackpackRoot.activeSelf;
        BackpackRoot.SetActive(open);
        if (open)
        {
            if (BackpackView != null) BackpackView.SetMode(true);
            ShowEquipmentHint();
        }
        else HideEquipmentHint();
    }
    public void CloseBackpack() { if (BackpackRoot != null && BackpackRoot.activeSelf) BackpackRoot.SetActive(false); HideEquipmentHint(); }

    private void ShowEquipmentHint()
    {
        // Hiding first cancels any earlier timer, so reopening the panel gives the hint a full
        // EquipmentHintSeconds again.
        HideEquipmentHint();
        if (EquipmentHint == null) return;
        EquipmentHint.SetActive(true);
        hintRoutine = StartCoroutine(HideHintAfterDelay());
    }

    private IEnumerator HideHintAfterDelay()
    {
        // The wait uses real time, so the hint still disappears when Time.timeScale is 0.
        yield return new WaitForSecondsRealtime(EquipmentHintSeconds);
        if (EquipmentHint != null) EquipmentHint.SetActive(false);
        hintRoutine = null;
    }

    private void HideEquipmentHint()
    {
        if (hintRoutine != null) { StopCoroutine(hintRoutine); hintRoutine = null; }
        if (EquipmentHint != null) EquipmentHint.SetActive(false);
    }
    private void OnDisable() => HideEquipmentHint();
}
