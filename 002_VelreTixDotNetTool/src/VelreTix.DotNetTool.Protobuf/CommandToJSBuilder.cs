/*
 * Renders the command list through a text template into {packageName}-commands.ts, compiles it
 * with tsc into .js and .d.ts files in the output folder, and writes commands.txt, which lists
 * each command type with its id. Build installs tsc first and places a helper _fake_socket.ts
 * beside the file for compilation, then deletes that helper's outputs afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using VelreTix.Extensions.CliWrap;

namespace VelreTix.DotNetTool.Protobuf
{
    public class CommandToJSBuilder
    {

        public string TSFile { get; private set; }

        private string _outputPath;
        private List<CommandData> _cmds;
        private PClassToClientVerb.CommandT _buildTemplate;

        public CommandToJSBuilder(string outputPath, string packageName, List<CommandData> cmds)
        {
            this._outputPath = outputPath;
            this._cmds = cmds;

            this.TSFile = Path.Combine(outputPath, $"{packageName}-commands.ts");
            string moduleName = $"{packageName}Cmds";
            // The module name packageName+Cmds must match the one PClassToClient passes to
            // EgretRevise.
            _buildTemplate = new PClassToClientVerb.CommandT(packageName, moduleName, cmds);
        }

        public void Build()
        {
            ProtoUtil.InstallTsc();
            ReflectionUtil.SaveManifestResourceFile(Assembly.GetExecutingAssembly(), "VelreTix.DotNetTool.Protobuf.PClassToClientVerb._fake_socket.ts", _outputPath, false);

            // create ts
            string result = _buildTemplate.TransformText();
            File.WriteAllText(TSFile, result);

            // compile ts
            var cmdStr = $"tsc \"{TSFile}\" -d --outDir \"{_outputPath}\"";
            CliUtil.ExecuteWinCmd(cmdStr, out _);
            foreach (var file in new DirectoryInfo(_outputPath).EnumerateFiles("_fake_socket.*"))
            {
                file.Delete();
            }

            Console.WriteLine($"生成js+d.ts成功：{_outputPath}");

            // 生成command文件
            StringBuilder sb = new StringBuilder();
            // Sorts the caller's list in place. Each line uses the type name, so a push type
            // PlayerJoined is written as PlayerJoined=100004 even when its command name is
            // PlayerJoinedCmd.
            _cmds.Sort((x, y) =>
            {
                return x.CommandId.CompareTo(y.CommandId);
            });
            foreach (var cmd in _cmds)
            {
                sb.AppendLine($"{cmd.CommandType.Name}={cmd.CommandId}");
            }
            File.WriteAllText(Path.Combine(_outputPath, "commands.txt"), sb.ToString());
        }
    }

}
