/*
 * Shows a defeat window when the campfire's Health raises Died. It pauses time and audio and
 * disables the listed controls. Restart either asks the active RunSaveController to reload or
 * reloads the campfire's scene by path, first undoing the pause and putting it back if the attempt
 * fails. The flags defeated, restarting and ownsPause coordinate Show, Restart and OnDisable.
 * OnDisable unsubscribes, restores the saved time scale and control states when allowed, and hides
 * the window.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TheLastFort
{
    [DisallowMultipleComponent]
    public sealed class DefeatPanel : MonoBehaviour
    {
        [SerializeField]
        private Campfire campfire;

        [SerializeField]
        private CanvasGroup window;

        [SerializeField]
        private Button restartButton;

        [SerializeField]
        private TMP_Text descriptionText;

        [SerializeField]
        private CampfireUpgradePanel upgradePanel;

        [SerializeField]
        private UnityEngine.EventSystems.EventSystem eventSystem;

        [SerializeField]
        private Behaviour[] blockedControls = System.Array.Empty<Behaviour>();

        private Health health;
        private bool defeated;
        private bool restarting;
        private bool ownsPause;
        private float previousTimeScale;
        private bool[] previousControlStates;

        /// <summary>
        /// defeated is never cleared in this class, so once the window is shown, IsOpen stays true
        /// for the rest of the component's life.
        /// </summary>
        public bool IsOpen => defeated;

        private void Awake()
        {
            if (campfire == null || campfire.Health == null || window == null ||
                restartButton == null)
            {
                Debug.LogError(
                    "Панели поражения нужны костёр, окно и кнопка перезапуска.",
                    this);
                enabled = false;
                return;
            }

            // The window is hidden through its CanvasGroup only, so its object stays active and
            // the fields keep their state.
            SetVisible(false);
        }

        private void OnEnable()
        {
            if (campfire == null || campfire.Health == null || restartButton == null)
            {
                return;
            }

            health = campfire.Health;
            health.Died += Show;
            restartButton.onClick.AddListener(Restart);
        }

        private void Start()
        {
            // This covers a campfire that is already dead before the Died subscription in OnEnable
            // could catch the event.
            if (health != null && !health.IsAlive)
            {
                Show();
            }
        }

        private void Show()
        {
            // The guard makes a repeated Died event, or the Start check after an earlier event, do
            // nothing.
            if (defeated)
            {
                return;
            }

            defeated = true;
            if (upgradePanel != null)
            {
                upgradePanel.Close();
            }

            // The array lines up index by index with blockedControls. Null entries keep false and
            // are skipped again when the states are restored.
            previousControlStates = new bool[blockedControls.Length];
            for (var i = 0; i < blockedControls.Length; i++)
            {
                if (blockedControls[i] == null)
                {
                    continue;
                }

                previousControlStates[i] = blockedControls[i].enabled;
                blockedControls[i].enabled = false;
            }

            // ownsPause tells OnDisable that it must put back the time scale saved here, unless a
            // scene reset is under way and has already set the time scale for the new scene.
            previousTimeScale = Time.timeScale;
            ownsPause = true;
            Time.timeScale = 0f;
            AudioListener.pause = true;
            // Moving the window to the last sibling draws it above the other children of its
            // parent.
            window.transform.SetAsLastSibling();
            SetVisible(true);
            if (eventSystem != null)
            {
                // Selecting the restart button gives keyboard and gamepad navigation a starting
                // focus.
                eventSystem.SetSelectedGameObject(restartButton.gameObject);
            }
        }

        private void Restart()
        {
            if (!defeated || restarting)
            {
                return;
            }

            if (RunSaveController.Active != null)
            {
                restarting = true;
                restartButton.interactable = false;
                // ownsPause is cleared before the reload so that an OnDisable triggered during the
                // reload does not restore the old time scale. If Reload returns false, the paused
                // state is set up again and the save controller's Status is shown.
                ownsPause = false;
                if (!RunSaveController.Active.Reload(true))
                {
                    restarting = false;
                    restartButton.interactable = true;
                    ownsPause = true;
                    Time.timeScale = 0f;
                    AudioListener.pause = true;
                    if (descriptionText != null)
                    {
                        descriptionText.text = RunSaveController.Active.Status;
                    }
                }

                return;
            }

            var scene = campfire.gameObject.scene;
            // The scene must have a path and be loadable from the build scene list; otherwise the
            // error is logged and the game stays paused.
            if (string.IsNullOrEmpty(scene.path) ||
                !Application.CanStreamedLevelBeLoaded(scene.path))
            {
                Debug.LogError(
                    "Для перезапуска сохраните игровую сцену и добавьте её в список сцен сборки.",
                    this);
                return;
            }

            restarting = true;
            restartButton.interactable = false;
            ownsPause = false;
            // Time.timeScale and the audio pause survive scene loads, so they are reset before
            // loading. Otherwise the new scene would start paused.
            Time.timeScale = 1f;
            AudioListener.pause = false;
            try
            {
                SceneManager.LoadScene(scene.path, LoadSceneMode.Single);
            }
            catch (System.Exception exception)
            {
                // A failed load puts back the paused, retryable state that existed before the
                // attempt.
                restarting = false;
                restartButton.interactable = true;
                ownsPause = true;
                Time.timeScale = 0f;
                AudioListener.pause = true;
                Debug.LogException(exception, this);
            }
        }

        private void SetVisible(bool value)
        {
            window.alpha = value ? 1f : 0f;
            window.interactable = value;
            window.blocksRaycasts = value;
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.Died -= Show;
            }

            if (restartButton != null)
            {
                restartButton.onClick.RemoveListener(Restart);
            }

            // The saved time scale is not restored while the save controller reports a reload, or
            // once a restart has cleared ownsPause.
            if (ownsPause && !RunSaveController.IsReloading)
            {
                Time.timeScale = previousTimeScale;
                ownsPause = false;
            }

            // Controls are re-enabled only if Show recorded their states and no restart has begun.
            if (!restarting && previousControlStates != null)
            {
                for (var i = 0; i < blockedControls.Length; i++)
                {
                    if (blockedControls[i] != null)
                    {
                        blockedControls[i].enabled = previousControlStates[i];
                    }
                }
            }

            if (window != null)
            {
                SetVisible(false);
            }
        }
    }
}
