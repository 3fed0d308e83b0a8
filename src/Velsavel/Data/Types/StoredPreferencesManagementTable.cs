using ServiceStack.DataAnnotations;
using System;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// A saveable preference table that allows the dynamic type to be stored in the preferences column
    /// </summary>
    public class StoredPreferencesManagementTable : ManagementTableBase, IStoredPreferences
    {
        /// <summary>
        /// The preference JSON data was last modiifed
        /// </summary>
        public DateTime? PreferencesModified { get; set; }

        /// <summary>
        /// The Full Type Name for the json data type
        /// </summary>
        public string PreferencesType { get; set; }

        /// <summary>
        /// The json serialized data holder
        /// </summary>
        public string Preferences { get; set; }

        /// <summary>
        /// Serializes the given object to JSON as the preferences column contents
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        public void SetPreferences<T>(T value)
        {
            // PreferencesType is taken from the static T, not the runtime type. A value passed as
            // object records "System.Object".
            var json = ServiceStack.Text.JsonSerializer.SerializeToString(value);
            Preferences = json;
            // The timestamp is UTC and is refreshed on every call, even when the JSON is
            // unchanged.
            PreferencesModified = DateTime.UtcNow;
            PreferencesType = typeof(T).FullName;
        }
        /// <summary>
        /// The T type of the preferences column contents
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetPreferences<T>()
        {
            // Null, empty or whitespace returns default(T), which is null for classes and zero for
            // value types. PreferencesType is not checked against T.
            if (string.IsNullOrWhiteSpace(Preferences)) return default(T);
            T item = ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(Preferences);
            if (item == null) return default(T);
            else return item;
        }
    }
}
