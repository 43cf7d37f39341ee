/*
 * Checks that each listed wire enum serializes to the text in its WireValueAttribute and reads
 * back to the same member using the DurableProtocol.Json options. It also checks that
 * WireEnumConverter's Name and TryParse match that text exactly and that other JSON is refused.
 */
using System.Reflection;
using System.Text.Json;
using RensaRia.Connector.Common;
using Xunit;

namespace RensaRia.Tests;

public class WireEnumConverterTests
{
    public static TheoryData<Type> WireEnums() => new()
    {
        typeof(ConnectorEdition), typeof(DurableMessageType), typeof(DurableOperation), typeof(DurableProtocolError),
        typeof(UkResource), typeof(UkAction), typeof(UsResource), typeof(UsAction), typeof(ConnectorFeature),
        typeof(ResourceChangeType), typeof(SageResource)
    };

    [Theory]
    [MemberData(nameof(WireEnums))]
    public void Every_wire_text_round_trips(Type type)
    {
        // Each public static field of an enum type is one of its members.
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // The null-forgiving access means a member without WireValueAttribute fails the test
            // with an exception.
            var text = field.GetCustomAttribute<WireValueAttribute>()!.Value;
            var json = JsonSerializer.Serialize(field.GetValue(null), type, DurableProtocol.Json);
            // Serializing the plain string gives the quoted JSON form that the enum should
            // produce.
            Assert.Equal(JsonSerializer.Serialize(text), json);
            Assert.Equal(field.GetValue(null), JsonSerializer.Deserialize(json, type, DurableProtocol.Json));
        }
    }

    [Fact]
    public void Name_and_TryParse_use_the_wire_text_exactly()
    {
        Assert.Equal("uk.list", WireEnumConverter<DurableOperation>.Name(DurableOperation.UkList));
        Assert.True(WireEnumConverter<UsResource>.TryParse("sales-orders", out var resource));
        Assert.Equal(UsResource.SalesOrders, resource);
        // Matching is exact: a different case or the member's own name is rejected, as is null.
        Assert.False(WireEnumConverter<UsResource>.TryParse("Sales-Orders", out _));
        Assert.False(WireEnumConverter<UsResource>.TryParse("SalesOrders", out _));
        Assert.False(WireEnumConverter<UsResource>.TryParse(null, out _));
        Assert.ThrowsAny<ArgumentException>(() => WireEnumConverter<ConnectorEdition>.Name((ConnectorEdition)7));
    }

    [Theory]
    [InlineData("\"nope\"")]
    [InlineData("\"UK\"")]
    [InlineData("0")]
    [InlineData("null")]
    public void An_unknown_text_or_a_non_string_is_refused(string json) =>
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ConnectorEdition>(json, DurableProtocol.Json));
}
