using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TheLastFort.Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheLastFort.Tests
{
    /// <summary>One run of the player in a fresh data folder, driven by typed commands.</summary>
    public sealed class Session
    {
        private readonly StringWriter output = new StringWriter();

        public Session(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "tlf-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("THELASTFORT_DATA", DataFolder);
            Host = new Host(output);
        }

        public string DataFolder { get; }
        public Host Host { get; }
        public string Output => output.ToString();

        public Session Start()
        {
            Host.Start();
            return this;
        }

        /// <summary>Starts at the menu and opens a new camp.</summary>
        public Session NewCamp() => Start().Run("wait 0.3", "click NewGameButton", "wait 0.5");

        public const string Checkpoint = "last-fort-day-v1.json";

        /// <summary>
        /// A camp on day 1 whose opening story and tutorial are done, with no ash: a new camp is
        /// started, its checkpoint marked so, and the camp continued from the menu.
        /// </summary>
        public static Session Camp(Action<RunSnapshot> change = null)
        {
            var first = new Session().NewCamp();
            first.Host.Quit();
            var data = first.ReadSave();
            data.story.beginningSeen = true;
            data.tutorial.completed = data.tutorial.day2Completed = true;
            data.ash = 0;
            change?.Invoke(data);
            File.WriteAllText(first.SavePath(Checkpoint), JsonUtility.ToJson(data));
            return first.Continue();
        }

        /// <summary>Quits, then starts again in the same data folder and continues the saved camp from the menu.</summary>
        public Session Continue()
        {
            Host.Quit();
            return new Session(DataFolder).Start().Run("wait 0.3", "click ContinueButton", "wait 0.5");
        }

        /// <summary>Runs the night on, striking down each skeleton as it comes.</summary>
        public Session UntilDawn()
        {
            for (int i = 0; i < 120 && DayNightCycle.Active.Phase == DayNightCycle.GamePhase.Night; i++)
            {
                Run("wait 1");
                foreach (var enemy in SkeletonAttacker.ActiveEnemies.ToList()) enemy.TakeDamage(10000f);
            }

            return this;
        }

        /// <summary>The checkpoint as the game last wrote it.</summary>
        public RunSnapshot ReadSave() => JsonUtility.FromJson<RunSnapshot>(File.ReadAllText(SavePath(Checkpoint)));

        /// <summary>The one live component of a type in the loaded scenes.</summary>
        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single();

        public static T Find<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(c => c.name == name);

        public Session Run(params string[] commands)
        {
            foreach (string command in commands) Host.Execute(command);
            return this;
        }

        public List<string> Screen => Host.Screen();

        public string Line(string prefix) => Screen.FirstOrDefault(l => l.StartsWith(prefix));

        /// <summary>The error and exception lines the game logged.</summary>
        public IEnumerable<string> Errors => Host.Heard.Where(l => l.StartsWith("[Error]") || l.StartsWith("[Exception]"));

        public string SavePath(string name) => Path.Combine(DataFolder, name);
    }
}
