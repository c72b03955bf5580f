/*
 * Lower-case resource kinds; unknown is the zero, default value.
 */
namespace VelreTix.DotNetTool.Client {
	public enum ResourceType
	{
		unknown, image, sound, text, font, json, sheet
	}
}
