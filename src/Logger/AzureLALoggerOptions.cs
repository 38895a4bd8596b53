using Microsoft.Extensions.Logging;

namespace Lib_Shared.Logger
{
    /// <summary>
    /// Settings of the Log Analytics logger: the lowest level it keeps, the Entra ID app it signs
    /// in as, and the data collection endpoint, rule and stream it uploads to.
    /// </summary>
    public class AzureLALoggerOptions
    {
        public LogLevel LogLevel { get; set; }
        public string TenantId { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string LogAnalyticsEndPoint { get; set; } = string.Empty;
        public string RuleId { get; set; } = string.Empty;
        public string StreamName { get; set; } = string.Empty;
    }
}
