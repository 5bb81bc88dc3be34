using Valrorio.App.Services;
using static Valrorio.Hal.Protocol.Payloads;
using Valrorio.Reference;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Where the reference list comes from.
///
/// The list is pulled from the board over the cable, once, and held here for as long
/// as the app is running. This class never decrypts it.
/// </summary>
public sealed class ProbeReferenceCatalog
{
    /// <summary>
    /// The board gets this long to answer each status request, and up to three tries are made, so a
    /// silent board costs about 9.4 s (3 × 3000 ms plus two 200 ms pauses).
    /// </summary>
    private const int StatusTimeoutMs = 3000;
    private const int StatusAttempts = 3;
    private const int RetryDelayMs = 200;

    private readonly ProbeService _probe;
    private readonly object _lock = new object();
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Written only under _lock and only from a successful pull; a failed pull leaves the previous
    /// copy in place.
    /// </summary>
    private PackReferenceSource _source;
    private string _problem;

    public ProbeReferenceCatalog(ProbeService probe)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _problem = "Not loaded from the board yet.";
    }

    /// <summary>The loaded list, or null if it has not been fetched yet.</summary>
    public PackReferenceSource? Source
    {
        get { lock (_lock) return _source; }
    }

    /// <summary>Why the list is unavailable, for the user to read.</summary>
    public string Problem
    {
        get { lock (_lock) return _problem; }
    }

    /// <summary>Reference list version currently loaded, 0 if none.</summary>
    public uint Generation
    {
        get { lock (_lock) return _source == null ? 0u : _source.Generation; }
    }

    /// <summary>
    /// Loads the list from the board if it is not already loaded, and checks that the
    /// copy in memory really is the one on the board.
    ///
    /// Call this on whichever thread can afford to wait — it talks to the board.
    /// Sampling is paused while it runs, because the cable carries one request at a time.
    /// </summary>
    /// <returns>True when <see cref="Source"/> is usable afterwards.</returns>
    public bool Ensure(CancellationToken cancel)
    {
        // With no cable there is nothing to ask, so a copy loaded earlier stays usable and the
        // result reports whether one exists.
        if (!_probe.IsConnected)
        {
            SetProblem("Probe not connected. The reference list is stored on the board, so it can only be loaded while the board is attached.");
            return Source != null;
        }

        // Sampling is resumed in the finally, so an exception or cancellation during the load
        // cannot leave the probe paused.
        _probe.PauseSampling();
        try
        {
            return EnsureLocked(cancel);
        }
        finally
        {
            _probe.ResumeSampling();
        }
    }

    private bool EnsureLocked(CancellationToken cancel)
    {
        // Ask a few times before concluding the board genuinely has nothing to say.
        Valrorio.Hal.Protocol.Payloads.RefPackStatusMessage status = null;
        // The loop stops at the first non-null answer; the pause comes before tries two and three
        // only, never before the first.
        for (int attempt = 1; attempt <= StatusAttempts && status == null; attempt++)
        {
            if (attempt > 1)
            {
                System.Threading.Thread.Sleep(RetryDelayMs);
            }

            status = _probe.ReferencePackStatus(StatusTimeoutMs);
        }

        if (status == null)
        {
            SetProblem("The board did not answer the reference list request after " + StatusAttempts + " attempts. Reconnect, then reload the list.");
            // Every failure path below keeps any copy already in memory and returns true if one
            // exists, so the page can keep working from it while Problem explains what went wrong.
            return Source != null;
        }

        if (!status.PartitionPresent)
        {
            SetProblem("This board has nowhere to store the reference list. It was flashed with the old partition table, and that cannot be fixed over the cable — the board must be reflashed over USB.");
            return Source != null;
        }

        if (!status.HasPack)
        {
            SetProblem("The board holds no reference list yet. Upload the pack first from the Maintenance screen.");
            return Source != null;
        }

        var current = Source;
        // A matching generation means the copy in memory is the board's, so the pull is skipped.
        // Generation 0 never counts as a match, because 0 also means "none loaded".
        if (current != null && current.Generation == status.Generation && status.Generation != 0u)
        {
            SetProblem(null);
            return true;
        }

        // Keep what the download had to say, so the message can reach the page.
        var trail = new System.Collections.Generic.List<string>();

        var download = _probe.PullReferencePack(
            onProgress: null,
            cancel: cancel,
            onStatus: delegate(string message) { trail.Add(message); });

        if (!download.Success || download.Pack == null)
        {
            SetProblem("The reference list could not be pulled from the board: "
                + download.Message + TrailReport(trail));
            return Source != null;
        }

        PackReferenceSource source;
        try
        {
            // A pack that fails to parse must not replace a good copy already held, so the
            // exception is turned into a Problem message.
            source = new PackReferenceSource(download.Pack);
        }
        catch (Exception ex)
        {
            SetProblem("The board sent a pack that could not be read: " + ex.Message);
            return Source != null;
        }

        // The generation is taken from the download result, and it is what the next Ensure call
        // compares against the board's status.
        source.Generation = download.Generation;

        lock (_lock)
        {
            _source = source;
            // A success clears the old problem; it leaves text behind only when the pull fell back
            // to small chunks.
            _problem = QuietReport(trail);
        }

        return true;
    }

    /// <summary>
    /// Loads the list off the caller's thread, one load at a time.
    /// </summary>
    public async Task<bool> EnsureAsync(CancellationToken cancel)
    {
        // One load at a time, over a cable that carries exactly one request at a time.
        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // The gate is held across the whole load, so a second caller waits for the first to
            // finish rather than putting a second request on the cable.
            return await Task.Run(() => Ensure(cancel), cancel).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Forgets the loaded list, so the next Ensure call reloads it.</summary>
    public void Forget()
    {
        lock (_lock)
        {
            _source = null;
            _problem = "Not loaded from the board yet.";
        }
    }

    // -------- why it failed, for the message a user reads -------- //

    // Reports a fallback to small chunks even when the pull succeeded.
    private static string QuietReport(System.Collections.Generic.List<string> trail)
    {
        for (int i = 0; i < trail.Count; i++)
        {
            // Matches the download's own wording for a fallback, so a change to that message stops
            // this report from appearing.
            if (trail[i].IndexOf("dropping to", StringComparison.Ordinal) >= 0)
            {
                return "Reference list pulled successfully, BUT the board could not send full-size chunks: " + trail[i];
            }
        }

        return null;
    }

    // What to append when the pull failed outright — the last few things it said
    // before it gave up.
    private static string TrailReport(System.Collections.Generic.List<string> trail)
    {
        if (trail.Count == 0)
        {
            return string.Empty;
        }

        // Only the last three messages are kept. With five, messages 2, 3 and 4 (zero-based) are
        // appended.
        int start = trail.Count > 3 ? trail.Count - 3 : 0;
        return "\n\n" + string.Join("\n", trail.GetRange(start, trail.Count - start));
    }

    private void SetProblem(string problem)
    {
        lock (_lock)
        {
            _problem = problem;
        }
    }
}
