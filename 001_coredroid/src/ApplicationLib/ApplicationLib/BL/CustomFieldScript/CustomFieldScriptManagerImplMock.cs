using com.torrolix.mobile.core.exception;

namespace com.torrolix.mobile.core.BL
{
	public class CustomFieldScriptManagerImplMock : ICustomFieldScriptManager
	{
		public CustomFieldScriptManagerImplMock ()
		{
		}
	}
}
