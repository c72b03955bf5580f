/*
 * Turns a set of .NET types into a single proto file. Build works in rounds: response types are
 * stored as finished, and every other planned message is expanded into fields by BuildEnum or
 * BuildClass. While fields are parsed, each referenced enum or contract class not seen before is
 * queued back into the plan, so the loop ends once a round finds no new types. Finished messages
 * are keyed by short type name and rendered through the ProtoT template. ProtoData, MessageData
 * and FieldData carry this model to the template.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.IO;

namespace VelreTix.DotNetTool.Protobuf {
    public class ProtoBuilder {

        private string _protoFile;
        private string _packageName;
        private AssemblyHelper _asmHelper;
        private XmlDocumentParser _xmlParser;
        private List<Assembly> _assemblies;

        /// <summary>
        /// Finished messages, keyed by short type name; AddOkMsg keeps these names unique across
        /// namespaces, and this is the set handed to the template.
        /// </summary>
        private Dictionary<string, MessageData> _okMsgs = new Dictionary<string, MessageData>();
        /// <summary>
        /// Messages being expanded in the current round of Build.
        /// </summary>
        private List<MessageData> _doMsgs = new List<MessageData>();
        /// <summary>
        /// Messages discovered but not yet expanded; AddPlanTypes appends here while the current
        /// round is parsed.
        /// </summary>
        private List<MessageData> _planMsgs = new List<MessageData>();
        // Message型不支持的类型
        static HashSet<string> NotSupportFieldType = new HashSet<string> {
            "System.DateTimeOffset",
            "System.DateTime",
            "System.TimeSpan"
        };

        /// <summary>
        /// The caller's list is stored by reference as the initial plan, so Build empties that same
        /// list.
        /// </summary>
        public ProtoBuilder(string protoFile, string packageName, AssemblyHelper asmHelper, XmlDocumentParser xmlParser, List<Assembly> assemblies, List<MessageData> msgs) {
            this._protoFile = protoFile;
            this._packageName = packageName;
            this._asmHelper = asmHelper;
            this._xmlParser = xmlParser;
            this._assemblies = assemblies;
            _planMsgs = msgs;
        }

        public void Build() {
            // 构建排序后的Message list
            while (_planMsgs.Count > 0) {
                foreach (var md in _planMsgs) {
                    // PResponse|PResponse<T>不需要解析
                    if (md.DotNetType == _asmHelper.GetProtoResponseType()
                        || md.DotNetType == _asmHelper.GetProtoResponseGenericType()) {
                        AddOkMsg(md);
                    } else
                        _doMsgs.Add(md);
                }
                // Clearing the plan before parsing lets ParseDoMsgs queue the next round's types
                // into an empty list instead of the one just iterated.
                _planMsgs.Clear();
                ParseDoMsgs();
                // Clearing only after parsing matters because AddPlanTypes checks _doMsgs for
                // duplicates, so types in the current round are not queued a second time.
                _doMsgs.Clear();
            }
            // 转换并生成proto文件
            var text = new PClassToClientVerb.ProtoT(new ProtoData() {
                PackageName = _packageName,
                Messages = _okMsgs
            }).TransformText();
            // The target folder is created if missing; a relative proto path resolves against the
            // current directory.
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(_protoFile))))
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_protoFile)));
            File.WriteAllText(_protoFile, text);
        }

        /// <summary>
        /// Every message here is added to _okMsgs once its fields are filled, whether it is an enum
        /// or a class.
        /// </summary>
        private void ParseDoMsgs() {
            foreach (var msg in _doMsgs) {
                if (msg.IsEnum)
                    BuildEnum(msg);
                else
                    BuildClass(msg);
                
                AddOkMsg(msg);
            }
        }

        private void BuildEnum(MessageData msg) {
            var enumInfo = EnumUtil.GetInfo(msg.DotNetType);
            // Proto3 enums need a zero value as their default, so an enum without a member equal
            // to 0 stops generation.
            if (!enumInfo.Exist(0)) {
                throw new Exception("proto类枚举必须提供等于0的默认值。" + msg.DotNetType.FullName);
            }
            foreach (var item in enumInfo.GetList()) {
                var field = new FieldData {
                    Name = item.Name,
                    Tag = item.Value,
                    Description = _xmlParser?.GetSummary(item.FieldInfo),
                };
                msg.Fields.Add(field);
            }
            // FieldData compares by Tag, so this orders enum members by numeric value.
            msg.Fields.Sort();
        }

        /// <summary>
        /// Only properties carrying ProtoMemberAttribute (tag from Tag) or DataMemberAttribute (tag
        /// from Order) become fields; properties with neither are ignored.
        /// </summary>
        private void BuildClass(MessageData msg) {
            // 将属性按tag存储，后续可以自动排序处理
            var sps = new SortedDictionary<int, PropertyInfo>();
            foreach (var prop in msg.DotNetType.GetProperties()) {
                var propAttrs = prop.GetCustomAttributes();
                foreach (var attr in propAttrs) {
                    int tag = 0;
                    bool exists = false;
                    // Attributes are matched by full type name, so the check does not depend on
                    // which loaded assembly supplied the attribute type.
                    if (attr.GetType().FullName == "ProtoBuf.ProtoMemberAttribute") {
                        tag = ReflectionUtil.GetPropertyValue<int>(attr, "Tag");
                        exists = true;
                    } else if (attr.GetType().FullName == "System.Runtime.Serialization.DataMemberAttribute") {
                        tag = ReflectionUtil.GetPropertyValue<int>(attr, "Order");
                        exists = true;
                    }
                    if (exists) {
                        // 检查Tag是否重复
                        if (sps.ContainsKey(tag))
                            throw new Exception(string.Format(
                                "属性定义的ProtoMemberAttribute或DataMemberAttribute的Tag或Order存在重复: {0}.{1}={2}",
                                msg.DotNetType.FullName, prop.Name, tag));
                        // SortedDictionary orders by key, so properties tagged 2 and 1 are
                        // processed below as 1 and then 2.
                        sps.Add(tag, prop);
                    }
                }
            }
            foreach (var kv in sps) {
                var prop = kv.Value;
                // Date and time types are rejected here by exact full name, before ParseField
                // could map them.
                if (NotSupportFieldType.Contains(prop.PropertyType.FullName))
                    throw new Exception("proto文件生成工具不支持此类型:" + prop.PropertyType.FullName
                        + "。属性："
                        + msg.DotNetType.FullName + "." + prop.Name
                        + "。时间类型请使用unix timestamp");

                // The protobuf-net attribute is fetched again through the type resolved by
                // _asmHelper to read Name and DataFormat. For a property with only
                // DataMemberAttribute it is null, so the field keeps the Order value and the
                // default format.
                var attrX = prop.GetCustomAttribute(_asmHelper.GetProtobufNetType("ProtoBuf.ProtoMemberAttribute"));
                ProtoMemberAttributeEx protoAttr = null;
                if (attrX != null) {
                    protoAttr = new ProtoMemberAttributeEx();
                    protoAttr.Tag = ReflectionUtil.GetPropertyValue<int>(attrX, "Tag");
                    protoAttr.Name = ReflectionUtil.GetPropertyValue<string>(attrX, "Name");
                    // The value is read as an int and cast, so its meaning depends on the local
                    // DataFormat using the same numbers as protobuf-net's.
                    protoAttr.DataFormat = (DataFormat)ReflectionUtil.GetPropertyValue<int>(attrX, "DataFormat");
                }
                var field = CreateFieldData(prop, protoAttr, kv.Key, msg);
                var format = protoAttr == null ? DataFormat.Default : protoAttr.DataFormat;
                ParseField(field, format);
                msg.Fields.Add(field);
            }
            msg.Fields.Sort();
        }
        /// <summary>
        /// The field takes the attribute's Name when it is non-empty, otherwise the property name.
        /// Its Tag comes from the attribute when one is present, otherwise from the key found in
        /// BuildClass.
        /// </summary>
        private FieldData CreateFieldData(PropertyInfo prop, ProtoMemberAttributeEx attr, int tag, MessageData message) {
            var field = new FieldData {
                Name = string.IsNullOrEmpty(attr?.Name) ? prop.Name : attr.Name,
                DotNetType = prop.PropertyType,
                Description = _xmlParser?.GetSummary(prop),
                Tag = attr == null ? tag : attr.Tag,
                Message = message
            };
            return field;
        }

        /// <summary>
        /// The order of these checks matters. ParseEmbed runs first so byte[] becomes bytes rather
        /// than a repeated field, and ParseMap precedes ParseList so a dictionary is taken as a
        /// map. ParseClass catches any remaining non-builtin type, and a builtin type that none of
        /// these accept throws.
        /// </summary>
        private void ParseField(FieldData field, DataFormat format) {
            // 先判断是数值类型
            if (ParseEmbed(field, format))
                return;
            // 数组或List都被映射为repeated属性
            if (ParseEnum(field))
                return;
            if (ParseArray(field, format))
                return;
            if (ParseMap(field, format))
                return;
            if (ParseList(field, format))
                return;
            if (ParseClass(field))
                return;
            throw new Exception(string.Format("proto未知的属性类型：{0}.{1}", field.Message.DotNetType.FullName, field.Name));
        }

        // C# float, double, int, uint, long, ulong, bool, string, byte[]
        private bool ParseEmbed(FieldData field, DataFormat format) {
            // Type is set even when the check fails (to Unknow); a later parser overwrites it.
            field.Type = GetEmbedTypes(field.DotNetType, format);
            if (field.Type != ProtoTypes.Unknow) {
                field.TypeString = GetEmbedProtoTypeString(field.Type);
                return true;
            }
            return false;
        }
        private bool ParseEnum(FieldData field) {
            var type = field.DotNetType;
            if (type.IsEnum) {
                field.Type = ProtoTypes.Enum;
                // Enums and classes are referenced by short type name, which AddOkMsg keeps unique
                // in the output.
                field.TypeString = field.DotNetType.Name;
                AddPlanTypes(type);
                return true;
            }
            return false;
        }
        private bool ParseClass(FieldData field) {
            if (!ReflectionUtil.IsBulitinType(field.DotNetType)) {
                field.Type = ProtoTypes.Class;
                field.TypeString = field.DotNetType.Name;
                AddPlanTypes(field.DotNetType);
                return true;
            }
            return false;
        }
        // 复合类型
        // repeated C# float[], float, Message, bool[] ...
        private bool ParseArray(FieldData field, DataFormat format) {
            var type = field.DotNetType;
            if (type.IsArray) {
                // For example, System.Int32[] strips to System.Int32 and becomes "repeated int32".
                // A class element type is queued for generation by GetEmbedTypeString.
                var typeName = type.FullName.Replace("[]", string.Empty);
                var dotNetType = this.GetType(typeName);
                field.Type = ProtoTypes.List;
                field.TypeString = "repeated " + GetEmbedTypeString(dotNetType, format);
                return true;
            }
            return false;
        }
        private bool ParseList(FieldData field, DataFormat format) {
            var type = field.DotNetType;
            // Only the first generic argument is read, as the element type.
            if (ReflectionUtil.IsSubclassOfGeneric(type, typeof(ICollection<>))) {
                var elementType = GetType(type.GenericTypeArguments[0].FullName);
                field.Type = ProtoTypes.List;
                field.TypeString = "repeated " + GetEmbedTypeString(elementType, format);
                return true;
            }
            return false;
        }
        private bool ParseMap(FieldData field, DataFormat format) {
            var type = field.DotNetType;
            // map<key_type, value_type> map_field = N;
            if (ReflectionUtil.IsSubclassOfGeneric(type, typeof(IDictionary<,>))) {
                field.Type = ProtoTypes.Map;
                var keyType = GetType(type.GenericTypeArguments[0].FullName);
                // For example, Dictionary<string, Item> becomes map<string, Item> and queues Item,
                // while a class used as the key throws here.
                if (GetEmbedTypes(keyType, format) == ProtoTypes.Unknow)
                    throw new Exception("proto只允许简单类型做key");
                var keyTypeName = GetEmbedTypeString(keyType, format);
                var valType = GetType(type.GenericTypeArguments[1].FullName);
                var valTypeName = GetEmbedTypeString(valType, format);
                field.TypeString = string.Format("map<{0}, {1}>", keyTypeName, valTypeName);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Maps a type's full name plus the DataFormat to a ProtoTypes value, or Unknow for
        /// anything not listed. For example, Int32 gives SInt32 under ZigZag, SFixed32 under
        /// FixedSize and Int32 otherwise.
        /// </summary>
        private ProtoTypes GetEmbedTypes(Type type, DataFormat format) {
            var typeName = type.FullName;
            ProtoTypes proto = ProtoTypes.Unknow;
            switch (typeName) {
                case "System.Boolean":
                    proto = ProtoTypes.Bool;
                    break;
                case "System.Single":
                    proto = ProtoTypes.Float;
                    break;
                case "System.Double":
                    proto = ProtoTypes.Double;
                    break;
                case "System.String":
                    proto = ProtoTypes.String;
                    break;
                case "System.UInt16":
                case "System.UInt32":
                case "System.Byte":
                case "System.Char":
                    proto = format == DataFormat.FixedSize ? ProtoTypes.Fixed32 : ProtoTypes.UInt32;
                    break;
                case "System.SByte":
                case "System.Int16":
                case "System.Int32":
                    proto = format == DataFormat.ZigZag
                        ? ProtoTypes.SInt32
                        : format == DataFormat.FixedSize
                        ? ProtoTypes.SFixed32
                        : ProtoTypes.Int32;
                    break;
                case "System.Int64":
                    proto = format == DataFormat.ZigZag
                        ? ProtoTypes.SInt64
                        : format == DataFormat.FixedSize
                        ? ProtoTypes.SFixed64
                        : ProtoTypes.Int64;
                    break;
                case "System.UInt64":
                    proto = format == DataFormat.FixedSize ? ProtoTypes.Fixed64 : ProtoTypes.UInt64;
                    break;
                // Under FixedSize, DateTime, TimeSpan and Guid switch to a plain sint64 or bytes
                // encoding instead of a well-known message or string.
                case "System.DateTime":
                    proto = format == DataFormat.FixedSize ? ProtoTypes.SInt64 : ProtoTypes.DateTime;
                    break;
                case "System.DateTimeOffset":
                    proto = ProtoTypes.DateTimeOffset;
                    break;
                case "System.TimeSpan":
                    proto = format == DataFormat.FixedSize ? ProtoTypes.SInt64 : ProtoTypes.TimeSpan;
                    break;
                case "System.Decimal":
                    proto = ProtoTypes.Decimal;
                    break;
                case "System.Guid":
                    proto = format == DataFormat.FixedSize ? ProtoTypes.Bytes : ProtoTypes.Guid;
                    break;
                case "System.Byte[]":
                    proto = ProtoTypes.Bytes;
                    break;
            }
            return proto;
        }
        // ProtoTypes未提供对应的类型字符串
        private string GetEmbedProtoTypeString(ProtoTypes protpType) {
            string str = null;
            switch (protpType) {
                case ProtoTypes.DateTime:
                case ProtoTypes.DateTimeOffset:
                    // The leading dot makes this a fully qualified reference to a well-known
                    // message in the proto text.
                    str = ".google.protobuf.Timestamp";
                    break;
                case ProtoTypes.TimeSpan:
                    str = ".google.protobuf.Duration";
                    break;
                case ProtoTypes.Guid:
                case ProtoTypes.Decimal:
                    str = "string";
                    break;
                default:
                    // Other values use their enum name in lower case, so SFixed32 gives sfixed32;
                    // this only works while the enum names match proto keywords.
                    str = protpType.ToString().ToLower();
                    break;
            }
            return str;
        }
        /// <summary>
        /// Resolves the element, key or value type of a collection. Scalars map directly, and enums
        /// and classes are queued and referenced by name. Anything else, such as a nested array or
        /// dictionary, throws.
        /// </summary>
        private string GetEmbedTypeString(Type type, DataFormat format) {
            var t = GetEmbedTypes(type, format);
            if (t != ProtoTypes.Unknow) {
                return GetEmbedProtoTypeString(t);
            } else if (type.IsEnum) {
                this.AddPlanTypes(type);
                return type.Name;
            } else if (!ReflectionUtil.IsBulitinType(type)) {
                this.AddPlanTypes(type);
                return type.Name;
            }
            // 不支持的复合类型：Arrary, Dictionary
            throw new Exception("protobuf-net不支持多层嵌套类型");
        }

        // 因为需要检查属性上的自定义描述ProtoContractAttribute,所以无法将Attribute通过dll共享
        private void AddPlanTypes(Type type) {
            // Only classes are validated here; enums skip straight to the duplicate check.
            if (!ReflectionUtil.IsBulitinType(type) && !type.IsEnum) {
                if (type.IsGenericType)
                    throw new Exception("proto类不能是泛型类型。" + type.FullName);

                bool gen=false;
                var attrt = type.GetCustomAttributes();
                foreach(var attr in attrt) {
                    // Either protobuf-net's contract attribute or DataContractAttribute qualifies,
                    // recognised by full name.
                    if (attr.GetType().FullName == "ProtoBuf.ProtoContractAttribute" 
                        || attr.GetType().FullName == "System.Runtime.Serialization.DataContractAttribute")
                        gen = true;
                }
                if (!gen)
                    throw new Exception("proto类型必须使用ProtoContractAttribute或DataContractAttribute定义。" + type.FullName);

            }
            // 已生成、正在生成或已计划的类型不再重复加入
            if (!_okMsgs.Values.Concat(_doMsgs).Concat(_planMsgs).Any(m => m.DotNetType == type))
                _planMsgs.Add(CreateMessageData(type));
        }
        /// <summary>
        /// UseProtoResponse is set true for every message created here.
        /// </summary>
        private MessageData CreateMessageData(Type type) {
            var md = new MessageData {
                Name = type.Name,
                DotNetType = type,
                Description = _xmlParser?.GetSummary(type),
                Fields = new List<FieldData>(),
                UseProtoResponse = true
            };
            return md;
        }

        /// <summary>
        /// Type.GetType is tried first and covers core-library or assembly-qualified names. After
        /// that, each loaded assembly is searched in list order, the first match wins, and no match
        /// throws.
        /// </summary>
        private Type GetType(string name) {
            var type = Type.GetType(name);
            if (type != null) return type;
            foreach (var asm in _assemblies) {
                type = asm.GetType(name);
                if (type != null) return type;
            }
            throw new Exception("proto未找到类型：" + name);
        }

        private void AddOkMsg(MessageData msg) {
            // For example, A.Item and B.Item share the Name Item, so the second one throws, while
            // adding the same type again is ignored.
            if (_okMsgs.ContainsKey(msg.Name)) {
                if (_okMsgs[msg.Name].DotNetType != msg.DotNetType)
                    throw new Exception("Proto类型定义包含重复名称 " + msg.Name
                        + ": " + _okMsgs[msg.Name].DotNetType.FullName + " " + msg.DotNetType.FullName);
            } else {
                _okMsgs.Add(msg.Name, msg);
            }
        }
    }

    /// <summary>
    /// Model handed to the ProtoT template; Build fills only PackageName and Messages.
    /// </summary>
    public class ProtoData {
        public string PackageName { get; set; }
        public string CSharpNamespace { get; set; }
        public string Description { get; set; }
        public Dictionary<string, MessageData> Messages { get; set; } = new Dictionary<string, MessageData>();
    }
    /// <summary>
    /// One proto message or enum; its Fields list starts empty and is filled by BuildEnum or
    /// BuildClass.
    /// </summary>
    public class MessageData {
        public Type DotNetType { get; set; }
        public bool IsEnum {
            get {
                return this.DotNetType.IsEnum;
            }
        }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<FieldData> Fields { get; set; } = new List<FieldData>();
        public bool UseProtoResponse { get; set; }
    }
    public class FieldData : IComparable<FieldData> {
        public MessageData Message { get; set; }
        public Type DotNetType { get; set; }
        public ProtoTypes Type { get; set; }
        public string TypeString { get; set; }
        public string Name { get; set; }
        public int Tag { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Only Tag is compared, so List.Sort orders fields by ascending tag, and fields with equal
        /// tags have no defined order.
        /// </summary>
        public int CompareTo(FieldData other) {
            return this.Tag.CompareTo(other.Tag);
        }
    }
}
