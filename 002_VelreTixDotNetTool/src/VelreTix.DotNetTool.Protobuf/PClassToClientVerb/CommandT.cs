/*
 * Builds the text of one TypeScript module that declares a typed command constant for each
 * CommandData. The module imports a socket helper and the package's generated protobuf bundle.
 * Each constant carries the command id, name and request and response message classes, under a doc
 * block built from the descriptions by ProtoT.AppendDescription.
 */
using System.Collections.Generic;
using System.Text;

namespace VelreTix.DotNetTool.Protobuf.PClassToClientVerb
{
    // 客户端命令ts模板
    public class CommandT
    {
        private string _packageName;
        private string _moduleName;
        private List<CommandData> _cmds;

        public CommandT(string packageName, string moduleName, List<CommandData> cmds)
        {
            this._packageName = packageName;
            this._moduleName = moduleName;
            this._cmds = cmds;
        }

        public string TransformText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("import * as slf from \"./_fake_socket\";");
            sb.AppendLine($"import * as $protos from \"./{_packageName}-bundles\";");
            sb.AppendLine();
            // Doubled braces in the interpolated string emit one literal brace; the matching
            // closing brace is written after the loop.
            sb.AppendLine($"export namespace {_moduleName} {{");
            foreach (var cmd in _cmds)
            {
                // 没有请求参数的命令和推送使用null
                var req = string.IsNullOrEmpty(cmd.RequestName) || cmd.RequestName == "System.Object"
                    ? "null"
                    : $"$protos.{_packageName}.{cmd.RequestName}";
                var rsp = $"$protos.{_packageName}.{cmd.ResponseName}";
                sb.AppendLine("    /**");
                ProtoT.AppendDescription(sb, "     * ", cmd.CommandDescription);
                ProtoT.AppendDescription(sb, "     * ", $"request: {req} {cmd.RequestDescription}");
                ProtoT.AppendDescription(sb, "     * ", $"response: {rsp} {cmd.ResponseDescription}");
                sb.AppendLine("     */");
                // For package demo this emits, e.g., export const loginCmd = new
                // slf.Command<$protos.demo.LoginRequest, ...>(1001, "LoginCmd",
                // $protos.demo.LoginRequest, ...). The same req and rsp strings fill both the type
                // arguments and the constructor arguments, so a null request stays null in both.
                sb.AppendLine($"    export const {cmd.CommandVarName} = new slf.Command<{req}, {rsp}>({cmd.CommandId}, \"{cmd.CommandName}\", {req}, {rsp});");
            }
            sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
