/*
 * Shared enums naming where a message came from and what kind of message it is.
 */
namespace Lib_Shared
{
    public enum MessageSource : byte
    {
        Undefined,
        POS,
        OLO,
        Cloud,
        OrderHub,
        POSWebJob,
        LoyaltyAPI
    }

    public enum MessageType
    {
        Generic,
        Campaign,
        SurveyInvite,
        SurveyReminder,
        SurveyIncentive
    }
}
