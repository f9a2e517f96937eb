/*
 * Hands each message of a batch to ProcessMessage in list order; an empty list processes nothing.
 */
using Oci.StreamingService.Models;

namespace Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.processor;

public partial class SimpleEventWatcherMessageProcessor
{
    public void ProcessAllMessages(List<Message> messages)
    {
        foreach (var message in messages)
        {
            ProcessMessage(message);
        }
    }
}
