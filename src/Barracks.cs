/*
 * Recruits and tracks soldier squads for one building. CanRecruit checks the tutorial, time of
 * day, configuration, building level, squad cap, free exit and funds, in that order. TryRecruit
 * then spends ash, builds the squad in a grid at spawnPoint, records its owner and sends it to the
 * rally point; on an exception it rolls back and refunds. BuildingUpgrades, when present, changes
 * the cap, cost and squad size. Changed fires after every recruit attempt, after a restore and
 * whenever Update sees the squad count or exit clearance change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    public sealed class Barracks : MonoBehaviour
    {
        [SerializeField] private RecruitmentDefinition[] recruitments;
        [SerializeField] private Transform spawnPoint;
        [SerializeField] private Transform rallyPoint;
        /// <summary>
        /// Each squad's rally position is shifted by this distance along rallyPoint.right.
        /// </summary>
        [SerializeField, Min(1f)] private float rallySpacing = 3f;
        /// <summary>
        /// Used only when the current upgrade level gives no positive cap of its own.
        /// </summary>
        [SerializeField, Min(1f)] private int maximumSquads = 3;
        /// <summary>
        /// Can hold squads that have since been destroyed; Update prunes them every frame.
        /// </summary>
        private readonly List<SoldierSquad> squads = new();
        /// <summary>
        /// Set for the whole of TryRecruit, so CanRecruit refuses any nested recruitment made
        /// during it.
        /// </summary>
        private bool recruiting;
        /// <summary>
        /// Values from the previous Update, used to raise Changed only when something actually
        /// differs.
        /// </summary>
        private int lastCount;
        private bool lastSpawnClear;

        public event System.Action Changed;

        public int RecruitmentCount => recruitments == null ? 0 : recruitments.Length;

        /// <summary>
        /// Without a BuildingUpgrades component, the barracks counts as level 1.
        /// </summary>
        public int Level => TryGetComponent(out BuildingUpgrades levels) ? levels.Level : 1;

        public RecruitmentDefinition GetRecruitment(int index)
        {
            return index < 0 || index >= RecruitmentCount ? null : recruitments[index];
        }

        public RecruitmentDefinition FindRecruitment(string type)
        {
            // An empty type falls back to "swords". With duplicate ids, the first entry wins.
            if (string.IsNullOrEmpty(type)) type = "swords";
            if (recruitments != null)
                foreach (var entry in recruitments)
                    if (entry != null && entry.typeId == type) return entry;
            return null;
        }

        public bool HasRecruitment(string type)
        {
            var entry = FindRecruitment(type);
            return entry != null && entry.IsValid;
        }

        public int MaximumSquads =>
            TryGetComponent(out BuildingUpgrades levels) && levels.Current != null && levels.Current.maximumSquads > 0
                ? levels.Current.maximumSquads : maximumSquads;

        public IReadOnlyList<SoldierSquad> Squads => squads;

        /// <summary>
        /// Destroyed squads compare equal to null in Unity, so they are not counted.
        /// </summary>
        public int OwnedSquads
        {
            get
            {
                var count = 0;
                foreach (var squad in squads)
                    if (squad != null) count++;
                return count;
            }
        }

        /// <summary>Стоимость найма с учётом улучшений эффективности казарм.</summary>
        public int RecruitmentCost(RecruitmentDefinition entry)
        {
            // The discount is clamped to 0–1 and the result is never below 1. Example: cost 100
            // with a 0.25 discount gives 75.
            if (entry == null) return 0;
            var discount = 0f;
            if (TryGetComponent(out BuildingUpgrades levels) && levels.Current != null)
                discount = Mathf.Clamp01(levels.Current.recruitmentDiscount);
            return Mathf.Max(1, Mathf.RoundToInt(entry.cost * (1f - discount)));
        }

        /// <summary>Численность отряда с учётом бонуса улучшений казарм.</summary>
        public int SquadSize(RecruitmentDefinition entry)
        {
            if (entry == null) return 0;
            // A negative upgrade bonus is treated as 0. Example: size 4 with bonus 2 gives 6
            // soldiers.
            var bonus = 0;
            if (TryGetComponent(out BuildingUpgrades levels) && levels.Current != null)
                bonus = Mathf.Max(0, levels.Current.bonusSquadSize);
            return entry.size + bonus;
        }

        public bool CanRecruit(CurrencyWallet wallet, RecruitmentDefinition entry, out string reason)
        {
            reason = string.Empty;
            // A tutorial veto comes first, and its own reason is returned unchanged.
            if (TutorialController.Active != null && !TutorialController.Active.AllowRecruitment(this, entry, out reason))
                return false;
            // Only the first failing check sets the reason. The FindRecruitment comparison
            // requires the entry to be this barracks' first entry for its id.
            if (!DayNightCycle.BuildingManagementAllowed) reason = "Найм отрядов доступен только днём.";
            else if (!isActiveAndEnabled || recruiting || Time.timeScale <= 0f) reason = "Найм сейчас недоступен.";
            else if (entry == null || !entry.IsValid || FindRecruitment(entry.typeId) != entry ||
                     spawnPoint == null || rallyPoint == null) reason = "Не настроен найм отрядов.";
            else if (Level < entry.barracksLevel) reason = "Нужны казармы уровня " + entry.barracksLevel + ".";
            else if (OwnedSquads >= MaximumSquads)
                reason = "Достигнут лимит отрядов, включая ожидающие восстановления.";
            else if (!SpawnIsClear(entry)) reason = "Освободите выход из казармы.";
            else if (wallet == null || !wallet.CanAfford(RecruitmentCost(entry))) reason = "Недостаточно пепла.";
            return reason.Length == 0;
        }

        public bool TryRecruit(CurrencyWallet wallet, RecruitmentDefinition entry, out string reason)
        {
            // Outside play mode, recruitment is refused before any checks.
            if (!Application.IsPlaying(gameObject)) { reason = "Найм доступен во время игры."; return false; }
            if (!CanRecruit(wallet, entry, out reason)) return false;
            recruiting = true;
            SoldierSquad squad = null;
            var spent = false;
            var cost = RecruitmentCost(entry);
            var size = SquadSize(entry);
            try
            {
                // Spending can still fail after CanAfford passed. The finally block then still
                // clears recruiting and raises Changed.
                spent = wallet.TrySpend(cost);
                if (!spent)
                {
                    reason = "Недостаточно пепла.";
                    return false;
                }
                // Soldiers are parented under the squad and placed in the same grid that
                // SpawnIsClear tested.
                squad = Instantiate(entry.squadPrefab, spawnPoint.position, spawnPoint.rotation);
                squad.ConfigureRecoveryPrefab(entry.soldierPrefab);
                for (var index = 0; index < size; index++)
                {
                    var soldier = Instantiate(entry.soldierPrefab,
                        SpawnPosition(entry, index, size), spawnPoint.rotation, squad.transform);
                    squad.Add(soldier);
                }
                squads.Add(squad);
                var owner = GetComponentInParent<BuildingSlot>();
                // Ownership is keyed to the enclosing BuildingSlot if there is one, otherwise to a
                // key for this transform.
                squad.SetOwnership(owner != null ? owner.SaveId : SceneSaveKey.For(transform), null);
                // OwnedSquads already includes the new squad, so the first squad rallies at offset
                // 0 and the second 3 m to the right with the default spacing.
                squad.MoveTo(rallyPoint.position +
                    rallyPoint.right * (OwnedSquads - 1) * rallySpacing);
                reason = string.Empty;
                GameAudioDirector.Play(GameSound.Recruit, spawnPoint.position);
                return true;
            }
            catch (System.Exception exception)
            {
                if (squad != null)
                {
                    // Deactivated first because Destroy takes effect only at the end of the frame.
                    // The refund happens only if the ash was actually spent.
                    squad.gameObject.SetActive(false);
                    Destroy(squad.gameObject);
                }
                if (spent) wallet.Add(cost);
                Debug.LogException(exception, this);
                reason = "Не удалось создать отряд. Пепел возвращён.";
                return false;
            }
            finally
            {
                recruiting = false;
                Changed?.Invoke();
            }
        }

        private void Update()
        {
            // Removes destroyed squads, so the cap frees up without any explicit notification.
            squads.RemoveAll(squad => squad == null);
            var count = OwnedSquads;
            // Exit clearance for the change event is measured with the first recruitment entry's
            // size and spacing.
            var spawnClear = SpawnIsClear(GetRecruitment(0));
            if (count != lastCount || spawnClear != lastSpawnClear)
            {
                lastCount = count;
                lastSpawnClear = spawnClear;
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Rebuilds a saved squad with its saved owner and id. It skips the cap, cost and clearance
        /// checks, and throws for an unknown type id.
        /// </summary>
        public SoldierSquad RestoreOwnedSquad(SquadSnapshot data)
        {
            var entry = FindRecruitment(data.unitTypeId);
            if (entry == null) throw new System.InvalidOperationException("Неизвестный тип отряда: " + data.unitTypeId);
            var squad = Instantiate(entry.squadPrefab, data.home, data.rotation);
            squad.ConfigureRecoveryPrefab(entry.soldierPrefab);
            squad.SetOwnership(data.ownerSlot, data.id);
            squad.RestoreState(data);
            squads.Add(squad);
            Changed?.Invoke();
            return squad;
        }

        private Vector3 SpawnPosition(RecruitmentDefinition entry, int index)
        {
            return SpawnPosition(entry, index, SquadSize(entry));
        }

        /// <summary>
        /// Grid of ceil(√size) columns, with rows running along spawnPoint's local +z and each row
        /// centred. Example: size 5 gives 3 columns; indices 3 and 4 form a second row at −0.5 and
        /// +0.5 × spacing.
        /// </summary>
        private Vector3 SpawnPosition(RecruitmentDefinition entry, int index, int size)
        {
            size = Mathf.Max(1, size);
            var columns = Mathf.CeilToInt(Mathf.Sqrt(size));
            var row = index / columns;
            var rowCount = Mathf.Min(columns, size - row * columns);
            var x = (index % columns - (rowCount - 1) * 0.5f) * entry.spacing;
            return spawnPoint.TransformPoint(new Vector3(x, 0f, row * entry.spacing));
        }

        /// <summary>
        /// Every slot must be walkable when a navigation grid is active. No living soldier may
        /// stand closer than √0.4 ≈ 0.63 × spacing, measured horizontally.
        /// </summary>
        private bool SpawnIsClear(RecruitmentDefinition entry)
        {
            if (spawnPoint == null || entry == null) return false;
            var size = SquadSize(entry);
            for (var index = 0; index < size; index++)
            {
                var position = SpawnPosition(entry, index, size);
                if (SquadNavigationGrid.Active != null && !SquadNavigationGrid.Active.IsWalkable(position))
                    return false;
                foreach (var soldier in SoldierUnit.Active)
                {
                    if (soldier == null || !soldier.IsAlive) continue;
                    var offset = soldier.transform.position - position;
                    offset.y = 0f;
                    if (offset.sqrMagnitude < entry.spacing * entry.spacing * .4f) return false;
                }
            }
            return true;
        }
    }
}
