/*
 * Abstracts key-value preference storage: typed getters, Put methods that return the interface so
 * that calls can be chained, Clear, and Apply to commit changes.
 */
namespace com.torrolix.mobile.core
{
    public interface IApplicationPreferences
    {        
        bool Contains(string key);
        bool GetBoolean(string key);
        IApplicationPreferences PutBoolean(string key, bool value);
        string GetString(string key);
        IApplicationPreferences PutString(string key, string value);
        int GetInt(string key);
        IApplicationPreferences PutInt(string key, int value);
        float GetFloat(string key);
        IApplicationPreferences PutFloat(string key, float value);        
        void Clear();
        void Apply();
    }
}
