/*
 * Holds an extension method on IVelsavelDbConnection whose body does nothing.
 */
using Velsavel.Data;

namespace Velsavel.Data.SQLiteNet
{
    public static class SQLiteDbConnectionExtensions
    {
        public static void ExampleExtension(this IVelsavelDbConnection sdb)
        {
        }
    }
}
