/*
 * Tests for the proto tool. GameHostFixture runs p-to-proto once on the Game.Host project in the
 * default client mode. The PToProto tests check the written .proto, bundle and command files, and
 * another client-mode run reuses the fixture's build path. The later tests drive ProtoBuilder
 * directly on small types declared here, covering self-reference, a bare output file name and the
 * type rules it rejects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using VelreTix.DotNetTool.Protobuf;
using Xunit;
using static VelreTix.DotNetTool.Tests.ToolRunner;

namespace VelreTix.DotNetTool.Tests {
    // 发布一次tests/Game.Host并生成默认模式的客户端代码
    public class GameHostFixture {
        /// <summary>
        /// Separate temp folders hold the build and the output. xUnit creates one fixture per test
        /// class and shares it, so every ProtoTests test sees the same Result.
        /// </summary>
        public readonly string BuildPath = NewTempDir();
        public readonly string OutPath = NewTempDir();
        public readonly (int Code, string Output) Result;

        public GameHostFixture() {
            // Running the tool in the constructor makes the slow build happen once. A failure
            // surfaces as Result.Code in the test that asserts it, not as a fixture error.
            Result = RunPToProto(BuildPath, OutPath);
        }

        public static (int Code, string Output) RunPToProto(string buildPath, string outPath, params string[] more) {
            var args = new List<string> {
                "p-to-proto", "--project-file=" + Path.Combine(RepoRoot, "tests/Game.Host/Game.Host.csproj"),
                "--build-path=" + buildPath, "--proto-path=" + outPath, "--package-name=demo", "--assemblies=Game.Host.dll",
            };
            // Extra arguments such as a client mode are added after the fixed ones, and the tool
            // runs with outPath as its folder.
            args.AddRange(more);
            return Run(ProtoTool, outPath, args.ToArray());
        }
    }

    public class ProtoTests : IClassFixture<GameHostFixture> {
        readonly GameHostFixture _host;

        public ProtoTests(GameHostFixture host) {
            _host = host;
        }

        string Read(string dir, string file) {
            return File.ReadAllText(Path.Combine(dir, file));
        }

        [Fact]
        public void NoArguments_PrintsVersionAndUsage() {
            var (code, output) = Run(ProtoTool, NewTempDir());
            Assert.Equal(0, code);
            Assert.Contains("tinyproto v", output);
            Assert.Contains("tinyproto p-to-proto --project-file=<project-file>", output);
        }

        [Fact]
        public void PToProto_WritesProtoBundlesAndCommands() {
            Assert.Equal(0, _host.Result.Code);
            var dir = _host.OutPath;
            var proto = Read(dir, "demo.proto");
            Assert.StartsWith("syntax = \"proto3\";\npackage demo;\n", proto);
            // Checks the comment lines, tag order and the scalar, repeated and map field forms
            // written for the host's types.
            Assert.Contains("// 登录请求\nmessage LoginRequest {\n    // 账号\n    string Account = 1;\n    // 时区偏移\n    sint32 Offset = 2;\n}", proto);
            Assert.Contains("    repeated int32 Items = 2;\n    map<string, int64> Scores = 3;\n", proto);
            Assert.Contains("message Player {\n    string Name = 1;\n    Job Job = 2;\n}", proto);
            Assert.Contains("enum Job {\n    // 无\n    None = 0;\n    Warrior = 1;\n    Mage = 2;\n}", proto);
            // Wrapped response messages get an Rsp suffix.
            Assert.Contains("message LoginResponseRsp {", proto);
            Assert.Contains("    ChatPush Result = 4;", proto);
            Assert.Contains("LoginRequest.encode = function encode(", Read(dir, "demo-bundles.js"));
            Assert.Contains("class LoginRequest implements ILoginRequest {", Read(dir, "demo-bundles.d.ts"));

            var commands = Read(dir, "demo-commands.ts");
            // Const names are camel-cased command class names. Commands without a request type
            // pass null, and PingCmd's response is the plain ProtoResponse message.
            Assert.Contains("export const loginCmd = new slf.Command<$protos.demo.LoginRequest, $protos.demo.LoginResponseRsp>(1001, \"LoginCmd\", $protos.demo.LoginRequest, $protos.demo.LoginResponseRsp);", commands);
            Assert.Contains("export const pingCmd = new slf.Command<null, $protos.demo.ProtoResponse>(100001, \"PingCmd\", null, $protos.demo.ProtoResponse);", commands);
            Assert.Contains("export const chatPushCmd = new slf.Command<null, $protos.demo.ChatPushRsp>(2001, \"ChatPushCmd\", null, $protos.demo.ChatPushRsp);", commands);
            Assert.Contains("demoCmds.loginCmd = new slf.Command(1001, \"LoginCmd\"", Read(dir, "demo-commands.js"));
            Assert.Contains("const loginCmd: slf.Command<$protos.demo.LoginRequest, $protos.demo.LoginResponseRsp>;", Read(dir, "demo-commands.d.ts"));
            // commands.txt holds one Name=Id line per command, and the push entry is named
            // ChatPush, without the Cmd suffix.
            Assert.Equal(new[] { "LoginCmd=1001", "ChatPush=2001", "PingCmd=100001" }, File.ReadAllLines(Path.Combine(dir, "commands.txt")));
            // The socket helper that the commands module imports is not written to the output
            // folder.
            Assert.Empty(Directory.GetFiles(dir, "_fake_socket.*"));
        }

        [Fact]
        public void PToProto_Egret_RevisesAndMinifies() {
            var dir = NewTempDir();
            // Reuses the fixture's build path but writes to a new folder. The output then uses a
            // global namespace and window.protobuf instead of module exports, and adds .min.js
            // files.
            var (code, output) = GameHostFixture.RunPToProto(_host.BuildPath, dir, "--client-mode=Egret");
            Assert.Equal(0, code);
            Assert.Contains("Egret-proto客户端代码生成成功", output);
            var bundlesTs = Read(dir, "demo-bundles.d.ts");
            Assert.Contains("type Long = protobuf.Long;", bundlesTs);
            Assert.Contains("declare namespace demo {", bundlesTs);
            Assert.Contains("var $protobuf = window.protobuf;", Read(dir, "demo-bundles.js"));
            Assert.DoesNotContain("module.exports", Read(dir, "demo-bundles.js"));

            var js = Read(dir, "demo-commands.js");
            Assert.DoesNotContain("require(", js);
            Assert.DoesNotContain("exports", js);
            Assert.Contains("demoCmds.loginCmd = new slf.Command(1001, \"LoginCmd\", demo.LoginRequest, demo.LoginResponseRsp);", js);
            Assert.Contains("})(demoCmds || (demoCmds = {}));", js);
            var dts = Read(dir, "demo-commands.d.ts");
            Assert.StartsWith("declare namespace demoCmds {", dts);
            Assert.Contains("const loginCmd: slf.Command<demo.LoginRequest, demo.LoginResponseRsp>;", dts);
            Assert.Contains("demoCmds.pingCmd=new slf.Command(100001,\"PingCmd\",null,demo.ProtoResponse)", Read(dir, "demo-commands.min.js"));
            Assert.Contains("window.protobuf", Read(dir, "demo-bundles.min.js"));
        }

        [Fact]
        public void PToProto_RejectsBadArguments() {
            var dir = NewTempDir();
            // An unknown option exits 1. A missing --assemblies and a package name containing
            // protobuf each exit 1 with their own message.
            Assert.Equal(1, Run(ProtoTool, dir, "p-to-proto", "--bogus").Code);
            var (code, output) = Run(ProtoTool, dir, "p-to-proto", "--project-file=a.csproj", "--proto-path=out", "--package-name=demo");
            Assert.Equal(1, code);
            Assert.Contains("生成proto时参数Assemblies不能为空", output);
            (code, output) = Run(ProtoTool, dir, "p-to-proto", "--project-file=a.csproj", "--proto-path=out", "--package-name=myprotobuf", "--assemblies=a.dll");
            Assert.Equal(1, code);
            Assert.Contains("生成proto时PackageName不能包含protobuf字样", output);
        }

        /// <summary>
        /// Small DataContract types for direct ProtoBuilder tests: a duplicate Order, an enum
        /// without a 0 member, a DateTime field and a generic type used as a field.
        /// </summary>
        [DataContract] public class RepeatedTag { [DataMember(Order = 1)] public int A { get; set; } [DataMember(Order = 1)] public int B { get; set; } }
        public enum NoZero { One = 1 }
        [DataContract] public class WithDate { [DataMember(Order = 1)] public DateTime At { get; set; } }
        [DataContract] public class Box<T> { [DataMember(Order = 1)] public T Item { get; set; } }
        [DataContract] public class HasBox { [DataMember(Order = 1)] public Box<int> Box { get; set; } }

        /// <summary>
        /// TreeNode refers to itself through a list, and TreeNode and Leaf refer to each other.
        /// This cycle is why the build test below is bounded by a 30-second wait.
        /// </summary>
        [DataContract] public class TreeNode { [DataMember(Order = 1)] public List<TreeNode> Children { get; set; } [DataMember(Order = 2)] public Leaf Leaf { get; set; } }
        [DataContract] public class Leaf { [DataMember(Order = 1)] public TreeNode Parent { get; set; } }

        ProtoBuilder NewBuilder(Type type, string protoFile) {
            // Only the root type is listed as a message; the builder gets the fixture's build path
            // for its AssemblyHelper and the assembly that holds these test types.
            var msg = new MessageData { Name = type.Name, DotNetType = type, UseProtoResponse = true };
            return new ProtoBuilder(protoFile, "t", new AssemblyHelper(_host.BuildPath), null,
                new List<Assembly> { type.Assembly }, new List<MessageData> { msg });
        }

        string BuildError(Type type) {
            var builder = NewBuilder(type, Path.Combine(NewTempDir(), "t.proto"));
            // Assert.Throws needs the exact type, so Build must throw a plain Exception; a
            // subclass would fail the test.
            return Assert.Throws<Exception>(() => builder.Build()).Message;
        }

        [Fact]
        public void ProtoBuilder_BuildsSelfAndMutuallyReferencingClasses() {
            var file = Path.Combine(NewTempDir(), "t.proto");
            // Build runs on a task so that a hang fails the Wait after 30 seconds instead of
            // blocking the test run.
            var build = Task.Run(NewBuilder(typeof(TreeNode), file).Build);
            Assert.True(build.Wait(TimeSpan.FromSeconds(30)), "引用自身的proto类构建没有结束");
            var proto = File.ReadAllText(file);
            Assert.Contains("message TreeNode {\n    repeated TreeNode Children = 1;\n    Leaf Leaf = 2;\n}", proto);
            Assert.Contains("message Leaf {\n    TreeNode Parent = 1;\n}", proto);
        }

        [Fact]
        public void ProtoBuilder_WritesBareFileNameInCurrentDirectory() {
            var dir = NewTempDir();
            var oldDir = Directory.GetCurrentDirectory();
            // The bare t.proto name must resolve against the current directory. That directory is
            // process-wide, so it is restored in finally.
            Directory.SetCurrentDirectory(dir);
            try {
                NewBuilder(typeof(Leaf), "t.proto").Build();
            }
            finally {
                Directory.SetCurrentDirectory(oldDir);
            }
            Assert.Contains("message Leaf {", File.ReadAllText(Path.Combine(dir, "t.proto")));
        }

        [Fact]
        public void ProtoBuilder_RejectsUnsupportedClasses() {
            // Each message is checked by substring; for DateTime, the message must also carry the
            // full type name.
            Assert.Contains("Tag或Order存在重复", BuildError(typeof(RepeatedTag)));
            Assert.Contains("proto类枚举必须提供等于0的默认值", BuildError(typeof(NoZero)));
            Assert.Contains("proto文件生成工具不支持此类型:System.DateTime", BuildError(typeof(WithDate)));
            Assert.Contains("proto类不能是泛型类型", BuildError(typeof(HasBox)));
        }
    }
}
