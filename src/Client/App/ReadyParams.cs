namespace Shared.Client.App;

/// <summary>
/// What the UI sends with "ready".
/// </summary>
public class ReadyParams
{
    public bool AutoLogin { get; set; }

    public string StoredSettingsBlob { get; set; }
}
