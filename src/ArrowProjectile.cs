/*
 * Flies an arrow toward a SkeletonAttacker and applies damage on arrival. Launch must be called
 * first; until then Update does nothing. Each frame, the arrow re-aims at the live target and
 * steps forward. It can stop at obstacles through CombatVisibility, and it destroys itself on any
 * hit, on arrival or when its lifetime runs out.
 */
using UnityEngine;

namespace TheLastFort
{
    [DisallowMultipleComponent]
    public sealed class ArrowProjectile : MonoBehaviour
    {
        [SerializeField, Min(0.1f)] private float speed = 12f;
        [SerializeField, Min(0.1f)] private float lifetime = 5f;
        [SerializeField, Min(0.01f)] private float impactDistance = 0.12f;

        private SkeletonAttacker target;
        private Vector3 destination;
        private float damage;
        private float elapsed;
        private bool launched;
        private bool impacted;
        private SoldierUnit owner;
        private bool checkObstacles;

        public void Launch(SkeletonAttacker enemy, float amount, SoldierUnit shooter = null,
            bool collide = false, float configuredSpeed = 0f, float configuredLifetime = 0f)
        {
            // A second Launch, a dead or missing target, or damage of zero or less destroys the
            // arrow at once. Speed and lifetime arguments of zero or less keep the serialized
            // values.
            if (launched || enemy == null || !enemy.IsAlive || amount <= 0f) { Destroy(gameObject); return; }
            target = enemy;
            if (configuredSpeed > 0f) speed = configuredSpeed;
            if (configuredLifetime > 0f) lifetime = configuredLifetime;
            owner = shooter; checkObstacles = collide;
            // Stored so that if the target dies, the arrow still flies to the last aim point it
            // saw.
            destination = enemy.AimPosition;
            damage = amount;
            launched = true;
        }

        private void Update()
        {
            // While paused, time does not advance, so the lifetime does not run down.
            if (!launched || impacted || Time.timeScale <= 0f) return;
            elapsed += Time.deltaTime;
            if (elapsed >= lifetime) { Destroy(gameObject); return; }
            bool tracking = target != null && target.IsAlive;
            if (tracking) destination = target.AimPosition;
            Vector3 move = destination - transform.position;
            var step = speed * Time.deltaTime;
            var next = transform.position + move.normalized * Mathf.Min(step, move.magnitude);
            // Checked only when collide was set. A blocking hit damages a SkeletonAttacker in the
            // hit object's parents only if it is alive and illuminated; any other hit just removes
            // the arrow.
            if (checkObstacles && CombatVisibility.FirstHit(transform.position, next, owner,
                    out var blocked))
            {
                var structure = blocked.collider.GetComponentInParent<SkeletonAttacker>();
                if (structure != null && structure.IsAlive && structure.IsIlluminated) structure.TakeDamage(damage);
                impacted = true;
                Destroy(gameObject);
                return;
            }
            // Arrival radius is one step plus impactDistance, compared squared. Example: speed 12
            // at 60 fps gives a step of 0.2, so the arrow lands within 0.32 m.
            if (move.sqrMagnitude <= (step + impactDistance) * (step + impactDistance))
            {
                impacted = true;
                // Damage needs a target that is still alive. With obstacle checks on, it also
                // needs a clear shot from the final position.
                if (tracking && (!checkObstacles || CombatVisibility.ClearShot(transform.position, target, owner)))
                    target.TakeDamage(damage);
                Destroy(gameObject);
                return;
            }

            // Reaching this line means the remaining distance exceeds one step plus
            // impactDistance, so a full step cannot overshoot.
            transform.SetPositionAndRotation(transform.position + move.normalized * step,
                Quaternion.LookRotation(move, Vector3.up));
        }

        private void OnValidate()
        {
            speed = Mathf.Max(.1f, speed);
            lifetime = Mathf.Max(.1f, lifetime);
            impactDistance = Mathf.Max(.01f, impactDistance);
        }

    }
}
