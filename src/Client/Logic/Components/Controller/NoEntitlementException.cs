using System;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The user signed in but the controller granted no site.
/// </summary>
public class NoEntitlementException : Exception
{
    public NoEntitlementException() : base("No entitlement token was received.")
    {
    }
}
