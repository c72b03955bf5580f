/*
 * Plain holder for a member's tag, name and DataFormat, with no behavior.
 */
namespace VelreTix.DotNetTool.Protobuf
{
    public class ProtoMemberAttributeEx
    {
        public int Tag { get; set; }
        public string Name { get; set; }
        public DataFormat DataFormat { get; set; }
    }
}
