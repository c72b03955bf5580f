/*
 * Renders TypeScript source from XlsToTsData as one namespace named after the module. Each item
 * becomes either an exported class of static readonly members or an exported const object literal.
 * Each data row becomes one member keyed by its id column, with a doc comment before it when the
 * description column exists and is non-empty. The language modes emit a single column's value, and
 * the other modes emit an object holding every column name and value.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace VelreTix.DotNetTool.Client.XlsToTsVerb {
    // xls转ts的模板
    public class XlsToTsT {
        private XlsToTsData _data;

        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public XlsToTsT(XlsToTsData data) {
            _data = data;
        }

        public string TransformText() {
            var sb = new StringBuilder();
            sb.AppendLine($"namespace {_data.ModuleName} {{");
            foreach(var item in _data.Items) {
                var isClass = item.GenMode == XlsToTsMode.Property || item.GenMode == XlsToTsMode.LanguageProperty;
                var isLanguage = item.GenMode == XlsToTsMode.LanguageProperty || item.GenMode == XlsToTsMode.LanguageMap;
                sb.AppendLine(isClass ? $"    export class {item.ClassName} {{" : $"    export const {item.Name} = {{");
                foreach(DataRow row in item.Data.Rows) {
                    var desc = item.Data.Columns.Contains(item.DescColumnName) ? Convert.ToString(row[item.DescColumnName]) : null;
                    if(!string.IsNullOrEmpty(desc)) {
                        sb.AppendLine($"        /** {desc} */");
                    }
                    var id = ToTsValue(Convert.ToString(row[item.IdColumnName]));
                    // LanguageIndex is 1-based: a value of 2 reads the column at index 1.
                    var value = isLanguage
                        ? ToTsValue(row[item.LanguageIndex - 1])
                        : "{ " + string.Join(", ", item.Data.Columns.Cast<DataColumn>().Select(col => ToTsValue(col.ColumnName) + ": " + ToTsValue(row[col]))) + " }";
                    sb.AppendLine(isClass ? $"        static readonly {id} = {value};" : $"        {id}: {value},");
                }
                sb.AppendLine(isClass ? "    }" : "    };");
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        // int为数字，其他为json字符串，空值为""
        private static string ToTsValue(object value) {
            // Only boxed int values are written bare; a long or double goes through
            // Convert.ToString and comes out quoted. The relaxed encoder leaves non-ASCII text
            // unescaped.
            if(value is int number) {
                return number.ToString();
            }
            return JsonSerializer.Serialize(value is DBNull ? "" : Convert.ToString(value), JsonOptions);
        }
    }
}
