/*
 * Immutable broker id and address, read from JSON through its constructor using the lowercase
 * property names, with value equality over both strings.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

[method: JsonConstructor]
public readonly struct ConnectionBroker(string id, string address)
{
    [JsonPropertyName("id")]
    public string Id { get; } = id;

    [JsonPropertyName("address")]
    public string Address { get; } = address;

    public override string ToString() => $"Id: {Id}, Address: {Address}";

    #region Equality members

    /// <summary>
    /// string.Equals compares ordinally and treats two nulls as equal, so two default instances are
    /// equal.
    /// </summary>
    private bool Equals(ConnectionBroker other) => string.Equals(Address, other.Address) && string.Equals(Id, other.Id);

    public override bool Equals(object? obj) => obj is ConnectionBroker broker && Equals(broker);

    /// <summary>
    /// Combines the strings with multiplier 397 in unchecked arithmetic so overflow wraps; a null
    /// string adds 0, so a default instance hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            int hashCode = Address != null ? Address.GetHashCode() : 0;
            hashCode = hashCode * 397 ^ (Id != null ? Id.GetHashCode() : 0);

            return hashCode;
        }
    }

    public static bool operator ==(ConnectionBroker left, ConnectionBroker right) => left.Equals(right);

    public static bool operator !=(ConnectionBroker left, ConnectionBroker right) => !left.Equals(right);

    #endregion
}
