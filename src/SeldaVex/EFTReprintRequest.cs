namespace SeldaVex {
    /// <summary>
    /// Uses the same field positions as the report request, without the report type.
    /// </summary>
    public class EFTReprintRequest : EFTRequest {
        /// <summary>
        /// Till Number that's received from the till
        /// </summary>
        public int TillNumber => GetIntValue(5);

        /// <summary>
        /// Site Number received from the till
        /// </summary>
        public int SiteNumber => GetIntValue(6);

        /// <summary>
        /// Vesion number of the till if 0 default determined by TillNumber
        /// </summary>
        public int TillVersion {
            get {
                // A missing or unparsable field 8 reads as 0. Till number 3 gives 6400, till
                // number 0 gives 6200.
                var version = GetIntValue(8);
                if (version == 0) {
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

        public EFTReprintRequest(string data, CalmeTro.SaleSource source = CalmeTro.SaleSource.WINDOWS_MESSAGE) : base(data, source) {
        }
    }
}
