/*
 * ICustomFieldScriptManager implementation declaring nothing beyond a parameterless constructor.
 */
using com.torrolix.mobile.core.DAL;

namespace com.torrolix.mobile.core.BL
{
	class CustomFieldScriptManagerImpl : ICustomFieldScriptManager
	{
		public CustomFieldScriptManagerImpl ()
		{
		}
	}
}
