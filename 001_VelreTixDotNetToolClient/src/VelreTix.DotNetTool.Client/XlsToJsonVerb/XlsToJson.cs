/*
 * Reads resource names and their groups from an Excel workbook, then writes a lang.res.json file
 * into each subdirectory of the language directory. Execute parses the workbook once. For each
 * directory, it indexes that directory's items from ResJsonBuilder by name and keeps only the
 * workbook rows whose name was found. It then serializes the resources and groups as indented
 * camelCase JSON, leaving out null values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using OfficeOpenXml;

namespace VelreTix.DotNetTool.Client.XlsToJsonVerb {
    public class XlsToJson {
        private XlsToJsonOptions _options;

        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
        };

        public XlsToJson(XlsToJsonOptions options) {
            _options = options;
        }

        public void Execute() {
            var xlsRows = ParseXlsRows();
            foreach(var langDir in Directory.GetDirectories(_options.LanguageDir)) {
                var scanned = new Dictionary<string, ResourceItem>();
                foreach(var item in new ResJsonBuilder(langDir).GetResourceItems()) {
                    // If two items share a name, the later one replaces the earlier.
                    scanned[item.Name] = item;
                }
                // Rows keep workbook order, so resources follow the sheet order, and a name listed
                // twice in the workbook gives two entries.
                var rows = xlsRows.Where(row => scanned.ContainsKey(row.Name)).ToList();
                var content = new ResJsonContent {
                    Resources = rows.Select(row => scanned[row.Name]).ToList(),
                    Groups = rows.Where(row => !string.IsNullOrEmpty(row.Group))
                        .GroupBy(row => row.Group)
                        .Select(g => new GroupItem { Name = g.Key, Keys = string.Join(",", g.Select(row => row.Name)) })
                        .ToList(),
                };
                var file = Path.Combine(langDir, "lang.res.json");
                File.WriteAllText(file, JsonSerializer.Serialize(content, JsonOptions));
                Console.WriteLine("生成资源json：" + file);
            }
        }

        // 读取每个资源sheet中的Name和Group
        private List<(string Name, string Group)> ParseXlsRows() {
            if(!File.Exists(_options.XlsFile)) {
                throw new Exception("文件不存在: " + _options.XlsFile);
            }
            var rows = new List<(string Name, string Group)>();
            using(var pkg = new ExcelPackage(new FileInfo(_options.XlsFile))) {
                // The loop starts at index 1, so the worksheet at index 0 is never read.
                for(int i = 1; i < pkg.Workbook.Worksheets.Count; i++) {
                    var sheet = pkg.Workbook.Worksheets[i];
                    // Data starts on row 7, with the name in column 4 and the group in column 3;
                    // the first row whose trimmed name is empty ends the sheet.
                    for(var y = 7; ; y++) {
                        var name = Convert.ToString(sheet.Cells[y, 4].Value)?.Trim();
                        if(string.IsNullOrEmpty(name)) break;
                        rows.Add((name, Convert.ToString(sheet.Cells[y, 3].Value)?.Trim()));
                    }
                }
            }
            return rows;
        }
    }
}
