using Newtonsoft.Json;
using System;
using System.Net;

namespace BRADAZA.Core.Dtos
{
    /// <summary>
    /// Base of the replies read with GetEntityWithCode/PostEntityWithCode; the HTTP status is
    /// stamped by the client, not read from the body.
    /// </summary>
    [Serializable]
    public class ApiResponseWithCode
    {
        [JsonIgnore]
        public HttpStatusCode StatusCode { get; set; }
    }
}
