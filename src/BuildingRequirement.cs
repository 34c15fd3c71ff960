/*
 * Decides whether a structure may be placed on a slot, places it, and keeps the slot's marker in
 * step with the result. BuildingRequirement is one serializable condition, either a minimum
 * campfire level or another slot that must already be built, and BuildingSlot demands that every
 * entry in its list holds. A purchase runs TryBuild, which checks CanBuild, spends the cost,
 * instantiates the prefab under the spawn point and refunds if placement throws. RefreshState
 * caches the built, unlocked and daytime flags. Update compares them every frame and reruns it
 * when one changes, which toggles the marker and collider, swaps materials and raises Changed.
 * CaptureState and RestoreBuiltState carry the built flag, plus any upgrade state, to and from
 * saves.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace TheLastFort
{
    [Serializable] public sealed class BuildingRequirement
    {
        public enum RequirementType { [InspectorName("Уровень костра")] CampfireLevel, [InspectorName("Постройка на другом участке")] BuildingOnSlot }
        [SerializeField]private RequirementType type;
        [SerializeField, Min(1)]private int minimumCampfireLevel=2;
        [SerializeField,Tooltip("Используется для условия Campfire Level.")]private CampfireUpgrades campfire;
        [SerializeField,Tooltip("Используется для Building On Slot: другая ячейка, на которой уже должна стоять постройка.")]private BuildingSlot requiredSlot;
        /// <summary>
        /// A campfire condition needs a campfire reference and a level of at least 1. A slot
        /// condition needs a slot that is not the owner, so a slot can never depend on itself.
        /// </summary>
        public bool IsConfigured(BuildingSlot owner)=>type==RequirementType.CampfireLevel?campfire!=null && minimumCampfireLevel>=1:requiredSlot!=null && requiredSlot!=owner;
        /// <summary>
        /// IsConfigured runs first, so a half-filled entry counts as unmet and the null campfire or
        /// slot is never dereferenced.
        /// </summary>
        public bool IsMet(BuildingSlot owner)=>IsConfigured(owner)&& (type==RequirementType.CampfireLevel?campfire.Level>=minimumCampfireLevel:requiredSlot.IsBuilt);
        /// <summary>
        /// An unconfigured entry yields the fallback text instead of reading requiredSlot, which
        /// could be null.
        /// </summary>
        public string Describe(BuildingSlot owner)=>!IsConfigured(owner)?"Не назначена зависимость.":type==RequirementType.CampfireLevel?$"Костёр: уровень {minimumCampfireLevel}":$"Постройка на участке «{requiredSlot.DisplayName}»";
    }
    [DisallowMultipleComponent] public sealed class BuildingSlot : MonoBehaviour
    {
        [SerializeField]private string displayName;
        [SerializeField]private BuildingDefinition definition;
        /// <summary>
        /// Each entry must pass; a null entry blocks building, and an empty list makes
        /// RequirementsMet return true.
        /// </summary>
        [SerializeField,Tooltip("Все условия списка обязательны. Пустой список разрешает строительство без зависимостей.")]private List<BuildingRequirement> requirements=new List<BuildingRequirement>();
        [SerializeField]private CampfireUpgrades campfire;
        [SerializeField]private Transform spawnPoint;
        [SerializeField]private GameObject emptyMarker;
        [SerializeField,Tooltip("Коллайдер пустой ячейки. Выключается, когда ячейка скрыта или уже застроена.")]private Collider selectionCollider;
        [SerializeField]private Renderer[] markerRenderers;
        [SerializeField]private Material lockedMaterial;
        [SerializeField,Tooltip("Цвет означает выполнение условий открытия. Достаточность пепла отдельно проверяется при покупке.")]private Material unlockedMaterial;
        /// <summary>
        /// The last* flags hold the values seen by the latest RefreshState. isConstructing is true
        /// only inside TryBuild, so a CanBuild call made during placement reports that construction
        /// is in progress.
        /// </summary>
        private GameObject placedBuilding;private bool isConstructing;private bool lastBuilt,lastUnlocked,lastBuildingAccess;
        public event Action Changed;
        public CampfireUpgrades Campfire=>campfire;public string DisplayName=>displayName;public BuildingDefinition Definition=>definition;
        /// <summary>
        /// IsUnlocked walks the whole requirement list on every read, and Update reads it each
        /// frame.
        /// </summary>
        public bool IsBuilt=>placedBuilding!=null;public GameObject PlacedBuilding=>placedBuilding;public bool IsUnlocked=>RequirementsMet();
        /// <summary>
        /// A built slot stays selectable even if its requirements later stop holding. Selection
        /// still needs daytime management and an active component.
        /// </summary>
        public bool IsSelectable=>isActiveAndEnabled&&DayNightCycle.BuildingManagementAllowed&&(IsBuilt||IsUnlocked);
        public string SaveId=>SceneSaveKey.For(transform);
        public BuildingSnapshot CaptureState()
        {
            var upgrades=placedBuilding!=null?placedBuilding.GetComponent<BuildingUpgrades>():null;
            // A building without BuildingUpgrades saves only its id and the built flag.
            return upgrades!=null?upgrades.Capture(SaveId):new BuildingSnapshot{id=SaveId,built=IsBuilt};
        }
        public void RestoreBuiltState(bool built)
        {
            // A matching state is a no-op. Only the change from empty to built is supported, and a
            // request to clear an existing building throws.
            if(built==IsBuilt) return;
            if(!built) throw new InvalidOperationException("Восстановление построек выполняется в заново загруженной сцене.");
            if(definition==null||!definition.IsValid||spawnPoint==null) throw new InvalidOperationException("Не настроена постройка из сохранения: "+SaveId);
            // The building is parented to the spawn point with worldPositionStays false, and the
            // next line zeroes its local pose so it sits exactly on the point.
            placedBuilding=Instantiate(definition.Prefab,spawnPoint,false);
            placedBuilding.transform.SetLocalPositionAndRotation(Vector3.zero,Quaternion.identity);
            RefreshState(notify:true);
            // The grid is invalidated after the building exists, so the new obstacle is seen.
            if(SquadNavigationGrid.Active!=null) SquadNavigationGrid.Active.Invalidate();
        }
        private void OnEnable()=>RefreshState(notify:true);
        /// <summary>
        /// Polling covers changes that raise no event here, such as a campfire level, another slot
        /// being built, or day turning to night.
        /// </summary>
        private void Update(){if(lastBuilt!=IsBuilt||lastUnlocked!=IsUnlocked||lastBuildingAccess!=DayNightCycle.BuildingManagementAllowed)RefreshState(notify:true);}
        private bool RequirementsMet()
        {
            foreach(var requirement in requirements) if(requirement==null||!requirement.IsMet(this)) return false;
            return true;
        }
        public string GetRequirementsText()
        {
            if(requirements.Count==0)return "Дополнительных условий нет.";var builder=new StringBuilder();
            // Each line is wrapped in a rich-text colour tag, green when met and red otherwise. A
            // null entry is shown as unmet with its own text.
            foreach(var requirement in requirements){if(builder.Length>0)builder.Append('\n');bool met=requirement!=null&&requirement.IsMet(this);builder.Append(met?"<color=#77CF91>Выполнено: ":"<color=#F07373>Нужно: ").Append(requirement!=null?requirement.Describe(this):"Не назначено условие.").Append("</color>");}
            return builder.ToString();
        }
        public bool CanBuild(CurrencyWallet wallet,out string reason)
        {
            reason=string.Empty;
            // A tutorial veto wins over every other check, and its reason is passed through
            // unchanged.
            if(TutorialController.Active!=null&&!TutorialController.Active.AllowConstruction(this,out reason))return false;
            // Only the first failing check sets the reason; for example, a built slot at night
            // reports the daytime message. The spawn point must be the slot itself or one of its
            // descendants. The prefab must contain no BuildingSlot, inactive ones included.
            // Requirement entries report a broken reference before an unmet condition. A null
            // wallet counts as lacking ash.
            if(!DayNightCycle.BuildingManagementAllowed)reason="Строительство доступно только днём.";
            else if(isConstructing)reason="Строительство выполняется.";
            else if(!isActiveAndEnabled)reason="Участок недоступен.";
            else if(IsBuilt)reason="Постройка уже возведена.";
            else if(definition==null||!definition.IsValid||spawnPoint==null||(spawnPoint!=transform&&!spawnPoint.IsChildOf(transform)))reason="Не настроены постройка, цена или точка размещения.";
            else if(definition.Prefab.GetComponentInChildren<BuildingSlot>(true)!=null)reason="Префаб постройки не должен содержать ячейки строительства.";
            else{foreach(var requirement in requirements){if(requirement==null||!requirement.IsConfigured(this)){reason="Проверьте ссылки в условиях строительства.";break;}if(!requirement.IsMet(this)){reason="Не выполнены условия строительства.";break;}}if(reason.Length==0&&(wallet==null||!wallet.CanAfford(definition.Cost)))reason="Недостаточно пепла.";}
            // Success is signalled only by the reason staying empty.
            return reason.Length==0;
        }
        public bool TryBuild(CurrencyWallet wallet,out string reason)
        {
            // Outside play mode nothing is spent or instantiated.
            if(!Application.IsPlaying(gameObject)){reason="Покупка доступна во время игры.";return false;}
            if(!CanBuild(wallet,out reason))return false;
            // The flag is set before spending, and the finally block clears it on every exit path,
            // early returns included.
            isConstructing=true;
            // The cost and prefab are read once, so a refund returns exactly the amount taken.
            int paidCost=definition.Cost;
            var prefab=definition.Prefab;
            try
            {
                // A failed spend returns early, but the finally block still clears the flag and
                // refreshes the slot.
                if(!wallet.TrySpend(paidCost)){reason="Недостаточно пепла.";return false;}
                try
                {
                    placedBuilding=Instantiate(prefab,spawnPoint,false);
                    placedBuilding.transform.SetLocalPositionAndRotation(Vector3.zero,Quaternion.identity);
                    if(SquadNavigationGrid.Active!=null){SquadNavigationGrid.Active.Invalidate();SquadNavigationGrid.Active.ResolveUnitOverlaps();}
                }
                catch(Exception exception)
                {
                    // Destroy takes effect at the end of the frame, so the object is deactivated
                    // first to hide it and stop its behaviour at once.
                    if(placedBuilding!=null)
                    {
                        placedBuilding.SetActive(false);
                        Destroy(placedBuilding);
                        placedBuilding=null;
                    }
                    // The refund runs only for a failure after payment; the exception is logged
                    // rather than rethrown.
                    wallet.Add(paidCost);
                    Debug.LogException(exception,this);
                    reason="Не удалось разместить постройку. Пепел возвращён.";
                    return false;
                }
            }
            finally{isConstructing=false;RefreshState(notify:true);}
            // The reason is reset and the sound played only on the success path after the finally
            // block.
            reason=string.Empty;GameAudioDirector.Play(GameSound.Build,spawnPoint.position);return true;
        }
        private void RefreshState(bool notify)
        {
            // The empty marker and its collider show only when the slot is empty, unlocked and in
            // building time.
            lastBuilt=IsBuilt;lastUnlocked=IsUnlocked;lastBuildingAccess=DayNightCycle.BuildingManagementAllowed;bool visible=!lastBuilt&&lastUnlocked&&lastBuildingAccess;
            if(emptyMarker!=null)emptyMarker.SetActive(visible);
            if(selectionCollider!=null)selectionCollider.enabled=visible;
            // The material reflects requirements alone, not affordability and not whether the slot
            // is built.
            var material=lastUnlocked?unlockedMaterial:lockedMaterial;
            // Assigning sharedMaterial swaps in the asset itself, so no per-renderer material copy
            // is made.
            if(markerRenderers!=null&&material!=null)foreach(var renderer in markerRenderers)if(renderer!=null)renderer.sharedMaterial=material;
            if(notify)Changed?.Invoke();
        }
    }
}
