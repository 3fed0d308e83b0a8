/*
 * Transaction tied to one connection, ended by Commit or Rollback.
 */
using System;

namespace Velsavel.Data
{
    public interface IVelsavelDbTransaction : IDisposable
    {
        IVelsavelDbConnection Connection { get; }
        void Commit();
        void Rollback();
    }
}
