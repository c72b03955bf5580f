/*
 * Options for the toxls command-line verb: a default language directory, an output xls file and
 * two boolean switches, map-name and sync-group; XlsResItem carries the fields of one resource row
 * together with its row index.
 */
using CommandLine;

namespace VelreTix.DotNetTool.Client.XlsGenVerb {
	public class XlsResItem {
		public int RowIndex { get; set; }
		public string Id { get; set; }
		public string Desc { get; set; }
		public string Group { get; set; }
		public string Name { get; set; }
		public string Url { get; set; }
		public string Note { get; set; }
	}
	[Verb("toxls", HelpText = "根据指定语言目录生成xls")]
	public class XlsGenOptions {
		[Option('d', "lang-path", HelpText = "默认语言路径,可相对路径")]
		public string DefaultLanguageDir { get; set; }
		[Option("map-name", HelpText = "如果xls中已存在相同name则仅替换url即可")]
		public bool MapName { get; set; }
		[Option("sync-group", HelpText = "使用lang.res.json中group定义更新xls")]
		public bool SyncGroup { get; set; }
		[Option('o', "xls-file", HelpText = "输出的资源xls文件,可相对路径")]
		public string XlsFile { get; set; }
	}
}
