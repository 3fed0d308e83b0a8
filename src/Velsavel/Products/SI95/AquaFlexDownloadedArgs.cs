/*
 * Declares a download progress callback that passes the sender, a percent-complete value and the
 * downloaded records.
 */
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products;
using System.Collections.Generic;

namespace Velsavel.Products.SI95
{
    public delegate void AquaflexDownloadProgressChanged(object sender, int percentComplete, IEnumerable<AquaflexData> RecordsDownloaded);
}
