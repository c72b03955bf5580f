/*
 * End-to-end tests of the client command-line tool. Each test builds a throwaway project folder,
 * runs a verb through Run, and checks the exit code, console output and written files. MakeProject
 * lays out a two-language resource tree, MakeXls turns it into the resource workbook with toxls,
 * and Rows reads that workbook back so later verbs can be checked against it. Two tests serve a
 * fixed OpenAPI document from a local HttpListener. Tests that change the process-wide PATH, HOME
 * or DOTNET_CLI_HOME restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using OfficeOpenXml;
using VelreTix.DotNetTool.Client;
using VelreTix.Extensions.CliWrap;
using Xunit;
using static VelreTix.DotNetTool.Tests.ToolRunner;

namespace VelreTix.DotNetTool.Tests {
    public class ClientJobTests {
        /// <summary>
        /// Both paths are relative to the project folder: ZhDir is the language folder toxls scans,
        /// and Xls is the workbook it writes and later verbs read.
        /// </summary>
        const string ZhDir = "resource/language/zh-CN";
        const string Xls = "resource/resources.xlsx";

        // 语言目录：zh-CN有图片、图集和声音，en少了ui/btn.png
        internal static string MakeProject() {
            var dir = NewTempDir();
            var zh = Path.Combine(dir, ZhDir);
            WriteFile(Path.Combine(zh, "bg.png"));
            WriteFile(Path.Combine(zh, "ui/btn.png"));
            WriteFile(Path.Combine(zh, "ui/atlas.png"));
            // atlas.json names atlas.png as its file and lists frames a and b. Later this gives a
            // sheet resource with subkeys a,b, while atlas.png itself stays out of the image
            // sheet; notes.txt supplies a text resource.
            WriteFile(Path.Combine(zh, "ui/atlas.json"), "{\"file\":\"atlas.png\",\"frames\":{\"a\":{\"x\":0},\"b\":{\"x\":8}}}");
            WriteFile(Path.Combine(zh, "click.mp3"));
            WriteFile(Path.Combine(zh, "notes.txt"));
            WriteFile(Path.Combine(dir, "resource/language/en/bg.png"));
            WriteFile(Path.Combine(dir, "resource/language/en/click.mp3"));
            return dir;
        }

        internal static string MakeXls() {
            var dir = MakeProject();
            // The exit code is asserted here, so a failed workbook build stops the calling test
            // before it reads the file.
            Assert.Equal(0, Run(ClientTool, dir, "toxls", "-d", ZhDir, "-o", Xls).Code);
            return dir;
        }

        // 第7行起每行：Id|Desc|Group|Name|Url|Note
        static List<string> Rows(string dir, string sheetName) {
            using var pkg = new ExcelPackage(new FileInfo(Path.Combine(dir, Xls)));
            var sheet = pkg.Workbook.Worksheets[sheetName];
            var rows = new List<string>();
            // The loop stops at the first row whose column 4, the resource name, is empty, so a
            // gap ends the list. Null cells become empty text through Convert.ToString.
            for(var y = 7; sheet.Cells[y, 4].Value != null; y++) {
                rows.Add(string.Join("|", Enumerable.Range(1, 6).Select(x => Convert.ToString(sheet.Cells[y, x].Value))));
            }
            return rows;
        }

        [Fact]
        public void NoArguments_PrintsVersionAndUsage() {
            // With no verb, the tool exits 0 and prints its version line and usage examples.
            var (code, output) = Run(ClientTool, NewTempDir());
            Assert.Equal(0, code);
            Assert.Contains("tinyclient v", output);
            Assert.Contains("tinyclient xlstores -i resource/resources.xlsx", output);
        }

        [Fact]
        public void Init_WritesConfig_KeepsExisting() {
            var dir = NewTempDir();
            Run(ClientTool, dir, "init");
            var config = File.ReadAllText(Path.Combine(dir, "tinyclient.json"));
            Assert.Contains("\"args\": \"xlstores -i resource/resources.xlsx", config);

            // Overwriting the config with a minimal body proves that a second init leaves an
            // existing tinyclient.json untouched.
            File.WriteAllText(Path.Combine(dir, "tinyclient.json"), "{\"tasks\":[]}");
            Run(ClientTool, dir, "init");
            Assert.Equal("{\"tasks\":[]}", File.ReadAllText(Path.Combine(dir, "tinyclient.json")));
        }

        [Fact]
        public void Install_FromPackedFolder_UnderTemporaryHome() {
            var dir = NewTempDir();
            var pack = Path.Combine(dir, "pack");
            var home = Path.Combine(dir, "home");
            var project = Path.Combine(RepoRoot, "001_VelreTixDotNetToolClient/src/VelreTix.DotNetTool.Client");
            // Packs the client project into pack so that install can use it as a package source.
            // Validation is on, so a failed pack throws here.
            CliUtil.Execute("dotnet", $"pack \"{project}\" -o \"{pack}\"", true);
            // 只用打包目录作为源
            WriteFile(Path.Combine(home, ".nuget/NuGet/NuGet.Config"), "<configuration><packageSources><clear /></packageSources></configuration>");
            var oldHome = Environment.GetEnvironmentVariable("HOME");
            var oldCliHome = Environment.GetEnvironmentVariable("DOTNET_CLI_HOME");
            // Pointing HOME and DOTNET_CLI_HOME at the temp home makes the global tool land under
            // home/.dotnet/tools. It also makes the NuGet.Config with <clear /> drop the user's
            // other feeds. Both variables are process-wide, hence the restore in finally.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("DOTNET_CLI_HOME", home);
            try {
                // A source folder holding no package must make install exit 1 before the real
                // install runs.
                Assert.Equal(1, Run(ClientTool, dir, "install", "-s", home).Code);
                var (code, output) = Run(ClientTool, dir, "install", "-s", pack);
                Assert.Equal(0, code);
                Assert.Contains("was successfully installed", output);
                Assert.True(File.Exists(Path.Combine(home, ".dotnet/tools/tinyclient")));
            }
            finally {
                Environment.SetEnvironmentVariable("HOME", oldHome);
                Environment.SetEnvironmentVariable("DOTNET_CLI_HOME", oldCliHome);
            }
        }

        [Fact]
        public void Update_PrintsUpdateCommand() {
            // Only the printed command is checked, so the feed path need not exist.
            var (_, output) = Run(ClientTool, NewTempDir(), "update", "-s", "/tmp/feed");
            Assert.Contains("dotnet tool update VelreTix.DotNetTool.Client -g --add-source /tmp/feed --no-cache", output);
        }

        [Fact]
        public void Task_RunsArgsOfNamedTask() {
            var dir = MakeProject();
            Run(ClientTool, dir, "init");
            // On this project, the res task exits 1 whether it is named with task -c or given as a
            // bare verb.
            Assert.Equal(1, Run(ClientTool, dir, "task", "-c", "res").Code);
            Assert.Equal(1, Run(ClientTool, dir, "res").Code);
            var config = Path.Combine(dir, "tinyclient.json");
            // Doubling the space after -d checks that the xls task still runs with a double space
            // in its args. The workbook is then deleted and rebuilt by the bare xls verb.
            File.WriteAllText(config, File.ReadAllText(config).Replace("-d resource", "-d  resource"));
            Run(ClientTool, dir, "task", "-c", "xls");
            Assert.True(File.Exists(Path.Combine(dir, Xls)));

            File.Delete(Path.Combine(dir, Xls));
            Run(ClientTool, dir, "xls");
            Assert.True(File.Exists(Path.Combine(dir, Xls)));

            // An unknown task name exits 1, and the message names the missing command.
            var (code, output) = Run(ClientTool, dir, "task", "-c", "nope");
            Assert.Equal(1, code);
            Assert.Contains("没有可用的Task命令: command: nope", output);
        }

        [Fact]
        public void ToXls_CreatesSheets_ThenNotesChanges() {
            var dir = MakeProject();
            // levels.json holds an array and none.json the JSON literal null; both still become
            // rows of the json sheet.
            WriteFile(Path.Combine(dir, ZhDir, "data/levels.json"), "[1,2]");
            WriteFile(Path.Combine(dir, ZhDir, "data/none.json"), "null");
            var (code, output) = Run(ClientTool, dir, "toxls", "-d", ZhDir, "-o", Xls);
            Assert.Equal(0, code);
            Assert.Contains("创建新的xls文件", output);
            var images = Rows(dir, "image");
            Assert.Equal(2, images.Count); // atlas.png属于图集，跳过
            Assert.Contains("bg|||bg_png|bg.png|新增资源|", images);
            Assert.Contains("btn|||btn_png|ui/btn.png|新增资源|", images);
            Assert.Equal(new[] { "atlas|||atlas_json|ui/atlas.json|新增资源|" }, Rows(dir, "sheet"));
            Assert.Equal(new[] { "levels|||levels_json|data/levels.json|新增资源|", "none|||none_json|data/none.json|新增资源|" }, Rows(dir, "json").OrderBy(r => r));

            var zh = Path.Combine(dir, ZhDir);
            // Second pass: bg.png is deleted, btn.png moves to ui2, and a lang.res.json puts
            // click_mp3 in group main. With --sync-group, the note column then marks rows as
            // deleted, URL updated and group updated, and the group cell is filled from the json.
            File.Delete(Path.Combine(zh, "bg.png"));
            Directory.CreateDirectory(Path.Combine(zh, "ui2"));
            File.Move(Path.Combine(zh, "ui/btn.png"), Path.Combine(zh, "ui2/btn.png"));
            File.WriteAllText(Path.Combine(zh, "lang.res.json"), "{\"groups\":[{\"name\":\"main\",\"keys\":\"click_mp3\"}],\"resources\":[]}");
            Assert.Equal(0, Run(ClientTool, dir, "toxls", "-d", ZhDir, "-o", Xls, "--sync-group").Code);
            images = Rows(dir, "image");
            Assert.Contains("bg|||bg_png|bg.png|资源已删除|", images);
            Assert.Contains("btn|||btn_png|ui2/btn.png|更新了URL|", images);
            Assert.Equal(new[] { "click||main|click_mp3|click.mp3|更新group|" }, Rows(dir, "sound"));
        }

        [Fact]
        public void XlsToJson_WritesLangResJsonPerLanguage() {
            var dir = MakeXls();
            using(var pkg = new ExcelPackage(new FileInfo(Path.Combine(dir, Xls)))) {
                var sheet = pkg.Workbook.Worksheets["image"];
                // Rows 7 and 8 hold the two image resources; Single fails unless exactly one of
                // them is bg_png. Its group cell is then set to main.
                var row = Enumerable.Range(7, 2).Single(y => (string)sheet.Cells[y, 4].Value == "bg_png");
                sheet.Cells[row, 3].Value = "main";
                pkg.Save();
            }
            // -l points at the language root, and one lang.res.json is written for each language
            // folder.
            var (code, output) = Run(ClientTool, dir, "xlstojson", "-i", Xls, "-l", "resource/language");
            Assert.Equal(0, code);
            Assert.Contains("lang.res.json", output);

            var zhJson = File.ReadAllText(Path.Combine(dir, ZhDir, "lang.res.json"));
            // Checks that no property is written to the json as null.
            Assert.DoesNotContain("null", zhJson);
            var zh = JsonSerializer.Deserialize<ResJsonContent>(zhJson, ResSheetContent.JsonOptions);
            // zh lists every resource except atlas.png, which the atlas covers. notes.txt is typed
            // text, and the atlas resource carries its frame names a,b as subkeys.
            Assert.Equal(new[] { "atlas_json", "bg_png", "btn_png", "click_mp3", "notes_txt" }, zh.Resources.Select(r => r.Name).OrderBy(n => n));
            Assert.Equal("text", zh.Resources.Single(r => r.Name == "notes_txt").Type);
            var atlas = zh.Resources.Single(r => r.Name == "atlas_json");
            Assert.Equal(("sheet", "ui/atlas.json", "a,b"), (atlas.Type, atlas.Url, atlas.Subkeys));
            // Group main holds only bg_png, the cell set above.
            Assert.Equal("main", Assert.Single(zh.Groups).Name);
            Assert.Equal("bg_png", zh.Groups[0].Keys);

            var en = JsonSerializer.Deserialize<ResJsonContent>(File.ReadAllText(Path.Combine(dir, "resource/language/en/lang.res.json")), ResSheetContent.JsonOptions);
            // en has only bg.png and click.mp3 on disk, so its json lists just those, even though
            // the workbook rows come from zh.
            Assert.Equal(new[] { "bg_png", "click_mp3" }, en.Resources.Select(r => r.Name).OrderBy(n => n));
        }

        [Fact]
        public void XlsToTs_WritesAndCompilesTs() {
            var dir = MakeXls();
            // -m names the TypeScript namespace. The .ts is also compiled, which is why
            // Resources.js and Resources.d.ts are checked beside it.
            var (code, output) = Run(ClientTool, dir, "xlstots", "-i", Xls, "-o", "resource/Resources.ts", "-m", "RESC");
            Assert.Equal(0, code);
            Assert.Contains("TableName: image", output);
            var ts = File.ReadAllText(Path.Combine(dir, "resource/Resources.ts"));
            Assert.Contains("namespace RESC {", ts);
            // Each row becomes a static readonly member that maps the Id to the resource Name,
            // e.g. bg to bg_png.
            Assert.Contains("static readonly \"bg\" = \"bg_png\";", ts);
            Assert.Contains("static readonly \"atlas\" = \"atlas_json\";", ts);
            Assert.Contains("RESC.Image = Image;", File.ReadAllText(Path.Combine(dir, "resource/Resources.js")));
            Assert.Contains("class Sound {", File.ReadAllText(Path.Combine(dir, "resource/Resources.d.ts")));

            // 路径含空格、不含目录
            Directory.CreateDirectory(Path.Combine(dir, "my res"));
            Assert.Equal(0, Run(ClientTool, dir, "xlstots", "-i", Xls, "-o", "my res/Resources.ts", "-m", "RESC").Code);
            Assert.True(File.Exists(Path.Combine(dir, "my res/Resources.js")));
            Assert.Equal(0, Run(ClientTool, dir, "xlstots", "-i", Xls, "-o", "Resources.ts", "-m", "RESC").Code);
            Assert.True(File.Exists(Path.Combine(dir, "Resources.js")));

            // 找不到tsc时编译失败
            var path = Environment.GetEnvironmentVariable("PATH");
            // With PATH emptied, the compile step cannot find tsc. PATH is process-wide, so it is
            // restored in finally before the asserts run.
            Environment.SetEnvironmentVariable("PATH", "");
            try {
                (code, output) = Run(ClientTool, dir, "xlstots", "-i", Xls, "-o", "resource/Resources.ts", "-m", "RESC");
            }
            finally {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.Equal(1, code);
            Assert.Contains("编译ts失败", output);
        }

        [Fact]
        public void XlsToRes_WritesJsonAndTs() {
            var dir = MakeXls();
            // xlstores takes both the -l option of xlstojson and the -o and -m options of xlstots;
            // one output of each is checked.
            var (code, _) = Run(ClientTool, dir, "xlstores", "-i", Xls, "-l", "resource/language", "-o", "resource/Resources.ts", "-m", "RESC");
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(dir, "resource/language/en/lang.res.json")));
            Assert.True(File.Exists(Path.Combine(dir, "resource/Resources.js")));
        }

        /// <summary>
        /// A minimal OpenAPI 3 document with one GET /api/User/{id}, tagged User, that returns a
        /// string. The tests below expect a UserClient class generated from it.
        /// </summary>
        const string Swagger = "{\"openapi\":\"3.0.1\",\"info\":{\"title\":\"Game\",\"version\":\"v1\"},\"paths\":{\"/api/User/{id}\":{\"get\":{\"tags\":[\"User\"],"
            + "\"operationId\":\"User_Get\",\"parameters\":[{\"name\":\"id\",\"in\":\"path\",\"required\":true,\"schema\":{\"type\":\"integer\"}}],"
            + "\"responses\":{\"200\":{\"description\":\"OK\",\"content\":{\"application/json\":{\"schema\":{\"type\":\"string\"}}}}}}}}}";

        // 在127.0.0.1上提供swagger.json
        static HttpListener ServeSwagger(out string url) {
            // Binding a TcpListener to port 0 lets the system pick a free port. That port is read
            // back and released for the HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The background loop answers every request with the same JSON, whatever its path; url
            // only adds the usual swagger path.
            Task.Run(async () => {
                while(true) {
                    var ctx = await listener.GetContextAsync();
                    var bytes = Encoding.UTF8.GetBytes(Swagger);
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            });
            url = $"http://127.0.0.1:{port}/swagger/v1/swagger.json";
            return listener;
        }

        [Fact]
        public void ApiToTs_WritesClientAfterBaseClassSample() {
            var dir = NewTempDir();
            using var server = ServeSwagger(out var url);
            // -b names a base class, and the output starts with a sample of that class ahead of
            // the generated clients. -t axios makes the clients use AxiosInstance.
            var (code, _) = Run(ClientTool, dir, "apitots", "-u", url, "-o", "api.ts", "-n", "api", "-b", "GameApiBase", "-t", "axios");
            Assert.Equal(0, code);
            var ts = File.ReadAllText(Path.Combine(dir, "api.ts"));
            Assert.StartsWith("/** 基类样例", ts);
            Assert.Contains("export class GameApiBase {", ts);
            Assert.Contains("export class UserClient extends GameApiBase {", ts);
            Assert.Contains("AxiosInstance", ts);
        }

        [Fact]
        public void Debug_RunsApiToTsOnSwaggerUrlOption() {
            var dir = NewTempDir();
            using var server = ServeSwagger(out var url);
            // With only -u given, debug writes 1.ts in the working folder and derives the clients
            // from WebApiBase.
            Assert.Equal(0, Run(ClientTool, dir, "debug", "-u", url).Code);
            Assert.Contains("class UserClient extends WebApiBase", File.ReadAllText(Path.Combine(dir, "1.ts")));
        }

        [Fact]
        public void UnknownVerb_PrintsError() {
            // An unrecognised verb exits 1 and prints an error line.
            var (code, output) = Run(ClientTool, NewTempDir(), "nosuchverb");
            Assert.Equal(1, code);
            Assert.Contains("Error: 命令号参数没有可执行的解析！", output);
        }
    }
}
