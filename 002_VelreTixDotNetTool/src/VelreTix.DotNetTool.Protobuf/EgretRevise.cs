/*
 * Rewrites the generated proto and command outputs from module form into global-script form.
 * Import and require lines are replaced by the global protobuf object, exports are stripped or
 * turned into declarations, and each finished .js file is minified into a .min.js beside it.
 * Revise edits the proto files first, then the command .d.ts and .js files that tsc produced.
 */
using System;
using System.Text;
using System.IO;

namespace VelreTix.DotNetTool.Protobuf
{
    public class EgretRevise
    {
        private string _protoTsFile;
        private string _protoJsFile;
        private string _commandTsFile;
        private string _moduleName;
        public EgretRevise(string protoTsFile, string protoJsFile, string commandTsFile, string moduleName)
        {
            this._protoTsFile = protoTsFile;
            this._protoJsFile = protoJsFile;
            this._commandTsFile = commandTsFile;
            this._moduleName = moduleName;
        }
        public void Revise()
        {
            ReviseProto();
            ReviseCommand();
        }
        private void ReviseProto()
        {
            string content = File.ReadAllText(_protoTsFile);
            // This must run before the blanket $protobuf rename below, or the import line would no
            // longer match.
            content = content.Replace("import * as $protobuf from \"protobufjs\";", "type Long = protobuf.Long;");
            content = content.Replace("$protobuf", "protobuf");
            // Turns exported members into ambient declarations.
            content = content.Replace("export ", "declare ");
            File.WriteAllText(_protoTsFile, content, Encoding.UTF8);

            // _root_proto.js
            content = File.ReadAllText(_protoJsFile);
            // Setting the default root to window puts the generated message classes on the global
            // object.
            content = content.Replace("var $protobuf = require(\"protobufjs/minimal\");"
                , "var $protobuf = window.protobuf;" + Environment.NewLine + "$protobuf.roots.default=window;");
            content = content.Replace("module.exports = $root;", "");
            File.WriteAllText(_protoJsFile, content, Encoding.UTF8);
            Console.WriteLine("修改Egret格式完成");

            // uglifyjs
            string dir = Path.GetDirectoryName(_protoJsFile);
            string filename = Path.GetFileNameWithoutExtension(_protoJsFile);
            var minFile = Path.Combine(dir, $"{filename}.min.js");
            // For example, root.js is minified into root.min.js in the same folder.
            ProtoUtil.Uglifyjs(_protoJsFile, minFile);
        }
        private void ReviseCommand()
        {
            string dir = Path.GetDirectoryName(_commandTsFile);
            string filename = Path.GetFileNameWithoutExtension(_commandTsFile);

            // This is the .d.ts that tsc -d wrote next to the .js, for example game-commands.d.ts.
            string dtsFile = Path.Combine(dir, $"{filename}.d.ts");

            var sb = new StringBuilder();

            foreach (var item in File.ReadAllLines(dtsFile))
            {
                // Import lines and empty export markers are dropped, and the $protos. prefix is
                // removed so that types refer to the global proto classes.
                if (item.StartsWith("import ") || item.Contains("    export {};"))
                {
                    continue;
                }
                string line = item.Replace("export ", "").Replace("$protos.", "");
                sb.AppendLine(line);
            }
            File.WriteAllText(dtsFile, sb.ToString());


            string jsFile = Path.Combine(dir, $"{filename}.js");

            sb = new StringBuilder();
            foreach (var item in File.ReadAllLines(jsFile))
            {
                // Drops the CommonJS plumbing lines.
                if (item.Contains($"exports.{_moduleName} = void 0;") || item.Contains("exports.__esModule = true;")
                    || item.Contains("var slf = require(") || item.Contains("var $protos = require("))
                {
                    continue;
                }
                // With module name gameCmds, the line })(gameCmds = exports.gameCmds ||
                // (exports.gameCmds = {})); becomes })(gameCmds || (gameCmds = {}));, which binds
                // the namespace to a global variable.
                if (item.Contains($"}})({_moduleName} = exports.{_moduleName} || (exports.{_moduleName} = {{}}));"))
                {
                    string line = $"}})({_moduleName} || ({_moduleName} = {{}}));";
                    sb.AppendLine(line);
                    continue;
                }
                string newline = item.Replace("$protos.", "");
                sb.AppendLine(newline);
            }
            File.WriteAllText(jsFile, sb.ToString());

            // uglifyjs
            var minFile = Path.Combine(dir, $"{filename}.min.js");
            ProtoUtil.Uglifyjs(jsFile, minFile);
        }
    }
}
