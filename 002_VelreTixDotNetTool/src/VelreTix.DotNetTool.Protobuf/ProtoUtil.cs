/*
 * Wraps npm command-line tools; each helper makes sure the npm package behind a command is
 * installed before that command is used.
 */
using System;
using VelreTix.Extensions.CliWrap;

namespace VelreTix.DotNetTool.Protobuf
{
    public static class ProtoUtil
    {
        public static void Uglifyjs(string jsFile, string minFile)
        {
            CliUtil.InstallNpmPackage("uglifyjs", "uglify-js");
            var cmdStr = $"uglifyjs \"{jsFile}\" -o \"{minFile}\"";
            // Runs the uglifyjs command, writing the minified copy to minFile.
            CliUtil.ExecuteWinCmd(cmdStr, out _);
            Console.WriteLine($"生成.min.js成功：{minFile}");
        }
        public static void InstallTsc()
        {
            CliUtil.InstallNpmPackage("tsc", "typescript");
        }
        public static void InstallProtobufjs()
        {
            CliUtil.InstallNpmPackage("pbjs", "protobufjs");
        }
    }
}
