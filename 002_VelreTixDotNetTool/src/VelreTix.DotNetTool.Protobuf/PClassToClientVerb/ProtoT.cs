/*
 * Renders a proto3 file from ProtoData. It writes the package line first. It adds imports for the
 * well-known Timestamp and Duration types only when some field's type string mentions them. It
 * then writes one enum or message block for each entry in Messages. Descriptions become // lines,
 * and AppendDescription is shared with CommandT for its doc lines.
 */
using System.Linq;
using System.Text;

namespace VelreTix.DotNetTool.Protobuf.PClassToClientVerb
{
    // proto文件模板
    public class ProtoT
    {
        private ProtoData _data;

        public ProtoT(ProtoData data)
        {
            this._data = data;
        }

        public string TransformText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("syntax = \"proto3\";");
            sb.AppendLine($"package {_data.PackageName};");
            // A null TypeString becomes "" so that the Contains checks below cannot throw on it.
            var typeStrings = _data.Messages.Values.SelectMany(msg => msg.Fields).Select(field => field.TypeString ?? "").ToList();
            if (typeStrings.Any(t => t.Contains(".google.protobuf.Timestamp")))
                sb.AppendLine("import \"google/protobuf/timestamp.proto\";");
            if (typeStrings.Any(t => t.Contains(".google.protobuf.Duration")))
                sb.AppendLine("import \"google/protobuf/duration.proto\";");

            foreach (var msg in _data.Messages.Values)
            {
                sb.AppendLine();
                AppendDescription(sb, "// ", msg.Description);
                sb.AppendLine($"{(msg.IsEnum ? "enum" : "message")} {msg.Name} {{");
                foreach (var field in msg.Fields)
                {
                    AppendDescription(sb, "    // ", field.Description);
                    // Enum members print only name = tag, e.g. None = 0; message fields add the
                    // type, e.g. string Account = 1.
                    sb.AppendLine(msg.IsEnum
                        ? $"    {field.Name} = {field.Tag};"
                        : $"    {field.TypeString} {field.Name} = {field.Tag};");
                }
                sb.AppendLine("}");
            }
            return sb.ToString();
        }

        // 每行描述前加上prefix
        internal static void AppendDescription(StringBuilder sb, string prefix, string description)
        {
            // A null or empty description writes nothing, so no bare prefix line appears.
            if (string.IsNullOrEmpty(description))
                return;
            // Each piece is trimmed, which also drops the \r of CRLF text; "a\n  b" with prefix
            // "// " gives "// a" and "// b".
            foreach (var line in description.Split('\n'))
            {
                sb.AppendLine(prefix + line.Trim());
            }
        }
    }
}
