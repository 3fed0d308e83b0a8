/*
 * Contract that hands out connections through OpenConnection and takes them back through
 * CloseConnection.
 */
using System.Linq.Expressions;

namespace Velsavel.Data
{
    public interface IDbManager
    {
        void CloseConnection(IVelsavelDbConnection Connection);
        IVelsavelDbConnection OpenConnection();
        string ProviderName { get; }

	}
}
