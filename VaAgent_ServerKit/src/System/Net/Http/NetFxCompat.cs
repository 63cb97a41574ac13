/*
 * Extension methods that add cancellation-token and process-tree overloads by wrapping the
 * parameterless calls of HttpContent, Process and TextReader. The HTTP wrappers check the token
 * once, before reading starts. The tree kill runs taskkill on the process ID and falls back to a
 * plain kill. The line reader races the read against a cancellation signal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    internal static class HttpContentCompatExtensions
    {
        public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken cancellationToken)
        {
            // The token is checked only here; the read itself does not observe it.
            cancellationToken.ThrowIfCancellationRequested();
            return content.ReadAsStringAsync();
        }

        public static Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return content.ReadAsStreamAsync();
        }
    }
}

namespace System.Diagnostics
{
    internal static class ProcessCompatExtensions
    {
        public static void Kill(this Process process, bool entireProcessTree)
        {
            if (entireProcessTree)
            {
                using (var killer = Process.Start(new ProcessStartInfo
                {
                    FileName = "taskkill",
                    Arguments = "/T /F /PID " + process.Id,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                }))
                {
                    // Waiting for taskkill lets HasExited reflect its outcome; a null start result
                    // skips the wait.
                    killer?.WaitForExit();
                    if (process.HasExited)
                    {
                        return;
                    }
                }
            }

            // Reached when no tree kill was asked for, or the process outlived taskkill.
            process.Kill();
        }
    }
}

namespace System.IO
{
    internal static class TextReaderCompatExtensions
    {
        public static async Task<string> ReadLineAsync(this TextReader reader, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var readTask = reader.ReadLineAsync();
            // A read that has already finished is returned without registering on the token.
            if (readTask.IsCompleted)
            {
                return await readTask.ConfigureAwait(false);
            }

            var cancelTask = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The registration completes cancelTask when the token fires; disposing it unhooks the
            // callback.
            using (cancellationToken.Register(static state => ((TaskCompletionSource<bool>)state).TrySetResult(true), cancelTask))
            {
                var completed = await Task.WhenAny(readTask, cancelTask.Task).ConfigureAwait(false);
                // If cancellation wins, the read is not stopped and keeps running in the
                // background.
                if (!ReferenceEquals(completed, readTask))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            // Awaiting again yields the line or rethrows the read's own exception.
            return await readTask.ConfigureAwait(false);
        }
    }
}
