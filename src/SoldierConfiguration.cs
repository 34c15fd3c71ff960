/*
 * Asset profile for a soldier type. It adds a type identifier, chase and arrival distances and
 * arrow settings to the shared actor profile, and reports the first configuration problem it
 * finds.
 */
using UnityEngine;

namespace TheLastFort
{
    [CreateAssetMenu(menuName = "The Last Fort/Units/Soldier Profile", fileName = "SoldierProfile")]
    public sealed class SoldierConfiguration : ActorConfiguration
    {
        [InspectorName("Идентификатор типа отряда")]
        [Tooltip("Связь с конфигурацией найма и префабом отряда. Их идентификаторы должны совпадать.")]
        public string typeId = "swords";
        [Header("Стрельба")]
        [Tooltip("Лучник стреляет только по освещённым противникам при свободной линии огня.")]
        [InspectorName("Дальний бой")]
        public bool ranged;
        [Min(0.1f)][InspectorName("Радиус преследования, м")] public float maximumChaseDistance = 8f;
        [Min(0.05f)][InspectorName("Точность прибытия, м")] public float arrivalDistance = 0.15f;
        [Min(0.1f)][InspectorName("Скорость стрелы, м/с")] public float projectileSpeed = 12f;
        [Min(0.1f)][InspectorName("Время жизни стрелы, с")] public float projectileLifetime = 5f;
        /// <summary>
        /// Reports the base profile's issue first, then this profile's own checks; an empty string
        /// means no problem was found.
        /// </summary>
        public override string ValidationIssue
        {
            get
            {
                string issue = base.ValidationIssue;
                if (issue.Length > 0) return issue;
                if (string.IsNullOrEmpty(typeId) || !Positive(maximumChaseDistance) ||
                    !Positive(arrivalDistance)) return "Проверьте идентификатор типа и параметры перемещения.";
                // Ranged profiles need arrows that cover the attack range before they expire. With
                // the defaults, 12 m/s for 5 s carries an arrow 60 m, so any attackRange up to 60
                // passes.
                if (ranged && (!Positive(projectileSpeed) || !Positive(projectileLifetime) ||
                                projectileSpeed * projectileLifetime < attackRange))
                    return "Стрела должна успевать пролететь дальность атаки за время жизни.";
                return string.Empty;
            }
        }
    }
}
