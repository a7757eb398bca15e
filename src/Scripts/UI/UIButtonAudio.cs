/*
 * Adds the shared UI click sound to a Button's onClick while enabled, and removes the listener on
 * disable so re-enabling never registers it twice.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 为按钮的点击事件自动接入项目 UI 点击音。
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public sealed class UIButtonAudio : MonoBehaviour
{
    private Button button;

    private void OnEnable()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(PlayClick);
    }

    private void OnDisable()
    {
        if (button != null) button.onClick.RemoveListener(PlayClick);
    }

    private void PlayClick() => UIAudioPlayer.PlayClick();
}
