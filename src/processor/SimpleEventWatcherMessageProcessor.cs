/*
 * Hands each message of a batch to ProcessMessage in list order; an empty list processes nothing.
 */
using System.Text;
using NLog;
using Oci.StreamingService.Models;

namespace Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.processor;

public partial class SimpleEventWatcherMessageProcessor
{
    public static readonly ILogger logger = LogManager.GetCurrentClassLogger();
    
    public void ProcessAllMessages(List<Message> messages)
    {
        foreach (var message in messages)
        {
            ProcessMessage(message);
        }
    }

    public void ProcessMessage(Message message)
    {
        var key = message.Key == null ? null : Encoding.UTF8.GetString(message.Key);

        logger.Info("Message at partition {0}, offset {1}, key {2}, value {3}",
            message.Partition, message.Offset, key, Encoding.UTF8.GetString(message.Value));
    }
}
