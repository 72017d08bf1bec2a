namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public enum ControlChannelType
{
    DisplayMessage,
    Otp,
    Reason,
    RenewPassword,
    Renewal,
    Revocation,
    SessionRemoved
}

/// <summary>
/// An event a gateway sent down the control channel.
/// </summary>
public interface IControlChannelAction
{
    ControlChannelType Type { get; }
}

/// <summary>
/// A remedy action the user answers; actions sharing a GroupId are alternatives (one of them).
/// </summary>
public interface IRemedyControlChannelAction : IControlChannelAction
{
    string Message { get; }

    string ActionIdentifier { get; }

    string GroupId { get; }
}

public interface ITokenAction : IControlChannelAction
{
    string TokenId { get; }

    int TimeLeft { get; }
}
