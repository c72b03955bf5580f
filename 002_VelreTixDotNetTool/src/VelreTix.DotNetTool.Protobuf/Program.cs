/*
 * Parses command-line verbs and runs proto generation from them. When the first argument is debug,
 * Main swaps in a built-in argument string, and with no arguments at all it prints usage and
 * exits. Otherwise CommandLineParser matches the arguments against every class in this assembly
 * marked with VerbAttribute, and the parsed options go to RunParse.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VelreTix.DotNetTool.Protobuf {
    class Program {
        static int Main(string[] args) {
            try {
                // debug模式使用
                string argStr = @"p-to-proto 
                    --project-file=D:\_work\VelreTix\templates\Game.Host\Game.Host.csproj 
                    --build-path=D:\_work\VelreTix\templates\Game.Host\bin\Publish 
                    --proto-path=D:\_work\VelreTix\src\VelreTix.DotNetTool.Protobuf\output
                    --package-name=demo 
                    --assemblies=Game.Host.dll 
                    --client-mode=Egret
                    ";
                // Only the first argument is checked, and any further arguments are discarded in
                // favour of the built-in string.
                if (args.Length > 0 && args[0] == "debug") {
                    args = RepareArgs(argStr);
                }
                if (ShowHelp(args))
                    return 0;

                // 获取所有支持的Verb
                var verbTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.GetCustomAttribute<VerbAttribute>() != null).ToArray();
                var exitCode = 0;
                // The exit code stays 0 after a successful run or a help/version request, and
                // becomes 1 for any other parse error; exceptions are caught below and also give
                // 1.
                Parser.Default.ParseArguments(args, verbTypes)
                    .WithParsed(RunParse)
                    .WithNotParsed(errs => { Console.WriteLine("没有执行ProtoGen解析"); exitCode = errs.IsHelp() || errs.IsVersion() ? 0 : 1; });
                return exitCode;
            } catch (Exception ex) {
                Console.WriteLine(ex.ToString());
                return 1;
            }
        }


        /// <summary>
        /// Only PClassToClientOptions starts any work; any other parsed verb returns without doing
        /// anything.
        /// </summary>
        static void RunParse(object opt) {
            var popt = opt as PClassToClientOptions;
            if (popt != null) {
                new PClassToClient(popt).Execute();
            }
        }
        static string[] RepareArgs(string argStr) {
            var array = new List<string>();
            var args = argStr.Split(" ", StringSplitOptions.RemoveEmptyEntries);
            foreach (var arg in args) {
                // The string is split on spaces only, so line breaks stay stuck to tokens. For
                // example, "x\r\n" becomes "x", and a token made only of a line break trims to
                // empty and is dropped.
                var str = arg.Trim().TrimEnd('\r', '\n');
                if (!string.IsNullOrEmpty(str)) {
                    array.Add(str);
                }
            }
            return array.ToArray();
        }
        // return: True-退出Main;False-继续执行
        static bool ShowHelp(string[] args) {
            // Only an empty argument list counts as a help request.
            var show = args.Length == 0;
            if (show) {
                var v = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                Console.WriteLine("tinyproto v" + v);
                Console.WriteLine("-------------");

                Console.WriteLine("\nUsage:");
                Console.WriteLine("  tinyproto p-to-proto --project-file=<project-file> --build-path=<build-path> --proto-path=<proto-path> --use-response=true --package-name=<package-name> --assemblies=<asm1:asm2> --xmlfiles=<xml1:xml2>");
            }
            return show;
        }
    }
}
