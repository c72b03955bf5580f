// Stand-in for the maker's VelreTix library (VelreTix, VelreTix.Text, VelreTix.IO), written from its callers in tinyclient and tinyproto.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelreTix {
    public static class StringUtil {
        public static string CamelCase(string text) {
            return string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        public static string PascalCase(string text) {
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        public static int ToInt32(string text, int defaultValue) {
            return int.TryParse(text, out var value) ? value : defaultValue;
        }
    }

    public static class SerializerUtil {
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static T DeserializeJson<T>(string json) {
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
    }
}

namespace VelreTix.Text {
    public static class StringExtensions {
        public static string CamelCase(this string text) {
            return StringUtil.CamelCase(text);
        }

        public static string MD5Hash(this string text) {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}

namespace VelreTix.IO {
    public static class IOUtil {
        public static string GetRelativePath(string path, string basePath) {
            return Path.GetRelativePath(basePath, path);
        }
    }
}

namespace VelreTix.Extensions.EPPlus {
    public static class EPPlusUtil {
        // Excel列字母转为从1开始的列号：A=1, D=4, AA=27
        public static int ParseColumnString(string column) {
            var number = 0;
            foreach(var c in column.Trim().ToUpperInvariant()) {
                number = number * 26 + (c - 'A' + 1);
            }
            return number;
        }
    }
}
