/*
 * Enumerations shared by the protobuf tooling: integer encodings, the field kinds it recognizes,
 * and the client flavor.
 */
namespace VelreTix.DotNetTool.Protobuf
{
    // 与protobuf-net的DataFormat取值一致
    public enum DataFormat
    {
        Default = 0,
        ZigZag = 1,
        /// <summary>
        /// Value 2 is not defined here, so FixedSize keeps the number 3 used by protobuf-net.
        /// </summary>
        FixedSize = 3,
    }

    // 小写名称即proto3的类型名
    public enum ProtoTypes
    {
        Unknow,
        Bool,
        Float,
        Double,
        String,
        Int32,
        UInt32,
        SInt32,
        Fixed32,
        SFixed32,
        Int64,
        UInt64,
        SInt64,
        Fixed64,
        SFixed64,
        Bytes,
        DateTime,
        DateTimeOffset,
        TimeSpan,
        Decimal,
        Guid,
        Enum,
        Class,
        List,
        Map,
    }

    public enum ClientMode
    {
        Default,
        Egret,
    }
}
