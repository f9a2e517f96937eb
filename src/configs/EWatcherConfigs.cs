/*
 * Plain settings holder filled by FromEnvironment. Each caller builds its own instance, so no
 * state is shared between them.
 */
using NLog;

namespace Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.configs;

public class EWatcherConfigs
{
    public static readonly ILogger logger = LogManager.GetCurrentClassLogger();
    
    public string ConfigurationFilePath { get; set; }
    public string Profile { get; set; }
    public string OciStreamOcid { get; set; }
    public string OciMessageEndpoint { get; set; }
    public string GroupName { get; set; }
    public string InstanceName { get; set; }
    /// <summary>
    /// Nullable, so an unset value can be told apart from zero.
    /// </summary>
    public int? BatchQuantity { get; set; }
    public int? IntervalInSeconds { get; set; }

    public static EWatcherConfigs FromEnvironment()
    {
        return new EWatcherConfigs
        {
            ConfigurationFilePath = Environment.GetEnvironmentVariable("CONFIGURATION_FILE_PATH"),
            Profile = Environment.GetEnvironmentVariable("PROFILE"),
            OciStreamOcid = Environment.GetEnvironmentVariable("OCI_STREAM_OCID"),
            OciMessageEndpoint = Environment.GetEnvironmentVariable("OCI_MESSAGE_ENDPOINT"),
            GroupName = Environment.GetEnvironmentVariable("GROUP_NAME"),
            InstanceName = Environment.GetEnvironmentVariable("INSTANCE_NAME"),
            BatchQuantity = ReadWholeNumber("BATCH_QUANTITY"),
            IntervalInSeconds = ReadWholeNumber("INTERVAL_IN_SECONDS")
        };
    }

    private static int? ReadWholeNumber(string variable)
    {
        return int.TryParse(Environment.GetEnvironmentVariable(variable), out var value) ? value : null;
    }
}
