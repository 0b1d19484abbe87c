/*
 * Client for the application's REST API. Every request first passes through the overridden
 * AddHeaderAsync, which asks IOAuthentHandler to check or refresh the token and adds it as a
 * Bearer header, or throws so that nothing is sent. The endpoint methods build versioned paths and
 * use the base GET helpers, except the two uploads, which build multipart requests themselves.
 * GetLicense also saves the license status it receives through ConfigHelper.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Core.Helpers;
using NLog;

namespace BRADAZA.Core.HttpClientHelper.Main
{
    public class BradazaRestApiConsumer: ApiConsumerBase, IBradazaApiConsumer
    {
        private readonly IOAuthentHandler _authHandler;
        private readonly string _version;
        // logger
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public BradazaRestApiConsumer(string apiHostUrl, IOAuthentHandler authHandler, string version) :
            base(apiHostUrl)
        {
            _authHandler = authHandler;
            _version = version;
        }

        /// <summary>
        /// The base Accept header is added first; the token check that follows may run a refresh,
        /// so any request here can wait on a network round trip.
        /// </summary>
        protected override async Task AddHeaderAsync(HttpRequestMessage request)
        {
            await base.AddHeaderAsync(request);
            //add bearer token
            var tokenStatus = await _authHandler.CheckOAuthToken(UserSessionInfo.Mode);
            // A Valid status with an empty token still throws, so a cleared token never produces a
            // bare "Bearer " header.
            if (tokenStatus == Consts.TokenStatusEnum.Valid && !string.IsNullOrEmpty(_authHandler.AccessToken))
            {
                request.Headers.Add(System.Net.HttpRequestHeader.Authorization.ToString(), "Bearer " + _authHandler.AccessToken);
            }
            else
            {
                // The message separates offline and DNS failures from a rejected token; both are
                // thrown as a plain Exception.
                throw new Exception((tokenStatus == Consts.TokenStatusEnum.NoNetwork ||
                                     tokenStatus == Consts.TokenStatusEnum.ErrorDNS)
                    ? "can not get access token because no network available or error DNS"
                    : "access token invalid");
            }
        }

        #region API Endpoint

        /// <summary>
        /// Returns the license for 200, a dto with Status "None" for 204, and null for any other
        /// status or for an exception.
        /// </summary>
        public async Task<LicenseDto> GetLicense()
        {
            var licenseDto = new LicenseDto();
            try
            {
                licenseDto = await GetEntityWithCode<LicenseDto>("license/" + _version);
                if (licenseDto.StatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    licenseDto.Status = "None";
                }
                else if (licenseDto.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return licenseDto;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "[API] GetLicense occur an error");
                return null;
            }
            finally
            {
                // finally runs on every exit. For other statuses licenseDto is still the response
                // object, so its Status is saved even though null is returned; after an exception
                // it is the empty LicenseDto created above.
                if (licenseDto != null)
                {
                    ConfigHelper.SaveLicenseStatus(licenseDto.Status);
                }
            }
            return licenseDto;
        }
        public async Task<TrafficStatDto> GetTrafficStat7Days()
        {
            // GetEntity throws on a non-success status, and the exception reaches the caller.
            return await GetEntity<TrafficStatDto>("insight/" + _version + "/traffic_stat/last7days");
        }

        public async Task<InspectSummaryDto> GetInspectSummary(string nodeUUID)
        {
            // This path has "v1" written in rather than _version.
            return await GetEntity<InspectSummaryDto>("endpoint/v1/inspect_summary/" + nodeUUID);
        }

        public async Task<BypassListDomainDto> GetBypassListDomain(bool isGlobal, string nodeUUID)
        {
            // With _version "v1" and node "abc", isGlobal false gives
            // "balist/v1/domain/personal/abc".
            var typeStr = isGlobal ? "global" : "personal";
            var path = "balist/" + _version + "/domain/" + typeStr + "/" + nodeUUID;
            return await GetEntity<BypassListDomainDto>(path);

        }

        public async Task<BypassListAppDto> GetBypassListAppGlobal(string nodeUUID)
        {
            var path = "balist/" + _version + "/app/global/" + nodeUUID;
            return await GetEntity<BypassListAppDto>(path);
        }
        public async Task<BypassListAppDto> GetBypassListAppPersonal(string nodeUUID)
        {
            var path = "balist/" + _version + "/app/personal/" + nodeUUID;
            return await GetEntity<BypassListAppDto>(path);
        }

        public async Task UploadDataCollection(byte[] data, string dataType)
        {
            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage())
            {
                request.Method = HttpMethod.Post;
                // The request is built here rather than through the base helpers because the body
                // is multipart; the node UUID comes from the session, so login must have set it.
                request.RequestUri = new Uri(baseUrl + "/data_collect/" + _version + "/win/session/" + UserSessionInfo.Node_UUID);

                //add header
                await AddHeaderAsync(request);

                //Content-Type: multipart/form-data
                request.Headers.Add(System.Net.HttpRequestHeader.ContentType.ToString(), "multipart/form-data");

                using (var formPost = new MultipartFormDataContent())
                {
                    // The zip goes in form field "upload" with a name from
                    // GetDataCollectionFileName, for example "session_log_" plus a timestamp plus
                    // ".zip" for type "session".
                    formPost.Add(new ByteArrayContent(data, 0, data.Length), "upload", GetDataCollectionFileName(dataType) + ".zip");
                    request.Content = formPost;

                    //send http request
                    var response = await httpClient.SendAsync(request);

                    // Any non-2xx reply throws; nothing is returned on success.
                    response.EnsureSuccessStatusCode();
                }
            }
        }

        public async Task FeedbackData(byte[] json, byte[] dump, string dataType)
        {
            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage())
            {
                request.Method = HttpMethod.Post;
                request.RequestUri = new Uri(baseUrl + "/endpoint/v1/feedback/" + UserSessionInfo.Node_UUID);

                //add header
                await AddHeaderAsync(request);

                //Content-Type: multipart/form-data
                request.Headers.Add(System.Net.HttpRequestHeader.ContentType.ToString(), "multipart/form-data");

                using (var formPost = new MultipartFormDataContent())
                {
                    string dumpFilename = GetDataCollectionFileName(dataType) + ".dump.zip";
                    // For the two log types the passed dump is replaced by the "no data" bytes and
                    // sent as a .txt file; other types send the given dump as .dump.zip.
                    if (dataType == "sys_event_logs" || dataType == "sys_troubleshot_logs")
                    {
                        dump = CreateDumpDataEmpty();
                        dumpFilename = GetDataCollectionFileName(dataType) + "_dump.txt";
                    }

                    formPost.Add(new ByteArrayContent(json, 0, json.Length), "json", GetDataCollectionFileName(dataType) + ".json");
                    formPost.Add(new ByteArrayContent(dump, 0, dump.Length), "binary", dumpFilename);
                    request.Content = formPost;

                    //send http request
                    var response = await httpClient.SendAsync(request);

                    response.EnsureSuccessStatusCode();
                }
            }
        }

        private string GetDataCollectionFileName(string type)
        {
            // Maps the accepted dataType values to file name prefixes; the dictionary is rebuilt
            // on every call.
            var dictTypeName = new System.Collections.Generic.Dictionary<string, string>()
            {
                {"sys_event_logs","system_events_log"},
                {"error","error_log"},
                {"sys_troubleshot_logs","sys_troubleshots_log"},
                {"session","session_log"}
            };
            // An unlisted type throws KeyNotFoundException, so the upload fails before the request
            // is sent.
            var name = dictTypeName[type];
            // The suffix uses local time in AppConsts.DATE_FORMAT_FILE, so "error" gives
            // "error_log_" followed by that timestamp.
            return name + "_" + DateTime.Now.ToString(Consts.AppConsts.DATE_FORMAT_FILE);
        }

        private byte[] CreateDumpDataEmpty()
        {
            // Seven ASCII bytes, so the binary part is never empty.
            return System.Text.Encoding.ASCII.GetBytes("no data");
        }

        #endregion
    }
}
