/*
 * Pays the wallet each enemy's KillReward whenever the static SkeletonAttacker.Killed event fires,
 * subscribing only while enabled; Awake disables the component when no wallet is assigned, and
 * kills from other loaded scenes are ignored.
 */
using UnityEngine;

namespace TheLastFort
{
    [DisallowMultipleComponent]
    public sealed class EnemyKillRewards : MonoBehaviour
    {
        [SerializeField]
        private CurrencyWallet wallet;

        private void Awake()
        {
            if (wallet == null)
            {
                Debug.LogError("Наградам за противников нужен кошелёк.", this);
                enabled = false;
            }
        }

        private void OnEnable() { SkeletonAttacker.Killed += OnEnemyKilled; }
        private void OnDisable() { SkeletonAttacker.Killed -= OnEnemyKilled; }

        private void OnEnemyKilled(SkeletonAttacker enemy)
        {
            if (enemy == null || enemy.gameObject.scene != gameObject.scene ||
                wallet == null) return;
            wallet.Add(enemy.KillReward);
        }
    }
}
