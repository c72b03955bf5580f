/*
 * Entry point of the tinyclient command-line tool. It parses the first argument as a verb, drawn
 * from the classes in this assembly that carry a Verb attribute, and hands the parsed options
 * object to the matching generator or package command. Named tasks from a tinyclient.json file in
 * the working directory act as aliases: their stored argument line is split and fed back into
 * Main, so a task runs exactly like the command it names. Re-entry shares the static _tasks and
 * _exitCode fields, and the inner call's result becomes the outer exit code.
 */
using VelreTix.Extensions.CliWrap;
using CommandLine;
using System;
using System.IO;
using System.Reflection;
using VelreTix.Reflection;
using VelreTix.IO;
using System.Collections.Generic;
using System.Linq;
using VelreTix.DotNetTool.Client.ApiToTsVerb;
using VelreTix.DotNetTool.Client.XlsToJsonVerb;
using VelreTix.DotNetTool.Client.XlsToTsVerb;
using VelreTix.DotNetTool.Client.XlsGenVerb;

namespace VelreTix.DotNetTool.Client {
    class Program {
        /// <summary>
        /// Null when no tinyclient.json exists; both task lookups check for that before using
        /// Commands.
        /// </summary>
        static TasksConfig _tasks;
        /// <summary>
        /// Set by RunParse and by the not-parsed handler, since those callbacks cannot return a
        /// value to Main.
        /// </summary>
        static int _exitCode;
        static int Main(string[] args) {
            // With no arguments the usage text is printed and the tool exits with 0.
            if(ShowHelp(args)) {
                return 0;
            }

            try {
                // Reloaded on each re-entry into Main, so a nested call sees the same task file.
                _tasks = ParseTasks();
                _exitCode = 0;

                var types = Assembly.GetExecutingAssembly().GetTypes()
                            .Where(t => t.GetCustomAttribute<VerbAttribute>() != null).ToArray();
                var isTask = false;
                // HelpWriter is null so the parser prints nothing on failure; an unknown verb
                // falls through to the task lookup below.
                new Parser(settings => settings.HelpWriter = null).ParseArguments(args, types)
                    .WithParsed(RunParse)
                    .WithNotParsed(errs => {
                        if(args.Length > 0) {
                            // A first argument that is not a verb is tried as a task name, e.g.
                            // 'tinyclient build' runs the Args of the task whose Command is build.
                            var taskCmd = args[0];
                            if(!string.IsNullOrEmpty(taskCmd) && _tasks != null && _tasks.Commands.ContainsKey(taskCmd)) {
                                isTask = true;
                                // The nested Main resets _exitCode and then sets it again, and its
                                // return value is stored here as the final result.
                                _exitCode = Main(RepareArgs(_tasks.Commands[taskCmd]));
                            }
                        }
                        if(!isTask) {
                            Console.WriteLine($"Error: 命令号参数没有可执行的解析！");
                            _exitCode = 1;
                        }
                    });
                return _exitCode;
            }
            catch(Exception ex) {
                Console.WriteLine("ERROR: " + ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of the parsed options object.
        /// </summary>
        static void RunParse(object opt) {
            if(opt is DebugOptions debugOpt) {
                var projPath = Directory.GetParent(AppContext.BaseDirectory).Parent.Parent.Parent.FullName;
                var resDir = Path.Combine(projPath, "resource");

                // Re-enters Main as if the user had typed an apitots command with the debug
                // swagger URL.
                _exitCode = Main(RepareArgs($"apitots -u {debugOpt.SwaggerUrl} -o 1.ts -n api -b WebApiBase"));
            }
            else if(opt is TaskOptions tOpt) {
                // The explicit form of the alias path in Main: 'task -c build' and 'build' run the
                // same stored line.
                if(!string.IsNullOrEmpty(tOpt.Command) && _tasks != null && _tasks.Commands.ContainsKey(tOpt.Command)) {
                    _exitCode = Main(RepareArgs(_tasks.Commands[tOpt.Command]));
                }
                else {
                    Console.WriteLine("没有可用的Task命令: command: " + tOpt.Command);
                    _exitCode = 1;
                }
            }
            else if(opt is InstallOptions installOpt) {
                // Runs dotnet and prints its standard output.
                var res = CliUtil.Execute("dotnet", "tool install VelreTix.DotNetTool.Client -g" + " --add-source " + installOpt.Source, true);
                Console.WriteLine(res.StandardOutput);
            }
            else if(opt is UpdateOptions updOpt) {
                // Update runs nothing itself; it only prints the command in yellow for the user to
                // run, then restores the previous console color.
                var args = "dotnet tool update VelreTix.DotNetTool.Client -g" + " --add-source " + updOpt.Source + " --no-cache";
                Console.WriteLine("请复制并执行以下命令：");
                var color = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(args);
                Console.ForegroundColor = color;
            }
            else if(opt is InitOptions) {
                // Writes the embedded tinyclient.json template into the current directory, which
                // is where ParseTasks looks for it.
                ReflectionUtil.SaveManifestResourceFile(Assembly.GetExecutingAssembly(), $"VelreTix.DotNetTool.Client.tinyclient.json", "./", false);
            }
            else if(opt is XlsGenOptions xlsGenOpt) {
                new XlsGen(xlsGenOpt).Execute();
            }
            else if(opt is XlsToJsonOptions xlsToJsonOpt) {
                new XlsToJson(xlsToJsonOpt).Execute();
            }
            else if(opt is XlsToTsOptions xlsToTsOpt) {
                new XlsToTs(xlsToTsOpt).Execute();
            }
            else if(opt is XlsToResOptions xlsToResOpt) {
                // xlstores runs the JSON step first and then the TypeScript step on the same
                // workbook; an exception in the first step stops the second.
                new XlsToJson(new XlsToJsonOptions {
                    XlsFile = xlsToResOpt.XlsFile,
                    LanguageDir = xlsToResOpt.LanguageDir,
                }).Execute();
                new XlsToTs(new XlsToTsOptions {
                    XlsFile = xlsToResOpt.XlsFile,
                    TsFile = xlsToResOpt.TsFile,
                    ModuleName = xlsToResOpt.ModuleName,
                }).Execute();
            }
            else if(opt is ApiToTsOptions apiToTsOpt) {
                new ApiToTs(apiToTsOpt).Execute();
            }
        }

        // 将一行参数给args赋值
        static string[] RepareArgs(string argStr) {
            var args = new List<string>();
            foreach(var arg in argStr.Split(" ", StringSplitOptions.RemoveEmptyEntries)) {
                // Strips a trailing CR/LF, which a line taken from a multi-line JSON value can
                // carry.
                var tArg = arg.Trim().TrimEnd('\r', '\n');
                if(string.IsNullOrEmpty(tArg)) { continue; }
                args.Add(tArg);
            }
            return args.ToArray();
        }

        /// <summary>
        /// Reads tinyclient.json relative to the working directory, not the tool's own folder.
        /// </summary>
        static TasksConfig ParseTasks() {
            TasksConfig tasks = null;
            var tasksFile = "tinyclient.json";
            if(File.Exists(tasksFile)) {
                tasks = SerializerUtil.DeserializeJson<TasksConfig>(File.ReadAllText(tasksFile));
                tasks.Commands = new Dictionary<string, string>();
                foreach(var task in tasks.Tasks) {
                    // Dictionary.Add throws on a repeated Command name, which Main reports as an
                    // error with exit code 1.
                    tasks.Commands.Add(task.Command, task.Args);
                }
            }
            return tasks;
        }

        static bool ShowHelp(string[] args) {
            var flag = (args.Length == 0);
            if(flag) {
                // The version shown comes from the entry assembly's informational version
                // attribute.
                string version = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                Console.WriteLine("tinyclient v" + version);
                Console.WriteLine("-------------");
                Console.WriteLine("\nUsage:");
                Console.WriteLine("  创建tinyclient.json配置文件：tinyclient init");
                Console.WriteLine("  安装tinyclient工具：tinyclient install -s http://packages.example:5555/v3/index.json");
                Console.WriteLine("  升级tinyclient工具：tinyclient update -s http://packages.example:5555/v3/index.json");
                Console.WriteLine("  根据语言目录生成xls文件：tinyclient toxls -d resource/language/zh-CN -o resource/resources.xlsx");
                Console.WriteLine("  根据xls生成资源json：tinyclient xlstojson -i resource/resources.xlsx -l resource/language");
                Console.WriteLine("  根据xls生成ts：tinyclient xlstots -i resource/resources.xlsx -o resource/Resources.ts -m RESC");
                Console.WriteLine("  根据xls生成json和ts：tinyclient xlstores -i resource/resources.xlsx -l resource/language -o resource/Resources.ts -m RESC");
            }
            return flag;
        }
    }
}
