/*
 * Finds images, icons, sounds and data files either among the assembly's embedded resources or in
 * folders beside the executable. PNG images and icons try the embedded copy first. Sounds and data
 * try the local folder first and otherwise write the embedded copy to a per-user cache folder, so
 * callers always get a real file path.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MSFS2024_VIP
{
    public static class AppAssetService
    {
        private static readonly Assembly Assembly = typeof(AppAssetService).Assembly;
        private static readonly string[] ResourceNames = Assembly.GetManifestResourceNames();
        /// <summary>
        /// Extracted sounds and data live under the user's ApplicationData folder, one subfolder
        /// per asset kind.
        /// </summary>
        private static readonly string CacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MSFS2024_VIP",
            "runtime-assets");

        /// <summary>
        /// Returns null for a blank name or when neither an embedded resource nor PNG\fileName
        /// under the base directory exists.
        /// </summary>
        public static System.Drawing.Image LoadPngImage(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            using (Stream stream = OpenEmbeddedStream("PNG", fileName))
            {
                if (stream != null)
                {
                    // GDI+ needs an image's source stream to stay open while the image lives, so
                    // the pixels are copied into a standalone Bitmap before the stream is
                    // disposed. The file branch below does the same so the file is not kept
                    // locked.
                    using (System.Drawing.Image original = System.Drawing.Image.FromStream(stream))
                        return new System.Drawing.Bitmap(original);
                }
            }

            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PNG", fileName);
            if (!File.Exists(localPath))
                return null;

            using (System.Drawing.Image original = System.Drawing.Image.FromFile(localPath))
                return new System.Drawing.Bitmap(original);
        }

        public static System.Drawing.Icon LoadIcon(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            using (Stream stream = OpenEmbeddedStream("PNG", fileName))
            {
                if (stream != null)
                {
                    // The clone lets the stream and the temporary icon be disposed while the
                    // caller keeps a usable icon.
                    using (var icon = new System.Drawing.Icon(stream))
                        return (System.Drawing.Icon)icon.Clone();
                }
            }

            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PNG", fileName);
            return File.Exists(localPath) ? new System.Drawing.Icon(localPath) : null;
        }

        /// <summary>
        /// A file in the Sounds folder beside the executable is preferred. Otherwise the embedded
        /// resource is extracted, and null means neither exists.
        /// </summary>
        public static string GetSoundPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return null;

            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", relativePath);
            if (File.Exists(localPath))
                return localPath;

            using (Stream stream = OpenEmbeddedStream("Sounds", relativePath))
            {
                if (stream == null)
                    return null;

                string cachePath = Path.Combine(CacheRoot, "Sounds", relativePath);
                string parent = Path.GetDirectoryName(cachePath);
                if (!string.IsNullOrWhiteSpace(parent))
                    Directory.CreateDirectory(parent);

                // An existing cache file is reused as is, without comparing it with the embedded
                // resource.
                if (!File.Exists(cachePath))
                {
                    using (FileStream output = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        stream.CopyTo(output);
                }

                return cachePath;
            }
        }

        /// <summary>
        /// Follows the same steps as GetSoundPath, with the Data folder in place of Sounds.
        /// </summary>
        public static string GetDataPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return null;

            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", relativePath);
            if (File.Exists(localPath))
                return localPath;

            using (Stream stream = OpenEmbeddedStream("Data", relativePath))
            {
                if (stream == null)
                    return null;

                string cachePath = Path.Combine(CacheRoot, "Data", relativePath);
                string parent = Path.GetDirectoryName(cachePath);
                if (!string.IsNullOrWhiteSpace(parent))
                    Directory.CreateDirectory(parent);

                if (!File.Exists(cachePath))
                {
                    using (FileStream output = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        stream.CopyTo(output);
                }

                return cachePath;
            }
        }

        /// <summary>
        /// Resource names use dots as separators, so "EventNormal\AICofe.ogg" under Sounds becomes
        /// the suffix ".Sounds.EventNormal.AICofe.ogg". The first resource name ending with it,
        /// ignoring case, is opened.
        /// </summary>
        private static Stream OpenEmbeddedStream(string rootFolder, string relativePath)
        {
            string normalizedPath = relativePath.Replace('/', '.').Replace('\\', '.').Trim('.');
            string suffix = "." + rootFolder + "." + normalizedPath;
            string match = ResourceNames.FirstOrDefault(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            return match != null ? Assembly.GetManifestResourceStream(match) : null;
        }
    }
}
