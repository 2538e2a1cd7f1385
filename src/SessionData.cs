using System;

namespace PelroTec.Agent;

/// <summary>A failed call to the support server; Code says what failed.</summary>
internal sealed class HubInvokeException(string code) : Exception(code)
{
    public string Code { get; } = code;

    public bool Has(string part) => Code.Contains(part);
}

/// <summary>A room member as the server lists it. Photos are decoded from base64.</summary>
internal sealed record ParticipantView(string Id, string Role, string State, string Name, bool Online, string? Title, byte[]? Photo);

internal sealed record ConsentRequest(string OperatorId, string Name, string? Title, byte[]? Photo);

internal sealed record ConsentAnswer(bool Approved);

internal sealed record ChatMessage(string Id, string From, bool Mine, string Text, DateTimeOffset At, bool Local);
