// Stand-in for the maker's VelreTix library (VelreTix.Reflection), written from its callers in tinyclient and tinyproto.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VelreTix.Reflection {
    public static class ReflectionUtil {
        // 资源名最后两段作为文件名，如 VelreTix.DotNetTool.Client.resources.xlsx -> resources.xlsx
        public static void SaveManifestResourceFile(Assembly asm, string resourceName, string dir, bool overwrite) {
            var parts = resourceName.Split('.');
            var file = Path.Combine(dir, parts[^2] + "." + parts[^1]);
            if(File.Exists(file) && !overwrite) {
                return;
            }
            if(!string.IsNullOrEmpty(dir)) {
                Directory.CreateDirectory(dir);
            }
            using var stream = asm.GetManifestResourceStream(resourceName) ?? throw new Exception("资源不存在: " + resourceName);
            using var fs = File.Create(file);
            stream.CopyTo(fs);
        }

        public static string GetManifestResourceString(Assembly asm, string resourceName) {
            using var stream = asm.GetManifestResourceStream(resourceName) ?? throw new Exception("资源不存在: " + resourceName);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        public static T GetPropertyValue<T>(object obj, string name) {
            return (T)obj.GetType().GetProperty(name).GetValue(obj);
        }

        public static bool IsBulitinType(Type type) {
            return type.IsPrimitive || type.Namespace == "System" || (type.Namespace?.StartsWith("System.") ?? false);
        }

        public static bool IsSubclassOfGeneric(Type type, Type genericType) {
            for(var t = type; t != null; t = t.BaseType) {
                if(t.IsGenericType && t.GetGenericTypeDefinition() == genericType) {
                    return true;
                }
            }
            return type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericType);
        }
    }

    public static class EnumUtil {
        public static EnumInfo GetInfo(Type enumType) {
            return new EnumInfo(enumType);
        }

        public static T ToEnum<T>(this string value) where T : struct, Enum {
            return Enum.Parse<T>(value, true);
        }
    }

    public class EnumInfo {
        private readonly List<EnumItem> _items;

        public EnumInfo(Type enumType) {
            _items = enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => new EnumItem { Name = f.Name, Value = Convert.ToInt32(f.GetRawConstantValue()), FieldInfo = f })
                .ToList();
        }

        public bool Exist(int value) {
            return _items.Any(i => i.Value == value);
        }

        public List<EnumItem> GetList() {
            return _items;
        }
    }

    public class EnumItem {
        public string Name { get; set; }
        public int Value { get; set; }
        public FieldInfo FieldInfo { get; set; }
    }
}
