/*
 * Remembers, per company, the index last sent to the phone and the update count it was built
 * from. SyncEngine.TryStoreArchive asks BuildSummary first: while CacheStore reports no change
 * since that send, the sent index still stands and nothing is uploaded again. CacheStore.MarkUpdated
 * evicts a company as soon as its data changes.
 */
namespace Reconciliation;

using System.Collections.Concurrent;
using System.Linq;
using Messages = global::Resources.Messages;

internal static class ResponseCache
{
    /// <summary>The last reason a company's index had to be sent again.</summary>
    public static readonly ConcurrentDictionary<string, string> InternedStrings = new();

    private static readonly ConcurrentDictionary<string, (long UpdateCount, string RemoteId, string Prefix, string Token)> Sent = new();

    public static void Store(string company, long updateCount, string remoteId, string prefix)
    {
        Sent[company] = (updateCount, remoteId, prefix, WebHost.ActivationStore.GetAccountKey());
    }

    public static void Evict(string company) => Sent.TryRemove(company, out _);

    /// <summary>Drops every entry whose company changed since it was sent.</summary>
    public static void ValidateAll()
    {
        foreach (string company in Sent.Keys.ToList())
        {
            if (Sent.TryGetValue(company, out var entry) && entry.UpdateCount != CacheStore.GetUpdateCount(company))
                Evict(company);
        }
    }

    /// <summary>Succeeds when the index sent for this company and pairing still matches its data.</summary>
    public static StoreResult BuildSummary(string company, string token)
    {
        if (!Sent.TryGetValue(company, out var entry))
            return new StoreResult { ErrorMessage = Messages.s() };
        if (entry.Token != token || entry.UpdateCount != CacheStore.GetUpdateCount(company))
        {
            Evict(company);
            return new StoreResult { ErrorMessage = Messages.s() };
        }
        return new StoreResult { Succeeded = true, Fingerprint = CacheStore.ResolveSlug(company), RemoteId = entry.RemoteId, Prefix = entry.Prefix };
    }
}

internal sealed class StoreResult
{
    public bool Succeeded { get; set; }
    public string Fingerprint { get; set; }
    public string RemoteId { get; set; }
    public string Prefix { get; set; }
    public string ErrorMessage { get; set; }

    public string Describe() => Prefix + " " + RemoteId;
}
