/*
 * Options for the install verb; Source is the package source added when installing the tool.
 */
using CommandLine;

namespace VelreTix.DotNetTool.Client {
    [Verb("install", false, HelpText = "安装")]
    public class InstallOptions {
        [Option('s', "source", HelpText = "安装源")]
        public string Source { get; set; } = "http://packages.example:5555/v3/index.json";
    }
}
