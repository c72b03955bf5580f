using CommandLine;
using OfficeOpenXml;
using VelreTix.Extensions.EPPlus;

namespace VelreTix.DotNetTool.Client {
	public enum ResourceType
	{
		unknown, image, sound, text, font, json, sheet
	}
}

namespace VelreTix.DotNetTool.Client.XlsToTsVerb {
	public enum XlsToTsMode
	{
		Unknow,
		Map,
		Property,
		LanguageMap,
		LanguageProperty
	}
}
