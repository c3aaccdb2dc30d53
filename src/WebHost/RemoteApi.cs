/*
 * Stand-in for the purchase inbox of the account service, the maker's cloud server, which this
 * program cannot reach. Credentials are the session token that AccountSession keeps; with them,
 * every request answers with the service-unreachable text, so the purchase view shows its error
 * path. The account is never reported as blocked.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Reconciliation;

namespace WebHost;

public static class RemoteApi
{
    public static bool HasCredentials() => AccountSession.HasToken();

    public static bool IsUnavailable() => false;

    public static void RefreshBlockedState()
    {
    }

    public static JsonArray? FetchList(string company, out string? error) => Unreachable<JsonArray>(out error);

    public static JsonNode? SendPayload(string id, JsonNode data, out string? error) => Unreachable<JsonNode>(out error);

    public static JsonNode? SendValue(string id, out string? error) => Unreachable<JsonNode>(out error);

    public static JsonNode? SendPair(string id, string action, out string? error) => Unreachable<JsonNode>(out error);

    public static (int, List<string>)? SubmitBatch(List<string> ids, string mode, out string? error, out bool sendEachInstead)
    {
        sendEachInstead = false;
        error = Resources.Messages.aJ();
        return null;
    }

    static T? Unreachable<T>(out string? error) where T : class
    {
        error = Resources.Messages.aJ();
        return null;
    }
}
