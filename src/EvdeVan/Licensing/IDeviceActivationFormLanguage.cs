/*
 * Localised text that the device activation form reads for its titles, labels and button captions.
 */
namespace EvdeVan.Licensing
{
    /// <summary>
    /// All members are get-only, so each implementation fixes every caption itself.
    /// </summary>
    public interface IDeviceActivationFormLanguage
    {
        string ActivationFormTitle { get; }
        string LabelDeviceCode { get; }
        string LabelActivationCode { get; }
        string LabelDaysLeft { get; }
        string ButtonTextActivate { get; }
        string ButtonTextActivated { get; }
        string ButtonTextEnterPaymentCode { get; }
        string ButtonTextPaymentCodeEntered { get; }
        string PaymentCodeFormTitle { get; }
        string ButtonTextCL { get; }
        string ButtonTextOK { get; }
    }
}
