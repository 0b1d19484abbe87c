/*
 * Generic contract for GET with optional key-value query parameters and POST with an optional
 * body, each returning the response as TResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRADAZA.Core.HttpClientHelper
{
    public interface IApiConsumer
    {
        Task<TResult> GetEntity<TResult>(string path, List<KeyValuePair<string, object>> queryParams = null);
        Task<TResult> PostEntity<TResult>(string path, object bodyData = null);
    }
}
