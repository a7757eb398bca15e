/*
 * Shows the current day from the active persistent wallet's ledger, falling back to the backpack
 * view's session. It rewrites the text only when the day changes, and because displayedDay starts
 * at -1 the first ledger read always writes.
 */
using Fishing.Shop;
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class Scene1DayDisplay : MonoBehaviour
{
    public TMP_Text DayText;
    public Scene1BackpackInteraction Backpack;
    private int displayedDay = -1;

    private void LateUpdate()
    {
        Scene4Ledger ledger = PersistentWallet.Active != null ? PersistentWallet.Active.Ledger : null;
        if (ledger == null && Backpack != null && Backpack.BackpackView != null) ledger = Backpack.BackpackView.Session;
        if (ledger == null || DayText == null || displayedDay == ledger.State.Day) return;
        displayedDay = ledger.State.Day;
        DayText.text = "第 " + displayedDay + " 天";
    }
}
