namespace SeldaVex {
    /// <summary>
    /// Fields: 0 command, 1 amount, 2 cashback, 3 consec, 4 gratuity, 5 till, 6 site, 7 pre auth, 8
    /// version, 9 licence, 10 country, 11 flag. A flag of 5 sets bits 0 and 2, meaning pre-auth and
    /// card keyed.
    /// </summary>
    public class EFTSaleRequest : EFTRequest {
        /// <summary>
        /// the amount of the transaction in pence
        /// </summary>
        public int Amount => GetIntValue(1);

        /// <summary>
        /// Cashback for the transaction
        /// </summary>
        public int CashBack => GetIntValue(2);

        /// <summary>
        /// Clerp number for the user of the till 
        /// </summary>
        public string Consec => GetValue(3);

        /// <summary>
        /// Sales Gratuity that's selected if any
        /// </summary>
        public int Gratuity => GetIntValue(4);

        /// <summary>
        /// Till Number that's received from the till
        /// </summary>
        public int TillNumber => GetIntValue(5);

        /// <summary>
        /// Site Number received from the till
        /// </summary>
        public int SiteNumber => GetIntValue(6);
        /// <summary>
        /// Pre Auth Setting for the transaction
        /// 0 regular transaction
        /// 1 Set pre auth flag
        /// 
        /// </summary>
        public int PreAuth => GetIntValue(7);

        /// <summary>
        /// Vesion number of the till if 0 default determined by TillNumber
        /// </summary>
        public int TillVersion {
            get {
                // Missing or unparsable text reads as 0 and triggers the default below.
                var version = this.GetIntValue(8);
                if (version == 0) {
                    // The default depends on whether a till number was sent: nonzero gives 6400,
                    // zero or absent gives 6200.
                    if (this.TillNumber != 0) {
                        version = 6400;
                    }
                    else {
                        version = 6200;
                    }
                }
                return version;
            }
        }

        /// <summary>
        /// License number 
        /// </summary>
        public string LicenseNumber => GetValue(9);

        /// <summary>
        /// Country Code
        /// </summary>
        public string Country => GetValue(10);

        /// <summary>
        /// Bitfield controlling the doage of the transaction
        /// Bit 0 Pre-auth
        /// Bit 1 Allow refund
        /// Bit 2 Allow Card Keyed
        /// Bit 3 Don't require confirmation
        /// Bit 4 Signature not required
        /// </summary>
        public int Flag => GetIntValue(11);

        /// <summary>
        /// Message Constructor
        /// </summary>
        public EFTSaleRequest(string data, CalmeTro.SaleSource source = CalmeTro.SaleSource.WINDOWS_MESSAGE) : base(data, source) {
        }
    }
}
