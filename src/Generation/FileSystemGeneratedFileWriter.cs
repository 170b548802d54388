using Microsoft.Extensions.Logging;
using Rig.Logging;

namespace Rig.Generation;

/// <summary>
/// Writes generated source to disk. Compares the candidate content to whatever is
/// already there and skips the write on match — keeping <c>git status</c> clean between
/// plugin builds when the document hasn't changed.
/// </summary>
internal sealed class FileSystemGeneratedFileWriter
{
    private static readonly ILogger Log = Rig.Logging.Log.ForCategory(nameof(FileSystemGeneratedFileWriter));

    /// <summary>
    /// Returns true only when the file was actually written; false for an empty directory or file
    /// name, or unchanged content.
    /// </summary>
    public bool Write(string projectDirectory, string fileName, string content)
    {
        if (string.IsNullOrEmpty(projectDirectory) || string.IsNullOrEmpty(fileName))
            return false;

        var path = Path.Combine(projectDirectory, fileName);
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path);
            // Ordinal comparison means any character difference, line endings included, forces a
            // rewrite.
            if (string.Equals(existing, content, StringComparison.Ordinal))
            {
                Log.LogDebug("{FileName} is up-to-date - skipping write.", fileName);
                return false;
            }
        }

        File.WriteAllText(path, content, System.Text.Encoding.UTF8);
        return true;
    }
}
