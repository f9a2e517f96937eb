/*
 * Builds the configuration, extractor and processor once, then runs an async delegate that refers
 * to itself: it creates a stream client, opens a group cursor, fetches a batch and processes it.
 * Any exception in those steps is logged, and the same delegate is handed back to
 * EventWatcherServiceExecutor, so the next attempt starts again from a new client.
 */
using Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.configs;
using Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.oci;
using Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.processor;
using NLog;

namespace Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.services;

public partial class EventWatcherService
{
    /// <summary>
    /// Seconds to wait before each run when INTERVAL_IN_SECONDS is unset.
    /// </summary>
    private const int DefaultIntervalInSeconds = 5;

    public static Task Main()
    {
        var eventWatcherConfigs = EWatcherConfigs.FromEnvironment();
        var extractor = new OciSdkMessagesExtractor();
        var processor = new SimpleEventWatcherMessageProcessor();

        // Declared as null first so the lambda can refer to itself in its catch block.
        Func<Task> readMessages = null;
        readMessages = async () =>
        {
            try
            {
                extractor.streamClient?.Dispose();
                extractor.streamClient = OciSdkConfigurator.ConfigureStreamClient(eventWatcherConfigs);
                var cursor = await extractor.GetCursorByGroup();
                if (cursor == null)
                {
                    // Throwing sends a missing cursor into the catch block, and so into a retry.
                    throw new ArgumentNullException(nameof(cursor));
                }

                var messages = await extractor.GetMessages();

                processor.ProcessAllMessages(messages);

                LogManager.GetCurrentClassLogger().Info("Finish run with message quantity: {0}", messages.Count);
            }
            catch (Exception exception)
            {
                LogManager.GetCurrentClassLogger().Error(exception, "Retrying read again...");
                await EventWatcherServiceExecutor(readMessages);
            }
        };

        return EventWatcherServiceExecutor(readMessages);
    }

    /// <summary>
    /// Waits the interval, then runs readMessages, for as long as the process lives.
    /// </summary>
    static async Task EventWatcherServiceExecutor(Func<Task> readMessages)
    {
        while (true)
        {
            var intervalInSeconds = EWatcherConfigs.FromEnvironment().IntervalInSeconds ?? DefaultIntervalInSeconds;
            await Task.Delay(TimeSpan.FromSeconds(intervalInSeconds));
            await readMessages();
        }
    }
}
