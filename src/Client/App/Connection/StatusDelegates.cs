/*
 * Most of these are parameterless signals; only the SAML link, web link and stored settings
 * delegates carry data, and the SAML instance is a nullable Guid.
 */
using System;

namespace Shared.Client.App.Connection;

// The events StatusProvider raises towards the connected UI.

public delegate void CleanUpStateDelegate();

public delegate void ReadyDelegate();

public delegate void SamlLinkDelegate(string url, Guid? instance);

public delegate void SendCurrentStateDelegate();

public delegate void SendStoredSettingsDelegate(string secureStorageBlob);

public delegate void ShutdownDelegate();

public delegate void SuspendOrResumeDelegate();

public delegate void WeblinkActivatedDelegate(string url);
