/*
 * Pauses the fishing scene while the backpack is open. OpenBackpack saves Time.timeScale and
 * AudioListener.pause, sets them to 0 and paused, flags the cast controller through
 * SetFishGuideOpen and shows the shop view in backpack mode. CloseBackpack restores the saved
 * values. Opening is allowed only while the cast is ready or underwater and no menu, summary,
 * guide, recall or scene load is active.
 */
using Fishing.Shop;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class Scene2BackpackInteraction : MonoBehaviour
{
    public GameObject BackpackRoot;
    public Scene4PlayableShop BackpackView;
    public Button BackpackButton;
    public FishingCastController Cast;
    public FishingFishGuideUI FishGuide;
    public bool IsOpen { get; private set; }
    public bool CanOpen { get { return isActiveAndEnabled && !GameSceneFlow.IsLoading && !GameFrontEnd.IsMenuOpen && Cast != null && Cast.isActiveAndEnabled && !Cast.IsSessionEnded && !Cast.IsCatchSummaryOpen && !Cast.IsFishGuideOpen && !Cast.IsRecalling && (Cast.State == FishingCastController.CastState.Ready || Cast.IsUnderwater) && (FishGuide == null || !FishGuide.IsOpen); } }

    private float previousTimeScale;
    private bool previousAudioPause;

    private void Awake() { if (BackpackRoot != null) BackpackRoot.SetActive(false); }
    private void OnEnable() { if (BackpackButton != null) BackpackButton.onClick.AddListener(ToggleBackpack); }
    private void Update()
    {
        // The button stays clickable while the panel is open, so it can always close the panel
        // regardless of CanOpen.
        if (BackpackButton != null) BackpackButton.interactable = IsOpen || CanOpen;
        if (IsOpen && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) CloseBackpack();
    }

    public void ToggleBackpack()
    {
        UIAudioPlayer.PlayClick();
        if (IsOpen) { CloseBackpack(); }
        else { OpenBackpack(); }
    }

    public bool OpenBackpack()
    {
        if (IsOpen || !CanOpen || BackpackRoot == null || BackpackView == null) return false;
        // The values are saved before they change, so closing returns to whatever pause state was
        // in effect instead of forcing normal speed and unpaused audio.
        previousTimeScale = Time.timeScale; previousAudioPause = AudioListener.pause;
        IsOpen = true; Cast.SetFishGuideOpen(true); Time.timeScale = 0f; AudioListener.pause = true;
        BackpackRoot.SetActive(true); BackpackView.SetMode(true);
        // Clearing the selection leaves no UI element selected across the switch.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        return true;
    }

    public void CloseBackpack()
    {
        // This guard stops OnDisable or a repeated close from restoring saved values that were
        // never captured for the current state.
        if (!IsOpen) return;
        IsOpen = false;
        if (BackpackRoot != null) BackpackRoot.SetActive(false);
        if (Cast != null) Cast.SetFishGuideOpen(false);
        Time.timeScale = previousTimeScale; AudioListener.pause = previousAudioPause;
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
    }
    private void OnDisable() { CloseBackpack(); if (BackpackButton != null) BackpackButton.onClick.RemoveListener(ToggleBackpack); }
}
