using UnityEngine;

/// <summary>
/// Shows the attack range around the selected watchtower only.
/// </summary>
namespace TheLastFort {
[ExecuteAlways, DisallowMultipleComponent]
public sealed class WatchtowerRangeIndicator : MonoBehaviour {
    [SerializeField] private WatchtowerShooter shooter;
    [SerializeField] private Transform rangeArea;
    [SerializeField, Min(0f)] private float groundOffset = .035f;
    [SerializeField, Tooltip("Показывать область в редакторе для настройки префаба.")]
    private bool previewInEditor = true;
    private bool selected;

    public void SetSelected(bool value) {
        selected = value;
        Refresh();
    }

    private void OnEnable() { Refresh(); }

    // Keep the preview correct when the tower scale/range changes in the Scene view.
    private void LateUpdate() { Refresh(); }

    private void Refresh() {
        if (rangeArea == null) return;
        // In play mode the area follows selection; in the editor it follows previewInEditor.
        bool visible = shooter != null && shooter.isActiveAndEnabled && (
            Application.IsPlaying(gameObject) ? selected : previewInEditor);
        if (rangeArea.gameObject.activeSelf != visible) rangeArea.gameObject.SetActive(visible);
        if (!visible) return;
        // The mesh is a 10 m plane. Match the shooter's local XZ attack circle exactly,
        // regardless of the world/parent scale of the indicator.
        rangeArea.SetPositionAndRotation(shooter.transform.position + Vector3.up * groundOffset, Quaternion.identity);
        // Dividing by the parent's world scale keeps the world size fixed however the indicator is
        // parented.
        Vector3 parentScale = rangeArea.parent != null ? rangeArea.parent.lossyScale : Vector3.one;
        // On the 10 m plane the scale is range*2/10, so range 15 gives scale 3 and a 30 m circle.
        float diameter = shooter.AttackRange * .2f;
        rangeArea.localScale = new Vector3(Divide(diameter, parentScale.x), Divide(1f, parentScale.y), Divide(diameter, parentScale.z));
    }

    private static float Divide(float value, float scale) {
        // Near-zero scale yields 0 instead of a huge or infinite scale.
        return Mathf.Abs(scale) > .0001f ? value / Mathf.Abs(scale) : 0f;
    }

    private void OnDisable() {
        // After re-enabling in play mode, the area stays hidden until SetSelected(true).
        selected = false;
        if (rangeArea != null) rangeArea.gameObject.SetActive(false);
    }
}
}
