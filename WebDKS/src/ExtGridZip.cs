/*
 * Wraps SharpZipLib's FastZip so that one call zips the filtered files of a directory, optionally
 * including its subdirectories, into a single archive.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace WebDKS
{
    public sealed class Zipper
    {
        public static void compress(string zipFileName, string sourceDirectory,
            bool recurse, string fileFilter )
        {
            FastZip zipper = new FastZip( );
            zipper.CreateZip(zipFileName, sourceDirectory, recurse, fileFilter );
        }
    }
}
