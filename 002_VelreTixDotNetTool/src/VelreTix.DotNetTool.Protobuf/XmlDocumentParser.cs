/*
 * Loads summaries from XML documentation files into a dictionary keyed by member id, then looks
 * them up for types, properties and fields. An id is a T:, P: or F: prefix followed by the full
 * type name, with a member name appended for properties and fields. A missing summary returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;

namespace VelreTix.DotNetTool.Protobuf
{
    // 读取编译器生成的xml文档注释
    public class XmlDocumentParser
    {
        private Dictionary<string, string> _summaries = new Dictionary<string, string>();

        public XmlDocumentParser(List<string> xmlFiles)
        {
            foreach (var file in xmlFiles)
            {
                foreach (var member in XDocument.Load(file).Descendants("member"))
                {
                    var summary = member.Element("summary")?.Value.Trim();
                    if (!string.IsNullOrEmpty(summary))
                    {
                        // When files define the same id, the file loaded last wins; members with
                        // blank summaries are never stored.
                        _summaries[member.Attribute("name").Value] = summary;
                    }
                }
            }
        }

        public string GetSummary(Type type)
        {
            return Find("T:" + GetName(type));
        }

        public string GetSummary(PropertyInfo prop)
        {
            return Find($"P:{GetName(prop.DeclaringType)}.{prop.Name}");
        }

        public string GetSummary(FieldInfo field)
        {
            return Find($"F:{GetName(field.DeclaringType)}.{field.Name}");
        }

        private string Find(string name)
        {
            return _summaries.TryGetValue(name, out var summary) ? summary : null;
        }

        private static string GetName(Type type)
        {
            // A nested type Inner inside N.Outer has the FullName N.Outer+Inner, which becomes
            // N.Outer.Inner to match documentation ids.
            return type.FullName.Replace('+', '.');
        }
    }
}
