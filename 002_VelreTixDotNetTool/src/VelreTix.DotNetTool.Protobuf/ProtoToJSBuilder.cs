/*
 * Turns a proto file into a protobuf.js static CommonJS module and TypeScript declarations in the
 * output folder. Build first ensures protobuf.js is installed, copies the proto there, and then
 * fills JsFile and TsFile.
 */
using System;
using System.IO;
using VelreTix.Extensions.CliWrap;

namespace VelreTix.DotNetTool.Protobuf {
    // proto文件到egret的ts文件
    public class ProtoToJSBuilder {
        private string _protoFile { get; set; }
        private string _outputPath { get; set; }
        public string JsFile { get; private set; }
        public string TsFile { get; private set; }


        public ProtoToJSBuilder(string protoFile, string outputPath) {
            _protoFile = protoFile;
            _outputPath = outputPath;
        }
        public void Build() {
            ProtoUtil.InstallProtobufjs();

            var copyFile = Path.Combine(_outputPath, Path.GetFileName(_protoFile));
            // This is a plain string comparison, so the copy is skipped only when both paths are
            // written identically.
            if(_protoFile!= copyFile) {
                File.Copy(_protoFile, copyFile, true);
            }
            var name = Path.GetFileNameWithoutExtension(copyFile);

            JsFile = Path.Combine(_outputPath, name + "-bundles.js");
            var build =  $"pbjs -t static-module -w commonjs -o \"{JsFile}\" \"{copyFile}\"";
            CliUtil.ExecuteWinCmd(build, out _);
            Console.WriteLine("生成js成功：" + JsFile);
            
            TsFile = Path.Combine(_outputPath, name + "-bundles.d.ts");
            // pbts reads the generated JS, so it has to run after pbjs.
            var b = $"pbts -o \"{TsFile}\" \"{JsFile}\"";
            CliUtil.ExecuteWinCmd(b, out _);
            Console.WriteLine("生成ts成功：" + TsFile);
        }
    }
}
