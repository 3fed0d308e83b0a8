/*
 * Holds ScanFolder, which returns a new empty list and never reads folderpath.
 */
using System.Collections.Generic;

namespace Velsavel.Data.Formatting
{
    public class CSVFileTool
    {
        public static List<string> ScanFolder(string folderpath)
        {
            List<string> CSVFileList = new List<string>();
            return CSVFileList;
        }

    }
}
