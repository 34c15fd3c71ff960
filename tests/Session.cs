using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TheLastFort.Player;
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
