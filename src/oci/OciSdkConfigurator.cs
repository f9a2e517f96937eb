/*
 * Builds an OCI StreamClient from the settings. Credentials come from the configuration file under
 * the named profile, and the message endpoint is applied both in the constructor and again through
 * SetEndpoint, with each step logged.
 */
using Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.configs;
using NLog;
using Oci.Common;
using Oci.Common.Auth;
using Oci.StreamingService;

namespace Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.oci;

public class OciSdkConfigurator
{
    public static readonly ILogger logger = LogManager.GetCurrentClassLogger();
    
    public static StreamClient ConfigureStreamClient(EWatcherConfigs eventWatcherConfigs)
    {
        var profile = eventWatcherConfigs.Profile;

        logger.Info("Profile key configured with value {0}", profile);

        // Uses a default ClientConfiguration, and each call creates a new client, so every run
        // gets a fresh instance.
        var streamClient = new StreamClient(
            new ConfigFileAuthenticationDetailsProvider(eventWatcherConfigs.ConfigurationFilePath, profile), 
            new ClientConfiguration(), 
            eventWatcherConfigs.OciMessageEndpoint
        );
        
        logger.Info("Stream client is ready to use at path {0}", eventWatcherConfigs.ConfigurationFilePath);

        streamClient.SetEndpoint(eventWatcherConfigs.OciMessageEndpoint);
        
        logger.Info("Stream client endpoint configured with {0}", eventWatcherConfigs.OciMessageEndpoint);

        return streamClient;
    }
}
