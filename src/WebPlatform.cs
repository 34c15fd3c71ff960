/*
 * Handles browser notifications that arrive as strings: a hidden value of "1" saves the current
 * run and then opens the pause menu, and storage errors go to the run save controller.
 */
using UnityEngine;

/// <summary>
/// Receives browser visibility and storage notifications.
/// </summary>
namespace TheLastFort {
public sealed class WebPlatform : MonoBehaviour {
    private void Start() { }

    public static void FlushStorage() {
    }

    public void OnBrowserHidden(string hidden) {
        // Any other value does nothing.
        if (hidden != "1") return;
        if (RunSaveController.Active != null) RunSaveController.Active.SaveCurrent();
        if (GamePauseMenu.Active != null) GamePauseMenu.Active.OpenPause();
    }

    public void OnBrowserStorageError(string reason) {
        if (RunSaveController.Active != null) RunSaveController.Active.ReportBrowserSaveError(reason);
    }
}
}
