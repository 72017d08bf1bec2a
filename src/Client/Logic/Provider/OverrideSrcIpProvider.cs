/*
 * Holds an override source IP and raises OnOverrideSrcUpdated only when an assignment actually
 * changes the string value.
 */
using System;

namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private string _overrideSrcIp;

    public event Action OnOverrideSrcUpdated;

    public string OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            string prev = _overrideSrcIp;
            _overrideSrcIp = value;

            if (_overrideSrcIp != prev)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
