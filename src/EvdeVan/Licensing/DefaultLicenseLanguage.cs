/*
 * Supplies fixed English text for license error messages and for the activation and payment-code
 * forms, serving both language interfaces from one sealed class. Every property returns a constant
 * literal, so an instance holds no state and any number of instances give the same text.
 */
namespace EvdeVan.Licensing {
    /// <summary>
    /// This is the default language for the activation form. This is used
    /// when no language is assigned.
    /// </summary>
    public sealed class DefaultLicenseLanguage : IDeviceLicenseErrorLanguage, IDeviceActivationFormLanguage {
        public string ErrorCorruptLicenseFile => "Unable to Read License File!";

        public string ErrorPermissionLicenseFile => "Unable to Read License File. Permissions!";

        public string ErrorDeviceNoSerial => "Cannot Read the Device Hardware!";

        public string ErrorDeviceDoesNotMatch => "The Device Hardware does not match!";

        public string ErrorInvalidActivationCode => "Invalid Activation Code!";

        public string ErrorInvalidPaymentCode => "Invalid Payment Code!";

        public string ErrorWriteFile => "Cannot write license file!";

        public string ErrorGotPaymentCode => "Payment code already Entered!";

        /// <summary>
        /// The properties from here on give form titles, field labels and button captions rather
        /// than error messages, and are likewise plain literals.
        /// </summary>
        public string ActivationFormTitle => "Self Service Activation";
        public string LabelDeviceCode => "Device Code";
        public string LabelActivationCode => "Activation Code";
        public string LabelDaysLeft => "Days Left";
        public string ButtonTextActivate => "Activate Self Service";
        public string ButtonTextActivated => "Activated ";
        public string ButtonTextEnterPaymentCode => "Enter Payment Code";
        public string ButtonTextPaymentCodeEntered => "Payment Code Entered";
        public string PaymentCodeFormTitle => "Enter Payment Code";
        public string ButtonTextCL => "CL";
        public string ButtonTextOK => "OK";
    }
}
