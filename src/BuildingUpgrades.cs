/*
 * Tracks a placed building's upgrade level and pushes that level's stats into whichever health,
 * wall perimeter, shooter and collider are assigned. levelIndex is zero-based, and Current and
 * Next read the matching entries from the level configuration. TryUpgrade gates on CanUpgrade,
 * spends, increments the index and calls ApplyLevel. Health and perimeter events are forwarded
 * through Changed. Capture, CanRestore and Restore move the level and health through save
 * snapshots, and Restore validates before it changes anything.
 */
using System;
using UnityEngine;
namespace TheLastFort
{
    public sealed class BuildingUpgrades : MonoBehaviour
    {
        [SerializeField] private BuildingLevelConfiguration configuration;
        [SerializeField] private Health health;
        [SerializeField] private WallPerimeter perimeter;
        [SerializeField] private WatchtowerShooter shooter;
        [SerializeField] private BoxCollider bodyCollider;
        [SerializeField] private Transform healthBarAnchor;
        [SerializeField] private GameObject destroyedVisual;
        [SerializeField] private GameObject[] levelVisuals;
        /// <summary>
        /// Level is the index plus one, so index 0 reports Level 1.
        /// </summary>
        private int levelIndex;
        public event Action Changed;
        public int Level => levelIndex + 1;
        public BuildingLevelConfiguration.Level Current => configuration!=null?configuration.Get(levelIndex):null;
        public BuildingLevelConfiguration.Level Next => configuration!=null?configuration.Get(levelIndex+1):null;
        /// <summary>
        /// A perimeter takes precedence over a single health component. With neither assigned, both
        /// values are 0 and NeedsRepair is false.
        /// </summary>
        public float CurrentHealth => perimeter!=null?perimeter.CurrentHealth:health!=null?health.CurrentHealth:0f;
        public float MaximumHealth => perimeter!=null?perimeter.MaximumHealth:health!=null?health.MaxHealth:0f;
        public bool NeedsRepair => CurrentHealth<MaximumHealth;
        public WallPerimeter Perimeter => perimeter;

