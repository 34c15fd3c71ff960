/*
 * Swaps the campfire's displayed model at play time. SetModel creates the prefab as a direct child
 * at local origin, then hides and destroys the old model and keeps the new one as current. It
 * refuses outside play mode, for a null prefab, or when the current model is not a direct child of
 * this object.
 */
using UnityEngine;

namespace TheLastFort
{
    [DisallowMultipleComponent]
    public sealed class CampfireVisual : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Текущая модель внутри Visual. Содержит только внешний вид, без здоровья и эффектов огня.")]
        private GameObject modelInstance;

        public GameObject ModelInstance => modelInstance;

        /// <summary>
        /// True when there is no model, or when the model sits directly under this object, so that
        /// the model being removed is always this component's own child.
        /// </summary>
        public bool CanReplaceModel =>
            modelInstance == null || modelInstance.transform.parent == transform;

        public bool SetModel(GameObject modelPrefab)
        {
            if (!Application.IsPlaying(gameObject) || modelPrefab == null)
            {
                return false;
            }

            if (!CanReplaceModel)
            {
                Debug.LogError(
                    "Модель костра должна быть непосредственным дочерним объектом Visual.",
                    this);
                return false;
            }

            var replacement = Instantiate(modelPrefab, transform, false);
            replacement.name = modelPrefab.name;
            replacement.transform.SetLocalPositionAndRotation(
                Vector3.zero,
                Quaternion.identity);

            if (modelInstance != null)
            {
                // Destroy only takes effect at the end of the frame, so the old model is
                // deactivated first to keep both models from showing in the same frame.
                modelInstance.SetActive(false);
                Destroy(modelInstance);
            }

            modelInstance = replacement;
            return true;
        }
    }
}
