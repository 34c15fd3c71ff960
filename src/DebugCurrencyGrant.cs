/*
 * Adds a fixed amount of ash to the wallet when the configured key is pressed, so wallet listeners
 * receive the usual Changed event.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TheLastFort
{
    /// <summary>Development-only key that adds ash through the normal wallet changed event.</summary>
    [DisallowMultipleComponent]
    public sealed class DebugCurrencyGrant : MonoBehaviour
    {
        [SerializeField] private CurrencyWallet wallet;
        [SerializeField] private Key grantKey = Key.F9;
        [SerializeField, Min(1)] private int grantAmount = 100;

        public Key GrantKey => grantKey;
        public int GrantAmount => grantAmount;

        private void Awake()
        {
            // Disables itself without a wallet, so Update never runs with a null reference.
            if (wallet == null)
            {
                Debug.LogError("Не назначен кошелёк для выдачи пепла.", this);
                enabled = false;
            }
        }

        private void Update()
        {
            // Ignored when the window is unfocused, no keyboard is present, or the key is set to
            // None.
            if (Application.isFocused && Keyboard.current != null && grantKey != Key.None &&
                Keyboard.current[grantKey].wasPressedThisFrame)
            {
                wallet.Add(grantAmount);
            }
        }

        private void OnValidate()
        {
            // Keeps every grant positive, since Add ignores amounts of zero or less.
            grantAmount = Mathf.Max(1, grantAmount);
        }
    }
}
