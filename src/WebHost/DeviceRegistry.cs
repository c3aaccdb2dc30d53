/*
 * Stand-in for the device registry of the account service, the maker's cloud server, which this
 * program cannot reach. The device status is what this machine last set; no device list and no
 * signed account link can be had, so the callers fall back to the plain account address.
 */
using System;
using System.Collections.Generic;
using Reconciliation;

namespace WebHost;

public static class DeviceRegistry
{
    public sealed class Device
    {
        public DateTime LastSeen { get; set; }
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Serial { get; set; } = "";
        public int Rank { get; set; }
    }

    /// <summary>Devices enabled and the account's number, as last set; null until then.</summary>
    public static (bool, int)? Status { get; private set; }

    public static (bool, int)? FetchStatus() => Status;

    public static void SetStatus(bool enabled, int value) => Status = (enabled, value);

    public static List<Device> GetDevices() => new();

    /// <summary>A signed link to the account pages, or null with the reason.</summary>
    public static string? RequestAuthToken(out string? error)
    {
        error = AccountSession.HasToken() ? Resources.Messages.aJ() : Resources.Messages.aHD();
        return null;
    }

    /// <summary>The signed link when one can be had, else the plain account address.</summary>
    public static string GetAuthToken() => RequestAuthToken(out _) ?? Resources.Messages.ab();

    /// <summary>True for an address on the account service, which gets the signed link instead.</summary>
    public static bool IsTrustedEndpoint(string url)
    {
        string service = BillSyncService.GetBaseUrl();
        return !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(service) && url.StartsWith(service, StringComparison.OrdinalIgnoreCase);
    }
}
