using System;
using System.IO;

namespace Maps.Common.Various
{
    /// <summary>
    /// Copies a folder tree. Started hands out a cancel handler: invoking it stops the copy
    /// before the next file. Finished is raised at the end, cancelled or not.
    /// </summary>
    public class DirectoryCopier : IDisposable
    {
        private bool cancelled;

        public event EventHandler<DirectoryCopyStartedEventArgs> Started;

        public event EventHandler<DirectoryCopyFinishedEventArgs> Finished;

        /// <summary>
        /// Copies every file below sourceDirectory to the same place below targetDirectory,
        /// reporting the percentage of files copied. A missing source copies nothing. Returns
        /// false when the copy was cancelled.
        /// </summary>
        public bool Copy(string sourceDirectory, string targetDirectory, Action<double> progress = null)
        {
            cancelled = false;
            Started?.Invoke(this, new DirectoryCopyStartedEventArgs((sender, e) => cancelled = true));
            try
            {
                var source = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar);
                var files = Directory.Exists(source)
                    ? Directory.GetFiles(source, "*", SearchOption.AllDirectories)
                    : new string[0];
                Directory.CreateDirectory(targetDirectory);
                for (var i = 0; i < files.Length && !cancelled; i++)
                {
                    var target = Path.Combine(targetDirectory, files[i].Substring(source.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(files[i], target, true);
                    progress?.Invoke(100.0 * (i + 1) / files.Length);
                }
            }
            finally
            {
                Finished?.Invoke(this, new DirectoryCopyFinishedEventArgs());
            }

            return !cancelled;
        }

        public void Dispose()
        {
            cancelled = true;
            Started = null;
            Finished = null;
        }
    }

    public class DirectoryCopyStartedEventArgs : EventArgs
    {
        public DirectoryCopyStartedEventArgs(EventHandler cancelHandler)
        {
            CancelHandler = cancelHandler;
        }

        public EventHandler CancelHandler { get; }
    }

    public class DirectoryCopyFinishedEventArgs : EventArgs
    {
    }
}
