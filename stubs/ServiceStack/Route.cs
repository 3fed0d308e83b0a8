// Stand-in for ServiceStack.Interfaces' RouteAttribute and IReturn<T> (not served here).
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
}
