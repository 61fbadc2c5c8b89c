/*
 * Queues file and folder operations and runs them in order as one batch. Run executes each command
 * and raises ProgressChanged with an integer percentage after each one that succeeds. It stops at
 * the first exception, then raises Finished once, carrying that exception or null when all
 * commands succeeded. The move and folder-delete commands do nothing when their source is absent,
 * while the file delete calls File.Delete directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Runs file system commands in the order they were added. Progress is reported after each
    /// command; the first command that fails stops the run, and Finished carries its exception
    /// (null when every command succeeded).
    /// </summary>
    public class FileSystemManipulator
    {
        private readonly List<FileSystemCommand> commands = new List<FileSystemCommand>();

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public event EventHandler<FileSystemManipulatorFinishedEventArgs> Finished;

        public void AddCommand(FileSystemCommand command)
        {
            commands.Add(command);
        }

        public void Run()
        {
            Exception error = null;
            try
            {
                // Commands that ran before a failure are not undone. The list is never cleared, so
                // a second Run executes every command again.
                for (var i = 0; i < commands.Count; i++)
                {
                    commands[i].Execute();
                    // Integer arithmetic: with 3 commands the reports are 33, 66 and 100.
                    // Multiplying before dividing keeps the last report at exactly 100.
                    ProgressChanged?.Invoke(this, new ProgressChangedEventArgs((i + 1) * 100 / commands.Count, null));
                }
            }
            catch (Exception e)
            {
                // The exception goes to Finished rather than being rethrown, so Run returns
                // normally even on failure.
                error = e;
            }

            Finished?.Invoke(this, new FileSystemManipulatorFinishedEventArgs(error));
        }
    }

    public class FileSystemManipulatorFinishedEventArgs : EventArgs
    {
        public FileSystemManipulatorFinishedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public abstract class FileSystemCommand
    {
        public abstract void Execute();
    }

    public class FileSystemDeleteFileCommand : FileSystemCommand
    {
        private readonly string path;

        public FileSystemDeleteFileCommand(string path)
        {
            this.path = path;
        }

        public override void Execute() => File.Delete(path);
    }

    public class FileSystemMoveFileCommand : FileSystemCommand
    {
        private readonly string source;
        private readonly string target;

        public FileSystemMoveFileCommand(string source, string target)
        {
            this.source = source;
            this.target = target;
        }

        public override void Execute()
        {
            // A missing source is skipped silently. An existing target makes File.Move throw,
            // which ends the run.
            if (File.Exists(source)) File.Move(source, target);
        }
    }

    public class FileSystemDeleteDirCommand : FileSystemCommand
    {
        private readonly string path;

        public FileSystemDeleteDirCommand(string path)
        {
            this.path = path;
        }

        public override void Execute()
        {
            // Deletes the folder recursively, together with all its contents.
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
    }

    public class FileSystemMoveDirCommand : FileSystemCommand
    {
        private readonly string source;
        private readonly string target;

        public FileSystemMoveDirCommand(string source, string target)
        {
            this.source = source;
            this.target = target;
        }

        public override void Execute()
        {
            if (Directory.Exists(source)) Directory.Move(source, target);
        }
    }
}
