/*
 * Base for JSON REST clients: each call creates its own HttpClient and request, joins baseUrl with
 * a relative path, lets AddHeaderAsync decorate the request, sends it and deserializes the body
 * with Newtonsoft.Json. The plain Get and Post methods throw on a non-success status. The WithCode
 * variants instead return a TResult whose StatusCode carries the HTTP status, so callers can
 * branch on it. Subclasses override AddHeaderAsync to add authentication, and an exception thrown
 * there stops the request before it is sent.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
namespace BRADAZA.Core.HttpClientHelper
{
    public abstract class ApiConsumerBase : IApiConsumer
    {
        protected string baseUrl;
        public ApiConsumerBase(string _baseUrl)
        {
            this.baseUrl = _baseUrl;
        }

        public async Task<TResult> GetEntity<TResult>(string path, List<KeyValuePair<string, object>> queryParams = null)
        {
            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage())
            {
                request.Method = HttpMethod.Get;
                request.RequestUri = new Uri(baseUrl + "/" + path);
                //add header
                await AddHeaderAsync(request);

                var response = await httpClient.SendAsync(request);
                // A non-2xx status throws HttpRequestException here, so the caller never sees the
                // body of a failed call.
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<TResult>(await response.Content.ReadAsStringAsync());
            }
        }

        public async Task<TResult> GetEntityWithCode<TResult>(string path, List<KeyValuePair<string, object>> queryParams = null)
            where TResult : ApiResponseWithCode
        {
            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage())
            {
                request.Method = HttpMethod.Get;
                request.RequestUri = new Uri(baseUrl + "/" + path);
                //add header
                await AddHeaderAsync(request);

                // No status check follows: error responses are still deserialized and handed back
                // with their status code for the caller to inspect.
                var response = await httpClient.SendAsync(request);
                // CreateInstance needs TResult to have a public parameterless constructor; this
                // empty instance is what a 204 reply returns.
                var bodyResponse = System.Activator.CreateInstance<TResult>();
                bodyResponse.StatusCode = response.StatusCode;
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    return bodyResponse;
                }
                try
                {
                    bodyResponse = JsonConvert.DeserializeObject<TResult>(await response.Content.ReadAsStringAsync());
                }
                finally
                {
                    // Deserializing replaces the instance built above, and the JSON need not carry
                    // a status, so the HTTP status is written again; because it is in finally,
                    // this also runs before a parse exception propagates.
                    bodyResponse.StatusCode = response.StatusCode;
                }

                return bodyResponse;
            }
        }
        public async Task<TResult> PostEntity<TResult>(string path, object bodyData = null)
        {
            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage())
            {
                request.Method = HttpMethod.Post;
                request.RequestUri = new Uri(baseUrl + "/" + path);

                //set body
                request.Content = new StringContent(JsonConvert.SerializeObject(bodyData), System.Text.Encoding.UTF8, "application/json");

                //add header
                await AddHeaderAsync(request);

                //send http request
                var response = await httpClient.SendAsync(request);

                // As in GetEntity, a non-2xx status throws here instead of returning a body.
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<TResult>(await response.Content.ReadAsStringAsync());
            }
        }

        public async Task<TResult> PostEntityWithCode<TResult>(string path, object bodyData = null)
            where TResult : ApiResponseWithCode
        {

            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage())
            {
                request.Method = HttpMethod.Post;
                request.RequestUri = new Uri(baseUrl + "/" + path);

                //set body
                request.Content = new StringContent(JsonConvert.SerializeObject(bodyData), System.Text.Encoding.UTF8, "application/json");

                //add header
                await AddHeaderAsync(request);

                //send http request
                var response = await httpClient.SendAsync(request);
                var bodyResponse = System.Activator.CreateInstance<TResult>();
                bodyResponse.StatusCode = response.StatusCode;

                //just for response have status code 204 no content
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    return bodyResponse;
                }
                try
                {
                    // A body that deserializes to null falls back to the pre-built instance, so
                    // the status code can still be set below.
                    bodyResponse = JsonConvert.DeserializeObject<TResult>(await response.Content.ReadAsStringAsync()) ?? bodyResponse;
                }
                finally
                {
                    bodyResponse.StatusCode = response.StatusCode;
                }

                return bodyResponse;
            }



        }

        /// <summary>
        /// Adds Accept: application/json, since HttpRequestHeader.Accept.ToString() yields
        /// "Accept"; overrides should await this base call before adding their own headers.
        /// </summary>
        protected virtual Task AddHeaderAsync(HttpRequestMessage request)
        {
            request.Headers.Add(System.Net.HttpRequestHeader.Accept.ToString(), "application/json");
            return Task.CompletedTask;
        }
    }
}
