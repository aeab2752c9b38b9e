/*
 * Localised messages for license-file, device-match and activation or payment code errors.
 */
namespace EvdeVan.Licensing
{
    /// <summary>
    /// Get-only members; each implementation supplies the text for every error.
    /// </summary>
    public interface IDeviceLicenseErrorLanguage
    {
        string ErrorCorruptLicenseFile { get; }
        string ErrorDeviceDoesNotMatch { get; }
        string ErrorDeviceNoSerial { get; }
        string ErrorGotPaymentCode { get; }
        string ErrorInvalidActivationCode { get; }
        string ErrorInvalidPaymentCode { get; }
        string ErrorPermissionLicenseFile { get; }
        string ErrorWriteFile { get; }
    }
}
