using System.Collections;
using System.IO;

namespace LorbeLia.Core.Dumpers
{
    /// <summary>
    /// One part of a dump. DumpManager opens the writer, steps the routine once per frame and closes
    /// the file; the extractor writes only its records.
    /// </summary>
    public interface IDataExtractor
    {
        string ExtractorName { get; }

        string OutputFileName { get; }

        /// <summary>
        /// Indented records joined by ",\n", for the standard JSON file. The array brackets are the
        /// caller's.
        /// </summary>
        IEnumerator ExtractData(StreamWriter writer, int maxBytes);

        /// <summary>
        /// One minified record per line, for the JSONL entry of the AI-agent zip.
        /// </summary>
        IEnumerator ExtractDataToZip(StreamWriter writer);
    }
}
