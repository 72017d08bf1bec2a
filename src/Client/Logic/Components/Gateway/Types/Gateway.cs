/*
 * Immutable gateway entry with id, address, protocol and weight, built from JSON through its
 * constructor and compared by value over all four members.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

[method: JsonConstructor]
public readonly struct Gateway(string id, string address, string protocol, int weight)
{
    [JsonPropertyName("id")]
    public string Id { get; } = id;

    [JsonPropertyName("address")]
    public string Address { get; } = address;

    [JsonPropertyName("protocol")]
    public string Protocol { get; } = protocol;

    [JsonPropertyName("weight")]
    public int Weight { get; } = weight;

    public override string ToString() => $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";

    #region Equality members

    /// <summary>
    /// Gateways with the same id and address but a different weight or protocol are unequal;
    /// strings compare ordinally, two nulls as equal.
    /// </summary>
    private bool Equals(Gateway other) => Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);

    public override bool Equals(object? obj) => obj is Gateway gateway && Equals(gateway);

    /// <summary>
    /// Starts from Weight and folds in Protocol, Address and Id by multiplying by 397 and XOR-ing;
    /// unchecked lets products wrap, and a null string adds 0, so a default instance hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = Weight;
            hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);

            return hashCode;
        }
    }

    public static bool operator ==(Gateway left, Gateway right) => left.Equals(right);

    public static bool operator !=(Gateway left, Gateway right) => !left.Equals(right);

    #endregion
}
