// Stand-in for the NuGet package Azure.Monitor.Ingestion, which is not served here: only the
// members Lib_Shared's AzureLALogger calls. It posts the content to the Logs Ingestion API with a
// bearer token that it takes from the credential, as the package does.
using System;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.Monitor.Ingestion
{
    public class LogsIngestionClient
    {
        private readonly Uri _endpoint;
        private readonly HttpPipeline _pipeline;

        public LogsIngestionClient(Uri endpoint, TokenCredential credential)
        {
            _endpoint = endpoint;
            _pipeline = HttpPipelineBuilder.Build(new IngestionOptions(),
                new BearerTokenAuthenticationPolicy(credential, "https://monitor.azure.com//.default"));
        }

        public async Task<Response> UploadAsync(string ruleId, string streamName, RequestContent content)
        {
            using var message = _pipeline.CreateMessage();
            var uri = new RequestUriBuilder();
            uri.Reset(_endpoint);
            uri.AppendPath("/dataCollectionRules/", false);
            uri.AppendPath(ruleId, true);
            uri.AppendPath("/streams/", false);
            uri.AppendPath(streamName, true);
            uri.AppendQuery("api-version", "2023-01-01", true);
            message.Request.Method = RequestMethod.Post;
            message.Request.Uri = uri;
            message.Request.Headers.Add("Content-Type", "application/json");
            message.Request.Content = content;
            await _pipeline.SendAsync(message, default).ConfigureAwait(false);
            if (message.Response.IsError)
            {
                throw new RequestFailedException(message.Response);
            }
            return message.Response;
        }

        private class IngestionOptions : ClientOptions
        {
        }
    }
}
