/*
 * Wraps the stream client for a consumer-group read: GetCursorByGroup asks the service for a group
 * cursor, and GetMessages fetches one batch. Both reread the settings from the environment on each
 * call and need streamClient to be assigned first. GetMessages returns an empty list rather than
 * null when nothing comes back.
 */
using Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.configs;
using NLog;
using Oci.StreamingService;
using Oci.StreamingService.Models;
using Oci.StreamingService.Requests;

namespace Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.oci;

public partial class OciSdkMessagesExtractor
{
    public static readonly ILogger logger = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// Must be set before either method runs; a null client makes the awaited calls throw.
    /// </summary>
    public StreamClient streamClient { get; set; }

    // Set by GetCursorByGroup, read by GetMessages.
    private string groupCursor;
    
    public async Task<List<Message>> GetMessages()
    {
        var configs = EWatcherConfigs.FromEnvironment();
        var request = ConfigureDefaultGetMessagesRequest(configs);
        
        var getMessagesResponse = await streamClient.GetMessages(request);
        // A null response or null Items is treated like an empty batch, so the caller can count
        // and iterate without checks.
        var hasMessages = getMessagesResponse != null 
                          && getMessagesResponse.Items != null 
                          && getMessagesResponse.Items.Count > 0;

        if (hasMessages)
        {
            logger.Info("Quantity of messages in this batch is {0}", getMessagesResponse.Items.Count);
            
            return getMessagesResponse.Items;
        }
        
        logger.Info("No any message here");
        
        return new List<Message>();
    }
    
    public async Task<string> GetCursorByGroup()
    {
        var configs = EWatcherConfigs.FromEnvironment();
        
        // The cursor is keyed by stream, group and instance name; TrimHorizon starts a group that
        // has no committed position at the oldest retained message.
        var request = new CreateGroupCursorRequest {
            StreamId = configs.OciStreamOcid,
            CreateGroupCursorDetails = new CreateGroupCursorDetails
            {
                Type = CreateGroupCursorDetails.TypeEnum.TrimHorizon,
                GroupName = configs.GroupName,
                CommitOnGet = true,
                InstanceName = configs.InstanceName
            }
        };

        var response = await streamClient.CreateGroupCursor(request);

        logger.Info("Cursor generate with partition: {0}", response);
        logger.Info("Request Id {0}", response.OpcRequestId);
        logger.Info("Cursor value {0}", response.Cursor.Value);
        
        groupCursor = response.Cursor.Value;
        return response.Cursor.Value;
    }

    public GetMessagesRequest ConfigureDefaultGetMessagesRequest(EWatcherConfigs configs)
    {
        // A null BatchQuantity leaves the limit to the service's default.
        return new GetMessagesRequest
        {
            StreamId = configs.OciStreamOcid,
            Cursor = groupCursor,
            Limit = configs.BatchQuantity
        };
    }
}
