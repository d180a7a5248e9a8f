/*
 * Declares an empty interface, with no members for implementers to provide.
 */
namespace com.torrolix.mobile.core.BL
{
	public interface ICustomFieldScriptManager
	{
	}
}
