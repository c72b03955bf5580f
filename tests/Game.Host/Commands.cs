/*
 * Sample commands and protobuf contracts used as test input. They cover command ids, a push
 * message, ZigZag encoding, a nested class, a list, a map and an enum.
 */
using System.Collections.Generic;
using ProtoBuf;
using VelreTix.Extensions.DotNetty;

namespace Game.Host {
    /// <summary>登录</summary>
    [Command(Id = 1001)]
    public class LoginCmd : CommandBase<LoginRequest, LoginResponse> { }

    /// <summary>心跳</summary>
    [Command]
    public class PingCmd : CommandBase<object, object> { }

    /// <summary>聊天消息推送</summary>
    [ProtoPush(CommandId = 2001)]
    [ProtoContract]
    public class ChatPush {
        /// <summary>消息内容</summary>
        [ProtoMember(1)] public string Text { get; set; }
    }

    /// <summary>登录请求</summary>
    [ProtoContract]
    public class LoginRequest {
        /// <summary>账号</summary>
        [ProtoMember(1)] public string Account { get; set; }
        /// <summary>时区偏移</summary>
        [ProtoMember(2, DataFormat = DataFormat.ZigZag)] public int Offset { get; set; }
    }

    /// <summary>登录结果</summary>
    [ProtoContract]
    public class LoginResponse {
        /// <summary>玩家</summary>
        [ProtoMember(1)] public Player Player { get; set; }
        /// <summary>
        /// Items and Scores have no summary, so documentation lookups for them return null.
        /// </summary>
        [ProtoMember(2)] public List<int> Items { get; set; }
        [ProtoMember(3)] public Dictionary<string, long> Scores { get; set; }
    }

    /// <summary>玩家信息</summary>
    [ProtoContract]
    public class Player {
        /// <summary>
        /// Name and Job carry no summary, unlike the class itself.
        /// </summary>
        [ProtoMember(1)] public string Name { get; set; }
        [ProtoMember(2)] public Job Job { get; set; }
    }

    /// <summary>职业</summary>
    public enum Job {
        /// <summary>无</summary>
        None = 0,
        /// <summary>
        /// Warrior and Mage lack summaries, while None has one.
        /// </summary>
        Warrior = 1,
        Mage = 2,
    }
}
