/*
 * Holds a run's narrative as an editable asset: a title, a victory text with one {0} slot, three
 * chapters of speaker lines and a speaker-to-portrait table. StoryProgress records which chapters
 * and messages were shown and is copied by a JSON round trip, producing a separate object.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    // Путь: Assets/Scripts/StoryConfiguration.cs
    // Версия: сюжет настраивается Asset'ом.
    [CreateAssetMenu(menuName = "The Last Fort/Story", fileName = "Story")]
    public sealed class StoryConfiguration : ScriptableObject
    {
        [Serializable]
        public sealed class Line
        {
            public string speaker;
            [TextArea(2, 6)] public string text;
        }

        [Serializable]
        public sealed class Chapter
        {
            public string title;
            public Line[] lines = Array.Empty<Line>();
        }

        [Serializable]
        public sealed class SpeakerPortrait
        {
            public string speaker;
            public Sprite portrait;
        }

        [Tooltip("Имя должно совпадать с именем говорящего в репликах.")]
        public SpeakerPortrait[] portraits = Array.Empty<SpeakerPortrait>();

        public string title = "Последний караул";
        public string victoryFormat = "Люди добрались до лагеря.\nВы удержали огонь {0} ночей.";
        [Min(2)] public int middleDay = 4;
        public Chapter beginning = new Chapter();
        public Chapter middle = new Chapter();
        public Chapter ending = new Chapter();

        /// <summary>
        /// Returns the portrait of the first entry whose speaker matches exactly and
        /// case-sensitively; a null table, null entries or an unmatched name give null.
        /// </summary>
        public Sprite GetPortrait(string speaker)
        {
            if (portraits != null)
            {
                foreach (var candidate in portraits)
                {
                    if (candidate != null &&
                        string.Equals(candidate.speaker, speaker, StringComparison.Ordinal))
                    {
                        return candidate.portrait;
                    }
                }
            }
            return null;
        }
    }

    [Serializable]
    public sealed class StoryProgress
    {
        public bool beginningSeen;
        public bool middleSeen;
        public bool endingSeen;
        // Последний день, на котором письмо уже показано или явно пропущено.
        public int lastMessageDay;
        // Подсказка препятствия появляется только после первой реальной ночи.
        public bool firstNightSeen;

        /// <summary>
        /// A null source yields fresh default progress instead of null.
        /// </summary>
        public static StoryProgress Copy(StoryProgress value)
        {
            return value == null
                ? new StoryProgress()
                : JsonUtility.FromJson<StoryProgress>(JsonUtility.ToJson(value));
        }
    }
}
