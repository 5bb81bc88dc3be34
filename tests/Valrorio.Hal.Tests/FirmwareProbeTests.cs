/*
 * Connects a probe service to the demo board, gets a session ready and has the board refuse a
 * firmware update at its "begin" stage. Afterwards the same connection must keep streaming samples
 * that carry supply voltage, without reconnecting.
 */
using System.Diagnostics;
using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Hal;
using Xunit;

namespace Valrorio.Hal.Tests;

public class FirmwareProbeTests
{
    [Fact]
    public async Task DemoProbe_RefusedInstall_StreamsTheRailAgainWithoutReconnecting()
    {
        var probe = new ProbeService(new DemoProbeTransport(null), new ActivationService(new RahasiaMemori()), null);
        await probe.ConnectAsync(DemoMode.Port());
        Assert.True((await probe.PrepareSessionAsync(2000)).Ready);
        probe.SendOutputs(false, true);

        // A 256-byte package of zeros, which the demo board refuses at the "begin" stage.
        var hasil = probe.UpdateFirmware(FirmwarePackage.FromBytes(new byte[256], null), null, CancellationToken.None);
        Assert.False(hasil.Success);
        Assert.Equal("begin", hasil.Stage);

        // What came before the refusal is set aside; the rail must be read from samples streamed after it.
        Thread.Sleep(200);
        // Drains and discards everything already queued, so only samples streamed after the
        // refusal are counted.
        probe.Drain(100000);
        var sampel = new List<ProbeSample>();
        // Asks for conditions every 50 ms and collects samples until one carries supply voltage or
        // 3 s have passed.
        for (var jam = Stopwatch.StartNew(); !sampel.Exists(s => s.HasSupplyVoltage) && jam.ElapsedMilliseconds < 3000; Thread.Sleep(50))
        {
            probe.RequestConditions();
            sampel.AddRange(probe.Drain(4000));
        }
        Assert.Contains(sampel, s => s.HasSupplyVoltage);
    }
}
