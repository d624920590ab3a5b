/*
 * Appends one line per entry to a log file inside a chosen folder. Before each append it checks
 * the current file's size, and at the limit it shifts the numbered files up by one. The size
 * check, any rotation and the append all run under a single lock for the whole call.
 */
using System.Text;

namespace FenteZo.Core.Services.Diagnostics;

// Minimal size-based log rotation fentezo.log -> fentezo.1.log -> fentezo.2.log.
// Thread-safe; I/O failures in Write are swallowed (logging must never break the caller).
public sealed class RotatingLogFile
{
    private readonly string _folder;
    private readonly long _maxBytes;
    private readonly int _keep;
    private readonly object _gate = new object();

    /// <summary>
    /// Defaults are 1,000,000 bytes per file and three numbered files kept alongside the current
    /// one.
    /// </summary>
    public RotatingLogFile(string folder, long maxBytes = 1000000, int keep = 3)
    {
        _folder = folder;
        _maxBytes = maxBytes;
        _keep = keep;
    }

    public string CurrentPath => Path.Combine(_folder, "fentezo.log");

    private string Older(int n) => Path.Combine(_folder, $"fentezo.{n}.log");

    public void Write(string entry)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                // The size is checked before writing, so a file can pass maxBytes by one entry.
                if (File.Exists(CurrentPath) && new FileInfo(CurrentPath).Length >= _maxBytes)
                {
                    Rotate();
                }

                File.AppendAllText(CurrentPath, entry + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                // A log failure must never propagate to the caller.
            }
        }
    }

    /// <summary>
    /// With keep = 3, fentezo.3.log is deleted, 2 moves to 3, 1 moves to 2, and the current file
    /// becomes 1. The next append then recreates fentezo.log.
    /// </summary>
    private void Rotate()
    {
        File.Delete(Older(_keep));
        for (int i = _keep - 1; i >= 1; i--)
        {
            if (File.Exists(Older(i)))
            {
                File.Move(Older(i), Older(i + 1));
            }
        }

        File.Move(CurrentPath, Older(1));
    }
}
