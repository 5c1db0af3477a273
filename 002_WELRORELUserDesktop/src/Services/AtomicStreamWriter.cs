using System;
using System.IO;
using System.Threading;

namespace WELROREL.User.Desktop.Services
{
    /// <summary>
    /// A StreamWriter subclass that stages text in a temporary file, and only updates the provided target path
    /// after calling the Commit method. Use this when atomically writing data to a file; i.e. the target file
    /// will contain either all of the new data, or none of it; even if a failure occurs while the data is being
    /// written.
    /// </summary>
    public class AtomicStreamWriter : StreamWriter
    {
        // Some additional retry functionality for commit, see https://github.com/dotnet/runtime/issues/45920
        private const int MaxCommitRetries = 25;
        /// <summary>
        /// At most 25 retries 10 ms apart, roughly 250 ms of waiting in total.
        /// </summary>
        private const int RetryDelayInMilliseconds = 10;
        private readonly string targetPath;

        private bool committed;

        /// <summary>
        /// Construct an AtomicStreamWriter that stages begins writing to a temporary file, and then updates the
        /// targetFilename path when the Commit method is called.
        /// </summary>
        /// <param name="targetPath">Path of the output file.</param>
        public AtomicStreamWriter(string targetPath) : base(Path.GetTempFileName())
        {
            this.targetPath = targetPath;
        }

        /// <summary>
        /// Enable the updating of the target path on dispose.
        /// </summary>
        public void Commit()
        {
            // Only sets a flag; the move happens in Dispose. Commit therefore has to be called
            // before the writer is disposed.
            this.committed = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.committed)
            {
                // The temp path is read while the stream is still open. base.Dispose then flushes
                // and closes the file, which must happen before it can be moved.
                var tempPath = ((FileStream)this.BaseStream).Name;
                base.Dispose(disposing);
                int retries = 0;
                // Only UnauthorizedAccessException is retried; any other exception escapes from
                // Dispose. If every attempt fails, the last one's exception escapes too, and the
                // target is left as it was.
                while (retries < MaxCommitRetries)
                {
                    try
                    {
                        File.Move(tempPath, this.targetPath, true);
                        break;
                    }
                    catch (UnauthorizedAccessException) when (retries < MaxCommitRetries - 1)
                    {
                        ++retries;
                        Thread.Sleep(RetryDelayInMilliseconds);
                    }
                }
            }
            else
            {
                // Without Commit the target path is never touched, and the temporary file is
                // deleted.
                var tempPath = ((FileStream)this.BaseStream).Name;
                base.Dispose(disposing);
                File.Delete(tempPath);
            }
        }
    }
}
