using System;
using System.Text;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// The always-present <c>App</c> domain: protocol handshake,
/// version negotiation, target listing, and pairing-token enforcement.
/// </summary>
public sealed class AppDevToolsDomain : DevToolsDomain
{
    internal AppDevToolsDomain() : base("App", Array.Empty<DiagnosticCategory>())
    {
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        methods.Add("hello", Hello);
        methods.Add("getInfo", (ctx) => ctx.Agent.Options.AppInfo.ToJson());
    }

    private static JsonValue Hello(DevToolsCallContext ctx)
    {
        DevToolsAgent agent = ctx.Agent;

        // Every parameter is validated BEFORE anything is recorded on
        // the session: a client that sends a bad protocolVersion must
        // not be able to satisfy the fail-closed HasHandshake gate.
        string client = ctx.GetString("client");
        string protocolVersion = ctx.GetString("protocolVersion");
        string? supplied = ctx.GetOptionalString("token");

        // When no pairing token is configured, any supplied token is accepted. When one is
        // configured, a missing token fails exactly like a wrong one, with code -32006 and before
        // the version is even parsed.
        if (agent.Options.PairingToken is string token)
        {
            if (supplied is null || !FixedTimeEquals(supplied, token))
            {
                throw new DevToolsProtocolException(
                    -32006,
                    "Unauthorized: invalid or missing pairing token.");
            }
        }

        // Read up front so both version errors can tell the client, in their data, which version
        // this agent speaks.
        ProtocolVersion serverVersion = agent.ProtocolVersion;
        if (!ProtocolVersion.TryParse(protocolVersion, out ProtocolVersion clientVersion))
        {
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'protocolVersion' must have the form 'major.minor'.",
                new JsonObject
                {
                    ["parameter"] = "protocolVersion",
                    ["protocolVersion"] = serverVersion.ToString(),
                });
        }

        if (!serverVersion.TryNegotiate(clientVersion, out ProtocolVersion negotiated))
        {
            // Set only for a well-formed but incompatible version. A malformed version string is
            // rejected without a disconnect reason.
            ctx.DisconnectReason = "Incompatible DevTools protocol version";
            throw DevToolsProtocolException.InvalidParams(
                $"Unsupported protocol version {clientVersion}; this agent speaks {serverVersion}.",
                new JsonObject
                {
                    ["parameter"] = "protocolVersion",
                    ["protocolVersion"] = serverVersion.ToString(),
                });
        }

        // Only a fully validated handshake completes the session.
        DevToolsSession session = ctx.Session;
        // Reached only after the token, parse and negotiation checks have all passed, so any throw
        // above leaves the session untouched.
        session.IsAuthorized = true;
        session.HasHandshake = true;
        session.ClientName = client;
        session.ProtocolVersion = negotiated;

        var targets = new JsonArray();
        foreach (DevToolsTarget target in agent.Targets)
        {
            targets.Add(target.ToJson());
        }
        var domains = new JsonArray();
        foreach (DevToolsDomain domain in agent.Domains)
        {
            domains.Add(domain.Name);
        }

        return new JsonObject
        {
            ["protocolVersion"] = negotiated.ToString(),
            ["app"] = agent.Options.AppInfo.ToJson(),
            ["targets"] = targets,
            ["domains"] = domains,
        };
    }

    /// <summary>
    /// Compares two secrets without an early exit on the first
    /// mismatching character, so the comparison time does not disclose
    /// the length of the matching prefix. The loop always runs over the
    /// longer of the two strings, so a shorter claim is not rejected
    /// faster than a wrong one of equal length.
    /// </summary>
    private static bool FixedTimeEquals(string a, string b)
    {
        // Seeding with the length difference matters because shorter strings are padded with '\0'.
        // Without it, "ab" and "ab\0" would compare equal.
        int diff = a.Length ^ b.Length;
        int longest = Math.Max(a.Length, b.Length);
        for (int i = 0; i < longest; i++)
        {
            // Past the end of the shorter string, '\0' takes its place so every iteration does the
            // same work.
            char ca = i < a.Length ? a[i] : '\0';
            char cb = i < b.Length ? b[i] : '\0';
            diff |= ca ^ cb;
        }
        return diff == 0;
    }
}
