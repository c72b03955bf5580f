/*
 * Command-line options for the xlstojson verb: the workbook to read, and the directory whose
 * subdirectories each get a resource JSON.
 */
using CommandLine;

namespace VelreTix.DotNetTool.Client.XlsToJsonVerb {
    [Verb("xlstojson", HelpText = "根据xls生成资源json")]
    public class XlsToJsonOptions {
        [Option('i', "xls-file", HelpText = "输入的资源xls文件,可相对路径")]
        public string XlsFile { get; set; }

        [Option('l', "lang-path", HelpText = "语言资源路径")]
        public string LanguageDir { get; set; }
    }
}
