using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The sign-in that an on-boarding OTP was to complete has expired; the user signs in again.
/// </summary>
public class OnBoardingLoginException : Exception
{
    public OnBoardingLoginException() : base("The sign-in before the on-boarding one-time password has expired.")
    {
    }
}
