/*
 * Plays positional sounds for a Health component's events. Awake picks the death sound once, based
 * on which components sit next to that Health. OnEnable and OnDisable add and remove the event
 * handlers as a pair, and each handler plays its sound at this object's position.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace TheLastFort
{
    // Проигрывает звуки попадания и гибели по событиям здоровья
    public sealed class ActorAudio : MonoBehaviour
    {
        [SerializeField] private Health health;
        private GameSound deathSound = GameSound.Death;
        private bool isCampfire;

        private void Awake()
        {
            if (health == null)
                return;

            // A campfire swaps the hit sound. The SkeletonAttacker check runs before the
            // SoldierUnit check, so an object with both gets the skeleton death sound.
            isCampfire = health.GetComponent<Campfire>() != null;
            var enemy = health.GetComponent<SkeletonAttacker>();
            if (enemy != null)
                deathSound = GameSound.SkeletonDeath;
            else if (health.GetComponent<SoldierUnit>() != null)
                deathSound = GameSound.UnitDeath;
        }

        private void OnEnable()
        {
            if (health == null)
                return;

            health.Damaged += OnDamaged;
            health.Died += OnDied;
        }

        private void OnDisable()
        {
            if (health == null)
                return;

            health.Damaged -= OnDamaged;
            health.Died -= OnDied;
        }

        private void OnDamaged(float amount)
            => GameAudioDirector.Play(isCampfire ? GameSound.CampfireDamage : GameSound.Impact, transform.position);

        private void OnDied() => GameAudioDirector.Play(deathSound, transform.position);
    }
}
