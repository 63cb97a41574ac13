/*
 * Sends trace output to size-limited log files named from a prefix, the given process id and a
 * three-digit part number, and starts a new part once about MaxFileBytes have been written. Write
 * and WriteLine go through WriteCore, which swallows exceptions and calls RollOver at the limit.
 * RollOver opens the next part, closes the old writer only if that open succeeded, then prunes the
 * directory. CleanupOldFiles puts the open file first, then the rest newest first, and deletes
 * everything past retainCount. A static field holds the most recently constructed listener, so
 * SetRetainCount can prune at once.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TelvoVan.VaCodeInspections.PWServer
{
    /// <summary>
    /// File logger for PWServer output. Each running pwserver instance writes
    /// into its own "pwserver_{pid}_{NNN}.log" parts. Old files in the directory
    /// are cleaned up so that the newest N of them stay, the file currently
    /// written always counting as the newest.
    /// </summary>
    internal sealed class RollingFileTraceListener : TraceListener
    {
        // log backup counts and other limits
        internal const long    MaxFileBytes       = 1024 * 1024;   // 1 MB per log part
        /// <summary>
        /// This is only the starting value of retainCount, which SetRetainCount can change.
        /// </summary>
        internal const int     DefaultRetainCount = 32;            // how many logs to keep
        private const  string  FilePrefix         = "pwserver_";
        private const  string  FileExtension      = ".log";

        private readonly string              directory;
        private readonly string              processId;   // process id
        /// <summary>
        /// partNumber starts at 0 and is advanced only after a part opens, so the first file is
        /// part _001.
        /// </summary>
        private          int                 partNumber;  // current part
        private          long                currentSize; // size of the current log
        private          StreamWriter        writer;      // log file I/O
        private          string              currentPath; // path of the currently open log
        private static   RollingFileTraceListener instance; // live instance (for cleanup)

        private readonly object syncRoot = new object();

        internal RollingFileTraceListener(string logDirectory, string pid)
        {
            directory = logDirectory;
            processId = pid;

            Name = "pwserver";

            // If the open fails, writer stays null and WriteCore silently drops messages, so
            // construction does not throw here.
            OpenNextFile();

            instance = this;
        }

        private static volatile int retainCount = DefaultRetainCount;

        internal static void SetRetainCount(int count)
        {
            // A negative count is clamped to 0, and CleanupOldFiles treats 0 as keep every file.
            retainCount = count < 0 ? 0 : count;

            // The new limit is applied immediately to the live listener, if one exists.
            instance?.CleanupOldFiles();
        }

        public override void Write(string message)
        {
            WriteCore(message, false);
        }

        public override void WriteLine(string message)
        {
            WriteCore(message, true);
        }

        private void WriteCore(string message, bool newLine)
        {
            try
            {
                if (writer == null)
                {
                    return;
                }

                if (newLine)
                {
                    writer.WriteLine(message);
                }
                else
                {
                    writer.Write(message);
                }

                // Size is counted as message characters plus the newline, added to the opened
                // file's byte length; for example, a 40-character WriteLine adds 42 where NewLine
                // is two characters.
                currentSize += (message?.Length ?? 0) + (newLine ? Environment.NewLine.Length : 0);

                if (this.currentSize >= MaxFileBytes)
                {
                    RollOver();
                }
            }
            catch
            {
                // never let logging throw
            }
        }

        public override void Flush()
        {
            try
            {
                writer?.Flush();
            }
            catch
            {
            }
        }

        public override void Close()
        {
            lock (syncRoot)
            {
                CloseWriter(writer);

                writer      = null;
                currentPath = null;
            }

            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }

            base.Dispose(disposing);
        }

        private void RollOver()
        {
            lock (syncRoot)
            {
                StreamWriter previous = writer;
                // The old writer is kept until the new file opens, so after a failed open, output
                // keeps going to the current file.
                if (!OpenNextFile())
                {
                    // reset the size info, otherwise we try to roll the logs
                    // over and over again but can't write anywhere.
                    currentSize = 0;
                    return;
                }

                CloseWriter(previous);
            }

            // Cleanup runs after the new part has become currentPath, so CompareForRetention keeps
            // that file rather than the closed one.
            CleanupOldFiles();
        }

        private static void CloseWriter(StreamWriter streamWriter)
        {
            try
            {
                if (streamWriter != null)
                {
                    streamWriter.Flush();
                }

                streamWriter?.Dispose();
            }
            catch
            {
            }
        }

        private bool OpenNextFile()
        {
            try
            {
                string path = Path.Combine(directory,
                                           string.Format("{0}{1}_{2:000}{3}", FilePrefix, processId, partNumber + 1, FileExtension));

                // FileMode.Append continues an existing part with the same name from its end, and
                // FileShare.ReadWrite lets others read the log while it is open.
                FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

                // The part number is incremented only after a successful open, so a failed attempt
                // retries the same number.
                partNumber++;

                currentPath = path;
                writer = new StreamWriter(stream)
                    { AutoFlush = false };

                // The size is seeded from the existing length; for example, an appended 900 KB
                // part rolls over after about 124 KB more.
                currentSize = stream.Length;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void CleanupOldFiles()
        {
            int keep = retainCount;
            if (keep <= 0)
            {
                return;
            }

            try
            {
                lock (syncRoot)
                {
                    // The pattern matches parts from every process id, so this cleanup also
                    // deletes files left by other instances in the same directory.
                    FileInfo[] files = new DirectoryInfo(directory).GetFiles(FilePrefix + "*" + FileExtension);

                    Array.Sort(files, CompareForRetention);

                    // Entries before keep survive the sort; with keep 32 and 40 matching files,
                    // the last 8 in sort order are deleted.
                    for (int index = keep; index < files.Length; index++)
                    {
                        try
                        {
                            files[index].Delete();
                        }
                        catch
                        {
                            // log cleanup is best effort
                        }
                    }
                }
            }
            catch
            {
                // log file cleanup failure does not break the process
            }
        }

        private bool IsCurrentFile(FileInfo file)
        {
            // The path match ignores case; after Close sets currentPath to null, no file counts as
            // current.
            return string.Equals(file.FullName, currentPath, StringComparison.OrdinalIgnoreCase);
        }

        private int CompareForRetention(FileInfo left, FileInfo right)
        {
            bool leftCurrent  = IsCurrentFile(left);
            bool rightCurrent = IsCurrentFile(right);
            if (leftCurrent != rightCurrent)
            {
                // Placing the current file first guarantees it survives whenever keep is at least
                // 1.
                return leftCurrent ? -1 : 1;
            }

            // Comparing right against left gives descending order, newest first, and ties fall
            // back to names in descending ordinal order.
            int result = right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc);
            if (result == 0)
            {
                return string.CompareOrdinal(right.Name, left.Name);
            }

            return result;
        }
    }
}
