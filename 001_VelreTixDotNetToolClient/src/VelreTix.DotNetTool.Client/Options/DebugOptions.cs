/*
 * Options for the debug verb, which only carries the swagger.json address that is passed on to
 * apitots.
 */
using CommandLine;

namespace VelreTix.DotNetTool.Client {
    [Verb("debug", false, HelpText = "测试")]
    public class DebugOptions {
        [Option('u', "swagger-url", HelpText = "swagger.json地址")]
        public string SwaggerUrl { get; set; } = "http://203.0.113.10:8002/swagger/v1/swagger.json";
    }
}
