/*
 * Data shapes for the payment service's JSON: terminals and the list of them, completed
 * transactions, transaction and report requests, responses, and signature and error messages.
 * ReceiptObjects turns a list of receipt lines into plain text: text lines print their value, and
 * layout line types become fixed separator, box or paper-feed blocks ending in CRLF.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace CalmeTro
{
    public class Terminal
    {
        /// <summary>
        /// error starts as an empty list, so callers can add to it or count it without a null
        /// check.
        /// </summary>
        public Terminal()
        {
            error = new List<String>();
        }
        public String tid { get; set; }
        public Terminal_Status status { get; set; }
        public Currency currency { get; set; }
        public IList<Terminal_Capability> capabilities { get; set; }
        public String location { get; set; }
        public IList<String> error { get; set; }
        public String friendlyName { get; set; }
        /// <summary>
        /// With friendlyName "Till 1" and tid "T123" this gives "Till 1(T123)". With only a tid it
        /// gives "(T123)". With neither it falls back to the type name from base.ToString.
        /// </summary>
        public override string ToString()
        {
            String szRet = "";
            if (!String.IsNullOrEmpty(friendlyName))
            {
                szRet += friendlyName;
            }
            if (!String.IsNullOrEmpty(tid))
            {
                szRet += "(" + tid + ")";
            }
            if (String.IsNullOrEmpty(szRet))
            {
                return base.ToString();
            }
            return szRet;
        }
        public Boolean printLocally = false;
        public Boolean showInList = true;
        public Boolean includeInReports = true;

    }

    public class AvailableTerminals
    {
        public IList<Terminal> terminals { get; set; }
    }

    public class Transaction
    {
        public int amountBase { get; set; }
        public int amountCashBack { get; set; }
        public int amountGratuity { get; set; }
        public int amountTotal { get; set; }
        public String applicationID { get; set; }
        public String applicationLabel { get; set; }
        public String authCode { get; set; }
        public String cardSchemeName { get; set; }
        /// <summary>
        /// DefaultValue records UNDEFINED as the default; Json.NET consults it only when a
        /// DefaultValueHandling setting asks it to.
        /// </summary>
        [DefaultValue(VerificatonMethod.UNDEFINED)]
        public VerificatonMethod cardHolderVerificationMethod { get; set; }
        [DefaultValue(Currency.UNDEFINED)]
        public Currency currency { get; set; }
        public String dateOfExpiry { get; set; }
        public String dateOfStart { get; set; }
        public String location { get; set; }
        /// <summary>
        /// The progress states reported during this transaction, using the Notifications values.
        /// </summary>
        public IList<Notifications> notifications { get; set; }
        [DefaultValue(PaymentMethod.UNDEFINED)]
        public PaymentMethod paymentMethod { get; set; }
        public String primaryAccountNumber { get; set; }
        public String primaryAccountNumberSequence { get; set; }
        /// <summary>
        /// Holds separate MERCHANT and CUSTOMER line lists, named like the matching ReceiptType
        /// members.
        /// </summary>
        public ReceiptData receiptLines { get; set; }
        public String requestId { get; set; }
        public String transactionId { get; set; }
        public String transactionNumber { get; set; }
        [DefaultValue(TransactionResult.UNDEFINED)]
        public TransactionResult transactionResult { get; set; }
        public String transactionTime { get; set; }
        [DefaultValue(TransactionResultType.UNDEFINED)]
        public TransactionResultType transactionType { get; set; }
        /// <summary>
        /// TimeoutErrorResult overwrites this with the error title.
        /// </summary>
        [DefaultValue("")]
        public String userMessage { get; set; }
    }

    public class TransactionRequest
    {
        public TransactionRequestType transactionType { get; set; }
        /// <summary>
        /// Nullable, so a request can leave amount, cashback and currency unset as null.
        /// </summary>
        public Int32? amount { get; set; }
        public Int32? amountCashback { get; set; }
        public Currency? currency { get; set; }
    }

    public class RequestResponse
    {
        public String requestId { get; set; }
        public String location { get; set; }
    }

    public class ReceiptLine
    {
        public IList<ReceiptLineFormat> format { get; set; }
        public ReceiptLineType type { get; set; }
        public String value { get; set; }
    }

    public class ReceiptData
    {
        public IList<ReceiptLine> MERCHANT { get; set; }
        public IList<ReceiptLine> CUSTOMER { get; set; }
    }

    public class SignatureState
    {
        public Boolean accepted { get; set; }
    }

    public class statusMessage
    {
        public IList<string> status { get; set; }
    }
    public class VerifySignatureResponse
    {
        public statusMessage messages { get; set; }
    }

    public class errorMessage
    {
        public IList<string> error { get; set; }
    }

    public class ErrorResponse
    {
        /// <summary>
        /// Each key maps to a list of message strings; the key names come from the service's reply.
        /// </summary>
        public Dictionary<string, IList<string>> messages { get; set; }
    }

    public class ReportRequest
    {
        public ReportType reportType { get; set; }
    }

    public class ReportResponse
    {
        public IList<ReceiptLine> reportLines { get; set; }
        public String reportTime { get; set; }
        public ReportType reportType { get; set; }
        public ReportResult reportResult { get; set; }
        public string tpi { get; set; }
        public string requestId { get; set; }
        public string location { get; set; }
        public IList<ReportNotifications> notifications { get; set; }
    }

    internal class ReceiptObjects
    {
        public static String ControlCharString = "§";
        /// <summary>
        /// Each separator and box ends in CRLF, so it always sits on its own line in ReceiptText
        /// output.
        /// </summary>
        public static String strLineSeperator =
            "    ----------------    \r\n";

        public static String strDoubleLineSeperator =
            "    ================    \r\n";

        /// <summary>
        /// Five CRLF pairs, giving blank lines to feed the ticket.
        /// </summary>
        public static String strTicketFeed = "\r\n\r\n\r\n\r\n\r\n";

        public static String strVoidBox =
            " * * * * * * * * * * * \r\n" +
            " *        V O I D    *\r\n" +
            " * * * * * * * * * * * \r\n";

        public static String strDeclineBox =
            " * * * * * * * * * * * \r\n" +
            " *   D E C L I N E D  *\r\n" +
            " * * * * * * * * * * * \r\n";

        /// <summary>
        /// The receipt as text, one line per receipt line; formats are not rendered.
        /// </summary>
        public static String ReceiptText(IList<ReceiptLine> lines)
        {
            StringBuilder sbText = new StringBuilder();
            // lines must be non-null. Each line appends exactly one block, in list order.
            foreach (ReceiptLine line in lines)
            {
                // For example, [TEXT "Total 5.00", LINE_SEPARATOR_SINGLE, TICKET_FEED] gives
                // "Total 5.00\r\n", then the single separator, then five CRLFs.
                switch (line.type)
                {
                    case ReceiptLineType.CARRIAGE_RETURN:
                        sbText.Append("\r\n");
                        break;
                    case ReceiptLineType.LINE_SEPARATOR_SINGLE:
                        sbText.Append(strLineSeperator);
                        break;
                    case ReceiptLineType.LINE_SEPARATOR_DOUBLE:
                        sbText.Append(strDoubleLineSeperator);
                        break;
                    case ReceiptLineType.BOX_DECLINE:
                        sbText.Append(strDeclineBox);
                        break;
                    case ReceiptLineType.BOX_VOID:
                        sbText.Append(strVoidBox);
                        break;
                    case ReceiptLineType.TICKET_FEED:
                        sbText.Append(strTicketFeed);
                        break;
                    // Covers TEXT, UNDEFINED and any other type. A null value appends only CRLF,
                    // because string concatenation treats null as empty.
                    default:
                        sbText.Append(line.value + "\r\n");
                        break;
                }
            }
            return sbText.ToString();
        }
    }
}
