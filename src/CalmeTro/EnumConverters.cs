using System;
using Newtonsoft.Json;

namespace CalmeTro
{
    /// <summary>
    /// Reads an enum of the service by name through SafeEnumConvert and writes the member's name.
    /// </summary>
    public class SafeEnumConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return SafeEnumConvert<T>.FromJson(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }

    public class VerificatonMethodEnumConverter : SafeEnumConverter<VerificatonMethod> { }
    public class TransactionResultTypeEnumConverter : SafeEnumConverter<TransactionResultType> { }
    public class TransactionResultEnumConverter : SafeEnumConverter<TransactionResult> { }
    public class CurrencyEnumConverter : SafeEnumConverter<Currency> { }
    public class NotificationsEnumConverter : SafeEnumConverter<Notifications> { }
    public class PaymentMethodEnumConverter : SafeEnumConverter<PaymentMethod> { }
    public class ReceiptLineFormatEnumConverter : SafeEnumConverter<ReceiptLineFormat> { }
    public class ReceiptLineTypeEnumConverter : SafeEnumConverter<ReceiptLineType> { }
    public class ReceiptTypeEnumConverter : SafeEnumConverter<ReceiptType> { }
    public class ReportNotificationsEnumConverter : SafeEnumConverter<ReportNotifications> { }
    public class ReportResultEnumConverter : SafeEnumConverter<ReportResult> { }
    public class ReportTypeEnumConverter : SafeEnumConverter<ReportType> { }
    public class Terminal_CapabilityEnumConverter : SafeEnumConverter<Terminal_Capability> { }
    public class Terminal_StatusEnumConverter : SafeEnumConverter<Terminal_Status> { }
    public class TransactionRequestTypeEnumConverter : SafeEnumConverter<TransactionRequestType> { }
}
