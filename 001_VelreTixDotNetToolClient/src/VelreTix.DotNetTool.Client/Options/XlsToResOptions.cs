/*
 * Options for xlstores, which combines the inputs of two steps: XlsFile and LanguageDir feed the
 * JSON step, and XlsFile, TsFile and ModuleName feed the TypeScript step.
 */
using CommandLine;

namespace VelreTix.DotNetTool.Client {
    [Verb("xlstores", false, HelpText = "根据xls生成资源json和ts")]
    public class XlsToResOptions {
        [Option('i', "xls-file", HelpText = "输入的资源xls文件,可相对路径")]
        public string XlsFile { get; set; }

        [Option('l', "lang-path", HelpText = "语言资源路径")]
        public string LanguageDir { get; set; }

        [Option('o', "ts-file", HelpText = "输出的TS文件,可相对路径")]
        public string TsFile { get; set; }

        [Option('m', "module-name", HelpText = "TS的Module名称")]
        public string ModuleName { get; set; }
    }
}
