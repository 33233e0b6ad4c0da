/*
 * Extracts an archive into a folder through SharpCompress and reports success as a bool instead of
 * throwing. One lazily created instance is shared.
 */
using System;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Welvavex.Base.Util
{
    /// <summary>
    /// Unpacks .zip and .7z archives, keeping the entries' paths and overwriting what is there.
    /// </summary>
    public class CompressFact
    {
        private static CompressFact instance = null;

        public static CompressFact Inst()
        {
            if (instance == null)
            {
                instance = new CompressFact();
            }

            return instance;
        }

        public bool Decompress(string file, string folder)
        {
            try
            {
                ExtractionOptions options = new ExtractionOptions();
                // Entry paths such as sub/two.txt are recreated under the folder, and existing
                // files are replaced.
                options.ExtractFullPath = true;
                options.Overwrite = true;
                ArchiveFactory.WriteToDirectory(file, folder, options);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from a missing file to an unreadable archive, is logged and turned
                // into false.
                Logger.LogWarning("decompress failed: " + file + ": " + ex.Message);
                return false;
            }
        }
    }
}
