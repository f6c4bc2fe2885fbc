using System;

namespace OffShootSettings
{
    /// <summary>
    /// Marks a property with an associated registry key to delete.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class DeleteKeyAttribute : Attribute
    {
        /// <summary>
        /// Gets the registry key associated with the property.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Creates a new <see cref="DeleteKeyAttribute"/> for the specified registry key.
        /// </summary>
        /// <param name="key">The registry key to delete.</param>
        public DeleteKeyAttribute(string key)
        {
            // The key is stored as given; null or empty values are not rejected here, so consumers
            // must handle them.
            Key = key;
        }
    }
}
