namespace BRADAZA.Core.Consts
{
    /// <summary>
    /// Formats and modes shared by every part. DATE_FORMAT and DATE_TIME_FORMAT_HOURS are stored
    /// in SQLite as text, so they keep the layouts SQLite's date() and datetime() read.
    /// </summary>
    public static class AppConsts
    {
        public const string DATE_FORMAT = "yyyy-MM-dd";
        public const string DATE_TIME_FORMAT_HOURS = "yyyy-MM-dd HH:mm:ss";
        public const string DATE_FORMAT_FILE = "yyyyMMdd_HHmmss";

        /// <summary>
        /// Hours of the day at which a threat chart bucket starts: 0, 8 and 16.
        /// </summary>
        public static readonly int[] THREAT_CHART_TIME_POINT = new[] { 0, 8, 16 };

        // Login modes, sent as the {mode} segment of the oauth paths.
        public const string MZC_MODE = "mzc";
        public const string COGNITO_MODE = "cognito";
    }

    /// <summary>
    /// Messages sent through TokenInvalidEvent and returned by GetBradazaToken.
    /// </summary>
    public static class TokenEventArgs
    {
        public const string TokenValid = "TokenValid";
        public const string TokenInvalid = "TokenInvalid";
        public const string LimitDevices = "LimitDevices";
        public const string TokenException = "TokenException";
    }

    /// <summary>
    /// "codev2" values of the API replies.
    /// </summary>
    public static class BradazaResponseCodeV2
    {
        public const string Success = "200";
        public const string Success2 = "201";
        public const string Success3 = "202";
        public const string Success4 = "203";
        public const string Success5 = "204";
        public const string Success6 = "205";
        public const string PaymentRequired = "402";
        public const string LimitMaxDevice = "4031";
        public const string LimitMaxDevice2 = "4032";
        public const string LimitMaxDevice3 = "4033";
        public const string LimitMaxDevice4 = "4034";
    }

    /// <summary>
    /// Verdict codes of the policy server, the same values as ZSTPResponseCodeEnum.
    /// </summary>
    public enum BradazaCode : ushort
    {
        ACL_PERMIT = (ushort)Dtos.ZstpDtos.ZSTPResponseCodeEnum.Direct,
        MAL_REDIRECT = (ushort)Dtos.ZstpDtos.ZSTPResponseCodeEnum.SecurityIssue,
        UNCATEGORIZED_TYPE_1 = (ushort)Dtos.ZstpDtos.ZSTPResponseCodeEnum.ContentFilterPolicy,
        UNCATEGORIZED_TYPE_2 = (ushort)Dtos.ZstpDtos.ZSTPResponseCodeEnum.BlockListUrl,
        TOKEN_AUTHENTICATION_FAIL = (ushort)Dtos.ZstpDtos.ZSTPResponseCodeEnum.Forbidden,
    }
}
