/*
 * Defines two enumerations whose members carry user-facing text in a DescriptionAttribute, so the
 * message for a value can be read back through reflection instead of a separate lookup table.
 * IpsactiveError lists outcomes of license activation and deactivation, from success codes through
 * network, signature, server-side and local installation failures. LicenseModes lists the license
 * editions a product can run under. Both depend on their numeric values, so the numbering rules
 * noted on each type matter when members are added.
 */
using System.ComponentModel;

namespace FileAccessNativeMessaging
{
    /// <summary>
    /// Only the first four members have explicit values and the rest are numbered implicitly, so
    /// inserting or reordering a member after the fourth shifts the number of every member below
    /// it.
    /// </summary>
    internal enum IpsactiveError
    {
        [Description("The Priveren product license was deactivated on this computer.")]
        SUCCESSFUL_DEACTIVATION = 0,
        [Description("Activation successful.")]
        SUCCESSFUL_ACTIVATION = 1,
        [Description("Online license activation could not be completed because an Internet connection to the Priveren server could not be established. Please try the offline activation.")]
        SUCCESS_LICENSE_OFFLINE = 2,
        [Description("Online license activation could not be completed because an Internet connection to the Priveren server could not be established. Please try the offline activation.")]
        ERROR_OFFLINE_ACTIVATION_FILE = 3,
        [Description("A network error (socket send) has occurred. Please check your network connection and try again, or use the offline activation")]
        ERROR_SOCKET_SEND,
        [Description("A network error (socket receive) has occurred. Please check your network connection and try again, or use the offline activation.")]
        ERROR_SOCKET_RECEIVE,
        [Description("The license does not match your system - please reactivate.")]
        ERROR_LICENSE_SIGNATURE_NOMATCH,
        [Description("The license is invalid - please reactivate.")]
        ERROR_LICENSE_SIGNATURE_NOTFOUND,
        [Description("There was a communication error. Please try again later,or use the offline activation.")]
        SERVER_FAILURE_COMMUNICATION_ERROR,
        [Description("Invalid Activation Key and/or credentials.")]
        SERVER_FAILURE_INVALID_CREDENTIALS,
        [Description("The maximum number of activations allowed for this Serial Number has been reached. Please, deactivate one of the other seats before trying again.")]
        SERVER_FAILURE_MAX_ACTIVATIONS_EXCEEDED,
        [Description("The license you entered does not match this version of iMacros.")]
        SERVER_FAILURE_NOT_LICENSED_FOR_VERSION,
        [Description("The seat name for the mulitple-activation Priveren product license has already been used. Enter a different seat name or deactivate the previous license.")]
        SERVER_FAILURE_DUPLICATE_OR_INVALID_SEAT,
        [Description("Registration required.")]
        SERVER_FAILURE_REGISTRATION_REQUIRED,
        [Description("There is a duplicate email for this activation of iMacros.")]
        SERVER_FAILURE_DUPLICATE_EMAIL,
        [Description("Invalid activation request date. Please set your system's clock to today.")]
        RESPONSE_CODE_INVALID_SYSTEM_DATE,
        [Description("License file not found. You have to activate before deactivating.")]
        LICENSE_NOFILE,
        [Description("It looks like this license file is invalid and you should re-activate.")]
        ERROR_SIGNATURE_NOT_FOUND,
        [Description("The entered code is not a valid Priveren Serial Number.")]
        InvalidSerial,
        [Description("There was an installation problem. Please reinstall iMacros FileAccess.")]
        IpsactiveNotInstalled,
        [Description("The license file could not be saved. Please use manual activation.")]
        CannotSaveLicenseFile,
        /// <summary>
        /// Counting on from 4, this member is 21. Casting an integer with no matching member yields
        /// that number rather than this value.
        /// </summary>
        [Description("An unknown error ocurred. Please contact support.")]
        Unknown
    }

    /// <summary>
    /// Every member has an explicit value from 0 to 8, so moving members does not change their
    /// numbers.
    /// </summary>
    internal enum LicenseModes
    {
        [Description("Trial Version")]
        Unregistered = 0,
        [Description("Free Edition")]
        Freeware = 1,
        [Description("iMacros Personal Edition")]
        Personal = 2,
        [Description("iMacros Professional Edition")]
        Professional = 3,
        [Description("iMacros Enterprise Edition")]
        Enterprise = 4,
        [Description("iMacros Enterprise Player")]
        Player = 5,
        [Description("Evaluation Version")]
        Evaluation = 6,
        [Description("iDrone Edition")]
        iDrone = 7,
        [Description("Beta Version")]
        Beta = 8
    }

}
