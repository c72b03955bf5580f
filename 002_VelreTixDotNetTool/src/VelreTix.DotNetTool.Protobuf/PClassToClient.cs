/*
 * Runs the p-to-proto verb from end to end. It builds the project, loads the listed assemblies and
 * their XML doc files from the build folder, parses commands and messages, writes the .proto file,
 * converts it to JS, generates the command TS and JS, and rewrites both when ClientMode is Egret.
 * The constructor validates the options and prepares the output folder. Execute must follow it,
 * since the parser and builders are created there in order, each feeding the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VelreTix.Extensions.CliWrap;
using System.IO;

namespace VelreTix.DotNetTool.Protobuf
{
    public class PClassToClient
    {
        private PClassToClientOptions _options;
        private string _packageName;
        private string _outputPath;
        private string _protoFile;

        private AssemblyHelper _asmHelper;
        private XmlDocumentParser _xmlParser;
        private List<Assembly> _assemblies;
        public PClassToClient(PClassToClientOptions opts)
        {
            this._options = opts;
            // For example, project file Game.Server.csproj with no package name gives game.server.
            this._packageName = string.IsNullOrEmpty(opts.PackageName) ? Path.GetFileNameWithoutExtension(opts.ProjectFile).ToLower() : opts.PackageName;
            // The check is case-insensitive, so an explicit name like MyProtobuf is also refused.
            if (_packageName.ToLower().Contains("protobuf"))
            {
                throw new Exception("生成proto时PackageName不能包含protobuf字样");
            }
            if (!Directory.Exists(opts.ProtoPath))
            {
                Directory.CreateDirectory(opts.ProtoPath);
            }
            _outputPath = opts.ProtoPath;
            _protoFile = Path.Combine(_outputPath, _packageName + ".proto");

            if (opts.Assemblies == null || opts.Assemblies.Count() == 0)
            {
                throw new Exception("生成proto时参数Assemblies不能为空");
            }
        }
        public void Execute()
        {
            // 编译工程
            CliUtil.BuildProject(_options.ProjectFile, _options.BuildPath);
            // 加载Assembly
            _assemblies = _options.Assemblies.Select(asm => Assembly.LoadFrom(Path.Combine(_options.BuildPath, asm))).ToList();
            // protobuf-net.dll and the extension assembly are loaded from the same build folder,
            // so the build must have put them there.
            _asmHelper = new AssemblyHelper(_options.BuildPath);

            // add comments
            List<string> xmlFiles = _options.Assemblies.Select(asm => Path.Combine(_options.BuildPath, Path.GetFileNameWithoutExtension(asm) + ".xml")).Where(file => File.Exists(file)).ToList();
            _xmlParser = new XmlDocumentParser(xmlFiles);

            // parse assembly
            AssemblyParser parser = new AssemblyParser(_assemblies, _asmHelper, _xmlParser);
            parser.Parse();

            // build proto
            ProtoBuilder psb = new ProtoBuilder(_protoFile, _packageName, _asmHelper, _xmlParser, _assemblies, parser.Protos.Values.ToList());
            psb.Build();

            // proto to js
            ProtoToJSBuilder ptjb = new ProtoToJSBuilder(_protoFile, _outputPath);
            ptjb.Build();

            // command to js
            List<CommandData> cmds = parser.Commands.Values.ToList();
            CommandToJSBuilder ctjb = new CommandToJSBuilder(_outputPath, _packageName, cmds);
            ctjb.Build();

            // 修改格式
            if (_options.ClientMode == ClientMode.Egret)
            {
                // packageName+Cmds matches the module name that CommandToJSBuilder gave the
                // template.
                EgretRevise er = new EgretRevise(ptjb.TsFile, ptjb.JsFile, ctjb.TSFile, _packageName + "Cmds");
                er.Revise();
            }

            Console.WriteLine($"{_options.ClientMode}-proto客户端代码生成成功: {_outputPath}");
        }
    }
}
