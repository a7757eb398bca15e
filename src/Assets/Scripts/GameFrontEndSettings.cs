/*
 * Asset holding the font and the button and panel sprites passed to GameMenuUI builders.
 */
using TMPro;
using UnityEngine;

[CreateAssetMenu(menuName = "Fishing/Front End Settings", fileName = "GameFrontEndSettings")]
public sealed class GameFrontEndSettings : ScriptableObject
{
    public TMP_FontAsset Font;
    public Sprite Button;
    public Sprite Panel;
}
