/*
 * Scans the given assemblies by reflection for command and push classes that carry the extension
 * library's attributes. Each one becomes a CommandData entry, and each request or response payload
 * becomes a MessageData entry. Parse walks every assembly, registering commands first and pushes
 * second through AddCommand and AddProto, which enforce unique names and unique explicit ids.
 * AutoCommandId runs only after all assemblies are scanned, giving ids to commands still at 0, so
 * explicit ids from any assembly are reserved first. The constructor seeds Protos with the plain
 * ProtoResponse message, and the caller reads Commands and Protos after Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VelreTix.DotNetTool.Protobuf
{
    /// <summary>
    /// 1、解析Assembly中使用的所有类型，解析成proto class结构模型，输出ProtoBuilder使用
    /// 2、解析Assembly中定义的所有消息，解析成js class结构模型，输出CommandToJSBuilder使用
    /// </summary>
    public class AssemblyParser
    {
        /// <summary>
        /// Keyed by command name; AddCommand rejects a second entry with the same name.
        /// </summary>
        public Dictionary<string, CommandData> Commands = new Dictionary<string, CommandData>();
        /// <summary>
        /// Keyed by message name; AddProto skips a repeated name with the same .NET type and throws
        /// when the type differs.
        /// </summary>
        public Dictionary<string, MessageData> Protos = new Dictionary<string, MessageData>();

        private AssemblyHelper _asmHelper;
        private XmlDocumentParser _xmlParser;

        /// <summary>
        /// Automatic ids are handed out above this value; the first candidate is 100001 because
        /// AutoCommandId increments before it assigns.
        /// </summary>
        private const int AutoCommandIdStart = 100000;
        /// <summary>
        /// Holds every id in use, explicit or automatic, mapped to its type, so both paths share
        /// one duplicate check.
        /// </summary>
        private Dictionary<int, Type> _commandIdCache = new Dictionary<int, Type>();
        /// <summary>
        /// AddCommand refuses these names for any command or push.
        /// </summary>
        private HashSet<string> _reserveCommandNames = new HashSet<string>()
        {
            "IProtoCallbackEvent",
            "CommonCommandBase",
            "CommonHeartbeatCmd",
            "CommonServerExceptionCmd",
        };
        private List<Assembly> _assemblies;

        public AssemblyParser(List<Assembly> assemblies, AssemblyHelper asmHelper, XmlDocumentParser xmlParser)
        {
            this._asmHelper = asmHelper;
            this._xmlParser = xmlParser;
            this._assemblies = assemblies;

            // Registered before Parse so that commands without a response can point at
            // ProtoResponse.
            AddProto(GetDefaultResponseProto());
        }

        public void Parse()
        {
            foreach (var asm in _assemblies)
            {
                // find commands
                var cmdTypes = GetDotNettyAttributeTypes(asm, "VelreTix.Extensions.DotNetty.CommandAttribute");
                foreach (var cmdType in cmdTypes)
                {
                    var cmdAttr = GetCommandAttribute(cmdType);
                    // The command's base type must be generic, with the request as its first type
                    // argument and the response as its second; a non-generic base yields an empty
                    // array, and the index then throws.
                    var reqType = cmdType.BaseType.GetGenericArguments()[0];
                    var rspType = cmdType.BaseType.GetGenericArguments()[1];
 
                    CommandData cmd = new CommandData()
                    {
                        CommandType = cmdType,
                        CommandName = cmdType.Name,
                        CommandDescription = _xmlParser?.GetSummary(cmdType),
                        // GetCustomAttributeData 方式获取特性值，会锁定dll，避免占用编译时dll无法覆盖，只有绕一绕的方式了
                        CommandId = ReflectionUtil.GetPropertyValue<int>(cmdAttr, "Id"),
                        CommandVarName = cmdType.Name.CamelCase(),
                    };

                    // Object in the request slot means the command carries no request message, so
                    // only a placeholder name is stored.
                    if (reqType != typeof(Object))
                    {
                        cmd.RequestName = reqType.Name;
                        cmd.RequestDescription = _xmlParser?.GetSummary(reqType);
                        AddProto(GetProto(reqType, false));
                    }
                    else
                    {
                        cmd.RequestName = "System.Object";
                    }

                    if (rspType != typeof(Object))
                    {
                        // For example, a response type LoginResult is exposed as LoginResultRsp,
                        // which is the wrapper built a few lines below.
                        cmd.ResponseName = GetProtoResponseName(rspType.Name);
                        cmd.ResponseDescription = _xmlParser?.GetSummary(rspType);
                        var rspMsg = GetProto(rspType, true);
                        // Both the payload and its wrapper are registered; a payload shared by
                        // several commands is added only once, because AddProto skips the same
                        // type.
                        AddProto(rspMsg);
                        AddProto(GetGenericResponseProto(rspMsg));
                    }
                    else
                    { 
                        // Falls back to the plain response seeded in the constructor.
                        cmd.ResponseName = "ProtoResponse";
                        cmd.ResponseDescription = "没有返回值";
                    }
                    AddCommand(cmd);
                }
        
                // find pushs
                var pushTypes = GetDotNettyAttributeTypes(asm, "VelreTix.Extensions.DotNetty.ProtoPushAttribute");
                foreach (var pushType in pushTypes)
                {
                    // create command
                    var pushAttr = GetPushAttribute(pushType);
                    // An id of 0 leaves this push for AutoCommandId.
                    var cmdId = ReflectionUtil.GetPropertyValue<int>(pushAttr, "CommandId");
                    var cmdName = ReflectionUtil.GetPropertyValue<string>(pushAttr, "CommandName");
                    if(string.IsNullOrEmpty(cmdName))
                    {
                        // For example, a push type PlayerJoined with no name in its attribute
                        // becomes PlayerJoinedCmd.
                        cmdName = GetPushCommandName(pushType.Name);
                    }
                    CommandData cmd = new CommandData()
                    {
                        CommandType = pushType,
                        CommandName = cmdName,
                        CommandDescription = _xmlParser?.GetSummary(pushType),
                        CommandId = cmdId,
                        CommandVarName = cmdName.CamelCase(),

                        // create proto class
                        ResponseName = GetProtoResponseName(pushType.Name),
                        ResponseDescription = _xmlParser?.GetSummary(pushType),
                    };
                    AddCommand(cmd);

                    // A push has no request; its own type is the payload, and it is always treated
                    // as a response.
                    var rspMsg = GetProto(pushType, true);
                    // add proto class
                    AddProto(rspMsg);
                    AddProto(GetGenericResponseProto(rspMsg));

                }
            }
            // Runs once, after every assembly, so explicit ids from all of them are reserved
            // before any automatic id is chosen.
            AutoCommandId();
        }

        private MessageData GetDefaultResponseProto()
        {
            var rsp = new MessageData()
            {
                Name = "ProtoResponse",
                DotNetType = _asmHelper.GetProtoResponseType(),
                Description = "protobuf返回客户端的统一结构（无返回数据）",
                UseProtoResponse = false,
                Fields = new List<FieldData>(),
            };
            rsp.Fields.Add(new FieldData { Name = "Success", Tag = 1, Description = "是否成功", TypeString = "bool" });
            rsp.Fields.Add(new FieldData { Name = "Code", Tag = 2, Description = "状态码。null-成功", TypeString = "string" });
            rsp.Fields.Add(new FieldData { Name = "Message", Tag = 3, Description = "给客户端的消息，一般为异常信息", TypeString = "string" });
            return rsp;
        }
        
        /// <summary>
        /// 创建附带数据的Response格式
        /// </summary>
        private MessageData GetGenericResponseProto(MessageData src)
        {
            // Only messages built by GetProto with the response flag set may be wrapped.
            if (!src.UseProtoResponse)
            {
                throw new Exception("MessageData.UseProtoResponse必须等于true");
            }
            if (ReflectionUtil.IsBulitinType(src.DotNetType))
            {
                throw new Exception($"使用ProtoResponse<T>中T必须是自定义类型");
            }
            // Every wrapper uses the open generic ProtoResponse`1 as its .NET type, so AddProto
            // silently skips a second wrapper with the same name.
            var rsp = new MessageData()
            {
                Name = GetProtoResponseName(src.Name),
                DotNetType = _asmHelper.GetProtoResponseGenericType(),
                Description = $"【ProtoResponse<{src.Name}>】{Environment.NewLine}{src.Description}",
                UseProtoResponse = false,
                Fields = new List<FieldData>(),
            };
            rsp.Fields.Add(new FieldData { Name = "Success", Tag = 1, Description = "是否成功", TypeString = "bool" });
            rsp.Fields.Add(new FieldData { Name = "Code", Tag = 2, Description = "状态码。null-成功", TypeString = "string" });
            rsp.Fields.Add(new FieldData { Name = "Message", Tag = 3, Description = "给客户端的消息，一般为异常信息", TypeString = "string" });
            // Tags 1 to 3 match the plain response; tag 4 carries the payload and is typed by its
            // .NET type name.
            rsp.Fields.Add(new FieldData { Name = "Result", Tag = 4, Description = $"{src.Description}", TypeString = src.DotNetType.Name });
            return rsp;
        }
        private MessageData GetProto(Type type, bool isResposne)
        {
            // Generic payload types are refused.
            if (type.IsGenericType)
            {
                throw new Exception($"proto类不能是泛型类型。{type.FullName}");
            }
            // Fields starts empty; UseProtoResponse stores the response flag that
            // GetGenericResponseProto checks.
            return new MessageData()
            {
                Name = type.Name,
                DotNetType = type,
                Description = _xmlParser?.GetSummary(type),
                Fields = new List<FieldData>(),
                UseProtoResponse = isResposne,
            };
        }


        private void AddCommand(CommandData cmd)
        {
            // The checks run in order: reserved name, duplicate name, then duplicate explicit id.
            // A throw stops Parse with the earlier entries already stored.
            if (_reserveCommandNames.Contains(cmd.CommandName))
            {
                throw new Exception($"Command类型名称不能使用保留名：{cmd.CommandName}: {cmd.CommandType.FullName}");
            }
            if (Commands.ContainsKey(cmd.CommandName))
            {
                throw new Exception($"Command类型名称重复：{Commands[cmd.CommandName].CommandType.FullName} {cmd.CommandType.FullName}");
            }
            // Id 0 means unassigned, so it is not recorded here; AutoCommandId fills it in later.
            if(cmd.CommandId != 0)
            {
                if(_commandIdCache.ContainsKey(cmd.CommandId))
                {
                    throw new Exception($"Command类型指定的 CommandId= {cmd.CommandId} 重复：{_commandIdCache[cmd.CommandId].FullName} {cmd.CommandType.FullName}");
                }
                _commandIdCache.Add(cmd.CommandId, cmd.CommandType);
            }
            Commands.Add(cmd.CommandName, cmd);
        }

        private void AddProto(MessageData msg)
        {
            if (Protos.ContainsKey(msg.Name))
            {
                if (Protos[msg.Name].DotNetType == msg.DotNetType)
                {
                    return;
                }
                else
                {
                    throw new Exception($"Proto类型名称 ProtoName={msg.Name} 重复：{Protos[msg.Name].DotNetType.FullName} {msg.DotNetType.FullName}");
                }
            }
            Protos.Add(msg.Name, msg);
        }

        /// <summary>
        /// 所有未指定CommandId的值都使用hashcode排序后，自动指定CommandId
        /// </summary>
        private void AutoCommandId()
        {
            // Sorting by the MD5 hash of each type's full name makes the order, and so the ids,
            // independent of reflection order. Adding a new unnumbered command can still shift the
            // ids of those that sort after it.
            var autoCmds = Commands.Values.Where(cmd => cmd.CommandId == 0).ToList();
            autoCmds.Sort((x, y) =>
            {
                var xCode = x.CommandType.FullName.MD5Hash();
                var yCode = y.CommandType.FullName.MD5Hash();
                return xCode.CompareTo(yCode);
            });
            int id = AutoCommandIdStart;
            foreach (var cmd in autoCmds)
            {
                // Skips ids already taken: if 100001 and 100002 are explicit, the first automatic
                // command gets 100003 and the next one starts trying at 100004.
                do
                {
                    id++;
                } while (_commandIdCache.ContainsKey(id));
                cmd.CommandId = id;
                _commandIdCache.Add(cmd.CommandId, cmd.CommandType);
            }
        }
        public static String GetProtoResponseName(string srcName)
        {
            return $"{srcName}Rsp";
        }
        public static String GetPushCommandName(string srcName)
        {
            return $"{srcName}Cmd";
        }
        private List<Type> GetDotNettyAttributeTypes(Assembly asm, string attrName)
        {
            // Loads every type in the assembly and keeps those that carry the attribute; the
            // attribute's type is looked up by full name in the extension assembly.
            return asm.GetTypes().Where(t => t.GetCustomAttribute(_asmHelper.GetDotNettyType(attrName)) != null).ToList();
        }
        private Attribute GetCommandAttribute(Type type)
        {
            return type.GetCustomAttribute(_asmHelper.GetDotNettyType("VelreTix.Extensions.DotNetty.CommandAttribute"));
        }
        private Attribute GetPushAttribute(Type type)
        {
            return type.GetCustomAttribute(_asmHelper.GetDotNettyType("VelreTix.Extensions.DotNetty.ProtoPushAttribute"));
        }
        private List<Type> GetProtobufNetAttributeTypes(Assembly asm, string attrName)
        {
            return asm.GetTypes().Where(t => t.GetCustomAttribute(_asmHelper.GetProtobufNetType(attrName)) != null).ToList();
        }
    }

}
