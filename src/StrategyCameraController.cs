/*
 * Turns mouse, touch and keyboard input into a target orbit pose (a ground focus point, yaw, pitch
 * and distance), then eases the camera's visible pose toward it every frame. Update handles touch
 * first; if touch claims the frame, mouse and keyboard are skipped, otherwise mouse then keyboard
 * and screen-edge movement run. LateUpdate blends the visible values toward the targets and places
 * the transform. Clicks, right-click commands and drag rectangles are stamped with the frame
 * number, and other scripts can each claim them once during that same frame through the TryConsume
 * methods. The focus stays inside the navigation grid's movement bounds and can follow terrain
 * height.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Serialization;

namespace TheLastFort
{
    /// <summary>
    /// Order -100 runs this Update before default-order scripts, so a tap recorded this frame is
    /// still claimable in their Update, where the frame stamp matches Time.frameCount.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class StrategyCameraController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Camera viewCamera;
        [SerializeField, Tooltip("Костёр: начальный центр обзора и точка возврата по F.")] private Transform orbitTarget;
        [SerializeField] private CampfireUpgradePanel panel;
        [SerializeField] private EventSystem eventSystem;
        [SerializeField, Tooltip("Только поверхность рельефа. Исключите деревья, постройки и бойцов, чтобы они не поднимали камеру.")] private LayerMask terrainLayers;

        [Header("Selection")]
        [SerializeField, Min(1f), Tooltip("Смещение в пикселях, после которого нажатие перестаёт считаться выбором объекта.")] private float dragThreshold = 8f;

        [Header("Zoom")]
        [SerializeField, Min(0.1f), Tooltip("Минимальное расстояние камеры до центра обзора.")] private float minZoomDistance = 8f;
        [SerializeField, Min(0.1f), Tooltip("Максимальное расстояние камеры до центра обзора.")] private float maxZoomDistance = 28f;
        [SerializeField, Min(0f), Tooltip("Изменение расстояния до центра обзора за одно деление колеса, в метрах.")] private float wheelZoomStep = 6f;
        [SerializeField, Min(1f), Tooltip("Единиц колеса на шаг в режиме Native Platform Range. В режиме Uniform Across All Platforms один шаг всегда равен 1.")] private float scrollUnitsPerStep = 120f;
        [SerializeField, Min(0.1f)] private float pinchSensitivity = 1f;

        [Header("Rotation")]
        [SerializeField, FormerlySerializedAs("allowLeftMouseRotation")] private bool allowRightMouseRotation = true;
        [SerializeField, Min(0f), Tooltip("Поворот вокруг вертикальной оси: градусов на пиксель горизонтального движения мыши с ПКМ.")] private float mouseRotationSensitivity = 0.25f;
        [SerializeField] private bool allowTouchRotation = true;
        [SerializeField, Min(0f), Tooltip("Множитель угла скручивания двух пальцев. 1 — поворот на угол жеста.")] private float touchRotationSensitivity = 1f;
        [SerializeField, Min(0f), Tooltip("Изменение наклона: градусов на пиксель вертикального движения мыши с ПКМ.")] private float mouseTiltSensitivity = 0.2f;
        [SerializeField, Min(0f), Tooltip("Изменение наклона при движении двух пальцев на полную высоту экрана, в градусах.")] private float touchTiltSensitivity = 90f;
        [SerializeField, Range(1f, 89f), Tooltip("Минимальный угол камеры над горизонтом.")] private float minPitch = 15f;
        [SerializeField, Range(1f, 89f), Tooltip("Максимальный угол камеры над горизонтом.")] private float maxPitch = 80f;

        [Header("Movement")]
        [SerializeField, Min(0f), Tooltip("Скорость WASD, стрелок и движения у края экрана при Reference Zoom Distance, метров в секунду.")]
        private float movementSpeed = 18f;
        [SerializeField, Min(0.1f)] private float referenceZoomDistance = 40f;
        [SerializeField, Min(1f)] private float fastMovementMultiplier = 2f;
        [SerializeField] private bool allowEdgeMovement = true;
        [SerializeField, Min(1f)] private float edgeWidth = 16f;
        [SerializeField, Min(0f)] private float keyboardRotationSpeed = 65f;
        [SerializeField, Min(0.1f), Tooltip("Отклик камеры. Больше — быстрее достигает положения, заданного вводом.")] private float response = 12f;
        [SerializeField] private bool zoomTowardPointer = true;
        [SerializeField, Tooltip("Центр обзора следует высоте земли, камера остаётся над рельефом.")] private bool followTerrain = true;
        [SerializeField, Min(0.1f)] private float groundClearance = 2f;
        [SerializeField, Min(1f), Tooltip("Высота начала поиска земли относительно костра. Должна быть выше гор карты.")] private float groundProbeHeight = 160f;
        [SerializeField, Min(0.1f), Tooltip("Удержание одного пальца перед перетаскиванием включает рамку выделения. Обычное перетаскивание двигает камеру.")] private float touchSelectionHold = 0.35f;

        /// <summary>
        /// focusPoint, yaw, pitch and orbitDistance are targets written by input; the visible*
        /// fields are what is shown, and LateUpdate eases them toward the targets.
        /// </summary>
        private Vector3 focusPoint;
        private Vector3 visibleFocus;
        private float yaw;
        private float pitch;
        private float visibleYaw;
        private float visiblePitch;
        private float visibleDistance;
        private bool initialized;
        private bool middleDragging;
        private Vector2 middlePrevious;
        private float touchStartedAt;
        private float orbitDistance;
        private UiPointerBlocker ui;
        /// <summary>
        /// Frame stamps of the last tap, command and box selection; -1 means none, and consumers
        /// accept an event only when its stamp equals the current frame.
        /// </summary>
        private int tapFrame = -1, commandFrame = -1;
        private int boxSelectionFrame = -1;

        /// <summary>
        /// mouseActive marks a left or right press in progress, and mouseSuppressed ignores the
        /// mouse until every button is released.
        /// </summary>
        private bool mouseActive, mouseDragging, mouseCanTap, mouseSuppressed;
        private bool rightMouse;
        private Vector2 mouseStart, mousePrevious;

        /// <summary>
        /// Touch counterpart of the mouse flags; touchSuppressed holds until all fingers lift.
        /// </summary>
        private bool touchActive, touchDragging, touchCanTap, touchSuppressed;
        private bool pinching;
        private int firstTouchId, secondTouchId;
        private Vector2 touchStart, touchPrevious;
        private bool touchBoxSelecting;
        private float pinchDistance;
        private Vector2 pinchVector, pinchCenter;
        private bool tapConsumed;
        private Vector2 tapPosition;
        private bool commandConsumed;
        private Vector2 commandPosition;
        private bool boxSelectionConsumed;
        private Rect boxSelection;

        public Vector3 FocusPoint => visibleFocus;
        /// <summary>
        /// Metres of horizontal focus movement caused by drag panning and keyboard movement,
        /// measured after clamping; zoom, edge movement and F do not add to it.
        /// </summary>
        public float UserPanDistance { get; private set; }
        /// <summary>
        /// Accumulated degrees of yaw and pitch change from mouse and touch rotation; keyboard Q/E
        /// rotation is not counted.
        /// </summary>
        public float UserPointerRotation { get; private set; }

        /// <summary>
        /// Spherical placement around the visible focus. Example: yaw 0, pitch 30, distance 20
        /// gives direction (0, 0.5, 0.866), so the camera sits at focus + (0, 10, 17.32).
        /// </summary>
        public Vector3 OrbitPosition
        {
            get
            {
                float pitchRadians = visiblePitch * Mathf.Deg2Rad;
                Vector3 horizontal = new Vector3(Mathf.Sin(visibleYaw * Mathf.Deg2Rad), 0f, Mathf.Cos(visibleYaw * Mathf.Deg2Rad));
                Vector3 direction = horizontal * Mathf.Cos(pitchRadians) + Vector3.up * Mathf.Sin(pitchRadians);
                return visibleFocus + direction * visibleDistance;
            }
        }

        /// <summary>
        /// Input is accepted only while the window has focus, no pause menu or story screen is
        /// open, and the game has not reached victory or defeat; a missing singleton counts as not
        /// blocking.
        /// </summary>
        private bool CanControl =>
            Application.isFocused &&
            (GamePauseMenu.Active == null || !GamePauseMenu.Active.IsOpen) &&
            (GameStory.Active == null || !GameStory.Active.IsOpen) &&
            (DayNightCycle.Active == null || (DayNightCycle.Active.Phase != DayNightCycle.GamePhase.Defeated && DayNightCycle.Active.Phase != DayNightCycle.GamePhase.Victory));

        /// <summary>
        /// Right-button drags rotate instead, so they never count as box selection.
        /// </summary>
        public bool IsBoxSelecting => isActiveAndEnabled && ((mouseActive && !rightMouse && mouseDragging) || (touchActive && touchBoxSelecting));
        /// <summary>
        /// Live rectangle while dragging: touch corners while a touch box selection is active,
        /// otherwise the mouse start and latest position.
        /// </summary>
        public Rect BoxSelectionRect => SelectionRect(touchBoxSelecting ? touchStart : mouseStart, touchBoxSelecting ? touchPrevious : mousePrevious);
        public bool BoxSelectionWasTouch { get; private set; }
        public bool TapWasTouch { get; private set; }

        private void Awake()
        {
            // The camera must be on this object, and the orbit target must be a separate object
            // that is not a child, or moving the camera would move its own centre; on failure the
            // component disables itself.
            if (viewCamera == null || orbitTarget == null || panel == null || eventSystem == null || viewCamera.transform != transform || orbitTarget == transform || orbitTarget.IsChildOf(transform))
            {
                Debug.LogError("Камере нужны Camera на том же объекте, отдельный центр вращения (костёр), панель и EventSystem.", this);
                enabled = false;
                return;
            }

            Vector3 offset = transform.position - orbitTarget.position;
            // Yaw comes from the horizontal offset and pitch from asin of its height, so the
            // camera must start above the target and off its vertical axis.
            if (offset.y <= 0f || Vector3.ProjectOnPlane(offset, Vector3.up).sqrMagnitude < 0.0001f)
            {
                Debug.LogError("Разместите камеру выше костра и в стороне от него, чтобы задать наклон обзора.", this);
                enabled = false;
                return;
            }

            ui = new UiPointerBlocker(eventSystem, panel.CameraPassThroughBackdrop);
            visibleFocus = focusPoint = orbitTarget.position;
            // Example: offset (0, 10, 10) gives distance 14.14 (inside 8..28), yaw atan2(0, 10) =
            // 0 and pitch asin(0.707) = 45 degrees.
            orbitDistance = Mathf.Clamp(offset.magnitude, minZoomDistance, maxZoomDistance);
            yaw = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(Mathf.Asin(offset.normalized.y) * Mathf.Rad2Deg, minPitch, maxPitch);
            initialized = true;
            // Visible values start equal to the targets, so the first frame has no easing.
            SnapView();
        }

        private void Update()
        {
            // When control is blocked, gestures are dropped and targets freeze at the visible
            // pose, so nothing drifts on resume; LateUpdate also stops moving the camera.
            if (orbitTarget == null || !CanControl)
            {
                SuppressPointers();
                StopMotion();
                return;
            }

            // Touch takes priority, and mouse buttons still held are ignored until released.
            if (HandleTouch())
            {
                mouseActive = false;
                mouseSuppressed = MouseHeld();
                return;
            }

            HandleMouse();
            HandleKeyboardAndEdges();
        }

        /// <summary>
        /// Succeeds only in the frame the tap was recorded and only for the first caller; position
        /// is filled even on failure, with a possibly stale value.
        /// </summary>
        public bool TryConsumeTap(out Vector2 position)
        {
            position = tapPosition;
            if (!isActiveAndEnabled || tapFrame != Time.frameCount || tapConsumed)
                return false;
            tapConsumed = true;
            return true;
        }

        public bool TryConsumeCommand(out Vector2 position)
        {
            position = commandPosition;
            if (!isActiveAndEnabled || commandFrame != Time.frameCount || commandConsumed)
                return false;
            commandConsumed = true;
            return true;
        }

        public bool TryConsumeBoxSelection(out Rect area)
        {
            area = boxSelection;
            if (!isActiveAndEnabled || boxSelectionFrame != Time.frameCount || boxSelectionConsumed)
                return false;
            boxSelectionConsumed = true;
            return true;
        }

        /// <summary>
        /// Orders the corners so a drag in any direction gives positive width and height. Example:
        /// start (100, 50), end (40, 80) gives min (40, 50), max (100, 80).
        /// </summary>
        private static Rect SelectionRect(Vector2 start, Vector2 end)
        {
            return Rect.MinMaxRect(
                Mathf.Min(start.x, end.x),
                Mathf.Min(start.y, end.y),
                Mathf.Max(start.x, end.x),
                Mathf.Max(start.y, end.y));
        }

        private void RecordBoxSelection(Vector2 start, Vector2 end, bool touch)
        {
            boxSelection = SelectionRect(start, end);
            boxSelectionFrame = Time.frameCount;
            boxSelectionConsumed = false;
            BoxSelectionWasTouch = touch;
        }

        private void LateUpdate()
        {
            if (!initialized || orbitTarget == null || !CanControl)
                return;

            // Frame-rate independent smoothing with unscaled time, so it works while time is
            // scaled to zero. Example: response 12 at 60 fps gives blend 1 - e^-0.2 ≈ 0.18 per
            // frame.
            float blend = 1f - Mathf.Exp(-response * Time.unscaledDeltaTime);
            visibleFocus = Vector3.Lerp(visibleFocus, focusPoint, blend);
            // LerpAngle is needed because yaw grows without bound and may differ from the visible
            // yaw by whole turns.
            visibleYaw = Mathf.LerpAngle(visibleYaw, yaw, blend);
            visiblePitch = Mathf.Lerp(visiblePitch, pitch, blend);
            visibleDistance = Mathf.Lerp(visibleDistance, orbitDistance, blend);
            ApplyOrbit();
        }

        private void RecordTap(Vector2 position, bool touch = false)
        {
            TapWasTouch = touch;
            tapPosition = position;
            tapFrame = Time.frameCount;
            tapConsumed = false;
        }

        private void HandleMouse()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
                return;

            Vector2 position = mouse.position.ReadValue();
            bool held = MouseHeld();
            // Suppression lasts until all three buttons are up, so a press that began over UI or
            // during a blocked state never becomes a pan or a click.
            if (mouseSuppressed)
            {
                if (!held)
                    mouseSuppressed = false;
                return;
            }

            // A middle press starts a pan and cancels any left or right gesture; while it is held,
            // left and right handling is skipped.
            if (mouse.middleButton.wasPressedThisFrame && !ui.IsBlocked(position))
            {
                mouseActive = false;
                middleDragging = true;
                middlePrevious = position;
            }
            if (middleDragging)
            {
                // Moving onto UI ends the pan and ignores the mouse until release.
                if (ui.IsBlocked(position))
                {
                    middleDragging = false;
                    mouseSuppressed = held;
                    return;
                }
                if (mouse.middleButton.isPressed)
                    PanFromScreen(middlePrevious, position);
                else
                    middleDragging = false;
                middlePrevious = position;
                return;
            }

            // A right press always restarts the gesture, even during a left press; a left press
            // while a gesture is active is ignored.
            bool rightPressed = mouse.rightButton.wasPressedThisFrame;
            if (rightPressed)
                mouseActive = false;
            if (!mouseActive && (mouse.leftButton.wasPressedThisFrame || rightPressed))
            {
                if (ui.IsBlocked(position))
                {
                    mouseSuppressed = true;
                    return;
                }
                mouseActive = true;
                rightMouse = rightPressed;
                // Right-button gestures never produce a tap, only a command or rotation.
                mouseCanTap = !rightPressed;
                mouseDragging = false;
                mousePrevious = mouseStart = position;
            }

            if (mouseActive)
            {
                if (ui.IsBlocked(position))
                {
                    mouseActive = false;
                    mouseSuppressed = held;
                    return;
                }
                // Pressing a second button during a left press cancels the tap.
                if (mouse.middleButton.isPressed || mouse.rightButton.isPressed)
                    mouseCanTap = false;

                Vector2 delta = position - mouseStart;
                // The drag begins once the squared displacement from the start reaches the
                // threshold squared. With 8 px that is 64, so a move of (5, 6) = 61 stays a click
                // and (6, 6) = 72 becomes a drag.
                if (delta.sqrMagnitude >= dragThreshold * dragThreshold && !mouseDragging)
                {
                    mouseDragging = true;
                    mouseCanTap = false;
                    // Only the movement since the previous frame rotates, so travel below the
                    // threshold is never applied. Moving the mouse up gives a negative pitch
                    // change.
                    if (rightMouse && allowRightMouseRotation) RotateView((position.x - mousePrevious.x) * mouseRotationSensitivity, (mousePrevious.y - position.y) * mouseTiltSensitivity);
                }
                else if (mouseDragging && rightMouse && allowRightMouseRotation)
                {
                    RotateView((position.x - mousePrevious.x) * mouseRotationSensitivity, (mousePrevious.y - position.y) * mouseTiltSensitivity);
                }
                mousePrevious = position;

                // The gesture ends when the button that started it is released.
                if (rightMouse ? !mouse.rightButton.isPressed : !mouse.leftButton.isPressed)
                {
                    // A left drag released without the middle button held becomes a box selection
                    // from press point to release point.
                    if (!rightMouse && mouseDragging && !mouse.middleButton.isPressed)
                        RecordBoxSelection(mouseStart, position, false);
                    // A right click without drag becomes a command at the release position.
                    if (rightMouse && !mouseDragging)
                    {
                        commandPosition = position;
                        commandFrame = Time.frameCount;
                        commandConsumed = false;
                    }
                    if (mouseCanTap && !mouseDragging)
                        RecordTap(position);
                    mouseActive = false;
                }
            }

            float scroll = mouse.scroll.ReadValue().y;
            if (scroll != 0f && !ui.IsBlocked(position))
            {
                // Under uniform scroll behaviour each notch reads as 1; otherwise raw units are
                // divided per step. Example: a native reading of 120 with 120 units per step and a
                // 6 m step brings the camera 6 m closer.
                float denominator = InputSystem.settings.scrollDeltaBehavior == InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms ? 1f : scrollUnitsPerStep;
                SetZoom(orbitDistance - (scroll / denominator) * wheelZoomStep, position);
            }
        }

        /// <summary>
        /// Returns true when touch claims the frame, which makes Update skip mouse and keyboard.
        /// </summary>
        private bool HandleTouch()
        {
            Touchscreen screen = Touchscreen.current;
            if (screen == null)
                return false;

            TouchControl first = null, second = null, released = null;
            bool ended = false;
            // Takes the first two pressed touches in the screen's order; released is set only for
            // the finger that began the current single-finger gesture.
            foreach (TouchControl touch in screen.touches)
            {
                if (touch.press.wasReleasedThisFrame)
                {
                    ended = true;
                    if (touch.touchId.ReadValue() == firstTouchId)
                        released = touch;
                }
                if (!touch.press.isPressed)
                    continue;
                if (first == null)
                    first = touch;
                else if (second == null)
                    second = touch;
            }

            // With no finger down, the ending gesture is resolved and touch state is cleared.
            if (first == null)
            {
                bool active = touchActive;
                // A hold selection released past the threshold becomes a box, otherwise a tap;
                // cancelled touches and releases over UI record nothing.
                if (touchActive && touchBoxSelecting && !touchSuppressed && released != null && released.phase.ReadValue() != UnityEngine.InputSystem.TouchPhase.Canceled && !ui.IsBlocked(released.position.ReadValue()))
                {
                    Vector2 releasedPosition = released.position.ReadValue();
                    Vector2 releasedDelta = releasedPosition - touchStart;
                    if (releasedDelta.sqrMagnitude >= dragThreshold * dragThreshold)
                        RecordBoxSelection(touchStart, releasedPosition, true);
                    else
                        RecordTap(releasedPosition, true);
                }
                // A plain touch that never dragged becomes a tap if it ended within the drag
                // threshold of its start and not over UI.
                if (touchActive && touchCanTap && !touchDragging && released != null && released.phase.ReadValue() != UnityEngine.InputSystem.TouchPhase.Canceled)
                {
                    Vector2 releasedPosition = released.position.ReadValue();
                    Vector2 releasedDelta = releasedPosition - touchStart;
                    if (releasedDelta.sqrMagnitude < dragThreshold * dragThreshold && !ui.IsBlocked(releasedPosition))
                        RecordTap(releasedPosition, true);
                }
                touchActive = pinching = touchSuppressed = touchBoxSelecting = false;
                // Also returns true on the frame a finger lifts, so the mouse is not read in that
                // frame.
                return active || ended;
            }

            // Suppression is cleared only when all fingers lift.
            if (touchSuppressed)
                return true;

            Vector2 position = first.position.ReadValue();
            // Either finger over UI suppresses the whole gesture.
            if (ui.IsBlocked(position) || (second != null && ui.IsBlocked(second.position.ReadValue())))
            {
                touchActive = pinching = touchBoxSelecting = false;
                touchSuppressed = true;
                return true;
            }

            int firstId = first.touchId.ReadValue();
            if (second != null)
            {
                touchBoxSelecting = false;
                Vector2 secondPosition = second.position.ReadValue();
                float distance = Vector2.Distance(position, secondPosition);
                Vector2 vector = secondPosition - position;
                Vector2 center = (position + secondPosition) * 0.5f;
                int secondId = second.touchId.ReadValue();
                // Applies only when the same two fingers continue from last frame and both spans
                // exceed 1 px, which keeps the zoom ratio finite.
                if (pinching && firstId == firstTouchId && secondId == secondTouchId && distance > 1f && pinchDistance > 1f)
                {
                    // Twist rotates by the signed angle between last and current finger vectors.
                    // Tilt is centre travel as a share of screen height: moving up 540 px on a
                    // 1080 px screen gives -0.5 × 90 = -45 degrees.
                    if (allowTouchRotation) RotateView(Vector2.SignedAngle(pinchVector, vector) * touchRotationSensitivity, (pinchCenter.y - center.y) / Mathf.Max(1f, viewCamera.pixelHeight) * touchTiltSensitivity);
                    // Spreading fingers from 100 to 200 px with sensitivity 1 halves the distance,
                    // for example 20 to 10, zooming toward the pinch centre.
                    SetZoom(orbitDistance * Mathf.Pow(pinchDistance / distance, pinchSensitivity), center);
                }
                // A pinch marks the gesture as a drag, so lifting one finger leads to a pan with
                // the remaining finger rather than a tap.
                touchActive = pinching = touchDragging = true;
                touchCanTap = false;
                firstTouchId = firstId;
                secondTouchId = secondId;
                pinchDistance = distance;
                pinchVector = vector;
                pinchCenter = center;
                return true;
            }

            // A new press, a different first finger or the end of a pinch re-anchors the gesture.
            // A continued gesture starts already dragging and cannot tap.
            if (!touchActive || firstId != firstTouchId || pinching)
            {
                bool continuePrevious = touchActive;
                touchActive = true;
                touchCanTap = !continuePrevious;
                touchDragging = continuePrevious;
                pinching = false;
                firstTouchId = firstId;
                touchStart = touchPrevious = position;
                touchStartedAt = Time.unscaledTime;
                touchBoxSelecting = false;
                return true;
            }

            Vector2 delta = position - touchStart;
            bool moved = delta.sqrMagnitude >= dragThreshold * dragThreshold;
            // Holding still past the hold time switches to box selection. If the finger moves past
            // the threshold first, dragging starts and the hold no longer applies; if both happen
            // in the same frame, selection wins.
            if (!touchDragging && Time.unscaledTime - touchStartedAt >= touchSelectionHold)
            {
                touchBoxSelecting = true;
                touchCanTap = false;
            }
            if (moved && !touchDragging)
            {
                touchDragging = true;
                touchCanTap = false;
                // The first pan step uses the start point, so the movement below the threshold is
                // not lost.
                if (!touchBoxSelecting)
                    PanFromScreen(touchStart, position);
            }
            else if (touchDragging && !touchBoxSelecting)
            {
                PanFromScreen(touchPrevious, position);
            }
            touchPrevious = position;
            return true;
        }

        private void HandleKeyboardAndEdges()
        {
            Keyboard keyboard = Keyboard.current;
            Vector2 move = Vector2.zero;
            if (keyboard != null)
            {
                // Each axis ranges from -1 to 1; opposite keys cancel out.
                move.x = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1f : 0f);
                move.y = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1f : 0f);
                float rotation = (keyboard.eKey.isPressed ? 1f : 0f) - (keyboard.qKey.isPressed ? 1f : 0f);
                // Degrees per second times the unscaled frame time, excluded from pointer rotation
                // totals.
                RotateView(rotation * keyboardRotationSpeed * Time.unscaledDeltaTime, 0f, false);
                // F sets the target, so the return to the orbit target is eased rather than
                // instant.
                if (keyboard.fKey.wasPressedThisFrame)
                    focusPoint = ClampFocus(orbitTarget.position);
            }

            // Only keyboard movement is counted; edge movement added below is not.
            bool tutorialInput = move.sqrMagnitude > 0f;
            Mouse mouse = Mouse.current;
            // Edge movement works only when no mouse button is held, the mouse is not suppressed,
            // and the pointer is inside the camera's pixel rect and not over UI.
            if (allowEdgeMovement && mouse != null && !MouseHeld() && !mouseSuppressed)
            {
                Vector2 position = mouse.position.ReadValue();
                Rect area = viewCamera.pixelRect;
                if (area.Contains(position) && !ui.IsBlocked(position))
                {
                    if (position.x <= area.xMin + edgeWidth) move.x--;
                    else if (position.x >= area.xMax - edgeWidth) move.x++;
                    if (position.y <= area.yMin + edgeWidth) move.y--;
                    else if (position.y >= area.yMax - edgeWidth) move.y++;
                }
            }

            // Flattened camera axes keep pitch from changing the ground speed.
            Vector3 right = Vector3.ProjectOnPlane(transform.right, Vector3.up).normalized;
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            // Speed scales with zoom. Example: 18 × 14 / 40 = 6.3 m/s at distance 14; Shift
            // multiplies it, 2× by default.
            float speed = movementSpeed * orbitDistance / referenceZoomDistance;
            if (keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed))
                speed *= fastMovementMultiplier;
            // Keeps diagonals and combined keyboard and edge input, such as (2, 0) becoming (1,
            // 0), from going faster than full speed.
            move = Vector2.ClampMagnitude(move, 1f);
            MoveFocus((right * move.x + forward * move.y) * speed * Time.unscaledDeltaTime, tutorialInput);
        }

        private void PanFromScreen(Vector2 from, Vector2 to)
        {
            // Moving the focus by previous minus current keeps the ground point under the pointer;
            // if either ray misses the plane, nothing moves.
            if (TryGroundPoint(from, out Vector3 previous) && TryGroundPoint(to, out Vector3 current))
                MoveFocus(previous - current, true);
        }

        private bool TryGroundPoint(Vector2 screenPoint, out Vector3 point)
        {
            Ray ray = viewCamera.ScreenPointToRay(screenPoint);
            // Uses a horizontal plane at the visible focus height, not the terrain. Rays that run
            // parallel to it or point away from it, such as at the horizon, fail.
            Plane plane = new Plane(Vector3.up, visibleFocus);
            if (plane.Raycast(ray, out float distance))
            {
                point = ray.GetPoint(distance);
                return true;
            }
            point = default;
            return false;
        }

        private void MoveFocus(Vector3 offset, bool tutorialInput = false)
        {
            // Without grid movement bounds, the focus does not move at all.
            if (SquadNavigationGrid.Active == null || SquadNavigationGrid.Active.MovementBounds == null) return;
            offset.y = 0f;
            Vector3 previous = focusPoint;
            focusPoint = ClampFocus(focusPoint + offset);
            // Counts the movement that happened after clamping, so pushing against a bound adds
            // nothing.
            if (tutorialInput)
                UserPanDistance += new Vector2(focusPoint.x - previous.x, focusPoint.z - previous.z).magnitude;
        }

        private Vector3 ClampFocus(Vector3 point)
        {
            BoxCollider bounds = SquadNavigationGrid.Active != null ? SquadNavigationGrid.Active.MovementBounds : null;
            // The orbit target's height is the default focus height whenever terrain is not found.
            point.y = orbitTarget.position.y;
            if (bounds == null) return point;

            // Clamping in the box's local space respects its rotation and scale; only x and z are
            // limited.
            Vector3 local = bounds.transform.InverseTransformPoint(point) - bounds.center;
            local.x = Mathf.Clamp(local.x, -bounds.size.x * 0.5f, bounds.size.x * 0.5f);
            local.z = Mathf.Clamp(local.z, -bounds.size.z * 0.5f, bounds.size.z * 0.5f);
            point = bounds.transform.TransformPoint(local + bounds.center);
            point.y = orbitTarget.position.y;
            if (followTerrain && TryGroundHeight(point, out float height)) point.y = height;
            return point;
        }

        private bool TryGroundHeight(Vector3 point, out float height)
        {
            height = orbitTarget.position.y;
            // The probe starts groundProbeHeight above the orbit target and reaches the same
            // distance below it, ignoring triggers; on a miss the height stays at the target's.
            Vector3 origin = new Vector3(point.x, orbitTarget.position.y + groundProbeHeight, point.z);
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, groundProbeHeight * 2f, terrainLayers, QueryTriggerInteraction.Ignore))
                return false;
            height = hit.point.y;
            return true;
        }

        private void RotateView(float degrees, float pitchDegrees, bool pointerInput = true)
        {
            // Rejects non-finite input so a degenerate gesture cannot corrupt the stored angles.
            if (float.IsNaN(degrees) || float.IsInfinity(degrees) || float.IsNaN(pitchDegrees) || float.IsInfinity(pitchDegrees))
                return;
            float previousPitch = pitch;
            yaw += degrees;
            pitch = Mathf.Clamp(pitch + pitchDegrees, minPitch, maxPitch);
            if (pointerInput)
                UserPointerRotation += Mathf.Abs(degrees) + Mathf.Abs(pitch - previousPitch);
        }

        private void SetZoom(float distance, Vector2 screenPoint)
        {
            if (float.IsNaN(distance) || float.IsInfinity(distance))
                return;

            float target = Mathf.Clamp(distance, minZoomDistance, maxZoomDistance);
            // Moves the focus toward the ground point under the pointer by 1 - target/current,
            // keeping that point roughly fixed on screen; this must run before orbitDistance
            // changes. Example: 20 to 15 moves a quarter of the way there, and 20 to 25 moves a
            // quarter away.
            if (zoomTowardPointer && TryGroundPoint(screenPoint, out Vector3 point))
                MoveFocus((point - focusPoint) * (1f - target / orbitDistance), false);
            orbitDistance = target;
        }

        private void ApplyOrbit()
        {
            Vector3 position = OrbitPosition;
            // Only lifts the camera to keep it above the terrain below it; the stored pitch is
            // unchanged, and the view still aims at the visible focus.
            if (followTerrain && TryGroundHeight(position, out float height))
                position.y = Mathf.Max(position.y, height + groundClearance);
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(visibleFocus - position, Vector3.up));
        }

        /// <summary>
        /// Shows the targets at once, skipping easing.
        /// </summary>
        private void SnapView()
        {
            visibleFocus = focusPoint;
            visibleYaw = yaw;
            visiblePitch = pitch;
            visibleDistance = orbitDistance;
            ApplyOrbit();
        }

        /// <summary>
        /// Makes the current visible pose the target, so easing stops where the camera is.
        /// </summary>
        private void StopMotion()
        {
            focusPoint = visibleFocus;
            yaw = visibleYaw;
            pitch = visiblePitch;
            orbitDistance = visibleDistance;
        }

        public void RestorePose(Vector3 position)
        {
            RestorePose(position, orbitTarget.position);
        }

        /// <summary>
        /// Rebuilds the pose from a saved camera position around a saved focus. Offsets that are
        /// nearly zero or not above the focus are ignored. Only the focus is clamped to the bounds;
        /// yaw, pitch and distance come from the raw offset.
        /// </summary>
        public void RestorePose(Vector3 position, Vector3 savedFocus)
        {
            Vector3 offset = position - savedFocus;
            if (offset.sqrMagnitude < 0.001f || offset.y <= 0f)
                return;

            focusPoint = ClampFocus(savedFocus);
            yaw = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(Mathf.Asin(offset.normalized.y) * Mathf.Rad2Deg, minPitch, maxPitch);
            orbitDistance = Mathf.Clamp(offset.magnitude, minZoomDistance, maxZoomDistance);
            SnapView();
            // Held buttons or fingers are ignored after the jump, until released.
            SuppressPointers();
        }

        private static bool MouseHeld()
        {
            return Mouse.current != null &&
                (Mouse.current.leftButton.isPressed || Mouse.current.middleButton.isPressed || Mouse.current.rightButton.isPressed);
        }

        /// <summary>
        /// Drops every gesture, ignores inputs still held until release, and invalidates pending
        /// taps, commands and boxes.
        /// </summary>
        private void SuppressPointers()
        {
            mouseActive = rightMouse = middleDragging = touchActive = pinching = touchBoxSelecting = false;
            mouseSuppressed = MouseHeld();
            touchSuppressed = false;
            if (Touchscreen.current != null)
                foreach (TouchControl touch in Touchscreen.current.touches)
                    touchSuppressed |= touch.press.isPressed;
            tapFrame = commandFrame = boxSelectionFrame = -1;
        }

        private void OnDisable()
        {
            SuppressPointers();
        }

        /// <summary>
        /// Applies the attribute minimums in code as well and keeps max zoom at or above min zoom,
        /// and max pitch at or above min pitch.
        /// </summary>
        private void OnValidate()
        {
            dragThreshold = Mathf.Max(1f, dragThreshold);
            minZoomDistance = Mathf.Max(0.1f, minZoomDistance);
            maxZoomDistance = Mathf.Max(minZoomDistance, maxZoomDistance);
            wheelZoomStep = Mathf.Max(0f, wheelZoomStep);
            scrollUnitsPerStep = Mathf.Max(1f, scrollUnitsPerStep);
            pinchSensitivity = Mathf.Max(0.1f, pinchSensitivity);
            mouseRotationSensitivity = Mathf.Max(0f, mouseRotationSensitivity);
            touchRotationSensitivity = Mathf.Max(0f, touchRotationSensitivity);
            mouseTiltSensitivity = Mathf.Max(0f, mouseTiltSensitivity);
            touchTiltSensitivity = Mathf.Max(0f, touchTiltSensitivity);
            minPitch = Mathf.Clamp(minPitch, 1f, 89f);
            maxPitch = Mathf.Clamp(maxPitch, minPitch, 89f);
            movementSpeed = Mathf.Max(0f, movementSpeed);
            referenceZoomDistance = Mathf.Max(0.1f, referenceZoomDistance);
            fastMovementMultiplier = Mathf.Max(1f, fastMovementMultiplier);
            edgeWidth = Mathf.Max(1f, edgeWidth);
            keyboardRotationSpeed = Mathf.Max(0f, keyboardRotationSpeed);
            response = Mathf.Max(0.1f, response);
            touchSelectionHold = Mathf.Max(0.1f, touchSelectionHold);
            groundClearance = Mathf.Max(0.1f, groundClearance);
            groundProbeHeight = Mathf.Max(1f, groundProbeHeight);
        }
    }
}
