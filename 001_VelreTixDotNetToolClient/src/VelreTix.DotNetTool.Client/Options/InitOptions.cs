/*
 * The init verb takes no options; Program handles it by type alone.
 */
using CommandLine;

namespace VelreTix.DotNetTool.Client {
    [Verb("init", false, HelpText = "初始化")]
    public class InitOptions {

    }
}
