/*
 * Turns a workbook into a TypeScript resource file and compiles it with tsc. Each worksheet read
 * becomes an XlsToTsItem: three header cells give the id column, the description column and the
 * generation mode. A fixed row layout then gives column names, types, captions and data rows,
 * which are loaded into a DataTable. All items go through the XlsToTsT template, the result is
 * written to TsFile, tsc emits .js and .d.ts files beside it, and the parsed tables are echoed to
 * the console.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using OfficeOpenXml;
using VelreTix.Extensions.CliWrap;
using VelreTix.Extensions.EPPlus;

namespace VelreTix.DotNetTool.Client.XlsToTsVerb {
    public class XlsToTs {
        private XlsToTsOptions _options;

        public XlsToTs(XlsToTsOptions options) {
            _options = options;
        }

        public void Execute() {
            // Parsing finishes before anything is written, so a bad sheet leaves TsFile untouched.
            var xlsItems = ParseXlsItems();
            var content = new XlsToTsT(new XlsToTsData {
                TsFile = _options.TsFile,
                ModuleName = _options.ModuleName,
                Items = xlsItems,
            }).TransformText();
            File.WriteAllText(_options.TsFile, content);
            Console.WriteLine("ts生成成功：" + _options.TsFile);
            // 编译
            var dir = Path.GetDirectoryName(Path.GetFullPath(_options.TsFile));
            // -d makes tsc also emit declaration files into the TS file's folder; a non-zero exit
            // code throws with tsc's output.
            if(CliUtil.ExecuteWinCmd($"tsc \"{_options.TsFile}\" -d --outDir \"{dir}\"", out var output) != 0) {
                throw new Exception("编译ts失败：" + output);
            }
            Console.WriteLine("生成js+d.ts成功：" + dir);


            Display(xlsItems);
        }

        private List<XlsToTsItem> ParseXlsItems() {
            var xlsItems = new List<XlsToTsItem>();
            if(!File.Exists(_options.XlsFile)) {
                throw new Exception("文件不存在: " + _options.XlsFile);
            }
            using(var pkg = new ExcelPackage(new FileInfo(_options.XlsFile))) {
                for(int i = 1; i < pkg.Workbook.Worksheets.Count; i++) {
                    var sheet = pkg.Workbook.Worksheets[i];
                    // Cells B1, B2 and B3 hold the id column name, the description column name and
                    // the mode string.
                    var mode = GetGenMode(Convert.ToString(sheet.Cells[3, 2].Value));
                    var item = new XlsToTsItem {
                        Name = StringUtil.CamelCase(sheet.Name),
                        ClassName = StringUtil.PascalCase(sheet.Name),
                        IdColumnName = Convert.ToString(sheet.Cells[1, 2].Value),
                        DescColumnName = Convert.ToString(sheet.Cells[2, 2].Value),
                        GenMode = mode.genMode,
                        LanguageIndex = mode.langIndex,
                    };
                    item.Data = ParseDataTable(sheet, item.IdColumnName);
                    xlsItems.Add(item);
                }

            }
            return xlsItems;
        }
        private DataTable ParseDataTable(ExcelWorksheet sheet, string idColumnName) {
            // Layout from row 4: header names, then types in row 5, captions in row 6, and data
            // from row 7.
            DataTable table = new DataTable(Path.GetFileNameWithoutExtension(sheet.Name));
            // 解析Header
            var y = 4;
            var x = 1;
            var pkIndex = 0;
            while(true) {
                var name = Convert.ToString(sheet.Cells[y, x].Value)?.Trim();
                // The header ends at the first empty cell, so columns after a gap are ignored.
                if(string.IsNullOrEmpty(name)) break;
                var dtColumn = new DataColumn(name);
                table.Columns.Add(dtColumn);
                // pkIndex stays 0 when no header matches idColumnName, and then no key check runs
                // below.
                if(name == idColumnName) {
                    table.PrimaryKey = new DataColumn[] { dtColumn };
                    pkIndex = x;
                }
                x++;
            }
            // 解析s类型
            for(int i = 0; i < table.Columns.Count; i++) {
                var typeStr = Convert.ToString(sheet.Cells[y + 1, i + 1].Value);
                // A blank type cell means string; only "int" (in any case) maps to int, and every
                // other value maps to string.
                if(string.IsNullOrEmpty(typeStr)) typeStr = "string";
                table.Columns[i].DataType = GetColumnType(typeStr);
            }
            // 解析keydesc描述
            for(int i = 0; i < table.Columns.Count; i++) {
                var desc = Convert.ToString(sheet.Cells[y + 2, i + 1].Value)?.Trim();
                if(!string.IsNullOrEmpty(desc)) {
                    // CRLF is removed while a bare LF becomes a space, keeping each caption on one
                    // line.
                    desc = desc.Replace(Environment.NewLine, "").Replace('\n', ' ');
                }
                table.Columns[i].Caption = desc;
            }
            y += 3;
            var dtPks = new HashSet<string>();
            while(true) {
                // Column 1 also serves as the row flag: an empty cell ends the data and "0" skips
                // the row.
                var flag = Convert.ToString(sheet.Cells[y, 1].Value)?.Trim();
                if(string.IsNullOrEmpty(flag)) {
                    break;
                }
                else if(flag == "0") {//跳过
                    y++;
                    continue;
                }
                var row = table.NewRow();
                // 解析行数据
                for(int i = 0; i < table.Columns.Count; i++) {
                    var data = GetRowData(sheet.Cells[y, i + 1].Value, table.Columns[i].DataType);
                    // pkIndex is 1-based like the sheet columns, hence i + 1.
                    if(i + 1 == pkIndex) {
                        var val = Convert.ToString(data);
                        if(string.IsNullOrEmpty(val)) {
                            // Row numbers in these messages are sheet rows, e.g. a problem in the
                            // first data row reports 7.
                            throw new Exception($"主键不能为空！ SheetName: {sheet.Name} RowNum: {y}");
                        }
                        else if(dtPks.Contains(val)) {
                            throw new Exception($"主键不能为重复！ SheetName: {sheet.Name} RowNum: {y} value: {val}");
                        }
                        dtPks.Add(val);

                    }
                    row[i] = data;
                }
                table.Rows.Add(row);
                y++;
            }

            return table;
        }

        /// <summary>
        /// map and prop are exact matches. lang_map_X and lang_prop_X pass only the last character
        /// to EPPlusUtil.ParseColumnString, e.g. lang_map_C passes C. Any other value, including an
        /// empty B3, throws.
        /// </summary>
        private (XlsToTsMode genMode, int langIndex) GetGenMode(string modeStr) {
            var mode = XlsToTsMode.Unknow;
            int langIndex = 0;
            switch(modeStr) {
                case "map":
                    mode = XlsToTsMode.Map;
                    break;
                case "prop":
                    mode = XlsToTsMode.Property;
                    break;
            }
            if(mode == XlsToTsMode.Unknow) {
                if(modeStr.StartsWith("lang_map_")) {
                    mode = XlsToTsMode.LanguageMap;
                    langIndex = EPPlusUtil.ParseColumnString(modeStr.Substring(modeStr.Length - 1));
                }
                else if(modeStr.StartsWith("lang_prop_")) {
                    mode = XlsToTsMode.LanguageProperty;
                    langIndex = EPPlusUtil.ParseColumnString(modeStr.Substring(modeStr.Length - 1));
                }
            }
            if(mode == XlsToTsMode.Unknow) {
                throw new Exception("目前只支持生成类型：map,prop,lang_map_x,lang_prop_x");
            }
            return (mode, langIndex);
        }

        private Type GetColumnType(string type) {
            var res = typeof(string);
            if(type.ToLower() == "int") {
                res = typeof(int);
            }
            return res;
        }

        private object GetRowData(object value, Type type) {
            object res = null;
            // Cell values are trimmed before conversion; an empty cell gives an empty string in
            // string columns.
            string tvalue = Convert.ToString(value)?.Trim();
            switch(type.FullName) {
                case "System.String":
                    res = tvalue; break;
                case "System.Int32":
                    res = StringUtil.ToInt32(tvalue, 0); break;
                default:
                    break;
            }
            return res;
        }

        /// <summary>
        /// Prints each sheet's settings, its columns with type and caption, and its rows
        /// tab-separated.
        /// </summary>
        private void Display(List<XlsToTsItem> items) {
            foreach(var item in items) {
                Console.WriteLine($"{item.Name}\t{item.IdColumnName}\t{item.DescColumnName}\t{item.GenMode}\t{item.LanguageIndex}");
                Console.WriteLine("TableName: " + item.Data.TableName);
                foreach(DataColumn col in item.Data.Columns) {
                    Console.WriteLine($"{col.ColumnName,-20}{col.DataType}\t{col.Caption}");
                }
                Console.WriteLine("----------  rows  -----------");
                foreach(DataRow row in item.Data.Rows) {
                    Console.WriteLine(string.Join('\t', row.ItemArray));
                }
                Console.WriteLine();
                Console.WriteLine();
            }
        }
    }

    // 模板数据
    public class XlsToTsData {
        public string TsFile { get; set; }
        public string ModuleName { get; set; }
        /// <summary>
        /// Items are in worksheet order.
        /// </summary>
        public List<XlsToTsItem> Items { get; set; }
    }

}
