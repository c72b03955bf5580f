/*
 * Generation modes for sheet-to-TypeScript output; Unknow is the zero default.
 */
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
