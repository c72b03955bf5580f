// Stand-in for the maker's VelreTix.Extensions.DotNetty: the attributes, responses and command base that tinyproto reads from a game host.
using System;

namespace VelreTix.Extensions.DotNetty {
    // 命令，Id为0时由tinyproto自动分配
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandAttribute : Attribute {
        public int Id { get; set; }
    }

    // 服务器推送给客户端的proto类
    [AttributeUsage(AttributeTargets.Class)]
    public class ProtoPushAttribute : Attribute {
        public int CommandId { get; set; }
        public string CommandName { get; set; }
    }

    public class ProtoResponse {
        public bool Success { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class ProtoResponse<T> : ProtoResponse {
        public T Result { get; set; }
    }

    // 命令基类：TRequest请求类型，TResponse返回类型，没有时使用object
    public abstract class CommandBase<TRequest, TResponse> {
    }
}
