/*
 * Options for the xlstots verb; both paths may be relative to the working directory, and
 * ModuleName is passed through to the template.
 */
using CommandLine;

namespace VelreTix.DotNetTool.Client.XlsToTsVerb {
    [Verb("xlstots", false, HelpText = "xls资源文件转换成ts资源类")]
    public class XlsToTsOptions {
        [Option('i', "xls-file", HelpText = "输入的资源xls文件,可相对路径")]
        public string XlsFile { get; set; }

        [Option('o', "ts-file", HelpText = "输出的TS文件,可相对路径")]
        public string TsFile { get; set; }

        [Option('m', "module-name", HelpText = "TS的Module名称")]
        public string ModuleName { get; set; }
    }
}
