/*
 * Command-line options for the p-to-proto verb, bound by the CommandLine parser. None is marked
 * required, and PClassToClient checks only the package name and the assemblies.
 */
using System.Collections.Generic;
using CommandLine;

namespace VelreTix.DotNetTool.Protobuf
{
    [Verb("p-to-proto", HelpText = ".net类生成proto和客户端代码")]
    public class PClassToClientOptions
    {
        [Option("project-file", HelpText = ".net项目文件.csproj")]
        public string ProjectFile { get; set; }

        [Option("build-path", HelpText = ".net项目编译路径")]
        public string BuildPath { get; set; }

        [Option("proto-path", HelpText = "proto文件输出路径")]
        public string ProtoPath { get; set; }

        [Option("package-name", HelpText = "proto包名")]
        public string PackageName { get; set; }

        /// <summary>
        /// Colon-separated, so --assemblies A.dll:B.dll gives two names.
        /// </summary>
        [Option("assemblies", HelpText = "应用程序集名称", Separator = ':')]
        public IEnumerable<string> Assemblies { get; set; }

        [Option("client-mode", HelpText = "生成客户端类型")]
        public ClientMode ClientMode { get; set; }
    }
}
