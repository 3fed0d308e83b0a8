// Stand-in for ServiceStack.Interfaces' RouteAttribute, IReturn<T> and RuntimeSerializableAttribute (not served here).
using System;

namespace ServiceStack
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path) : this(path, null) { }
        public RouteAttribute(string path, string verbs) { Path = path; Verbs = verbs; }
        public string Path { get; set; }
        public string Verbs { get; set; }
    }

    public interface IReturn { }
    public interface IReturn<T> : IReturn { }

    // lets ServiceStack.Text read a type named by "__type" in JSON (it checks the attribute by name)
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public class RuntimeSerializableAttribute : Attribute { }
}
