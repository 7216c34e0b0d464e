using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TaldeRia.PribeNex
{
    /// <summary>
    /// Client of the cloud shop's Aukro API. The HttpClient brings the base address (Eshop.API_URL)
    /// and the X-Renrenor-ApiKey header; bodies are JSON. A non-success answer throws
    /// ApiException&lt;ApiErrorResult&gt; when its body is JSON with "errors", otherwise ApiException.
    /// </summary>
    public class PribeNexClient
    {
        private readonly HttpClient _httpClient;

        public PribeNexClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<CreateOfferResult> CreateOfferAsync(CreateOffer body) => SendAsync<CreateOfferResult>(HttpMethod.Post, "api/v1/aukro/offers", body);

        /// <returns>The body of the answer as text.</returns>
        public Task<string> UpdateOfferAsync(long id, UpdateOffer body) => SendAsync<string>(HttpMethod.Patch, $"api/v1/aukro/offers/{id}", body);

        /// <returns>The body of the answer as text.</returns>
        public Task<string> DeleteOfferAsync(long id) => SendAsync<string>(HttpMethod.Delete, $"api/v1/aukro/offers/{id}", null);

        /// <summary>The webhook events not yet confirmed.</summary>
        public Task<ICollection<AukroWebhookEvents>> GetWebhooksAsync() => SendAsync<ICollection<AukroWebhookEvents>>(HttpMethod.Get, "api/v1/aukro/webhooks", null);

        /// <summary>Confirms (marks as processed) one webhook event.</summary>
        /// <returns>The body of the answer as text.</returns>
        public Task<string> UpdateWebhookAsync(long id) => SendAsync<string>(HttpMethod.Patch, $"api/v1/aukro/webhooks/{id}", null);

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body)
        {
            // The path is appended to the whole base address, so a base with a path keeps it.
            using var request = new HttpRequestMessage(method, new Uri(_httpClient.BaseAddress.ToString().TrimEnd('/') + "/" + path));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            int status = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                ApiErrorResult error = null;
                try { error = JsonConvert.DeserializeObject<ApiErrorResult>(text); } catch (JsonException) { }

                if (error?.Errors != null)
                    throw new ApiException<ApiErrorResult>($"The HTTP status code of the response was not expected ({status}).", status, text, error, null);
                throw new ApiException($"The HTTP status code of the response was not expected ({status}).", status, text, null);
            }

            if (typeof(T) == typeof(string))
                return (T)(object)text;
            try
            {
                return JsonConvert.DeserializeObject<T>(text);
            }
            catch (JsonException e)
            {
                throw new ApiException("Could not deserialize the response body.", status, text, e);
            }
        }
    }

    public class ApiException : Exception
    {
        public int StatusCode { get; }
        public string Response { get; }

        public ApiException(string message, int statusCode, string response, Exception innerException)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + (response == null ? "(null)" : response.Substring(0, Math.Min(response.Length, 512))), innerException)
        {
            StatusCode = statusCode;
            Response = response;
        }
    }

    public class ApiException<TResult> : ApiException
    {
        public TResult Result { get; }

        public ApiException(string message, int statusCode, string response, TResult result, Exception innerException)
            : base(message, statusCode, response, innerException)
        {
            Result = result;
        }
    }
}
