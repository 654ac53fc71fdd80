/*
 * Helps the migrator work with files. It detects and removes the zone mark that Windows adds to
 * downloaded files, which is kept in the Zone.Identifier alternate data stream. It also copies
 * files with cancellation and a progress callback. CopyAsync opens both files and hands off to the
 * CopyToAsync extension, which reports the running byte total.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Win.Migrator.Infrastructure {
    public static class FileHelper {
        /// <summary>A downloaded file carries a zone mark in its alternate data stream until it is unblocked.</summary>
        public static bool IsBlocked(string fileName) => File.Exists(fileName + ":Zone.Identifier");

        public static void Unblock(string fileName) => File.Delete(fileName + ":Zone.Identifier");

        public static async Task CopyAsync(
            string sourceFileName,
            string destinationFileName,
            bool overwrite,
            Action<long> progress,
            CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            // FileShare.ReadWrite lets the source be copied while another process still has it
            // open for writing.
            using(var source = File.Open(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                cancellationToken.ThrowIfCancellationRequested();
                // When overwrite is false, CreateNew throws if the destination exists; Create
                // truncates an existing file instead.
                using(var destination = File.Open(destinationFileName, overwrite ? FileMode.Create : FileMode.CreateNew)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Action<long> matches no built-in overload, so this resolves to the extension
                    // below.
                    await source.CopyToAsync(destination, progress, cancellationToken);
                }
            }
        }
        public static async Task CopyToAsync(
            this Stream source,
            Stream destination,
            Action<long> progress,
            CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            // 81920 bytes stays under the 85000-byte large object heap threshold.
            var buffer = new byte[81920];
            var totalBytesRead = 0L;
            int bytesRead;

            while((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0) {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;

                // The callback receives the cumulative total, not the chunk size: a 200000-byte
                // file read in full chunks reports 81920, 163840, 200000.
                progress?.Invoke(totalBytesRead);
            }
        }
    }
}
