/*
 * Stores and retrieves a preference object of a caller-chosen type.
 */
namespace Velsavel.Data.Types
{
    public interface IStoredPreferences
    {
        void SetPreferences<T>(T value);
        T GetPreferences<T>();
    }
}
