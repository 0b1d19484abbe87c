/*
 * Contract for the server calls that exchange an authorization code for tokens and trade a refresh
 * token for a new access token, each with a mode and channel URI.
 */
using System.Threading.Tasks;
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos.Authent;

namespace BRADAZA.Core.HttpClientHelper.AuthHandler
{
    public interface IOAuthentConsumer
    {
        Task<LoginResponseDto> GetBradazaToken(string authentCode, string mode, string channelUri);
        Task<RefreshTokenResponseDto> GetNewAccessToken(string mode, string refreshToken, string channelUri);
    }
}
