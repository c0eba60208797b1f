using System;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;

namespace Common
{
    public static class SharpZip
    {
        /// <summary>
        /// Extracts a zip archive into outputDir; false when the archive can't be read.
        /// </summary>
        public static bool DecomparessFile(string zipPath, string outputDir)
        {
            try
            {
                new FastZip().ExtractZip(zipPath, outputDir, null);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }
    }
}
