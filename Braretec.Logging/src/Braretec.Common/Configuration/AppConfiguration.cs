using System.Collections;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;

namespace Braretec.Common.Configuration
{
    /// <summary>
    /// Base of an application configuration: bound from IConfiguration and checked against its DataAnnotations.
    /// </summary>
    public abstract class AppConfiguration
    {
        protected static T From<T>(IConfiguration configuration, string? sectionName) where T : AppConfiguration, new()
        {
            var config = new T();
            (sectionName == null ? configuration : configuration.GetSection(sectionName)).Bind(config);
            Validate(config);
            return config;
        }

        // Validates the object and, recursively, the nested configuration objects it holds.
        private static void Validate(object obj)
        {
            Validator.ValidateObject(obj, new ValidationContext(obj), validateAllProperties: true);
            foreach (var property in obj.GetType().GetProperties())
                if (property.PropertyType.IsClass && property.GetIndexParameters().Length == 0
                    && property.GetValue(obj) is { } value && value is not (string or IEnumerable))
                    Validate(value);
        }
    }
}
