/*
 * Exposes a readable and replaceable list of custom field values.
 */
using com.torrolix.mobile.core.BL;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.jint
{
	public interface IJintCustomFieldValueContract
	{
		List<CustomFieldValue> CustomFieldValues {get; set;}
	}
}
