/*
 * Stand-in for OCI.DotNetSDK.Streaming, which the registry here does not serve: the members src/
 * calls, over HTTP + JSON in the shape of the OCI Streaming REST API. Requests are not signed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Oci.Common;
using Oci.Common.Auth;
using Oci.StreamingService.Models;
using Oci.StreamingService.Requests;
using Oci.StreamingService.Responses;

namespace Oci.StreamingService
{
    public class StreamClient : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private static readonly HttpClient HttpClient = new();
        private string endpoint;

        /// <summary>
        /// Both the authentication provider and the client configuration are ignored here, while
        /// the OCI SDK's client also applies the configuration's settings, such as its timeouts.
        /// </summary>
        public StreamClient(IBasicAuthenticationDetailsProvider authenticationDetailsProvider,
            ClientConfiguration clientConfiguration, string endpoint)
        {
            SetEndpoint(endpoint);
        }

        public void SetEndpoint(string endpoint)
        {
            this.endpoint = endpoint.TrimEnd('/');
        }

        public async Task<CreateGroupCursorResponse> CreateGroupCursor(CreateGroupCursorRequest request)
        {
            var body = JsonSerializer.Serialize(request.CreateGroupCursorDetails, Json);
            var response = await HttpClient.PostAsync(StreamPath(request.StreamId) + "/groupCursors", new StringContent(body));
            return new CreateGroupCursorResponse
            {
                Cursor = await Read<Cursor>(response),
                OpcRequestId = response.Headers.GetValues("opc-request-id").First()
            };
        }

        public async Task<GetMessagesResponse> GetMessages(GetMessagesRequest request)
        {
            var response = await HttpClient.GetAsync(StreamPath(request.StreamId) + "/messages?cursor="
                + Uri.EscapeDataString(request.Cursor) + (request.Limit == null ? "" : "&limit=" + request.Limit));
            return new GetMessagesResponse { Items = await Read<List<Message>>(response) };
        }

        public void Dispose()
        {
        }

        private string StreamPath(string streamId)
        {
            return endpoint + "/20180418/streams/" + streamId;
        }

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            // A failed status throws HttpRequestException in this stub, whereas the OCI SDK throws
            // its own OciException carrying the service's error.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(Json);
        }
    }
}

namespace Oci.StreamingService.Models
{
    public class Message
    {
        public string Partition { get; set; }
        public long? Offset { get; set; }
        public byte[] Key { get; set; }
        public byte[] Value { get; set; }
    }

    public class Cursor
    {
        public string Value { get; set; }
    }

    public class CreateGroupCursorDetails
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public enum TypeEnum
        {
            [JsonStringEnumMemberName("TRIM_HORIZON")] TrimHorizon
        }

        public TypeEnum? Type { get; set; }
        public string GroupName { get; set; }
        public string InstanceName { get; set; }
        public bool? CommitOnGet { get; set; }
    }
}

namespace Oci.StreamingService.Requests
{
    public class CreateGroupCursorRequest
    {
        public string StreamId { get; set; }
        public CreateGroupCursorDetails CreateGroupCursorDetails { get; set; }
    }

    public class GetMessagesRequest
    {
        public string StreamId { get; set; }
        public string Cursor { get; set; }
        public int? Limit { get; set; }
    }
}

namespace Oci.StreamingService.Responses
{
    public class CreateGroupCursorResponse
    {
        public Cursor Cursor { get; set; }
        public string OpcRequestId { get; set; }
    }

    public class GetMessagesResponse
    {
        public List<Message> Items { get; set; }
    }
}
