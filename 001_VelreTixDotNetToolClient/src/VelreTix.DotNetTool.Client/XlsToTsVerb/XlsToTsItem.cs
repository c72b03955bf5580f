/*
 * Holds one worksheet's parsed settings and rows for the TypeScript template; LanguageIndex stays
 * 0 unless the mode is a lang_ mode.
 */
using System.Data;

namespace VelreTix.DotNetTool.Client.XlsToTsVerb {
    public class XlsToTsItem {
        public string Name { get; set; }
        public string ClassName { get; set; }
        public string IdColumnName { get; set; }
        public string DescColumnName { get; set; }
        public XlsToTsMode GenMode { get; set; }
        public int LanguageIndex { get; set; }
        public DataTable Data { get; set; }
    }
}
