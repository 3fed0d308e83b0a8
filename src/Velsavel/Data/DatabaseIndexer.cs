using Velsavel.Data.Types;
using System.Collections.Generic;

namespace Velsavel.Data
{
    /// <summary>
    /// Idle is member 0, so an indexer status that is never set reads as Idle.
    /// </summary>
    public enum DbIndexerStatus
    {
        Idle,
        Indexing
    }

    /// <summary>
    /// Represents a database indexer.
    /// </summary>
    public interface IDbIndexer
    {
        /// <summary>
        /// Gets the current status of the indexer.
        /// </summary>
        DbIndexerStatus Status { get; }

        /// <summary>
        /// Rebuilds the entire database index.
        /// </summary>
        void Rebuild();
        /// <summary>
        /// Unlike Query&lt;T&gt;, these three accept any T. No ManagementTableBase constraint
        /// applies to them.
        /// </summary>
        void AddDocuments<T>(IEnumerable<T> items);
        void UpdateDocuments<T>(IEnumerable<T> items);
        void RemoveDocuments<T>(IEnumerable<T> items);

        /// <summary>
        /// Queries the index.
        /// </summary>
        /// <param name="text">The query text.</param>
        /// <param name="limit">The maximum number of returned items.</param>
        IEnumerable<VelsavelIndexedDocument> Query<T>(string text, int? limit) where T : ManagementTableBase;
        /// <summary>
        /// This overload has no type parameter, so it is not limited to ManagementTableBase types.
        /// </summary>
        IEnumerable<VelsavelIndexedDocument> Query(string text, int? limit);
    }
}
