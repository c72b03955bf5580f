/*
 * Tests xlstots, xlstojson and toxls against small workbooks built here, mostly on the checks that
 * reject bad input. AddSheet writes one sheet in the layout the tool reads. NewXls first adds a 说明
 * sheet, so the data sheets are named sheet1, sheet2 and so on, in order.
 */
using System.IO;
using OfficeOpenXml;
using Xunit;
using static VelreTix.DotNetTool.Tests.ToolRunner;

namespace VelreTix.DotNetTool.Tests {
    public class ClientRuleTests {
        // B1主键列Id，B2描述列Desc，B3生成类型，第4-6行列名、类型、说明，第7行起数据
        static void AddSheet(ExcelPackage pkg, string name, string mode, string[] headers, string[] types, params object[][] rows) {
            // Row 6, the description row, stays empty here.
            var sheet = pkg.Workbook.Worksheets.Add(name);
            sheet.Cells[1, 2].Value = "Id";
            sheet.Cells[2, 2].Value = "Desc";
            sheet.Cells[3, 2].Value = mode;
            for(var x = 0; x < headers.Length; x++) {
                sheet.Cells[4, x + 1].Value = headers[x];
                sheet.Cells[5, x + 1].Value = types[x];
            }
            for(var y = 0; y < rows.Length; y++) {
                for(var x = 0; x < rows[y].Length; x++) {
                    sheet.Cells[7 + y, x + 1].Value = rows[y][x];
                }
            }
        }

        static string NewXls(string dir, params (string Mode, object[][] Rows)[] sheets) {
            var file = Path.Combine(dir, "data.xlsx");
            using var pkg = new ExcelPackage(new FileInfo(file));
            pkg.Workbook.Worksheets.Add("说明");
            foreach(var (mode, rows) in sheets) {
                // The name is computed before Add; with 说明 already present, the first data sheet
                // becomes sheet1.
                AddSheet(pkg, "sheet" + pkg.Workbook.Worksheets.Count, mode,
                    new[] { "Id", "Desc", "Count", "Text" }, new[] { "string", "string", "int", "string" }, rows);
            }
            pkg.Save();
            return file;
        }

        [Fact]
        public void XlsToTs_GenModes_WriteRowsOrLanguageColumn() {
            var dir = NewTempDir();
            // Map sheet: the row with Id "0" is dropped, and the row with null Desc and Count
            // writes "" and 0. The prop sheet becomes a class, and the lang_map_D sheet writes
            // only column D (Text) for each Id.
            NewXls(dir,
                ("map", new[] { new object[] { "sword", "剑", 3, "利剑" }, new object[] { "0", "跳过", 1, "" }, new object[] { "shield", null, null, "盾" } }),
                ("prop", new[] { new object[] { "a", null, 1, "x" } }),
                ("lang_map_D", new[] { new object[] { "hello", null, 0, "你好" } }));
            Assert.Equal(0, Run(ClientTool, dir, "xlstots", "-i", "data.xlsx", "-o", "data.ts", "-m", "DATA").Code);
            var ts = File.ReadAllText(Path.Combine(dir, "data.ts"));
            // Map rows become an exported object keyed by Id, with Desc as a doc line. Const names
            // are camel-cased and class names Pascal-cased, e.g. sheet1 and Sheet2.
            Assert.Contains("    export const sheet1 = {\n        /** 剑 */\n        \"sword\": { \"Id\": \"sword\", \"Desc\": \"剑\", \"Count\": 3, \"Text\": \"利剑\" },", ts);
            Assert.Contains("\"shield\": { \"Id\": \"shield\", \"Desc\": \"\", \"Count\": 0, \"Text\": \"盾\" },", ts);
            Assert.DoesNotContain("跳过", ts);
            Assert.Contains("export class Sheet2 {\n        static readonly \"a\" = { \"Id\": \"a\", \"Desc\": \"\", \"Count\": 1, \"Text\": \"x\" };", ts);
            Assert.Contains("export const sheet3 = {\n        \"hello\": \"你好\",", ts);
        }

        [Fact]
        public void XlsToTsAndJson_RejectBadInput() {
            var dir = NewTempDir();
            // A missing input file exits 1 with the same message for both xlstots and xlstojson.
            var (code, output) = Run(ClientTool, dir, "xlstots", "-i", "none.xlsx", "-o", "a.ts", "-m", "M");
            Assert.Equal(1, code);
            Assert.Contains("文件不存在: none.xlsx", output);
            Assert.Contains("文件不存在: none.xlsx", Run(ClientTool, dir, "xlstojson", "-i", "none.xlsx", "-l", ".").Output);

            NewXls(dir, ("list", new[] { new object[] { "a" } }));
            // The mode list is not one of the generated types, so it is rejected.
            Assert.Contains("目前只支持生成类型", Run(ClientTool, dir, "xlstots", "-i", "data.xlsx", "-o", "a.ts", "-m", "M").Output);

            // Deleting the file first makes the new workbook start empty rather than on top of the
            // old sheets.
            File.Delete(Path.Combine(dir, "data.xlsx"));
            // Two rows with Id a make the error name sheet1 and row 8, the second data row, since
            // data starts at row 7.
            NewXls(dir, ("map", new[] { new object[] { "a" }, new object[] { "a" } }));
            Assert.Contains("主键不能为重复！ SheetName: sheet1 RowNum: 8 value: a", Run(ClientTool, dir, "xlstots", "-i", "data.xlsx", "-o", "a.ts", "-m", "M").Output);
        }

        [Fact]
        public void ToXls_RejectsRepeatedNamesAndMissingSheets() {
            var dir = NewTempDir();
            // Two files named icon.png in different folders give the same resource name, so toxls
            // exits 1.
            WriteFile(Path.Combine(dir, "zh/a/icon.png"));
            WriteFile(Path.Combine(dir, "zh/b/icon.png"));
            var (code, output) = Run(ClientTool, dir, "toxls", "-d", "zh", "-o", "res/resources.xlsx");
            Assert.Equal(1, code);
            Assert.Contains("资源名不能重复", output);

            File.Delete(Path.Combine(dir, "zh/b/icon.png"));
            WriteFile(Path.Combine(dir, "zh/click.mp3"));
            // -o now names a workbook holding only 说明 and one map sheet, so toxls reports that no
            // sheet named sound exists.
            NewXls(dir, ("map", new object[0][]));
            Assert.Contains("Excel中必须存在名称的sheet：sound", Run(ClientTool, dir, "toxls", "-d", "zh", "-o", "data.xlsx").Output);
        }
    }
}
