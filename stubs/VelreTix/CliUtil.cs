// Stand-in for the maker's VelreTix.Extensions.CliWrap library, written from its callers in tinyclient and tinyproto, on the CliWrap package.
using System;
using System.IO;
using System.Linq;
using CliWrap;
using CliWrap.Buffered;

namespace VelreTix.Extensions.CliWrap {
    public static class CliUtil {
        public static BufferedCommandResult Execute(string fileName, string args, bool validate) {
            return Cli.Wrap(fileName)
                .WithArguments(args)
                .WithValidation(validate ? CommandResultValidation.ZeroExitCode : CommandResultValidation.None)
                .ExecuteBufferedAsync().GetAwaiter().GetResult();
        }

        // 通过系统shell执行命令行：Windows为cmd /c，其他为/bin/sh -c；返回退出码
        public static int ExecuteWinCmd(string commandLine, out string output) {
            var cmd = OperatingSystem.IsWindows()
                ? Cli.Wrap("cmd").WithArguments("/c " + commandLine)
                : Cli.Wrap("/bin/sh").WithArguments(new[] { "-c", commandLine });
            var res = cmd.WithValidation(CommandResultValidation.None).ExecuteBufferedAsync().GetAwaiter().GetResult();
            output = res.StandardOutput + res.StandardError;
            return res.ExitCode;
        }

        // PATH中没有command时全局安装npm包
        public static void InstallNpmPackage(string command, string package) {
            var names = OperatingSystem.IsWindows() ? new[] { command + ".cmd", command + ".exe" } : new[] { command };
            var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            if(paths.Any(p => names.Any(n => File.Exists(Path.Combine(p, n))))) {
                return;
            }
            ExecuteWinCmd("npm install -g " + package, out _);
        }

        public static void BuildProject(string projectFile, string outputPath) {
            var res = Execute("dotnet", $"publish \"{projectFile}\" -o \"{outputPath}\"", false);
            if(res.ExitCode != 0) {
                throw new Exception("编译项目失败: " + projectFile + Environment.NewLine + res.StandardOutput + res.StandardError);
            }
        }
    }
}
