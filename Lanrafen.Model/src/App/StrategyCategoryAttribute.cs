using System;

namespace Lanrafen.Model.App
{
    /// <summary>
    /// Marks which strategy category a strategy class belongs under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class StrategyCategoryAttribute : Attribute
    {
        public StrategyCategoryAttribute(string categoryId)
        {
            // Null becomes an empty string, so CategoryId is never null.
            CategoryId = categoryId ?? string.Empty;
        }

        public string CategoryId { get; }
    }
}
