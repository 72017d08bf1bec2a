/*
 * Turns an OTP initialization response into the seed object that matches its Type string. Each
 * recognised type logs its arrival and builds its seed from only the response fields that type
 * uses. Any other Type, including null, falls through to NoSeed carrying only InputType.
 */
using System;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

internal static class OtpSeedContractExtension
{
    internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        // Matching is an exact, case-sensitive string comparison, so an unexpected spelling such
        // as "push" ends up in the default branch.
        switch (otpInitializationResponseContract.Type)
        {
            case "Secret":
                Log.Info("New OTP Secret is received.");
                return new SecretOtp(
                    otpInitializationResponseContract.Secret,
                    otpInitializationResponseContract.Barcode,
                    otpInitializationResponseContract.OtpAuthUrl,
                    otpInitializationResponseContract.InputType);

            case "RadiusChallenge":
                Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage,
                    otpInitializationResponseContract.State,
                    otpInitializationResponseContract.Timeout,
                    otpInitializationResponseContract.InputType);

            case "Push":
                Log.Info("Push OTP received.");
                return new PushOtp(otpInitializationResponseContract.SendPassword,
                    otpInitializationResponseContract.Timeout);

            case "Fido2":
                Log.Info("FIDO2 OTP received.");
                return new FIDO2Otp(otpInitializationResponseContract.Challenge,
                    otpInitializationResponseContract.IsRegistrationFlow);

            // Everything unrecognised is treated as a user whose seed is already set up, rather
            // than as an error.
            default:
                Log.Info("OTP seed is already initialized for this user.");
                return new NoSeed(otpInitializationResponseContract.InputType);
        }
    }
}
