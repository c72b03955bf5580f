/*
 * Options for the update verb; Source goes into the printed dotnet tool update command.
 */
using CommandLine;

namespace VelreTix.DotNetTool.Client {
    [Verb("update", false, HelpText = "升级")]
    public class UpdateOptions {
        [Option('s', "source", HelpText = "安装源")]
        public string Source { get; set; } = "http://packages.example:5555/v3/index.json";
    }
}
