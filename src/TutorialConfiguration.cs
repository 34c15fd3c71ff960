/*
 * Describes the tutorial as an asset: reference buildings and recruitment settings, camera and
 * squad movement thresholds, headings, blocked-action messages and two fixed-length lists of step
 * texts. IsValid gathers every requirement into one check, and TutorialProgress stores completed
 * step flags, copied through a JSON round trip.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    // Пути: Assets/Scripts/TutorialConfiguration.cs, TutorialController.cs, TutorialPanel.cs
    // Версия обучения: пошаговые подсказки без блокировки боя. Tutorial Asset задаёт эталонные
    // строения обычными слотами и текст для устройства, не изменяя ход партии.
    [CreateAssetMenu(menuName = "The Last Fort/Tutorial", fileName = "Tutorial")]
    public sealed class TutorialConfiguration : ScriptableObject
    {
        [Serializable]
        public sealed class Task
        {
            public string title;
            [TextArea] public string desktopHint;
            [TextArea] public string touchHint;
        }

        [Min(2)] public int campfireLevel = 2;
        public BuildingDefinition barracks;
        public BuildingDefinition walls;
        public RecruitmentDefinition recruitment;
        public RecruitmentDefinition day2Recruitment;
        [Min(0)] public int extraStartingAsh;
        [Min(0.1f)] public float cameraMoveDistance = 2f;
        [Min(1f)] public float cameraRotationDegrees = 15f;
        [Min(0.1f)] public float squadMoveDistance = 2f;
        public string heading = "Первые шаги";
        public string day2Heading = "Укрепление лагеря";
        public string blockedAction = "Сначала выполните текущий шаг обучения.";
        public string day2BlockedAction = "Сначала выполните задания второго дня.";
        public Task[] tasks = Array.Empty<Task>();
        public Task[] day2Tasks = Array.Empty<Task>();

        /// <summary>
        /// True only when both building references exist, are valid and have the Barracks and Walls
        /// roles, both recruitment settings are valid, the three movement thresholds are finite and
        /// positive, extraStartingAsh is not negative, all four texts are non-empty, and there are
        /// exactly 9 first-day and 2 second-day tasks.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (campfireLevel < 2 || barracks == null || !barracks.IsValid ||
                    barracks.Role != BuildingDefinition.BuildingRole.Barracks ||
                    walls == null || !walls.IsValid || walls.Role != BuildingDefinition.BuildingRole.Walls ||
                    recruitment == null || !recruitment.IsValid ||
                    day2Recruitment == null || !day2Recruitment.IsValid ||
                    !Positive(cameraMoveDistance) ||
                    !Positive(cameraRotationDegrees) ||
                    !Positive(squadMoveDistance) ||
                    extraStartingAsh < 0 ||
                    tasks == null || tasks.Length != 9 ||
                    day2Tasks == null || day2Tasks.Length != 2 ||
                    string.IsNullOrEmpty(heading) ||
                    string.IsNullOrEmpty(day2Heading) ||
                    string.IsNullOrEmpty(blockedAction) ||
                    string.IsNullOrEmpty(day2BlockedAction))
                {
                    return false;
                }
                // Each task needs a title and a desktop hint; touchHint may stay empty.
                foreach (var task in tasks)
                {
                    if (task == null || string.IsNullOrEmpty(task.title) ||
                        string.IsNullOrEmpty(task.desktopHint))
                    {
                        return false;
                    }
                }
                foreach (var task in day2Tasks)
                {
                    if (task == null || string.IsNullOrEmpty(task.title) ||
                        string.IsNullOrEmpty(task.desktopHint))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// NaN fails the greater-than test and infinity is rejected explicitly, so only finite
        /// positive values pass.
        /// </summary>
        private static bool Positive(float value)
        {
            return value > 0f && !float.IsInfinity(value);
        }
    }

    [Serializable]
    public sealed class TutorialProgress
    {
        public bool cameraMoved;
        public bool cameraRotated;
        public bool fireOpened;
        public bool squadSelected;
        public bool squadMoved;
        public bool completed;
        public bool day2Completed;

        /// <summary>
        /// A null source yields new progress with every flag false.
        /// </summary>
        public static TutorialProgress Copy(TutorialProgress value)
        {
            return value == null
                ? new TutorialProgress()
                : JsonUtility.FromJson<TutorialProgress>(JsonUtility.ToJson(value));
        }
    }
}
