/*
 * Extension that copies a Type's assembly, base type, name and full name into a plain TypeDetails
 * object, reading the assembly and base type through GetTypeInfo.
 */
using System;
using System.Reflection;

namespace Velsavel.Data
{
    public class TypeDetails
    {
        public Assembly Assembly { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public Type BaseType { get; set; }
    }

    public static class TypeInfoExtensions
    {
        public static TypeDetails GetTypeDetails(this Type type)
        {
            return new TypeDetails()
            {
                Assembly = type.GetTypeInfo().Assembly,
                BaseType = type.GetTypeInfo().BaseType,
                Name = type.Name,
                FullName = type.FullName,
            };
        }
    }
}
