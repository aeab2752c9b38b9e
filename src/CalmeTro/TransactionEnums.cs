/*
 * Declares three enums covering verification method, transaction kind and outcome, each bound by
 * its attribute to its own Newtonsoft.Json converter.
 */
using Newtonsoft.Json;

namespace CalmeTro {
    
    [JsonConverterAttribute(typeof(VerificatonMethodEnumConverter))]
    public enum VerificatonMethod {
        
        /// <summary>
        /// As the first member, UNDEFINED has value 0, so default(VerificatonMethod) or an unset
        /// field reads as UNDEFINED.
        /// </summary>
        UNDEFINED,
        
        NONE,

        PIN,

        SIGNATURE,

        DEVICE,

        UNKNOWN
    }
    
    [JsonConverterAttribute(typeof(TransactionResultTypeEnumConverter))]
    public enum TransactionResultType {
        
        /// <summary>
        /// Values follow declaration order, so SALE is 4; inserting or reordering members renumbers
        /// the later ones.
        /// </summary>
        UNDEFINED,

        LOGON,

        REFUND,

        REFUND_REVERSAL,

        SALE,

        SALE_REVERSAL,

        DUPLICATE
    }
    
    [JsonConverterAttribute(typeof(TransactionResultEnumConverter))]
    public enum TransactionResult
    {
        UNDEFINED,

        SUCCESSFUL,

        DECLINED,

        VOID,

        UNSUCCESSFUL,

        CANCELLED,

        TIMED_OUT
    }
}
