using CommandLine;

namespace VelreTix.DotNetTool.Client {
    [Verb("debug", false, HelpText = "测试")]
    public class DebugOptions {

    }
}
