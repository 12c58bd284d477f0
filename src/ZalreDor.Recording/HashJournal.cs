using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalreDor.Recording;

/// <summary>
/// Append-only journal of typed JSON records, one per line; each record carries the SHA-256 hash
/// of the record before it, so a changed or removed record breaks the chain.
/// </summary>
public static class HashJournal
{
    private const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
    private static readonly ConcurrentDictionary<string, string> _lastHashes = new();

    /// <summary>
    /// One journal record: its type, the payload as JSON, the previous record's hash and its own.
    /// </summary>
    public sealed record Envelope(string Type, string PayloadJson, string PreviousHash, string Hash);

    /// <summary>
    /// Appends one record; appends to the same file are serialized so the chain never forks.
    /// </summary>
    public static async Task AppendAsync<T>(string path, string type, T payload, CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(path);
        var gate = _locks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_lastHashes.TryGetValue(fullPath, out var previousHash))
            {
                var existing = File.Exists(fullPath) ? await ReadSnapshotAsync(fullPath, cancellationToken).ConfigureAwait(false) : [];
                previousHash = existing.Count > 0 ? existing[^1].Hash : GenesisHash;
            }

            var payloadJson = JsonSerializer.Serialize(payload, JsonOptions.Compact);
            var envelope = new Envelope(type, payloadJson, previousHash, ComputeHash(previousHash, type, payloadJson));
            var line = JsonSerializer.Serialize(envelope, JsonOptions.Compact) + "\n";
            await File.AppendAllTextAsync(fullPath, line, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            _lastHashes[fullPath] = envelope.Hash;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads all records in file order; a line that does not parse (a torn last write) is skipped.
    /// </summary>
    public static async Task<IReadOnlyList<Envelope>> ReadSnapshotAsync(string path, CancellationToken cancellationToken)
    {
        var envelopes = new List<Envelope>();
        // FileShare.ReadWrite lets a snapshot be taken while another caller appends.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                if (JsonSerializer.Deserialize<Envelope>(line, JsonOptions.Compact) is { } envelope) envelopes.Add(envelope);
            }
            catch (JsonException)
            {
            }
        }

        return envelopes;
    }

    private static string ComputeHash(string previousHash, string type, string payloadJson) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{previousHash}\n{type}\n{payloadJson}")));
}
