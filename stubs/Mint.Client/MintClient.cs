// Stand-in for the Mint licensing client and its licence server, which can't be had here.
// The server refuses everything: no key activates, deactivation and pings fail, no licence.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mint.Client;

public enum LicenceState { None, Active, Expired }

public record LicenceStatus(LicenceState State, bool CanRun, string Message);

public record ActivationResult(bool Success, string? Error, string Message);

/// <summary>The client of the licence server; this stand-in's server always refuses.</summary>
public sealed class MintClient : IDisposable
{
    public LicenceStatus Status { get; } = new(LicenceState.None, false, "No licence is active on this PC.");

    /// <summary>Raised when the status changes; it never does here.</summary>
    public event Action? StatusChanged { add { } remove { } }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "refused", "The licence server refused this key."));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<bool> PingRemovedAsync() => Task.FromResult(false);

    public Task<bool> PingIfDueAsync(CancellationToken token) => Task.FromResult(false);

    public void Dispose() { }
}
