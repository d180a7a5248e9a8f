
/*
 * Public ICustomFieldScriptManager implementation declaring nothing beyond a parameterless
 * constructor.
 */
namespace com.torrolix.mobile.core.BL
{
	public class CustomFieldScriptManagerImplMock : ICustomFieldScriptManager
	{
		public CustomFieldScriptManagerImplMock ()
		{
		}
	}
}
