using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GnollHackX
{
    /// <summary>
    /// Helpers for validating, placing and writing bones files.
    /// </summary>
    public static class GHBonesFiles
    {
        /// <summary>Maximum number of characters of a text to echo into log output.</summary>
        private const int MaxLogTextLength = 64;

        /// <summary>
        /// Recognizes bones file names. The digit after <c>bon</c> is optional and the extension is either one
        /// capital letter or a number of one or two digits.
        /// Anchored at both ends, so a name that merely contains the pattern does not qualify.
        /// </summary>
        private static readonly Regex _bonesFileNameRegex =
            new Regex(@"\Abon[0-9]?-[0-6][A-Z](0|[A-Z][a-z]{2})\.([A-Z]|[1-9][0-9]?)\z",
                      RegexOptions.CultureInvariant);

        /// <summary>
        /// Whether <paramref name="fileName"/> is a bare file name recognized as a bones file.
        /// Only bare names are accepted: no path separators, drive prefixes, or directory traversal.
        /// </summary>
        /// <param name="fileName">Candidate file name.</param>
        /// <returns><c>true</c> for recognized names, otherwise <c>false</c>.</returns>
        public static bool IsValidBonesFileName(string fileName)
        {
            // Regex.IsMatch throws on null, so null and empty names end here as non-matches.
            if (string.IsNullOrEmpty(fileName))
                return false;

            // The pattern admits no separator, colon or dot segment, and \z, unlike $, rejects a
            // trailing newline. bon-3D0.7 and bon1-2QAbc.12 match; bon-3D0.05 does not.
            return _bonesFileNameRegex.IsMatch(fileName);
        }

        /// <summary>
        /// Determines the save path for a bones file name, limited to inside a directory.
        /// The check is performed on the fully resolved paths.
        /// </summary>
        /// <param name="directory">Directory that save files must stay inside.</param>
        /// <param name="fileName">File name to save.</param>
        /// <returns>
        /// The full path to save the file to, or <c>null</c> when the name is not a bones name or the
        /// resulting path would fall outside <paramref name="directory"/>.
        /// </returns>
        public static string GetSavePathInside(string directory, string fileName)
        {
            // A validated name cannot be rooted, so Path.Combine below only appends it to
            // directory.
            if (!IsValidBonesFileName(fileName) || string.IsNullOrEmpty(directory))
                return null;

            try
            {
                // Anchored with a trailing separator, so a sibling directory sharing only a name prefix
                // is still rejected.
                string anchor = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                                Path.DirectorySeparatorChar;
                // This is resolved from the same directory as the anchor, so casing and collapsed
                // .. segments agree. For /data/bones the anchor is /data/bones/, so targets under
                // /data/bones2 fail.
                string target = Path.GetFullPath(Path.Combine(directory, fileName));

                // Strict prefix required: equal to the anchor would be a directory rather than a file.
                if (target.StartsWith(anchor, StringComparison.Ordinal) && target.Length > anchor.Length)
                    return target;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
            catch (PathTooLongException)
            {
                return null;
            }
            catch (System.Security.SecurityException)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Writes <paramref name="bytes"/> to <paramref name="path"/> as a complete file, via a temporary sibling that
        /// is then moved into place.
        /// </summary>
        /// <remarks>
        /// The temporary file is created with <see cref="FileMode.CreateNew"/>; on failure it is removed and the
        /// exception is rethrown.
        /// </remarks>
        /// <param name="path">Final destination path. Must not be null.</param>
        /// <param name="bytes">Complete contents to write. Must not be null.</param>
        public static async Task WriteNewFileAsync(string path, byte[] bytes)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            // The random 32-digit hex suffix keeps concurrent writers to one path apart.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    // The stream closes at the end of the using block, so the file is complete
                    // before it is moved to path.
                    await fs.WriteAsync(bytes, 0, bytes.Length);
                }

                // This throws if path already exists, so an existing file is never replaced; the
                // catch then deletes the temp file.
                File.Move(temp, path);
            }
            catch
            {
                // Cleanup errors are swallowed so the original exception is the one rethrown.
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Produces a bounded, single-line rendering of text for log output.
        /// Control characters are replaced and the result is length-limited.
        /// </summary>
        /// <param name="text">Text to render; may be null.</param>
        /// <returns>A single-line, length-limited rendering suitable for logging; "(null)" when <paramref name="text"/> is null.</returns>
        public static string FormatForLog(string text)
        {
            if (text == null)
                return "(null)";

            int limit = Math.Min(text.Length, MaxLogTextLength);
            StringBuilder sb = new StringBuilder(limit + 3);
            for (int i = 0; i < limit; i++)
            {
                char c = text[i];
                // Characters below space, such as CR, LF and tab, and DEL become '?', keeping the
                // entry on one line.
                sb.Append(c < ' ' || c == 0x7f ? '?' : c);
            }

            // A 100-character text gives 64 characters plus "..."; a text of exactly 64 gets no
            // ellipsis.
            if (text.Length > MaxLogTextLength)
                sb.Append("...");

            return sb.ToString();
        }
    }
}
