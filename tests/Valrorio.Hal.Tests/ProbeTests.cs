/*
 * Drives ProbeService and FramedProbeSource against the demo board over the demo transport. A
 * session is activated through an in-memory secret store, and the tests check current streaming,
 * read-period changes and NAK replies. They also check that a frame survives a round trip through
 * FrameLayout and FrameParser, and that a corrupted frame is counted as a CRC error. Tunggu polls
 * a value until it meets a condition or times out.
 */
using System.Diagnostics;
using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Hal;
using Valrorio.Hal.Protocol;
using Xunit;

namespace Valrorio.Hal.Tests;

/// <summary>Secrets in memory, so the test never touches the machine's store.</summary>
internal sealed class RahasiaMemori : ISecretStore
{
    /// <summary>
    /// Public so that tests can see which keys activation stored.
    /// </summary>
    public readonly Dictionary<string, string> Isi = new();
    public Task<string?> GetAsync(string key) => Task.FromResult(Isi.TryGetValue(key, out var v) ? v : null);
    public Task SetAsync(string key, string value) { Isi[key] = value; return Task.CompletedTask; }
    public Task RemoveAsync(string key) { Isi.Remove(key); return Task.CompletedTask; }
    public string Describe() => "memory";
}

public class ProbeTests
{
    /// <summary>
    /// Polls every 10 ms until the condition holds or ms milliseconds pass. It returns the last
    /// value either way, so the caller's assert shows what was actually seen.
    /// </summary>
    private static T Tunggu<T>(Func<T> ambil, Func<T, bool> cukup, int ms = 3000)
    {
        var jam = Stopwatch.StartNew();
        T v = ambil();
        while (!cukup(v) && jam.ElapsedMilliseconds < ms) { Thread.Sleep(10); v = ambil(); }
        return v;
    }

    [Fact]
    public async Task DemoSession_AuthenticatesStreamsCurrentAndAnswersCommands()
    {
        var rahasia = new RahasiaMemori();
        var probe = new ProbeService(new DemoProbeTransport(null), new ActivationService(rahasia), null);
        await probe.ConnectAsync(DemoMode.Port());
        Assert.True(DemoMode.Active);

        var sesi = await probe.PrepareSessionAsync(2000);
        // The store starts empty, so the session registers and keeps the key the demo board hands
        // out.
        Assert.Equal(ProbeService.ActivationStatus.Registered, sesi.Status);
        Assert.True(sesi.Ready);
        // The key the demo board handed out was stored for its UUID.
        Assert.Single(rahasia.Isi);

        var sampel = new List<ProbeSample>();
        // Keeps draining until 200 samples have arrived or 3 s have passed.
        Tunggu(() => { sampel.AddRange(probe.Drain(4000)); return sampel.Count; }, n => n >= 200);
        Assert.True(sampel.Count >= 200);
        Assert.All(sampel, s => Assert.True(s.HasCurrent));
        Assert.Contains(sampel, s => s.CurrentMilliAmpsExact != 0);
        // The board's default read period is expected to be 500 µs.
        Assert.Equal(500, Tunggu(() => probe.AppliedReadPeriodMicroseconds, p => p == 500));

        // The period change is acknowledged and the board streams at it.
        Assert.True(probe.RequestReadPeriod(1000));
        Assert.Equal(1000, Tunggu(() => probe.AppliedReadPeriodMicroseconds, p => p == 1000));

        // The demo board has no speaker: the tone is answered with a NAK.
        probe.ClearNak();
        probe.PlayTone(Tones.TabChanged());
        Assert.Equal("demo board", Tunggu(() => probe.LastNakText, t => t != null));
        Assert.True(probe.Snapshot().Frames > 0);
    }

    [Fact]
    public async Task Session_WithWrongStoredKey_FailsAuthAndIsNotReady()
    {
        var rahasia = new RahasiaMemori();
        var aktivasi = new ActivationService(rahasia);
        // A stored key the demo board does not accept must lead to AuthFailed, not to a fresh
        // registration, and no samples may flow.
        await aktivasi.SaveKeyAsync(new string('0', 32), new byte[32]);
        var probe = new ProbeService(new DemoProbeTransport(null), aktivasi, null);
        await probe.ConnectAsync(DemoMode.Port());

        var sesi = await probe.PrepareSessionAsync(2000);
        Assert.Equal(ProbeService.ActivationStatus.AuthFailed, sesi.Status);
        Assert.False(sesi.Ready);
        Assert.Empty(probe.Drain(100));
    }

    [Fact]
    public void Framing_RoundTripsAndCountsCorruption()
    {
        // A tone frame with sequence 7 and one step. Its type, sequence and payload must all come
        // back from the parser.
        var frame = Payloads.EncodeTone(7, new[] { new Payloads.ToneStep(1000, 50) });
        byte[] bytes = FrameLayout.Write(frame);
        var parser = new FrameParser();
        parser.Append(bytes, 0, bytes.Length);
        Assert.True(parser.TryReadFrame(out var back));
        Assert.Equal(FrameType.Tone, back.Type);
        Assert.Equal(7, back.Sequence);
        Assert.Equal(frame.Payload, back.Payload);

        // Corrupting the last byte makes the parser drop the frame and raise CrcErrors to 1.
        bytes[^1] ^= 0xFF;
        parser.Append(bytes, 0, bytes.Length);
        Assert.False(parser.TryReadFrame(out _));
        Assert.Equal(1, parser.CrcErrors);
    }

    [Fact]
    public void DemoBoard_NaksBadRequestsAndAcksGoodOnes()
    {
        using var src = new FramedProbeSource(new DemoProbeTransport(null).Open(DemoMode.Port(), 0));
        src.Open();
        // A 50 ms power-key press is NAKed as InvalidParameter, while 500 ms is accepted. A
        // heartbeat gets Unknown.
        var tolak = src.SendAndWait(Payloads.EncodePowerKey(src.NextSequence(), 50), 2000, false);
        Assert.False(tolak.Accepted);
        Assert.Equal(NakCode.InvalidParameter, tolak.Code);
        Assert.Equal(1, src.NakCount);

        var asing = src.SendAndWait(Payloads.EncodeHeartbeat(src.NextSequence()), 2000, false);
        Assert.Equal(NakCode.Unknown, asing.Code);

        Assert.True(src.SendAndWait(Payloads.EncodePowerKey(src.NextSequence(), 500), 2000, false).Accepted);
        // The accepted request leaves no LastNak, even though earlier requests were NAKed.
        Assert.Null(src.LastNak);
    }

    [Fact]
    public void DemoBoard_KeyLineReadsReleasedOnceHoldTimeHasRunOut()
    {
        using var src = new FramedProbeSource(new DemoProbeTransport(null).Open(DemoMode.Port(), 0));
        src.Open();
        Assert.True(src.SendAndWait(Payloads.EncodePowerKey(src.NextSequence(), 200), 2000, false).Accepted);
        // The 200 ms hold has run out by now, so the conditions reply should show the key line at
        // 900 mV, which the test name calls released.
        Thread.Sleep(400);
        src.SendReadConditions();
        Assert.Equal(900, Tunggu(() => src.LastConditions, c => c != null)!.PowerKeyMilliVolts);
    }
}
