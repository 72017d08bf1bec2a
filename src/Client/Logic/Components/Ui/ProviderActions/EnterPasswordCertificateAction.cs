/*
 * User action for a certificate password prompt, carrying remedy properties and a delegate that
 * produces SignedData when invoked.
 */
using System;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Both members are get-only and set only by the constructor.
/// </summary>
public class EnterPasswordCertificateAction : UserAction
{
    public override string Type => "enterPasswordCertificate";

    /// <summary>
    /// remedyProperties may be null, and the base then receives a null name through the
    /// null-conditional.
    /// </summary>
    public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties,
        Func<SignedData> createSignedDataFunction, string groupId) : base(id, message, remedyProperties?.Name, groupId)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }
    public Func<SignedData> CreateSignedDataFunction { get; }
}
