namespace SeldaVex {
    using System;

    /// <summary>
    /// Serialized by ToPipeString as a pipe string whose first field is always 2.
    /// </summary>
    public class EFTResponse {
        /// <summary>
        /// Type of Response
        /// </summary>
        public enum EFTResultType {
            FAILED = 0,
            OK = 1,
            ERROR = 2,
            ERRORLOCK = 3,
        };

        /// <summary>
        /// Response Code to the Till
        /// </summary>
        public EFTResultType Result { get; set; }

        /// <summary>
        /// Amount Returned from SALE operation
        /// This is sent so a VectorIt till can determine if the transaction went through
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// Cashback Returned from SALE operation
        /// This is sent so a VectorIt till can determine if the transaction went through
        /// </summary>
        public int Cashback { get; set; }

        /// <summary>
        /// Gratuity value on the card that was inserted
        /// This is sent so a VectorIt till can determine if the transaction went through
        /// </summary>
        public int Gratuity { get; set; }

        /// <summary>
        /// Pre Auth Return Value
        /// 0 Normal transaction
        /// 1 Return pre authorisation number successfully;
        /// -1	Resubmit the transaction with invoice number filled and pre auth flag is on.
        /// -2	Cancelled by user
        /// </summary>
        public int PreAuthRef { get; set; }

        /// <summary>
        /// message to display to the customer on a successfull operation
        /// </summary>
        public string DisplayMessage { get; set; }

        public EFTResponse() {
            // A default response is a decline with the text "Declined".
            Result = EFTResultType.FAILED;
            Amount = 0;
            Cashback = 0;
            Gratuity = 0;
            PreAuthRef = 0;
            DisplayMessage = "Declined";
        }

        /// <summary>
        /// PreAuthRef stays 0 and DisplayMessage stays null here. A null message is written as an
        /// empty last field.
        /// </summary>
        public EFTResponse(EFTResultType result, int nAmount, int nCashBack, int nGratuity) {
            Result = result;
            Amount = nAmount;
            Cashback = nCashBack;
            Gratuity = nGratuity;
        }

        public EFTResponse(EFTResultType result, int nAmount, int nCashBack, int nGratuity, int nPreAuthRef,
            string szDisplayMessage)
            : this(result, nAmount, nCashBack, nGratuity) {
            PreAuthRef = nPreAuthRef;
            DisplayMessage = szDisplayMessage;
        }

        public string ToPipeString() {
            // OK, 1000, 0, 0, 0, "Approved" gives "2|1|1000|0|0|0|Approved". The message is last,
            // so any '|' in it only adds trailing fields.
            return $"2|{(int)Result}|{Amount}|{Cashback}|{Gratuity}|{PreAuthRef}|{DisplayMessage}";
        }

        public static EFTResponse ErrorResponse(string szError) {
            // Errors carry zero amounts and the error text as the display message.
            return new EFTResponse(EFTResultType.ERROR, 0, 0, 0, 0, szError);
        }

        public static EFTResponse DeclinedResponse(string szMsg = null) {
            // Only null is replaced. An empty string is sent as given.
            if (szMsg == null) {
                szMsg = "Declined";
            }
            return new EFTResponse(EFTResultType.FAILED, 0, 0, 0, 0, szMsg);
        }
    }
}
