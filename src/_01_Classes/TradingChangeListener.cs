/*
 * Watches a MongoDB collection in the hints database through a change stream. For each insert,
 * update or replace of a document whose name is in a fixed list, it posts work to the Avalonia UI
 * thread that adds a notification and plays an embedded WAV file through afplay. The last resume
 * token is kept between reconnects, so a new watch continues after the last change already seen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using QuaroDor._02_Views;

namespace QuaroDor._01_Classes
{
    public class TradingChangeListener
    {
        private readonly W050000Main _mainWindow;
        /// <summary>
        /// Only documents whose name field equals one of these values pass the change-stream
        /// filter.
        /// </summary>
        private readonly string[] _watchedNames;
        /// <summary>
        /// Updated on every received change; while null, the next watch starts from the current
        /// point of the stream.
        /// </summary>
        private BsonDocument? _resumeToken;

        public TradingChangeListener(W050000Main mainWindow)
        {
            _mainWindow = mainWindow;
            _watchedNames = new[] { "Perimeter", "Hindsight", "Portal", "Box", "Insider", "Gate", "Border", "Limit", "Slope", "Hereafter" };
        }

        public async Task StartListeningAsync(string collectionName, CancellationToken cancellationToken = default)
        {
            // Reconnects until cancelled; cancellation during a watch or the 5 s backoff throws
            // OperationCanceledException out of this method.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var collection = GlobalDatabase.HintsDatabase.GetCollection<BsonDocument>(collectionName);
                    var pipeline = new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>>()
                        .Match(new BsonDocument
                        {
                            { "operationType", new BsonDocument("$in", new BsonArray { "insert", "update", "replace" }) },
                            { "fullDocument.name", new BsonDocument("$in", new BsonArray(_watchedNames)) }
                        });
                    // UpdateLookup makes the server attach the current full document to update
                    // events, which both the name filter and the notification text depend on.
                    var options = new ChangeStreamOptions
                    {
                        FullDocument = ChangeStreamFullDocumentOption.UpdateLookup,
                        ResumeAfter = _resumeToken
                    };

                    using var cursor = await collection.WatchAsync(pipeline, options, cancellationToken);
                    await cursor.ForEachAsync(change =>
                    {
                        // Stored before handling is posted, so a reconnect resumes after this
                        // change even if its handler later fails.
                        _resumeToken = change.ResumeToken;
                        // A change with no full document falls back to the name Unknown.
                        string docName = change.FullDocument?.GetValue("name", "Unknown").AsString ?? "Unknown";
                        Dispatcher.UIThread.Post(() =>
                        {
                            // The task is discarded; HandleTradingAlertAsync catches and logs its
                            // own failures.
                            _ = HandleTradingAlertAsync(docName);
                        });
                    }, cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // Handle connection errors with backoff. A token the server refuses (one past its
                    // change history) is dropped, so the next watch starts from now.
                    AppLogger.LogError("TradingChangeListener: watch failed, retrying in 5 s", ex);
                    if (ex is MongoCommandException) _resumeToken = null;
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                }
            }
        }

        /// <summary>
        /// Errors from the notification service or sound playback are logged and not rethrown,
        /// since no caller awaits this task.
        /// </summary>
        private async Task HandleTradingAlertAsync(string docName)
        {
            try
            {
                App.NotificationService.AddNotification(docName);
                await PlayEmbeddedSoundAsync("QuaroDor._00_Assets.Sounds.Notification.wav");
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"TradingChangeListener", ex);
            }
        }

        private async Task PlayEmbeddedSoundAsync(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null for an unknown resource name, in which case
            // nothing is played and no error is raised.
            await using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream != null)
            {
                // Write stream to a temporary file
                string tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");
                try
                {
                    // The file stream is closed before afplay starts, so the whole WAV is on disk
                    // when playback begins.
                    await using (var fileStream = File.Create(tempPath))
                    {
                        await stream.CopyToAsync(fileStream);
                    }

                    // Play the temporary file using the native macOS audio player (afplay)
                    var processStartInfo = new ProcessStartInfo
                    {
                        FileName = "/usr/bin/afplay",
                        Arguments = $"\"{tempPath}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using var process = Process.Start(processStartInfo);
                    if (process != null)
                    {
                        // Waiting for afplay keeps the temporary file in place until playback
                        // ends; the finally block then deletes it.
                        await process.WaitForExitAsync();
                    }
                }
                finally
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
            }
        }
    }
}
