/*
 * Compile-time build label: the build date, with " (dev build)" appended only when IsDevBuild is
 * true, otherwise the date alone.
 */
namespace ELM
{
	internal static class BuildInfo
	{
		public const string BuildDate = "2026-11-13";
		public const bool IsDevBuild = false;

		public const string Display = BuildDate + (IsDevBuild ? " (dev build)" : "");
	}
}
