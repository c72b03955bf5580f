/*
 * Defines the task verb and the shape of tinyclient.json: a list of named commands, each holding a
 * full argument line that Program parses again.
 */
using CommandLine;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelreTix.DotNetTool.Client {
    [Verb("task", false, HelpText = "任务")]
    public class TaskOptions {
        [Option('c', "command", HelpText = "命令")]
        public string Command { get; set; }
    }

    public class TasksConfig {
        public string Version { get; set; }
        public List<TaskItem> Tasks { get; set; }
        /// <summary>
        /// Filled by Program.ParseTasks from Tasks, not read from the JSON.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> Commands { get; set; }
    }
    public class TaskItem {
        public string Command { get; set; }
        public string Args { get; set; }
    }
}
