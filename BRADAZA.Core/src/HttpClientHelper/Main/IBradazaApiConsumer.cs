/*
 * Extends the generic GET/POST contract with specific calls: license, seven-day traffic stats,
 * per-node inspection summary and bypass list, plus byte uploads of collected and feedback data.
 */
using BRADAZA.Core.Dtos;
using System.Threading.Tasks;

namespace BRADAZA.Core.HttpClientHelper.Main
{
    public interface IBradazaApiConsumer : IApiConsumer
    {
        Task<LicenseDto> GetLicense();
        Task<TrafficStatDto> GetTrafficStat7Days();
        Task<InspectSummaryDto> GetInspectSummary(string nodeUUID);

        Task<BypassListDomainDto> GetBypassListDomain(bool isGlobal, string nodeUUID);

        Task UploadDataCollection(byte[] data, string dataType);

        Task FeedbackData(byte[] json, byte[] dump, string dataType);
    }
}
