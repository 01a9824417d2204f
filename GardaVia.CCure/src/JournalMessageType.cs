/*
 * Kinds of journal message; CardAdmitted is 0, so it is the default value.
 */
namespace GardaVia.CCure
{
    public enum JournalMessageType
    {
        CardAdmitted,
        CardRejected,
        LogMessage
    }

}
