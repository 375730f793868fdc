/*
 * Sends a Graph JSON batch as one POST and sorts each returned entry into successes or errors.
 * SendAsync posts the body and reads the whole response. The text then goes through
 * GetResponseString, which splices the HTTP headers and status code in as extra JSON fields. The
 * result is parsed, and every element of the "responses" array is converted to the expected type,
 * falling back to the error shape when that conversion fails. The HTTP response is disposed once
 * processing ends, whether or not it succeeded.
 */
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public class GraphServiceBatchesCollectionRequest : BaseRequest, IGraphServiceBatchesCollectionRequest
    {
        public GraphServiceBatchesCollectionRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public async Task<BatchResponse<TKey, TResult>> SendAsync<TKey, TResult>(BatchRequest<TKey, TResult> body)
        {
            var result = new BatchResponse<TKey, TResult>()
            {
                Responses = new List<Response<TKey, TResult>>(),
                Errors = new List<Response<TKey, ResponseError<TKey>>>()
            };
            // ContentType and Method are set on this request object itself, so every call leaves
            // it configured as a JSON POST.
            ContentType = "application/json";
            this.Method = HttpMethods.POST;
            var response = await this.SendRequestAsync(body,CancellationToken.None,HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            try
            {
                // With no content, the result comes back with both lists empty.
                if (response.Content != null)
                {
                    var responseString = await GetResponseString(response);
                    var jsonobject = JObject.Parse(responseString);
                    var responses = jsonobject["responses"];
                    foreach (var response1 in responses)
                    {
                        try
                        {
                            var responseMsg = response1.ToObject<Response<TKey, TResult>>();
                            result.Responses.Add(responseMsg);
                        }
                        catch
                        {
                            // Reached when the entry cannot be converted to TResult, such as an
                            // error body. If this conversion also throws, the exception leaves
                            // SendAsync after the finally block disposes the response.
                            var errorMsg = response1.ToObject<Response<TKey, ResponseError<TKey>>>();
                            result.Errors.Add(errorMsg);
                        }
                    }
                }

                return result;
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// Returns an empty string when the body is empty; otherwise it returns the body with extra
        /// fields appended inside its outer object.
        /// </summary>
        private async Task<string> GetResponseString(HttpResponseMessage hrm)
        {
            string responseContent = "";
            var content = await hrm.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (content.Length > 0)
            {
                var headers = hrm.Headers;
                var statusCode = hrm.StatusCode;

                var dictHeaders = headers.ToDictionary(x => x.Key, x => x.Value.ToArray());
                // Headers are serialised with the client's own serializer as a map from header
                // name to an array of values.
                var responseHeaders = Client.HttpProvider.Serializer.SerializeObject(dictHeaders);

                // Drops the last character, taken to be the closing brace, and appends the fields.
                // Example: {"responses":[]} with status OK becomes {"responses":[],
                // "responseHeaders": {...}, "statusCode": "OK"}, with the status written as the
                // enum name in quotes.
                responseContent = content.Substring(0, content.Length - 1) + ", ";
                responseContent += "\"responseHeaders\": " + responseHeaders + ", ";
                responseContent += "\"statusCode\": \"" + statusCode.ToString() + "\"}";
            }
            return responseContent;
        }
    }
}
