/*
 * Declares reading and writing untyped values stored under string keys.
 */
namespace Platform.Storage
{
    public interface IDataStore
    {
        object GetValue(string key);
        void SetValue(string key, object value);
    }
}
