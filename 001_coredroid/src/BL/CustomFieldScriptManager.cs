/*
 * Static lookup that returns the CustomFieldScriptListResource stored under a given id by
 * delegating to DataManager. It keeps no state of its own.
 */
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RestSharp;
using com.torrolix.mobile.core.DAL;

namespace com.torrolix.mobile.core.BL
{
    static class CustomFieldScriptManager
    {
        static CustomFieldScriptManager()
        {
        }

        internal static CustomFieldScriptListResource GetCustomFieldScriptList(string id)
        {
            return DataManager.GetCustomFieldScriptListResource(id);
        }
    }
}
