/*
 * The two license tiers, NORMAL and PRO.
 */
namespace Resources.Types
{
	public enum LicenseType
	{
		NORMAL,
		PRO
	}
}
