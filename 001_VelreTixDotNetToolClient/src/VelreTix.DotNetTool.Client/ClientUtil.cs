/*
 * Builds a lookup from each file under a language directory, at any depth, to its path relative to
 * that directory. The key is the file name with dots turned into underscores.
 */
using System.Collections.Generic;
using System.IO;
using VelreTix.IO;

namespace VelreTix.DotNetTool.Client {
    public static class ClientUtil {
        public static Dictionary<string, string> GetLanguageResources(string languageDir) {
            Dictionary<string, string> res = new Dictionary<string, string> { };
            var files = Directory.GetFiles(languageDir, "*.*", SearchOption.AllDirectories);
            foreach(var f in files) {
                var info = new ResourceInfo {
                    Value = Path.GetFileName(f).Replace('.', '_'),
                    Path = IOUtil.GetRelativePath(f, languageDir),
                };
                // Dictionary.Add throws on a repeated key, so two files with the same name in
                // different subfolders make this fail.
                res.Add(info.Value, info.Path);
            }
            return res;
        }

    }
    public class ResourceInfo {
        public string Value { get; set; }
        public string Path { get; set; }
    }
}
