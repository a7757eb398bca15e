using TMPro;
using UnityEngine;

namespace Fishing.Shop
{
    /// <summary>The coin display kept across scenes, so the shop, the backpacks, the day display and the
    /// loadout panel share one ledger.</summary>
    [DisallowMultipleComponent]
    public sealed class PersistentWallet : MonoBehaviour
    {
        public static PersistentWallet Active { get; private set; }
        public TMP_Text Amount;
        public Scene4Ledger Ledger { get; private set; }

        private void Awake()
        {
            if (Active != null && Active != this)
            {
                Destroy(gameObject);
                return;
            }
            Active = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (Active == this) Active = null;
        }

        public void Bind(Scene4PlayableShop shop, Scene4Ledger ledger)
        {
            Ledger = ledger;
            // A scene's own copy of the wallet destroys itself; its shop shows the coins here instead.
            if (shop != null && shop.BalanceText != null && shop.BalanceText != Amount && shop.BalanceText.GetComponentInParent<PersistentWallet>() != null)
                shop.BalanceText = Amount;
            ShowBalance(ledger, false);
        }

        public void ShowBalance(Scene4Ledger ledger, bool animate)
        {
            if (ledger == null || Amount == null) return;
            Scene4NumberPop pop = Amount.GetComponent<Scene4NumberPop>();
            if (pop == null) pop = Amount.gameObject.AddComponent<Scene4NumberPop>();
            if (animate) pop.SetRollingNumber(ledger.Coins);
            else pop.SetImmediate(ledger.Coins);
        }
    }
}
