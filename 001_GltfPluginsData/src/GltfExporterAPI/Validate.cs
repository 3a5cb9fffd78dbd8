/*
 * Passes the user id and a fixed secret constant to the entitlement check to validate the licence.
 */
using GltfPluginsData.Shared.EntitlementAPI;

namespace GltfPluginsData.GltfExporterAPI
{
	public static class Validate
	{
		private const string SECRET = "<ENTITLEMENT_SECRET>";

		public static void License(string userId)
		{
			Entitlement.Validate(userId, SECRET);
		}
	}
}
