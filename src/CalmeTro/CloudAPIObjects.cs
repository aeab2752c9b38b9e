/*
 * Event-argument types carry transaction, report, receipt, terminal-list and error results to
 * handlers. The enums hold the values exchanged as JSON. SafeEnumConvert maps a JSON string to an
 * enum member by name, ignoring case; for the enums here, empty or unmatched text yields UNDEFINED
 * (0). ErrorResult builds a failed result that always holds a non-null Transaction.
 * TimeoutErrorResult relies on that Transaction and marks it TIMED_OUT.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CalmeTro
{
    public class TransactionResultArgs : EventArgs
    {
        public Transaction transactionResult { get; set; }
        public String tid { get; set; }
        public ErrorDetails error { get; set; }
        /// <summary>
        /// Wraps one message in an ErrorDetails flagged for on-screen display. tid is copied from
        /// trn when one is passed, otherwise it stays null.
        /// </summary>
        public static TransactionResultArgs ErrorResult( string szTitle, string szMessage, Transaction trn=null )
        {
            TransactionResultArgs trnRet = new TransactionResultArgs()
            {
                transactionResult = trn,
                tid = trn?.transactionId,
                error = new ErrorDetails()
                {
                    bShowOnScreen = true,
                    ErrorMessage = new string[] { szMessage },
                    title = szTitle
                }
            };
            // With no trn passed, a placeholder Transaction with result UNDEFINED is created, so
            // callers and TimeoutErrorResult can read or set transactionResult fields without a
            // null check.
            if (trnRet.transactionResult == null)
            {
                trnRet.transactionResult = new Transaction()
                {
                    transactionResult = TransactionResult.UNDEFINED
                };
            }
            return trnRet;
        }
        /// <summary>
        /// The title is used both as the error title and as the transaction's userMessage. For
        /// example, title "Timeout" and message "No reply" give error text "Timeout: No reply" and
        /// userMessage "Timeout".
        /// </summary>
        public static TransactionResultArgs TimeoutErrorResult(string szTitle, string szMessage)
        {
            TransactionResultArgs trnRet = ErrorResult(szTitle, szMessage);
            // transactionResult cannot be null here, because ErrorResult creates one when no trn
            // is given.
            trnRet.transactionResult.transactionResult = TransactionResult.TIMED_OUT;
            trnRet.transactionResult.userMessage = szTitle;
            return trnRet;
        }
    }

    public class TransactionStateUpdateArgs : EventArgs
    {
        public IList<Notifications> transactionStates { get; set; }
    }

    public class ReceiptEventArgs : EventArgs
    {
        public IList<ReceiptLine> lines { get; set; }
        public int nTargetPrinter { get; set; }
        public String fromTID { get; set; }

        public ReceiptType receiptType { get; set; }
    }

    public class ReportResultEventArgs : EventArgs
    {
        public ReportResult result { get; set; }
        public IList<ReceiptLine> reportLines { get; set; }
        public ErrorDetails error { get; set; }
    }

    /// <summary>
    /// A notification of the self-service poll, with the service's user message, for the till's
    /// display.
    /// </summary>
    public class DisplayEvent : EventArgs
    {
        public Notifications notification { get; set; }
        public String userMessage { get; set; }

        public DisplayEvent(Notifications notification, String userMessage)
        {
            this.notification = notification;
            this.userMessage = userMessage;
        }
    }

    public class ErrorDetails
    {
        public String title { get; set; }
        public String[] ErrorMessage { get; set; }
        public Boolean bShowOnScreen { get; set; }
        /// <summary>
        /// Joins the title and each message with single spaces. For example, title "Card" with
        /// messages {"Declined","Retry"} gives "Card: Declined Retry". ErrorMessage must be
        /// non-null, since the loop iterates it directly.
        /// </summary>
        public override string ToString()
        {
            String szRet = title + ":";
            foreach(String szMsg in ErrorMessage)
            {
                szRet += " " + szMsg;
            }
            return szRet;
        }
    }

    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Created up front, so a handler can fill in title and messages at once.
        /// </summary>
        public ErrorDetails errorDetail = new ErrorDetails();
    }

    public class PDQListArgs : EventArgs
    {
        public AvailableTerminals terminalList { get; set; }
        public ErrorDetails error { get; set; }
    }

    public class TransactionStartArgs
    {
        public TransactionRequest transaction;
        public Terminal targetTerminal;
    }

    public class ReportStartArgs
    {
        public ReportRequest report;
        public Terminal targetTerminal;
    }
    [Newtonsoft.Json.JsonConverter(typeof(CurrencyEnumConverter))]
    public enum Currency
    {
        UNDEFINED    = 0
        , GBP			// = 1 
        , EUR			// = 2
    }
    /// <summary>
    /// T must be an enum type; Enum.GetValues throws an ArgumentException for any other type.
    /// </summary>
    internal static class SafeEnumConvert<T>
    {
        public static T FromJson(Newtonsoft.Json.JsonReader reader )
        {
            // Enum.GetValues orders members by value, so First() is the lowest-valued member,
            // which is UNDEFINED in these enums.
            var enumList = Enum.GetValues(typeof(T)).Cast<T>().ToList();
            string szEnum = reader.Value?.ToString();
            if (string.IsNullOrEmpty(szEnum))
            {
                // A null token value and an empty string both fall back to the default member.
                return enumList.First();
            }
            // Matches on member name with invariant culture, ignoring case. For example,
            // "approved" gives Notifications.APPROVED.
            T enumValue = enumList.FirstOrDefault(e => szEnum.Equals(e.ToString(), StringComparison.InvariantCultureIgnoreCase));
            if (enumValue != null)
            {
                return enumValue;
            }
            Trace.WriteLine("Caught Undefined Enum " + typeof(T).Name + "." + reader.Value.ToString());
            return enumList.First();
        }
    }
    /// <summary>
    /// Transaction progress states; they appear in TransactionStateUpdateArgs, DisplayEvent and
    /// Transaction.notifications.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(NotificationsEnumConverter))]
    public enum Notifications
    {
        UNDEFINED    = 0
        , APPROVED			// = 1 
        , BAD_SWIPE			// = 2 
        , CARD_ERROR			// = 3 
        , CARD_EXPIRED			// = 4 
        , CARD_NOT_SUPPORTED			// = 5 
        , CONNECTING			// = 6 
        , CONNECTION_MADE			// = 7 
        , DECLINED			// = 8 
        , DECLINED_BY_CARD			// = 9 
        , INSERT_CARD			// = 10 
        , PIN_ENTRY			// = 11 
        , PLEASE_WAIT			// = 12 
        , PRESENT_CARD			// = 13 
        , PRESENT_ONLY_ONE_CARD			// = 14 
        , PROCESSING_ERROR			// = 15 
        , REMOVE_CARD			// = 16 
        , RETRYING			// = 17 
        , REQUEST_SENT			// = 18 
        , RE_PRESENT_CARD			// = 19 
        , SIGNATURE_VERIFICATION			// = 20 
        , SIGNATURE_VERIFICATION_PROCESS_COMPLETED			// = 21 
        , SIGNATURE_VERIFICATION_PROCESS_COULD_NOT_BE_COMPLETED			// = 22 
        , SIGNATURE_VERIFICATION_IN_PROGRESS			// = 23 
        , SIGNATURE_VERIFICATION_TIMEOUT			// = 24 
        , TRANSACTION_FINISHED			// = 25 
        , TRANSACTION_STARTED			// = 26 
        , CANCELLING            // = 27
        , ATTEMPTING_CANCEL     // = 28
        , CANCELLED             // = 29
    }
    [Newtonsoft.Json.JsonConverter(typeof(PaymentMethodEnumConverter))]
    public enum PaymentMethod
    {
        /// <summary>
        /// UNKNOWN (1) is a separate member from UNDEFINED (0); a parse fallback gives UNDEFINED,
        /// not UNKNOWN.
        /// </summary>
        UNDEFINED    = 0,
        UNKNOWN			// = 1 
       , KEYED			// = 2 
       , SWIPED			// = 3 
       , ICC_CHIP			// = 4 
       , CONTACTLESS			// = 5 
    }
    [Newtonsoft.Json.JsonConverter(typeof(ReceiptLineFormatEnumConverter))]
    public enum ReceiptLineFormat
    {
        UNDEFINED    = 0
        , BOLD			// = 1 
        , DOUBLE_HEIGHT			// = 2 
        , DOUBLE_WIDTH			// = 3 
    }
    /// <summary>
    /// ReceiptObjects.ReceiptText turns each layout type into a fixed text block. TEXT and
    /// UNDEFINED lines print their value instead.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(ReceiptLineTypeEnumConverter))]
    public enum ReceiptLineType
    {
        UNDEFINED    = 0
        , TEXT			// = 1 
        , BOX_DECLINE			// = 2 
        , BOX_VOID			// = 3 
        , CARRIAGE_RETURN			// = 4 
        , LINE_SEPARATOR_SINGLE			// = 5 
        , LINE_SEPARATOR_DOUBLE			// = 6 
        , TICKET_FEED			// = 7 
    }
    /// <summary>
    /// CUSTOMER and MERCHANT have the same names as the two lists in ReceiptData.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(ReceiptTypeEnumConverter))]
    public enum ReceiptType
    {
          UNDEFINED     = 0
        , CUSTOMER      // = 1
        , MERCHANT      // = 2
        , REPORT        //= 3
    }
    [Newtonsoft.Json.JsonConverter(typeof(ReportNotificationsEnumConverter))]
    public enum ReportNotifications
    {
        UNDEFINED    = 0
        , REPORT_FINISHED			// = 1 
        , REPORT_STARTED			// = 2 
    }
    [Newtonsoft.Json.JsonConverter(typeof(ReportResultEnumConverter))]
    public enum ReportResult
    {
        UNDEFINED    = 0
        , TIMED_OUT			// = 1 
        , COMPLETED			// = 2 
    }
    [Newtonsoft.Json.JsonConverter(typeof(ReportTypeEnumConverter))]
    public enum ReportType
    {
        /// <summary>
        /// Both plain names and REPORT_-prefixed names exist; the prefixed ones match the report
        /// members of Terminal_Capability.
        /// </summary>
        UNDEFINED    = 0
        , END_OF_DAY			// = 1 
        , BANKING			// = 2 
        , X_BALANCE			// = 3 
        , Z_BALANCE			// = 4 
        , REPORT_END_OF_DAY         // = 5
        , REPORT_BANKING            // = 6
        , REPORT_X_BALANCE          // = 7
        , REPORT_Z_BALANCE          // = 8
    }
    /// <summary>
    /// Unlike the other enums here, this one carries no JsonConverter attribute.
    /// </summary>
    public enum SaleSource
    {
          WINDOWS_MESSAGE   = 0
        , WEBSOCKET         = 1
    }
    [Newtonsoft.Json.JsonConverter(typeof(Terminal_CapabilityEnumConverter))]
    public enum Terminal_Capability
    {
        UNDEFINED    = 0
        , SALE			// = 1 
        , REFUND			// = 2 
        , DUPLICATE			// = 3 
        , CANCEL_TRANSACTION			// = 4 
        , REPORT_END_OF_DAY			// = 5 
        , REPORT_BANKING			// = 6 
        , REPORT_X_BALANCE			// = 7 
        , REPORT_Z_BALANCE			// = 8 
        , TERMINAL_STATUS			// = 9 
    }
    [Newtonsoft.Json.JsonConverter(typeof(Terminal_StatusEnumConverter))]
    public enum Terminal_Status
    {
        UNDEFINED    = 0
       , AVAILABLE		// = 1 
       , BUSY			// = 2 
    }

    /// <summary>
    /// Used as TransactionRequest.transactionType; it has no CANCEL member, unlike
    /// Terminal_Capability.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(TransactionRequestTypeEnumConverter))]
    public enum TransactionRequestType
    {
        UNDEFINED    = 0
        , SALE			// = 1 
        , REFUND			// = 2 
        , DUPLICATE			// = 3 
    }
}
