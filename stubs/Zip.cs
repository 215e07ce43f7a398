// Replaces BTSZip (a re-namespaced SevenZipSharp): extracts zip archives with System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace BTSZip
{
    public struct ArchiveFileInfo
    {
        public int Index { get; set; }
        public string FileName { get; set; }
    }

    public class SevenZipExtractor : IDisposable
    {
        private readonly ZipArchive _zip;

        /// <summary>
        /// Only zip archives open here, since ZipFile.OpenRead throws InvalidDataException for
        /// other formats, while SevenZipSharp's extractor also reads 7z and other formats.
        /// </summary>
        public SevenZipExtractor(string path) { _zip = ZipFile.OpenRead(path); }

        public IList<ArchiveFileInfo> ArchiveFileData
        {
            get { return _zip.Entries.Select((e, i) => new ArchiveFileInfo { Index = i, FileName = e.FullName }).ToList(); }
        }

        // Extracts the entries with the given indexes below directory, keeping their folders.
        public void ExtractFiles(string directory, params int[] indexes)
        {
            foreach (int i in indexes)
            {
                var entry = _zip.Entries[i];
                string target = Path.GetFullPath(Path.Combine(directory, entry.FullName));
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }

        public void Dispose() { _zip.Dispose(); }
    }
}
