/*
 * Pairs a token string with its status; a new instance reports InValid until a caller sets Status.
 */
using BRADAZA.Core.Consts;

namespace BRADAZA.Core.Dtos.Authent
{
    public class GetAuthentTokenResultDto
    {
        public TokenStatusEnum Status { get; set; }

        public string Token { get; set; }

        public GetAuthentTokenResultDto()
        {
            Status = TokenStatusEnum.InValid;
        }
    }
}
