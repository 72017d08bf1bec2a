/*
 * Pin-prompt variant of the certificate password action. Its delegate takes a string to produce
 * SignedData, and Pin can be set after construction.
 */
using System;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
    public override string Type => "enterPasswordCertificatePin";

    /// <summary>
    /// remedyProperties may be null, which passes a null name to the base.
    /// </summary>
    public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties,
        Func<string, SignedData> createSignedDataFunction, string groupId) : base(id, message, remedyProperties?.Name, groupId)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }
    public Func<string, SignedData> CreateSignedDataFunction { get; }
    public string Pin { get; set; }
}
