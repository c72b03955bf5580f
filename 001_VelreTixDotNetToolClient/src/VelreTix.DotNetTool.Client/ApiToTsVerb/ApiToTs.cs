/*
 * Fetches an OpenAPI document from a URL, generates TypeScript client classes from it with NSwag,
 * puts a commented-out sample base class from an embedded resource in front, and writes the result
 * to a file. ApiToTsOptions, parsed as the apitots command-line verb, supplies every input, and
 * Execute does the whole job in one blocking pass.
 */
using System;
using System.IO;
using NSwag;
using NSwag.CodeGeneration.TypeScript;
using VelreTix.Reflection;
using CommandLine;
using System.Reflection;

namespace VelreTix.DotNetTool.Client.ApiToTsVerb {
	public class ApiToTs {
		private ApiToTsOptions _options;
		public ApiToTs(ApiToTsOptions opts) {
			_options = opts;
		}
		public void Execute() {
			// Blocks on the async download with .Result, so any fetch or parse error is thrown
			// here wrapped in an AggregateException.
			var document = OpenApiDocument.FromUrlAsync(_options.SwaggerUrl).Result;
			var settings = new TypeScriptClientGeneratorSettings {
				ClassName = "{controller}Client",
				// JQueryCallbacks,JQueryPromises,AngularJS,Angular,Fetch,Aurelia,Axios
				Template = _options.Template.ToEnum<TypeScriptTemplate>(),
			};
			settings.TypeScriptGeneratorSettings.Namespace = _options.Namespace;
			// With a base class set, the generated clients route base URL lookup, request options
			// and results through methods the base class must provide.
			if(!string.IsNullOrEmpty(_options.BaseClassName)) {
				settings.ClientBaseClass = _options.BaseClassName;
				settings.UseGetBaseUrlMethod = true;
				settings.UseTransformOptionsMethod = true;
				settings.UseTransformResultMethod = true;
			}
			var generator = new TypeScriptClientGenerator(document, settings);
			var code = generator.GenerateFile();

			// 添加客户端代码基类和拦截方法示例
			var baseClassCode = ReflectionUtil.GetManifestResourceString(Assembly.GetExecutingAssembly(), "VelreTix.DotNetTool.Client.ApiToTsVerb.baseClass.ts");
			// The sample is wrapped in a block comment so it ships only as an example; with no
			// base class name, Replace gets null and simply removes the $WebApiBase$ placeholder.
			baseClassCode = @"/** 基类样例" + Environment.NewLine
						+ baseClassCode.Replace("$WebApiBase$", _options.BaseClassName) + Environment.NewLine
						+ "**/" + Environment.NewLine + Environment.NewLine;
			code = baseClassCode + code;

			// Overwrites any existing file at that path.
			File.WriteAllText(_options.OutTsFile, code);
			Console.WriteLine("生成TS文件：" + _options.OutTsFile);
		}
		string PrepareCode(string code) {
			return code.Replace("RequestInfo", "any")
					.Replace("RequestInit", "any")
					.Replace("Promise<Response>", "Promise<any>");
		}
	}
	[Verb("apitots", HelpText = "使用NSwag生成Typescript")]
	public class ApiToTsOptions {
		[Option('u', "swagger-url", HelpText = "Sswagger.json路径")]
		public string SwaggerUrl { get; set; }
		[Option('n', "namespace", HelpText = "命名空间")]
		public string Namespace { get; set; }
		[Option('b', "base-class", HelpText = "客户端基类名")]
		public string BaseClassName { get; set; }
		[Option('o', "ts-file", HelpText = "生成的ts文件名")]
		public string OutTsFile { get; set; }
		[Option('t', "template", HelpText = "TS模板JQueryCallbacks,JQueryPromises,AngularJS,Angular,Fetch,Aurelia,Axios")]
		public string Template { get; set; } = "Fetch";
	}

}
