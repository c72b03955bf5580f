/*
 * Syncs resource items read from a default-language directory into an Excel workbook that has one
 * worksheet per resource type. The constructor groups the items by Type and, when SyncGroup is set
 * and lang.res.json exists, builds a name-to-group map from that file. Execute copies an embedded
 * template workbook if the target file was missing, then reconciles each type's sheet rows with
 * the resource items and writes them back before one final save. The sixth column collects short
 * change markers, each ending in a pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using OfficeOpenXml;
using VelreTix.Reflection;
using VelreTix.Text;

namespace VelreTix.DotNetTool.Client.XlsGenVerb
{
    public class XlsGen
    {
        private XlsGenOptions _options;
        /// <summary>
        /// Set once in the constructor, so Execute acts on whether the file existed at construction
        /// time, not when Execute runs.
        /// </summary>
        private bool _isNew;

        public Dictionary<string, List<ResourceItem>> ResourceItems { get; }
        /// <summary>
        /// Stays null unless SyncGroup is on and lang.res.json exists; GetXlsResItems checks for
        /// null before using it.
        /// </summary>
        private Dictionary<string, string> _nameToGroup { get; }

        public XlsGen(XlsGenOptions options)
        {
            this._options = options;
            _isNew = !File.Exists(_options.XlsFile);

            var items = new ResJsonBuilder(options.DefaultLanguageDir).GetResourceItems();
            this.ResourceItems = new Dictionary<string, List<ResourceItem>>();
            // Buckets items by Type, and every key must later match a worksheet name.
            foreach (var item in items)
            {
                if (!this.ResourceItems.ContainsKey(item.Type))
                    this.ResourceItems.Add(item.Type, new List<ResourceItem>());

                this.ResourceItems[item.Type].Add(item);
            }

            var file = Path.Combine(options.DefaultLanguageDir, "lang.res.json");
            if (options.SyncGroup && File.Exists(file))
            {
                var json = File.ReadAllText(file);
                var content = JsonSerializer.Deserialize<ResJsonContent>(
                  json,
                   new System.Text.Json.JsonSerializerOptions
                   {
                       IgnoreNullValues = true,
                       PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                       WriteIndented = true
                   }
                );
                this._nameToGroup = new Dictionary<string, string>();
                foreach (var group in content.Groups)
                {
                    // Each group's Keys string is split on commas; Add throws if the same name
                    // appears twice, whether in one group or across groups.
                    foreach (var name in group.Keys.Split(','))
                    {
                        this._nameToGroup.Add(name, group.Name);
                    }
                }
            }
        }

        public void Execute()
        {
            if (_isNew)
            {
                Console.WriteLine("创建新的xls文件：" + _options.XlsFile);
                // The template has to be on disk before ExcelPackage opens the path below.
                ReflectionUtil.SaveManifestResourceFile(
                    Assembly.GetExecutingAssembly(),
                    "VelreTix.DotNetTool.Client.resources.xlsx",
                    Path.GetDirectoryName(_options.XlsFile),
                    false
                    );
            }
            using (var package = new ExcelPackage(new FileInfo(_options.XlsFile)))
            {
                foreach (var item in ResourceItems)
                {
                    var sheet = package.Workbook.Worksheets[item.Key];
                    // A missing sheet aborts the run before Save, so sheets already processed are
                    // not written either.
                    if (sheet == null)
                        throw new Exception("Excel中必须存在名称的sheet：" + item.Key.ToLower());

                    var updateItems = GetUpdateXlsResItems(sheet, item);
                    WriteSheetRows(sheet, updateItems);
                }

                package.Save();
            }
        }

        /// <summary>
        /// Returns the existing rows in sheet order, followed by rows for new resources; existing
        /// rows are changed in place, not copied.
        /// </summary>
        private List<XlsResItem> GetUpdateXlsResItems(ExcelWorksheet sheet, KeyValuePair<string, List<ResourceItem>> item)
        {
            //不允许名称重复
            var nameToItems = new Dictionary<string, ResourceItem>();
            var items = item.Value;
            foreach (var nitem in items)
            {
                // A repeated Name among the resource items stops the whole run.
                if (nameToItems.ContainsKey(nitem.Name))
                {
                    throw new Exception("资源名不能重复：" + nitem.Url + " ");
                }
                nameToItems.Add(nitem.Name, nitem);
            }

            //获取xls中原始的xlsResItems
            var xlsResItems = GetXlsResItems(sheet);
            //检查xls原始数据中不允许存在重复name
            var xlsNameToItems = new Dictionary<string, XlsResItem>();
            foreach (var xlsItem in xlsResItems)
            {
                if (xlsNameToItems.ContainsKey(xlsItem.Name))
                {
                    throw new Exception("xls中不能存在重名的name：sheet: " + sheet.Name + " name: " + xlsItem.Name);
                }
                xlsNameToItems.Add(xlsItem.Name, xlsItem);
            }

            //xls中存在res.json被删除的资源项
            var newXlsResItmes = new List<XlsResItem>();
            // Existing rows are never dropped: a changed URL is overwritten, and a name no longer
            // present is only flagged, and only when its row still has a URL.
            foreach (var xlsItem in xlsResItems)
            {
                if (nameToItems.ContainsKey(xlsItem.Name))
                {
                    if (nameToItems[xlsItem.Name].Url != xlsItem.Url)
                    {
                        xlsItem.Url = nameToItems[xlsItem.Name].Url;
                        xlsItem.Note += "更新了URL|";
                    }
                }
                else if (!string.IsNullOrEmpty(xlsItem.Url))
                {
                    xlsItem.Note += "资源已删除|";
                }
                newXlsResItmes.Add(xlsItem);
            }
            //添加res.json中新资源为空的url
            var nextRowIndex = xlsResItems.LastOrDefault()?.RowIndex + 1 ?? 7;
            foreach (var nitem in items)
            {
                if (!xlsNameToItems.ContainsKey(nitem.Name))
                {
                    newXlsResItmes.Add(new XlsResItem
                    {
                        RowIndex = nextRowIndex,
                        Id = nitem.Name.Substring(0, nitem.Name.LastIndexOf('_')),
                        Name = nitem.Name,
                        Url = nitem.Url,
                        Note = "新增资源|"
                    });
                    nextRowIndex++;
                }
                //map name
                if (xlsNameToItems.ContainsKey(nitem.Name) && _options.MapName)
                {
                    xlsNameToItems[nitem.Name].Url = nitem.Url;
                    xlsNameToItems[nitem.Name].Note += "替换相同name的url";
                }
            }
            return newXlsResItmes;
        }

        private List<XlsResItem> GetXlsResItems(ExcelWorksheet sheet)
        {
            var newXlsResItmes = new List<XlsResItem>();
            // start row
            var rowIndex = 7;
            // Scans down from row 7 and stops at the first row whose Name cell (column 4) is
            // blank, so rows after a gap are ignored.
            while (true)
            {
                var name = Convert.ToString(sheet.Cells[rowIndex, 4].Value)?.Trim();
                if (string.IsNullOrEmpty(name))
                    break;

                var item = new XlsResItem
                {
                    RowIndex = rowIndex,
                    Id = Convert.ToString(sheet.Cells[rowIndex, 1].Value)?.Trim(),
                    Desc = Convert.ToString(sheet.Cells[rowIndex, 2].Value)?.Trim(),
                    Group = Convert.ToString(sheet.Cells[rowIndex, 3].Value)?.Trim(),
                    Name = name,
                    Url = Convert.ToString(sheet.Cells[rowIndex, 5].Value)?.Trim()
                };
                // An empty Group is filled from lang.res.json; a different non-empty Group is kept
                // and only noted.
                if (_nameToGroup != null && _nameToGroup.ContainsKey(item.Name))
                {
                    var resGroup = _nameToGroup[item.Name];
                    if(string.IsNullOrEmpty(item.Group))
                    {
                        item.Group = resGroup;
                        item.Note += "更新group|";
                    }
                    else if (resGroup != item.Group)
                        item.Note += $"group与res.json中不同: {resGroup}|";
                }
                rowIndex++;
                newXlsResItmes.Add(item);
            }

            return newXlsResItmes;
        }

        /// <summary>
        /// Writes columns 1 to 6 at each item's RowIndex; Note is never read from the sheet, so
        /// column 6 ends up with only this run's markers.
        /// </summary>
        private void WriteSheetRows(ExcelWorksheet sheet, List<XlsResItem> items)
        {
            foreach (var item in items)
            {
                sheet.SetValue(item.RowIndex, 1, item.Id);
                sheet.SetValue(item.RowIndex, 2, item.Desc);
                sheet.SetValue(item.RowIndex, 3, item.Group);
                sheet.SetValue(item.RowIndex, 4, item.Name);
                sheet.SetValue(item.RowIndex, 5, item.Url);
                sheet.SetValue(item.RowIndex, 6, item.Note);
            }
        }
    }
}
