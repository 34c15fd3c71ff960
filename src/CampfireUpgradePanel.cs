/*
 * Drives one window that serves three kinds of selection: the campfire, a building slot, and a
 * barracks standing on a slot. Each Open overload first calls UnsubscribeSelection, then stores
 * its target and subscribes to that target's Changed events. Those events, wallet balance changes
 * and campfire health changes all lead into Refresh, which rewrites every text field and decides
 * whether the shared primary button can be clicked. A click on that button goes through Purchase
 * to the matching TryUpgrade, TryRecruit or TryBuild call, followed by a refresh and any failure
 * reason. Update closes the window when building management is no longer allowed, when the target
 * is lost or can no longer be selected, or when Escape is pressed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TheLastFort
{
    /// <summary>
    /// Runtime presenter for the campfire upgrade, construction and recruitment window.
    /// Purchases start only after a click on the window's action buttons.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CampfireUpgradePanel : MonoBehaviour
    {
        /// <summary>
        /// The three Image fields receive sprites in LateUpdate through SetIcon, which skips a null
        /// Image, so each of them is optional.
        /// </summary>
        [Header("UI Art")]
        [SerializeField] private Image selectionIcon;
        [SerializeField] private Image actionIcon;
        [SerializeField] private Image costIcon;
        /// <summary>
        /// campfireIcon is the selection icon for the campfire, upgradeIcon is the action icon for
        /// campfire and building upgrades, and recruitIcon is the action icon for a barracks.
        /// </summary>
        [SerializeField] private Sprite campfireIcon;
        [SerializeField] private Sprite upgradeIcon;
        [SerializeField] private Sprite recruitIcon;

        [Header("References")]
        [SerializeField] private CurrencyWallet wallet;
        [SerializeField] private DebugCurrencyGrant currencyGrant;
        /// <summary>
        /// The window is hidden by setting its alpha, interactable and blocksRaycasts rather than
        /// by deactivating a GameObject, so this component keeps running its Update and event
        /// handlers while hidden.
        /// </summary>
        [SerializeField] private CanvasGroup window;
        [Tooltip("Фоновая подложка, сквозь которую разрешены жесты камеры и выбор построек. Сама панель продолжает перехватывать ввод.")]
        [SerializeField] private Graphic cameraPassThroughBackdrop;
        /// <summary>
        /// upgradeButton is the single primary action. Depending on the selection, a click builds,
        /// upgrades a building, recruits a squad or upgrades the campfire.
        /// </summary>
        [SerializeField] private Button upgradeButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private TMP_Text balanceText;
        [SerializeField] private TMP_Text panelBalanceText;
        [Tooltip("Необязательно. Подсказку выдачи пепла можно убрать из префаба.")]
        [SerializeField] private TMP_Text grantHintText;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text upgradeTitleText;
        [SerializeField] private TMP_Text descriptionText;
        [SerializeField] private TMP_Text statsText;
        [SerializeField] private TMP_Text costText;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text upgradeButtonText;
        [SerializeField] private TMP_Text sectionLabelText;

        [Header("Text")]
        [SerializeField] private string balanceFormat = "Пепел: {0}";
        [SerializeField] private string panelBalanceFormat = "Ваш пепел: {0}";
        /// <summary>
        /// {0} is the grant key and {1} is the grant amount, both taken from currencyGrant.
        /// </summary>
        [SerializeField] private string grantHintFormat = "{0}: пепел +{1}";
        [SerializeField] private string titleFormat = "Костёр · уровень {0}";
        /// <summary>
        /// Placeholders: {0} is the current max HP, {1} the max HP after the upgrade, {2} the added
        /// HP, {3} the current light radius and {4} the radius after the upgrade. They appear in
        /// the order 0, 1, 3, 4, 2, so an edited string must keep each index matched to the
        /// argument order used in Refresh.
        /// </summary>
        [SerializeField, TextArea] private string statsFormat =
            "Макс. HP <color=#F07373>{0}</color> -> <color=#77CF91>{1}</color>\n\n" +
            "Макс. радиус <color=#F07373>{3}</color> -> <color=#77CF91>{4}</color> м\n\n" +
            "<size=60%>Здоровье при улучшении: +{2} HP</size>";
        [SerializeField] private string costFormat = "Цена: {0}";
        [SerializeField] private string upgradeLabel = "Улучшить";
        [SerializeField] private string maxLevelLabel = "Максимальный уровень";
        [SerializeField, TextArea] private string maxLevelDescription = "Все доступные улучшения костра куплены.";
        /// <summary>
        /// Used when no next upgrade exists. {0} is the max HP and {1} the light radius, each
        /// formatted with at most one decimal.
        /// </summary>
        [SerializeField, TextArea] private string currentStatsFormat = "Макс. HP: {0}\n\nМакс. радиус: {1} м";
        [SerializeField] private string campfireSectionLabel = "СЛЕДУЮЩЕЕ УЛУЧШЕНИЕ";
        [SerializeField] private string constructionSectionLabel = "СТРОИТЕЛЬСТВО";
        [SerializeField] private string constructionTitleFormat = "Участок: {0}";
        [SerializeField] private string buildLabel = "Построить";
        [SerializeField] private string builtLabel = "Построено";
        /// <summary>
        /// {0} receives the slot's GetRequirementsText.
        /// </summary>
        [SerializeField, TextArea] private string constructionRequirementsFormat = "<size=65%>Условия строительства:\n\n{0}</size>";
        [SerializeField] private string recruitLabel = "Нанять отряд";
        /// <summary>
        /// {0} is the squad size of the selected type, {1} the squads owned and {2} the squad limit
        /// of the barracks.
        /// </summary>
        [SerializeField] private string recruitStatsFormat = "Воинов в отряде: {0}\n\nОтрядов: {1} / {2}";
        [SerializeField] private string recruitmentSectionLabel = "НАЙМ ВОИНОВ";
        [SerializeField, TextArea] private string recruitmentDescription =
            "Отряд воинов с мечами. Днём здоровье и состав восстанавливаются бесплатно. Разбитый отряд ждёт утра и занимает место в лимите.";
        /// <summary>
        /// Colour for the label of the selected recruit type; every other label is set to white.
        /// </summary>
        [SerializeField] private Color selectedTypeColor = new Color(0.9f, 0.7f, 0.4f);

        /// <summary>
        /// Only SetWindowVisible changes this value.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Both selection getters return null while the window is hidden, so callers see no target
        /// after a close.
        /// </summary>
        public CampfireUpgrades SelectedCampfire { get { return IsOpen ? selected : null; } }
        public BuildingSlot SelectedSlot { get { return IsOpen ? selectedSlot : null; } }
        /// <summary>
        /// Null when the button is unassigned or its transform is not a RectTransform;
        /// CloseButtonRect behaves the same way.
        /// </summary>
        public RectTransform PrimaryActionRect
        {
            get { return upgradeButton == null ? null : upgradeButton.transform as RectTransform; }
        }
        public RectTransform CloseButtonRect
        {
            get { return closeButton == null ? null : closeButton.transform as RectTransform; }
        }

        /// <summary>
        /// After an Open, only one of selected and selectedSlot is set, because each Open calls
        /// UnsubscribeSelection before it stores its target. selectedHealth always pairs with
        /// selected.
        /// </summary>
        private CampfireUpgrades selected;
        private Health selectedHealth;
        private BuildingSlot selectedSlot;
        /// <summary>
        /// selectedRange, selectedBarracks and selectedBuilding are all derived from the slot's
        /// placed building in RefreshConstruction and are cleared together in UnsubscribeSelection.
        /// </summary>
        private WatchtowerRangeIndicator selectedRange;
        private Barracks selectedBarracks;
        private BuildingUpgrades selectedBuilding;
        [Header("Recruitment")]
        [SerializeField] private Button[] recruitTypeButtons;
        [SerializeField] private TMP_Text[] recruitTypeLabels;
        [SerializeField] private Button barracksUpgradeButton;
        [SerializeField] private TMP_Text barracksUpgradeLabel;
        [SerializeField] private TMP_Text barracksUpgradeHint;
        /// <summary>
        /// Holds the exact delegates added in OnEnable. OnDisable needs these same instances,
        /// because a newly created lambda would not match and RemoveListener would leave the old
        /// listener attached.
        /// </summary>
        private UnityEngine.Events.UnityAction[] recruitActions;
        /// <summary>
        /// Indexes both recruitTypeButtons and barracks.GetRecruitment. It returns to 0 when the
        /// selection changes or when a different barracks is found.
        /// </summary>
        private int selectedRecruitIndex;
        /// <summary>
        /// The upgrade component of the selected barracks. It is kept apart from selectedBuilding,
        /// which RefreshConstruction clears for a barracks, and it drives only the separate
        /// barracks upgrade button.
        /// </summary>
        private BuildingUpgrades barracksUpgrades;
        public int SelectedRecruitIndex { get { return selectedRecruitIndex; } }
        /// <summary>
        /// Returns null for a negative or out-of-range index, an unassigned array or an empty
        /// button entry.
        /// </summary>
        public RectTransform RecruitTypeRect(int index)
        {
            if (recruitTypeButtons == null || index < 0 || index >= recruitTypeButtons.Length ||
                recruitTypeButtons[index] == null)
            {
                return null;
            }
            return recruitTypeButtons[index].transform as RectTransform;
        }
        /// <summary>
        /// Only exposed here; the panel itself never reads this backdrop.
        /// </summary>
        public Graphic CameraPassThroughBackdrop
        {
            get { return cameraPassThroughBackdrop; }
        }

        // Closing the panel by clicking outside it should not immediately select the
        // hovered castle slot. The click is consumed only in that open-to-close frame.
        private int lastToggleFrame = -1;
        /// <summary>
        /// True while open and also during the frame in which the window was toggled. For example,
        /// if a click closes the panel in frame 120, then lastToggleFrame is 120 and the click is
        /// still blocked in that frame; in frame 121 world input is no longer blocked.
        /// </summary>
        public bool BlocksWorldInput
        {
            get { return IsOpen || lastToggleFrame == Time.frameCount; }
        }
        /// <summary>
        /// Ignores IsOpen and is true only in the toggle frame, for an opening as well as a
        /// closing.
        /// </summary>
        public bool BlocksSelectionThisFrame
        {
            get { return lastToggleFrame == Time.frameCount; }
        }

        private void Awake()
        {
            // If any required UI reference is missing, the component disables itself. Open then
            // returns at once, because it checks enabled.
            if (wallet == null || currencyGrant == null || window == null || upgradeButton == null ||
                closeButton == null || balanceText == null || panelBalanceText == null || titleText == null || upgradeTitleText == null ||
                descriptionText == null || statsText == null || costText == null ||
                statusText == null || upgradeButtonText == null)
            {
                Debug.LogError("В префабе панели костра отсутствуют обязательные ссылки UI.", this);
                enabled = false;
                return;
            }
            // Starts the window hidden; this also stamps the Awake frame as a toggle frame.
            SetWindowVisible(false);
        }
        private void OnEnable()
        {
            // The subscriptions made here are undone one by one in OnDisable.
            if (wallet == null || upgradeButton == null || closeButton == null)
            {
                return;
            }
            wallet.Changed += OnBalanceChanged;
            upgradeButton.onClick.AddListener(Purchase);
            closeButton.onClick.AddListener(Close);
            if (recruitTypeButtons != null)
            {
                recruitActions = new UnityEngine.Events.UnityAction[recruitTypeButtons.Length];
                for (int i = 0; i < recruitTypeButtons.Length; i++)
                {
                    // The loop variable is copied so that each lambda captures its own index;
                    // capturing i directly would make every button see the final value.
                    int index = i;
                    // Clicking a type button only selects the type and redraws. Recruiting still
                    // waits for the primary button.
                    recruitActions[i] = () => { selectedRecruitIndex = index; Refresh(); };
                    if (recruitTypeButtons[i] != null)
                    {
                        recruitTypeButtons[i].onClick.AddListener(recruitActions[i]);
                    }
                }
            }
            if (barracksUpgradeButton != null)
            {
                barracksUpgradeButton.onClick.AddListener(UpgradeBarracks);
            }
            // Refreshes on enable so the balance text is correct even before the window has
            // opened.
            Refresh();
        }
        private void OnDisable()
        {
            if (wallet != null)
            {
                wallet.Changed -= OnBalanceChanged;
            }
            if (upgradeButton != null)
            {
                upgradeButton.onClick.RemoveListener(Purchase);
            }
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(Close);
            }
            if (recruitActions != null)
            {
                for (int i = 0; i < recruitActions.Length; i++)
                {
                    if (recruitTypeButtons[i] != null)
                    {
                        recruitTypeButtons[i].onClick.RemoveListener(recruitActions[i]);
                    }
                }
            }
            if (barracksUpgradeButton != null)
            {
                barracksUpgradeButton.onClick.RemoveListener(UpgradeBarracks);
            }
            // Closing on disable detaches every selection handler and hides the window, so no
            // handler remains on the targets.
            Close();
        }
        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            // Building management can be switched off while the window is open; the window closes
            // in that case and stays closed.
            if (!DayNightCycle.BuildingManagementAllowed)
            {
                Close();
                return;
            }
            // Closes when neither target remains, when the slot can no longer be selected, or when
            // the campfire component has become inactive or disabled.
            if ((selectedSlot == null && selected == null) || (selectedSlot != null && !selectedSlot.IsSelectable) ||
                (selected != null && !selected.isActiveAndEnabled))
            {
                Close();
                return;
            }
            // Keyboard.current is null when no keyboard is present, so the Escape check is skipped
            // then.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                Close();
            }
        }

        public void Open(CampfireUpgrades target)
        {
            // A rejected call leaves the current selection and the window untouched.
            if (!enabled || !DayNightCycle.BuildingManagementAllowed || target == null || target.Campfire == null || target.Campfire.Health == null)
            {
                return;
            }
            // Detaching first removes handlers from any previous slot, barracks or building and
            // clears a range highlight that is still shown.
            UnsubscribeSelection();
            selected = target;
            selectedHealth = target.Campfire.Health;
            // Both handlers added here are removed in UnsubscribeSelection.
            selected.Changed += Refresh;
            selectedHealth.Changed += OnHealthChanged;
            SetWindowVisible(true);
            Refresh();
        }

        public void Close()
        {
            UnsubscribeSelection();
            SetWindowVisible(false);
        }
        /// <summary>
        /// Only the slot itself is subscribed here. Subscriptions to its placed building are added
        /// later by RefreshConstruction.
        /// </summary>
        public void Open(BuildingSlot slot)
        {
            if (!enabled || !DayNightCycle.BuildingManagementAllowed || slot == null || !slot.IsSelectable)
            {
                return;
            }
            UnsubscribeSelection();
            selectedSlot = slot;
            selectedSlot.Changed += Refresh;
            SetWindowVisible(true);
            Refresh();
        }
        /// <summary>
        /// Every step checks for null, so a call with nothing selected simply clears the fields and
        /// hides the recruitment controls.
        /// </summary>
        private void UnsubscribeSelection()
        {
            if (barracksUpgrades != null)
            {
                barracksUpgrades.Changed -= Refresh;
            }
            barracksUpgrades = null;
            selectedRecruitIndex = 0;
            SetRecruitmentVisible(false);
            if (selectedBuilding != null)
            {
                selectedBuilding.Changed -= Refresh;
            }
            selectedBuilding = null;
            if (selectedBarracks != null)
            {
                selectedBarracks.Changed -= Refresh;
            }
            selectedBarracks = null;
            if (selectedRange != null)
            {
                // Turns off the range highlight of the previously selected building.
                selectedRange.SetSelected(false);
            }
            selectedRange = null;
            if (selected != null)
            {
                selected.Changed -= Refresh;
            }
            if (selectedHealth != null)
            {
                selectedHealth.Changed -= OnHealthChanged;
            }
            if (selectedSlot != null)
            {
                selectedSlot.Changed -= Refresh;
            }
            selected = null;
            selectedHealth = null;
            selectedSlot = null;
        }
        /// <summary>
        /// The frame is stamped even when visibility does not change, so Close on an already hidden
        /// panel still blocks world input for that frame.
        /// </summary>
        private void SetWindowVisible(bool visible)
        {
            IsOpen = visible;
            lastToggleFrame = Time.frameCount;
            if (window == null)
            {
                return;
            }
            window.alpha = visible ? 1.0f : 0.0f;
            window.interactable = visible;
            window.blocksRaycasts = visible;
        }

        /// <summary>
        /// The checks mirror the display modes: a building upgrade comes first, then barracks
        /// recruitment, then construction, and the campfire path comes last. In every branch
        /// Refresh runs before the failure text is written, because Refresh overwrites statusText
        /// with the CanX reason.
        /// </summary>
        private void Purchase()
        {
            string result;
            if (IsOpen && selectedSlot != null)
            {
                if (selectedBuilding != null)
                {
                    string upgradeResult;
                    bool upgraded = selectedBuilding.TryUpgrade(wallet, out upgradeResult);
                    Refresh();
                    if (!upgraded)
                    {
                        statusText.text = upgradeResult;
                    }
                    return;
                }
                if (selectedBarracks != null)
                {
                    string recruitmentResult;
                    // Recruits the type at selectedRecruitIndex, which is the same index the
                    // display used.
                    bool recruited = selectedBarracks.TryRecruit(wallet, selectedBarracks.GetRecruitment(selectedRecruitIndex), out recruitmentResult);
                    Refresh();
                    if (!recruited)
                    {
                        statusText.text = recruitmentResult;
                    }
                    return;
                }
                bool built = selectedSlot.TryBuild(wallet, out result);
                Refresh();
                if (!built)
                {
                    statusText.text = result;
                }
                return;
            }
            // Campfire path; it runs only when no slot is selected.
            if (!IsOpen || selected == null)
            {
                return;
            }
            bool upgradedCampfire = selected.TryUpgrade(wallet, out result);
            Refresh();
            if (!upgradedCampfire)
            {
                statusText.text = result;
            }
        }

        /// <summary>
        /// Reassigns the icons every frame while the window is open. The selection icon is the slot
        /// definition's icon, or campfireIcon for the campfire. The action icon is upgradeIcon for
        /// the campfire or a building upgrade, recruitIcon for a barracks, and otherwise the slot
        /// icon for construction.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsOpen)
            {
                return;
            }
            BuildingDefinition definition = selectedSlot != null ? selectedSlot.Definition : null;
            Sprite mainIcon = selectedSlot != null ? (definition != null ? definition.Icon : null) : campfireIcon;
            SetIcon(selectionIcon, mainIcon);
            SetIcon(actionIcon, selectedSlot == null || selectedBuilding != null ? upgradeIcon : (selectedBarracks != null ? recruitIcon : mainIcon));
            if (costIcon != null)
            {
                // The cost icon follows costText, which is empty at max level, on a built slot and
                // when no recruit type exists.
                costIcon.enabled = !string.IsNullOrEmpty(costText.text);
            }
        }
        /// <summary>
        /// A null sprite hides the image instead of leaving an empty graphic enabled.
        /// </summary>
        private static void SetIcon(Image image, Sprite sprite)
        {
            if (image == null)
            {
                return;
            }
            image.sprite = sprite;
            image.enabled = sprite != null;
        }

        /// <summary>
        /// Both handlers ignore their arguments and only trigger a full Refresh.
        /// </summary>
        private void OnBalanceChanged(int balance)
        {
            Refresh();
        }
        private void OnHealthChanged(float current, float maximum)
        {
            Refresh();
        }
        /// <summary>
        /// Balance texts are updated every time; the rest runs only while the window is open. A
        /// selected slot takes the construction path, and otherwise the campfire view is built.
        /// </summary>
        public void Refresh()
        {
            if (wallet == null || balanceText == null || currencyGrant == null)
            {
                return;
            }
            balanceText.text = string.Format(balanceFormat, wallet.Balance);
            if (panelBalanceText != null)
            {
                panelBalanceText.text = string.Format(panelBalanceFormat, wallet.Balance);
            }
            if (grantHintText != null)
            {
                grantHintText.text = string.Format(grantHintFormat, currencyGrant.GrantKey, currencyGrant.GrantAmount);
            }
            if (!IsOpen)
            {
                return;
            }
            if (selectedSlot != null)
            {
                // A slot can stop being selectable between frames, so Refresh closes the window at
                // once instead of waiting for Update.
                if (!selectedSlot.IsSelectable)
                {
                    Close();
                    return;
                }
                RefreshConstruction();
                return;
            }
            if (selected == null)
            {
                return;
            }
            if (sectionLabelText != null)
            {
                sectionLabelText.text = campfireSectionLabel;
            }
            titleText.text = string.Format(titleFormat, selected.Level);
            // A null next upgrade with IsMaxLevel false leaves the title, description and cost
            // empty and keeps the button label as upgradeLabel.
            CampfireUpgradeConfig.Upgrade next = selected.NextUpgrade;
            if (next == null)
            {
                upgradeTitleText.text = selected.IsMaxLevel ? maxLevelLabel : string.Empty;
                descriptionText.text = selected.IsMaxLevel ? maxLevelDescription : string.Empty;
                // The "0.#" format shows at most one decimal, so 100 shows as "100" and 12.5 as
                // "12.5".
                statsText.text = string.Format(currentStatsFormat, selectedHealth.MaxHealth.ToString("0.#"), selected.Campfire.LightRadius.ToString("0.#"));
                costText.text = string.Empty;
                upgradeButtonText.text = selected.IsMaxLevel ? maxLevelLabel : upgradeLabel;
            }
            else
            {
                upgradeTitleText.text = next.Title;
                descriptionText.text = next.Description;
                // Example: with MaxHealth 100, AdditionalMaxHealth 25, LightRadius 6 and
                // AdditionalLightRadius 1.5, the text reads 100 -> 125 HP, 6 -> 7.5 m and +25 HP.
                statsText.text = string.Format(statsFormat,
                    selectedHealth.MaxHealth.ToString("0.#"),
                    (selectedHealth.MaxHealth + next.AdditionalMaxHealth).ToString("0.#"),
                    next.AdditionalMaxHealth.ToString("0.#"),
                    selected.Campfire.LightRadius.ToString("0.#"),
                    (selected.Campfire.LightRadius + next.AdditionalLightRadius).ToString("0.#"));
                costText.text = string.Format(costFormat, next.Cost);
                upgradeButtonText.text = upgradeLabel;
            }
            string unavailable;
            // CanUpgrade sets both the button state and the status text, so a disabled button
            // comes with its reason.
            upgradeButton.interactable = selected.CanUpgrade(wallet, out unavailable);
            statusText.text = unavailable;
        }
        /// <summary>
        /// The placed building sets the mode. A building with BuildingUpgrades and no Barracks goes
        /// to RefreshBuilding, a Barracks gets the recruitment view, and an empty slot or any other
        /// building gets the construction view.
        /// </summary>
        private void RefreshConstruction()
        {
            // The range indicator is searched for among the building's children. When it changes,
            // the old indicator is deselected before the new one is stored, and the current one is
            // marked selected on every refresh.
            WatchtowerRangeIndicator buildingRange = selectedSlot.PlacedBuilding != null ? selectedSlot.PlacedBuilding.GetComponentInChildren<WatchtowerRangeIndicator>() : null;
            if (selectedRange != buildingRange)
            {
                if (selectedRange != null) selectedRange.SetSelected(false);
                selectedRange = buildingRange;
            }
            if (selectedRange != null) selectedRange.SetSelected(true);
            BuildingDefinition definition = selectedSlot.Definition;
            BuildingUpgrades current = selectedSlot.PlacedBuilding != null ? selectedSlot.PlacedBuilding.GetComponent<BuildingUpgrades>() : null;
            // A barracks may also carry BuildingUpgrades, but that component is handled through
            // barracksUpgrades and its own button, so the primary button stays on recruitment.
            if (selectedSlot.PlacedBuilding != null && selectedSlot.PlacedBuilding.GetComponent<Barracks>() != null) current = null;
            // Handlers are re-subscribed only when the object changes. Refresh runs often, so
            // subscribing on every call would stack duplicate handlers.
            if (selectedBuilding != current)
            {
                if (selectedBuilding != null) selectedBuilding.Changed -= Refresh;
                selectedBuilding = current;
                if (selectedBuilding != null) selectedBuilding.Changed += Refresh;
            }
            if (selectedBuilding != null)
            {
                RefreshBuilding();
                return;
            }
            Barracks barracks = selectedSlot.PlacedBuilding != null ? selectedSlot.PlacedBuilding.GetComponent<Barracks>() : null;
            // When a different barracks appears, the type selection resets and both the barracks
            // and its upgrade component are subscribed in place of the old pair.
            if (selectedBarracks != barracks)
            {
                if (selectedBarracks != null) selectedBarracks.Changed -= Refresh;
                selectedBarracks = barracks;
                selectedRecruitIndex = 0;
                if (barracksUpgrades != null) barracksUpgrades.Changed -= Refresh;
                barracksUpgrades = barracks != null ? barracks.GetComponent<BuildingUpgrades>() : null;
                if (barracksUpgrades != null) barracksUpgrades.Changed += Refresh;
                if (selectedBarracks != null) selectedBarracks.Changed += Refresh;
            }
            if (barracks != null)
            {
                SetRecruitmentVisible(true);
                RecruitmentDefinition type = barracks.GetRecruitment(selectedRecruitIndex);
                if (sectionLabelText != null) sectionLabelText.text = recruitmentSectionLabel;
                titleText.text = "Казармы · уровень " + barracks.Level;
                upgradeTitleText.text = type != null ? type.displayName : "Не настроен найм";
                descriptionText.text = type != null ? type.description : string.Empty;
                statsText.text = type != null ? string.Format(recruitStatsFormat, barracks.SquadSize(type), barracks.OwnedSquads, barracks.MaximumSquads) : string.Empty;
                if (type != null && type.soldierPrefab != null && type.soldierPrefab.Configuration != null)
                {
                    // Adds the soldier's HP and damage in display units, plus the attack range for
                    // ranged soldiers only.
                    statsText.text += "\nHP бойца: " + HealthUnits(type.soldierPrefab.MaximumHealth) +
                        " · урон: " + DamageUnits(type.soldierPrefab.AttackDamage) +
                        (type.soldierPrefab.IsRanged ? "\nДальность: " + type.soldierPrefab.AttackRange + " м" : "");
                }
                costText.text = type != null ? string.Format(costFormat, barracks.RecruitmentCost(type)) : string.Empty;
                upgradeButtonText.text = recruitLabel;
                string recruitReason;
                upgradeButton.interactable = barracks.CanRecruit(wallet, type, out recruitReason);
                statusText.text = recruitReason;
                // The null check in the loop condition skips the loop when no type buttons are
                // assigned.
                for (int i = 0; recruitTypeButtons != null && i < recruitTypeButtons.Length; i++)
                {
                    RecruitmentDefinition option = barracks.GetRecruitment(i);
                    // A type button is clickable only when a definition exists at that index and
                    // the barracks level reaches the type's barracksLevel. Empty entries are skipped.
                    if (recruitTypeButtons[i] != null) recruitTypeButtons[i].interactable = option != null && barracks.Level >= option.barracksLevel;
                    // The labels array may be shorter than the buttons array; buttons without a
                    // matching label only get their interactable state.
                    if (recruitTypeLabels != null && i < recruitTypeLabels.Length && recruitTypeLabels[i] != null)
                    {
                        recruitTypeLabels[i].text = option != null ? option.displayName : "—";
                        recruitTypeLabels[i].color = i == selectedRecruitIndex ? selectedTypeColor : Color.white;
                    }
                }
                // The barracks upgrade button is updated only when both the button and the
                // barracks upgrade component exist.
                if (barracksUpgradeButton != null && barracksUpgrades != null)
                {
                    string upgradeUnavailable;
                    barracksUpgradeButton.interactable = barracksUpgrades.CanUpgrade(wallet, out upgradeUnavailable);
                    if (barracksUpgradeLabel != null)
                    {
                        barracksUpgradeLabel.text = barracksUpgrades.Next != null ? "Улучшить · " + barracksUpgrades.Next.cost + " пепла" : "Казармы улучшены";
                    }
                    if (barracksUpgradeHint != null)
                    {
                        // While an upgrade remains, the hint shows the reason it is blocked, or
                        // else the next level's description; once fully upgraded the hint is
                        // empty.
                        barracksUpgradeHint.text = barracksUpgrades.Next != null ? (upgradeUnavailable.Length > 0 ? upgradeUnavailable : barracksUpgrades.Next.description) : string.Empty;
                    }
                }
                return;
            }
            // Construction view for an empty slot or a building with neither BuildingUpgrades nor
            // Barracks.
            SetRecruitmentVisible(false);
            if (sectionLabelText != null) sectionLabelText.text = constructionSectionLabel;
            titleText.text = string.Format(constructionTitleFormat, selectedSlot.DisplayName);
            upgradeTitleText.text = definition != null ? definition.DisplayName : "Постройка не назначена";
            descriptionText.text = definition != null ? definition.Description : string.Empty;
            statsText.text = string.Format(constructionRequirementsFormat, selectedSlot.GetRequirementsText());
            // The cost is hidden once the slot is built or has no definition.
            costText.text = definition != null && !selectedSlot.IsBuilt ? string.Format(costFormat, definition.Cost) : string.Empty;
            upgradeButtonText.text = selectedSlot.IsBuilt ? builtLabel : buildLabel;
            string unavailable;
            upgradeButton.interactable = selectedSlot.CanBuild(wallet, out unavailable);
            statusText.text = unavailable;
        }
        /// <summary>
        /// Toggles the GameObjects of the type buttons, the barracks upgrade button and its hint.
        /// The type labels are not touched here.
        /// </summary>
        private void SetRecruitmentVisible(bool visible)
        {
            if (recruitTypeButtons != null)
            {
                foreach (Button button in recruitTypeButtons) if (button != null) button.gameObject.SetActive(visible);
            }
            if (barracksUpgradeButton != null) barracksUpgradeButton.gameObject.SetActive(visible);
            if (barracksUpgradeHint != null) barracksUpgradeHint.gameObject.SetActive(visible);
        }
        /// <summary>
        /// Uses the same order as Purchase: Refresh runs first, so the failure reason written
        /// afterwards is not overwritten.
        /// </summary>
        private void UpgradeBarracks()
        {
            if (!IsOpen || barracksUpgrades == null)
            {
                return;
            }
            string result;
            bool upgraded = barracksUpgrades.TryUpgrade(wallet, out result);
            Refresh();
            if (!upgraded) statusText.text = result;
        }
        /// <summary>
        /// A wall with a perimeter shows its living sections, section HP and height. Any other
        /// building shows current and max HP, attack range and damage, each followed by the next
        /// level's value while one exists.
        /// </summary>
        private void RefreshBuilding()
        {
            SetRecruitmentVisible(false);
            BuildingLevelConfiguration.Level current = selectedBuilding.Current, next = selectedBuilding.Next;
            if (sectionLabelText != null) sectionLabelText.text = "УЛУЧШЕНИЕ ПОСТРОЙКИ";
            titleText.text = selectedSlot.DisplayName + " · уровень " + selectedBuilding.Level;
            upgradeTitleText.text = next != null ? next.title : "Максимальный уровень";
            // Falls back to the current level's description at max level and always adds the fixed
            // line about free morning repair.
            descriptionText.text = (next != null ? next.description : current.description) + "\nУтром — бесплатное восстановление.";
            if (selectedBuilding.Perimeter != null)
            {
                WallPerimeter wall = selectedBuilding.Perimeter;
                statsText.text = "Секции: " + wall.LivingSections + " / " + wall.Sections.Length +
                    "\nHP секции: " + HealthUnits(current.maximumHealth) + (next != null ? " -> " + HealthUnits(next.maximumHealth) : "") +
                    "\nВысота: " + current.wallHeight.ToString("0.#") + (next != null ? " -> " + next.wallHeight.ToString("0.#") : "") + " м";
            }
            else
            {
                statsText.text = "HP: " + HealthUnits(selectedBuilding.CurrentHealth) + " / " + HealthUnits(selectedBuilding.MaximumHealth) +
                    (next != null ? " -> " + HealthUnits(next.maximumHealth) : "") +
                    "\nДальность: " + current.attackRange + (next != null ? " -> " + next.attackRange : "") +
                    "\nУрон: " + DamageUnits(current.damage) + (next != null ? " -> " + DamageUnits(next.damage) : "");
            }
            // The campfire requirement is always listed for a next level; wall and barracks
            // requirements appear only when above zero.
            if (next != null) statsText.text += "\nНужен костёр уровня " + next.campfireLevel;
            if (next != null && next.requiredWallLevel > 0) statsText.text += "\nНужны стены уровня " + next.requiredWallLevel;
            if (next != null && next.requiredBarracksLevel > 0) statsText.text += "\nНужны казармы уровня " + next.requiredBarracksLevel;
            costText.text = next != null ? string.Format(costFormat, next.cost) : string.Empty;
            upgradeButtonText.text = next != null ? upgradeLabel : maxLevelLabel;
            string reason;
            upgradeButton.interactable = selectedBuilding.CanUpgrade(wallet, out reason);
            statusText.text = reason;
        }

        /// <summary>
        /// Converts raw health into display units through the defense settings of the campfire
        /// linked to the slot. Without those settings the value is rounded up, so 12.2 shows as 13.
        /// </summary>
        private int HealthUnits(float value)
        {
            CampfireDefenseSettings settings = selectedSlot != null && selectedSlot.Campfire != null ? selectedSlot.Campfire.Campfire.DefenseSettings : null;
            return settings != null ? settings.GetHealthUnits(value) : Mathf.CeilToInt(value);
        }
        /// <summary>
        /// Divides by DamagePerHit; for example, 30 over 12 gives "2.5" and 10 over 3 gives "3.33".
        /// Without settings it shows a dash.
        /// </summary>
        private string DamageUnits(float value)
        {
            CampfireDefenseSettings settings = selectedSlot != null && selectedSlot.Campfire != null ? selectedSlot.Campfire.Campfire.DefenseSettings : null;
            return settings != null ? (value / settings.DamagePerHit).ToString("0.##") : "—";
        }
    }
}
