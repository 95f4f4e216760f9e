// Stand-in for the host's licence service. It always refuses: no module is licensed here.
namespace FrontHost
{
	public static class LicenseService
	{
		public static bool IsModuleLicensed(int moduleId) => false;
	}
}
