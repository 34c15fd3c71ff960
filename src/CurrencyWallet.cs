/*
 * Holds the ash balance for a session. The balance is initialized lazily from startingBalance on
 * Awake or on the first Add or TrySpend. RestoreBalance overwrites it and marks it initialized, so
 * a later Awake keeps the restored value. Every change raises Changed with the new balance.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>Owns the session balance of ash collected from defeated skeletons.</summary>
    [DisallowMultipleComponent]
    public sealed class CurrencyWallet : MonoBehaviour
    {
        [SerializeField, Min(0)] private int startingBalance;
        private int balance;
        private bool initialized;

        /// <summary>
        /// Before initialization this reports the serialized starting balance, so early readers see
        /// the expected amount.
        /// </summary>
        public int Balance => initialized ? balance : startingBalance;

        public event Action<int> Changed;

        private void Awake()
        {
            Initialize();
        }

        /// <summary>Adds a validated drop only when it changes the visible balance.</summary>
        public void Add(int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            Initialize();
            // Adds in long arithmetic and caps at int.MaxValue. Example: a balance of int.MaxValue
            // - 5 plus 10 becomes int.MaxValue.
            int updated = (int)Math.Min(int.MaxValue, (long)balance + amount);
            // At the cap nothing changes, so no event is raised.
            if (updated == balance)
            {
                return;
            }

            balance = updated;
            Changed?.Invoke(balance);
        }

        public bool CanAfford(int cost)
        {
            // Zero and negative costs are never affordable, so TrySpend cannot be used to add ash.
            return cost > 0 && Balance >= cost;
        }

        public void RestoreBalance(int amount)
        {
            // Negative saved amounts become 0. The event fires even when the value is unchanged.
            balance = Mathf.Max(0, amount);
            initialized = true;
            Changed?.Invoke(balance);
        }

        /// <summary>Deducts a validated cost, returning false without changing balance when unaffordable.</summary>
        public bool TrySpend(int cost)
        {
            // Ensures a spend before Awake deducts from the starting balance rather than from 0.
            Initialize();
            if (!CanAfford(cost))
            {
                return false;
            }

            balance -= cost;
            Changed?.Invoke(balance);
            return true;
        }

        private void Initialize()
        {
            if (initialized)
            {
                return;
            }

            balance = Mathf.Max(0, startingBalance);
            initialized = true;
        }

        private void OnValidate()
        {
            // Keeps the inspector value non-negative.
            startingBalance = Mathf.Max(0, startingBalance);
        }
    }
}
