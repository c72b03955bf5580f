/*
 * Scans a resource directory and describes each usable file as a ResourceItem with a name, a type
 * and a forward-slash URL relative to that directory. The file extension decides the type. JSON
 * files whose root object has a frames map are reclassified as sprite sheets, and the image beside
 * such a sheet is left out. The remaining classes are plain shapes for resource JSON and sheet
 * frame data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VelreTix.Reflection;
using VelreTix.IO;
using System.Linq;
using System.Text.Json;

namespace VelreTix.DotNetTool.Client {
    public class ResJsonBuilder {
        public string ResDir { get; set; }
        public ResJsonBuilder(string resDir) {
            ResDir = resDir;
        }

        public List<ResourceItem> GetResourceItems() {
            var items = new List<ResourceItem>();
            foreach(var f in Directory.GetFiles(ResDir, "*.*", SearchOption.AllDirectories)) {
                // Files named lang.res.json are never listed, at any depth.
                if(Path.GetFileName(f) == "lang.res.json") { continue; }
                var type = GetResourceType(f);
                if(type == ResourceType.unknown) continue;
                // 跳过sheet生成的png
                if(type == ResourceType.image
                    && File.Exists(Path.Combine(Path.GetDirectoryName(f), Path.GetFileNameWithoutExtension(f) + ".json"))) { continue; }

                var info = new ResourceItem {
                    Name = Path.GetFileName(f).Replace('.', '_'),
                    Type = type.ToString(),
                    Url = f.Replace(ResDir, "").TrimStart('\\', '/').Replace('\\', '/'),
                };
                if(info.Type == "json") {
                    // 根不是对象(数组、null等)的json不是图集
                    using var json = JsonDocument.Parse(File.ReadAllText(f));
                    var sheet = json.RootElement.ValueKind == JsonValueKind.Object ? json.Deserialize<ResSheetContent>(ResSheetContent.JsonOptions) : null;
                    if(sheet?.Frames != null) {
                        // Frame names become a comma-separated list, e.g. frames btn and icon give
                        // Subkeys "btn,icon".
                        info.Subkeys = string.Join(",", sheet.Frames.Keys);
                        info.Type = "sheet";
                    }
                }
                items.Add(info);
            }
            return items;
        }

        /// <summary>
        /// Extensions match case-insensitively; anything not listed stays unknown, and
        /// GetResourceItems skips it.
        /// </summary>
        ResourceType GetResourceType(string file) {
            var type = ResourceType.unknown;
            switch(Path.GetExtension(file).ToLower()) {
                case ".txt":
                case ".text":
                    type = ResourceType.text; break;
                case ".json":
                    type = ResourceType.json; break;
                case ".fnt":
                    type = ResourceType.font; break;
                case ".jpeg":
                case ".png":
                case ".jpg":
                case ".bmp":
                case ".gif":
                    type = ResourceType.image; break;
                case ".mp3":
                case ".m4a":
                case ".wav":
                    type = ResourceType.sound; break;
                default:
                    break;
            }
            return type;

        }
    }

    public class ResJsonContent {
        public List<GroupItem> Groups { get; set; } = new List<GroupItem>();
        public List<ResourceItem> Resources { get; set; } = new List<ResourceItem>();
    }

    public class GroupItem {
        public string Name { get; set; }
        public string Keys { get; set; }
    }

    public class ResourceItem {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Url { get; set; }
        public string Subkeys { get; set; }
    }

    public class ResSheetContent {
        public string File { get; set; }
        public Dictionary<string, ResSheetFrame> Frames { get; set; }
        /// <summary>
        /// Case-insensitive matching lets a lower-case frames key in the file fill Frames.
        /// </summary>
        public static JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
        };
    }
    /// <summary>
    /// Frame rectangle fields stay 0 when absent from the JSON.
    /// </summary>
    public class ResSheetFrame {
        public int x { get; set; } = 0;
        public int y { get; set; } = 0;
        public int w { get; set; } = 0;
        public int h { get; set; } = 0;
        public int offX { get; set; } = 0;
        public int offY { get; set; } = 0;
        public int sourceW { get; set; } = 0;
        public int sourceH { get; set; } = 0;
    }
}
