/*
 * Runs the tool assemblies in-process for tests by calling their entry points with the working
 * directory and Console output swapped, then restores both. It also creates temporary directories,
 * writes files, and finds the repository root. Run changes state shared by the whole process, so
 * it depends on tests not running in parallel.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

// 测试会切换当前目录和Console输出，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelreTix.DotNetTool.Tests {
    static class ToolRunner {
        public static readonly Assembly ClientTool = typeof(Client.ResJsonBuilder).Assembly;
        public static readonly Assembly ProtoTool = typeof(Protobuf.ProtoBuilder).Assembly;
        public static readonly string RepoRoot = FindRepoRoot();

        // 在workDir中通过程序入口运行工具，返回退出码和输出
        public static (int Code, string Output) Run(Assembly tool, string workDir, params string[] args) {
            var oldDir = Directory.GetCurrentDirectory();
            var oldOut = Console.Out;
            var writer = new StringWriter();
            Directory.SetCurrentDirectory(workDir);
            Console.SetOut(writer);
            try {
                // The args array is passed as the entry point's single argument, and the cast
                // expects Main to return int.
                var code = (int)tool.EntryPoint.Invoke(null, new object[] { args });
                return (code, writer.ToString());
            }
            finally {
                // Restoring here also runs when the tool throws, so later tests keep their own
                // output and directory.
                Console.SetOut(oldOut);
                Directory.SetCurrentDirectory(oldDir);
            }
        }

        public static string NewTempDir() {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder
            // name.
            var dir = Path.Combine(Path.GetTempPath(), "tinytest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void WriteFile(string path, string content = "x") {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        static string FindRepoRoot() {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binary's folder until one contains "stubs". If no ancestor
            // has it, dir becomes null and the loop throws NullReferenceException.
            while(!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
