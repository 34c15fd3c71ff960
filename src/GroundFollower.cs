/*
 * Each frame after other updates, and on enable, moves the object vertically onto the ground hit
 * by a downward raycast through its position.
 */
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Ставит объект на высоту ландшафта при включении и в каждом кадре.
    /// </summary>
    public sealed class GroundFollower : MonoBehaviour
    {
        [SerializeField] private LayerMask groundLayers;
        [SerializeField, Min(1f)] private float probeHeight = 128f;

        private void OnEnable() => FollowGround();

        private void LateUpdate() => FollowGround();

        private void FollowGround()
        {
            Vector3 position = transform.position;
            Vector3 origin = position + Vector3.up * probeHeight;

            // The ray starts probeHeight above the object and spans twice that. With 128 it finds
            // ground from 128 above to 128 below. On a miss the position is kept.
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, probeHeight * 2f,
                groundLayers, QueryTriggerInteraction.Ignore))
            {
                transform.position = new Vector3(position.x, hit.point.y, position.z);
            }
        }
    }
}
