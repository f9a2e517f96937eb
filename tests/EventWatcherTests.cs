/*
 * Tests against stubs/stream_server.py; one class, so none run in parallel on the environment.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.configs;
using Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.oci;
using Event_Watcher_Participant_Client_DotNet.br.com.b3.eventwatcher.participant.client.services;
using NLog;
using NLog.Targets;
using Xunit;

namespace Event_Watcher_Participant_Client_DotNet.Tests;

public class EventWatcherTests : IDisposable
{
    /// <summary>
    /// Shared by every test, with the layout reduced to the bare message, so that assertions
    /// compare exact message text.
    /// </summary>
    private static readonly MemoryTarget Logs = new() { Layout = "${message}" };
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// A random port per instance, so each test points its endpoint at a port where nothing should
    /// be listening until a test starts its own server.
    /// </summary>
    private readonly int port = Random.Shared.Next(20000, 60000);
    private Process server;

    /// <summary>
    /// NLog is configured once for the class, routing every logger to the shared memory target.
    /// </summary>
    static EventWatcherTests()
    {
        LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteTo(Logs));
    }

    public EventWatcherTests()
    {
        // A real 2048-bit key and a config file let the configuration file be read, while the
        // fingerprint can stay fake because the stub client does not sign requests.
        File.WriteAllText(directory + "/key.pem", RSA.Create(2048).ExportRSAPrivateKeyPem());
        File.WriteAllText(directory + "/config", "[DEFAULT]\nuser=u\nfingerprint=00:00\ntenancy=t\n"
            + "region=sa-saopaulo-1\nkey_file=" + directory + "/key.pem");
        var settings = $"CONFIGURATION_FILE_PATH={directory}/config PROFILE=DEFAULT OCI_STREAM_OCID=stream "
            + $"OCI_MESSAGE_ENDPOINT=http://127.0.0.1:{port} GROUP_NAME=group INSTANCE_NAME=instance "
            + "BATCH_QUANTITY=2 INTERVAL_IN_SECONDS=1";
        // Each setting is split on the first '=' and only two parts are kept. A value containing a
        // space or an '=' would therefore break this loop, and that includes the temp directory
        // path.
        foreach (var setting in settings.Split(' ').Select(setting => setting.Split('=')))
        {
            Environment.SetEnvironmentVariable(setting[0], setting[1]);
        }
    }

    [Fact]
    public async Task TheServiceRetriesUntilTheStreamAnswersThenProcessesEachBatch()
    {
        // The service is started without awaiting it. With no server yet on the port, its reads
        // fail, and the test waits for the retry message before starting the server.
        _ = EventWatcherService.Main();
        await WaitForLog("Retrying read again...");
        server = Process.Start(new ProcessStartInfo("python3", AppContext.BaseDirectory + "stream_server.py " + port)
        {
            RedirectStandardOutput = true
        });
        // This blocks until the server writes its first line of output, so the POST below does not
        // race the server's startup.
        server.StandardOutput.ReadLine();
        // The three messages carry base64 keys and values, and the second message has a null key.
        // The assertion below expects that null key to be logged as an empty key.
        await new HttpClient().PostAsync($"http://127.0.0.1:{port}/20180418/streams/stream/messages",
            new StringContent("""{"messages": [{"key": "azE=", "value": "b2zDoQ=="}, {"key": null, "value": "c2Vjb25k"},"""
                + """ {"key": "azM=", "value": "dGhpcmQ="}]}"""));

        await WaitForLog("Message at partition 0, offset 2, key k3, value third");
        // The slice drops the 24-character prefix "Message at partition 0, ", leaving only the
        // offset, key and value to compare in order.
        Assert.Equal(new[] { "offset 0, key k1, value olá", "offset 1, key , value second", "offset 2, key k3, value third" },
            Logs.Logs.Where(line => line.StartsWith("Message at partition 0, ")).Select(line => line[24..]));
        // With BATCH_QUANTITY=2, some run has to report exactly two messages out of the three.
        Assert.Contains("Finish run with message quantity: 2", Logs.Logs);
        // Once the logs are cleared, a later run must report zero, which shows that messages
        // already read are not delivered again.
        Logs.Logs.Clear();
        await WaitForLog("Finish run with message quantity: 0");
    }

    [Fact]
    public void SettingsComeFromTheEnvironmentAndUnsetNumbersStayNull()
    {
        // "0" is expected to parse to 0 rather than null, which the interpolated string shows as
        // "0".
        Environment.SetEnvironmentVariable("BATCH_QUANTITY", "0");
        var configs = EWatcherConfigs.FromEnvironment();
        Assert.Equal($"{directory}/config DEFAULT stream http://127.0.0.1:{port} group instance 0 1",
            $"{configs.ConfigurationFilePath} {configs.Profile} {configs.OciStreamOcid} {configs.OciMessageEndpoint} "
            + $"{configs.GroupName} {configs.InstanceName} {configs.BatchQuantity} {configs.IntervalInSeconds}");

        Environment.SetEnvironmentVariable("BATCH_QUANTITY", null);
        // A missing value and a non-numeric value both have to come back as null.
        Environment.SetEnvironmentVariable("INTERVAL_IN_SECONDS", "ten");
        Assert.Null(EWatcherConfigs.FromEnvironment().BatchQuantity);
        Assert.Null(EWatcherConfigs.FromEnvironment().IntervalInSeconds);
    }

    [Fact]
    public void TheClientRefusesAProfileTheConfigurationFileLacks()
    {
        var configs = EWatcherConfigs.FromEnvironment();
        configs.Profile = "MISSING";
        Assert.ThrowsAny<ArgumentException>(() => OciSdkConfigurator.ConfigureStreamClient(configs));
    }

    private static async Task WaitForLog(string line)
    {
        // The loop polls every 100 ms for up to 300 attempts, which is about 30 seconds, and then
        // asserts so that a timeout fails with the missing line.
        for (var attempt = 0; attempt < 300 && !Logs.Logs.Contains(line); attempt++)
        {
            await Task.Delay(100);
        }
        Assert.Contains(line, Logs.Logs);
    }

    public void Dispose()
    {
        // The server is only set by the test that starts it, so it is null in the other tests.
        server?.Kill();
        Directory.Delete(directory, true);
    }
}
