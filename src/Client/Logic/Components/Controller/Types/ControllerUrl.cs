using System;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The address of a profile's controller and the SPA mode its profile URL asked for.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url, string spa = null)
    {
        Url = url;
        Spa = spa;
    }

    public Uri Url { get; }

    public string Spa { get; }

    public override string ToString() => Url?.ToString();
}