        private void Awake()
        {
            // Disabling the component in Awake stops OnEnable from running, so a misconfigured
            // building never subscribes to events.
            if(Current==null||(health==null&&perimeter==null)){Debug.LogError("Не настроены уровни и здоровье постройки.",this);enabled=false;return;}
            ApplyLevel();
        }
        private void OnEnable()
        {
            // These subscriptions are mirrored in OnDisable, so handlers are not stacked across
            // enable cycles.
            if(health!=null)health.Changed+=OnHealthChanged;
            if(perimeter!=null)perimeter.Changed+=Notify;
        }
        private void OnDisable()
        {
            if(health!=null)health.Changed-=OnHealthChanged;
            if(perimeter!=null)perimeter.Changed-=Notify;
        }
        /// <summary>
        /// Health changes also redraw the visuals, switching between the destroyed and level
        /// models; perimeter changes only notify.
        /// </summary>
        private void OnHealthChanged(float current,float maximum)
        {
            RefreshVisuals();
            Notify();
        }
        private void Notify() => Changed?.Invoke();
        public bool CanUpgrade(CurrencyWallet wallet,out string reason)
        {
            reason=string.Empty;
            if(TutorialController.Active!=null&&!TutorialController.Active.AllowOtherUpgrades(out reason))return false;
            var slot=GetComponentInParent<BuildingSlot>();
            // The checks run in order, and the first failure sets the reason. A timeScale of 0 or
            // less also blocks upgrades. For example, if Next.requiredWallLevel is 2, some Walls
            // building in this scene must already be at Level 2 or higher.
            if(!DayNightCycle.BuildingManagementAllowed||Time.timeScale<=0f) reason="Улучшения доступны днём.";
            else if(Next==null) reason="Максимальный уровень.";
            else if(slot==null||slot.Campfire==null) reason="Не назначен костёр в ячейке постройки.";
            else if(slot.Campfire.Level<Next.campfireLevel) reason=$"Нужен костёр уровня {Next.campfireLevel}.";
            else if(!HasBuildingLevel(BuildingDefinition.BuildingRole.Walls,Next.requiredWallLevel)) reason=$"Нужны стены уровня {Next.requiredWallLevel}.";
            else if(!HasBuildingLevel(BuildingDefinition.BuildingRole.Barracks,Next.requiredBarracksLevel)) reason=$"Нужны казармы уровня {Next.requiredBarracksLevel}.";
            else if(wallet==null||!wallet.CanAfford(Next.cost)) reason="Недостаточно пепла.";
            return reason.Length==0;
        }
        private bool HasBuildingLevel(BuildingDefinition.BuildingRole role,int level)
        {
            // A required level of 0 means there is no dependency, so the scene is not searched.
            if(level==0)return true;
            var slots=FindObjectsByType<BuildingSlot>(FindObjectsSortMode.None);
            foreach(var existingSlot in slots)
            {
                // Slots in other loaded scenes are ignored, as are empty slots and those of
                // another role.
                if(existingSlot.gameObject.scene!=gameObject.scene || !existingSlot.IsBuilt || existingSlot.Definition==null || existingSlot.Definition.Role!=role)continue;
                if(existingSlot.PlacedBuilding.TryGetComponent<BuildingUpgrades>(out var upgrade)&&upgrade.Level>=level)return true;
            }
            return false;
        }
        public bool TryUpgrade(CurrencyWallet wallet,out string reason)
        {
            // Spending happens only after every check passes, because the || operator
            // short-circuits.
            if(!CanUpgrade(wallet,out reason) || !wallet.TrySpend(Next.cost))return false;
            // The index is incremented before ApplyLevel, so ApplyLevel reads the new level's
            // stats.
            levelIndex++;ApplyLevel();
            if(SquadNavigationGrid.Active!=null) SquadNavigationGrid.Active.ResolveUnitOverlaps();
            Notify();GameAudioDirector.Play(GameSound.Build,transform.position);return true;
        }
        /// <summary>
        /// Reapplying the level restores full health, because ApplyLevel resets health to the level
        /// maximum.
        /// </summary>
        public void RecoverForDay() { ApplyLevel(); Notify(); }
        private void ApplyLevel()
        {
            if(Current==null)return;
            if(perimeter!=null)perimeter.ApplyLevel(levelIndex,Current);
            if(health!=null)health.RestoreSavedState(Current.maximumHealth,Current.maximumHealth);
            if(shooter!=null)shooter.Configure(Current.attackRange,Current.damage,Current.attackInterval,Current.archerHeight);
            if(bodyCollider!=null)
            {
                // The collider's height follows the level, and its centre sits at half height so
                // the base stays at local y 0. For a height of 4, size.y is 4, center.y is 2 and
                // the health bar sits at 4.5.
                bodyCollider.size=new Vector3(bodyCollider.size.x,Current.buildingHeight,bodyCollider.size.z);
                bodyCollider.center=new Vector3(bodyCollider.center.x,Current.buildingHeight*.5f,bodyCollider.center.z);
                if(healthBarAnchor!=null)healthBarAnchor.localPosition=new Vector3(0f,Current.buildingHeight+.5f,0f);
                // Transform changes are flushed to the physics scene before the navigation grid is
                // invalidated.
                Physics.SyncTransforms();
                if(SquadNavigationGrid.Active!=null)SquadNavigationGrid.Active.Invalidate();
            }
            RefreshVisuals();
        }
        private void RefreshVisuals()
        {
            if(destroyedVisual!=null)destroyedVisual.SetActive(health!=null&&!health.IsAlive);
            if(levelVisuals==null || levelVisuals.Length==0)return;
            // Levels past the end of the array keep the last visual. With 3 visuals and levelIndex
            // 4, index 2 is shown, and every level visual is hidden once health is dead.
            int visibleIndex=Mathf.Clamp(levelIndex,0,levelVisuals.Length-1);
            for(int i=0;i<levelVisuals.Length;i++)
                if(levelVisuals[i]!=null)
                    levelVisuals[i].SetActive(i==visibleIndex&&(health==null||health.IsAlive));
        }
        /// <summary>
        /// level stores the zero-based index, which Restore assigns straight back to levelIndex.
        /// </summary>
        public BuildingSnapshot Capture(string id)=>new BuildingSnapshot{id=id,built=true,hasUpgradeState=true,level=levelIndex,maximum=health!=null?health.MaxHealth:0f,current=health!=null?health.CurrentHealth:0f,wallHealth=perimeter!=null?perimeter.CaptureHealth():null};
        public bool CanRestore(BuildingSnapshot data)
        {
            if(!data.hasUpgradeState)return true;
            if(configuration==null || configuration.Get(data.level)==null)return false;
            if(perimeter!=null)return perimeter.CanRestore(data.wallHealth,configuration.Get(data.level).maximumHealth);
            // A health-only snapshot needs a positive finite maximum and a current value within 0
            // to maximum. A NaN maximum fails the > 0 test.
            return health!=null && !float.IsNaN(data.current)&&!float.IsInfinity(data.current)&&data.maximum>0f&&!float.IsInfinity(data.maximum)&&data.current>=0f&&data.current<=data.maximum;
        }
        public void Restore(BuildingSnapshot data)
        {
            if(!data.hasUpgradeState)return;
            if(!CanRestore(data)) throw new InvalidOperationException("Повреждено сохранение уровней постройки.");
            // ApplyLevel first fills health to the level maximum, and the saved values then
            // overwrite it.
            levelIndex=data.level;ApplyLevel();
            if(perimeter!=null)perimeter.RestoreHealth(data.wallHealth);else health.RestoreSavedState(data.maximum,data.current);
            Notify();
        }
    }
}
