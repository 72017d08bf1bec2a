using System;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Both members are get-only and never assigned in this class.
/// </summary>
public class EnterPasswordCertificateAction : UserAction
{
    public override string Type => "enterPasswordCertificate";

    public RemedyProperties RemedyProperties { get; }
    public Func<SignedData> CreateSignedDataFunction { get; }
}
