using System;

namespace Valrorio.Hal;

/// <summary>
/// The one place that knows how the probe's firmware turns readings into volts and milliamps.
///
/// Two chains are fixed by the board itself, because they are dividers resolved on the board:
///   tip rail 2Rb=2M / 1Ra=1M  (pin x2)
///   power key                 (pin x2)
/// The tip model mirrors the firmware's own simplified back-drive model of the circuit.
/// </summary>
public static class ProbeScale
{
    // The board's two fixed dividers.
    public const int CurrentWaveRailDividerNumerator = 2; // 2Rb = 2 x 1 Mohm
    /// <summary>
    /// Rail mV is pin mV times 2 over 1; a 1400 mV pin reads as a 2800 mV rail. The integer product
    /// overflows only for pin values above int.MaxValue / 2.
    /// </summary>
    public const int CurrentWaveRailDividerDenominator = 1; // 1Ra = 1 Mohm
    /// <summary>
    /// The power key scales the same way as the rail: 1650 mV at the pin is a 3300 mV key sample.
    /// </summary>
    public const int PowerKeyDividerNumerator = 2; // v3 sample = pin x 2
    public const int PowerKeyDividerDenominator = 1;

    // Board-sourced tip constants for the firmware's tip model.
    public const double TipSourceOhms = 3300.0;
    public const double TipBleederOhms = 1_000_000.0;
    public const double TipSourceRefMilliVolts = 2779.0;
    public const double TipSourceRefMilliAmps = 0.21352;
    /// <summary>
    /// The source voltage drops by this many mV for each e-fold rise in current above
    /// TipSourceRefMilliAmps.
    /// </summary>
    public const double TipSourceEfoldMilliVolts = 37.563;

    // Window of tip resistances that are reported; anything outside reads as NaN.
    public const double TipOhmCeiling = 30_000.0;
    public const double TipOhmFloor = 10.0;

    // The INA226 on this board: ADCRANGE=1 (full scale 81.92 mV).
    public const double Ina226ShuntLsbMicroVolts = 2.5; // 81.92 mV / 32768 counts
    public const double Ina226ShuntFullScaleMilliVolts = 81.92;
    public const int ShuntFullScaleCounts = 32_767;
    /// <summary>
    /// This sits just under ShuntFullScaleCounts and is kept separate from the true full scale.
    /// </summary>
    public const int ShuntSaturationCounts = 32_000;

    // 81.92 mV full scale across a 50 mohm shunt.
    public const double LegacyShuntCeilingMilliAmps = 1638.4;

    // The rail / ADC references are fixed by that resolved divider, not by the value's magnitude.
    public static int RailMilliVoltsFromPin(int pinMilliVolts) =>
        pinMilliVolts * CurrentWaveRailDividerNumerator / CurrentWaveRailDividerDenominator;
    /// <summary>
    /// Integer mV is kept until the last step, so 1234 pin mV gives 2468 rail mV and then 2.468 V.
    /// </summary>
    public static double RailVoltsFromPin(int pinMilliVolts) => RailMilliVoltsFromPin(pinMilliVolts) / 1000.0;

    public static int PowerKeyMilliVoltsFromPin(int pinMilliVolts) =>
        pinMilliVolts * PowerKeyDividerNumerator / PowerKeyDividerDenominator;

    public static double PowerKeyVoltsFromPin(int pinMilliVolts) => PowerKeyMilliVoltsFromPin(pinMilliVolts) / 1000.0;

    /// The tip's effective source at a given current: source_mV = a - b*ln(I/Iref).
    /// NaN for a current that is zero or negative.
    public static double TipEffectiveSourceMilliVolts(double milliAmps)
    {
        // The logarithm is undefined at zero and for negative values, so such currents give NaN
        // rather than an infinite or complex source.
        if (milliAmps <= 0)
        {
            return double.NaN;
        }

        // At I = Iref the log term is zero and the source is exactly 2779 mV. At I = e x Iref it
        // is 2779 - 37.563 = 2741.437 mV.
        return TipSourceRefMilliVolts -
            TipSourceEfoldMilliVolts * Math.Log(milliAmps / TipSourceRefMilliAmps);
    }

    /// Solve source(I) - V - I*R_source = 0 for I in (0..1.2] mA by bisection. The function decreases with I
    /// under the firmware model, so bisection has the single intended root.
    /// NaN means no model solution: a negative tip voltage, or one at which the current has reached zero.
    public static double TipMilliAmpsFromTip(double tipMilliVolts)
    {
        if (double.IsNaN(tipMilliVolts) || tipMilliVolts < 0.0)
        {
            return double.NaN;
        }

        // The lower bound is kept just above zero because the log model has no value at zero
        // current.
        const double low = 1e-9;
        const double high = 1.2;
        double lowEnergy = TipEffectiveSourceMilliVolts(low) - tipMilliVolts;
        // If the source at near-zero current is already at or below the tip voltage, the bracket
        // holds no root.
        if (lowEnergy <= 0)
        {
            // "I≈0" is NOT a reading, so no invented tiny current is returned.
            return double.NaN;
        }

        double lo = low;
        double hi = high;
        // Sixty halvings of the 1.2 mA bracket bring its width to about 1e-18 mA, which is below
        // double resolution at these magnitudes.
        for (int i = 0; i < 60; i++)
        {
            double mid = 0.5 * (lo + hi);
            double residual = TipEffectiveSourceMilliVolts(mid) - tipMilliVolts - mid * TipSourceOhms;
            // A positive residual means the source still exceeds the drop, so the root lies at a
            // higher current.
            if (residual > 0)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return 0.5 * (lo + hi);
    }

    /// The tip's effective resistance V/I is R_tip in parallel with the bleeder; this solves for R_tip.
    /// Returns NaN outside the TipOhmFloor..TipOhmCeiling window rather than inventing values.
    public static double TipOhmsFromMilliVolts(double tipMilliVolts)
    {
        if (double.IsNaN(tipMilliVolts) || tipMilliVolts <= 0.0)
        {
            return double.NaN;
        }

        double milliAmps = TipMilliAmpsFromTip(tipMilliVolts);
        // A NaN from the solver means no model solution, and it is passed on instead of being
        // divided by.
        if (double.IsNaN(milliAmps) || milliAmps <= 0)
        {
            return double.NaN;
        }

        double effectiveThevenin = tipMilliVolts / milliAmps;
        // The parallel formula's denominator goes to zero or below once V/I reaches the bleeder
        // value.
        if (effectiveThevenin >= TipBleederOhms)
        {
            return double.NaN; // near/below zero current
        }

        // Solving R_eff = R*Rb/(R+Rb) for R gives R = R_eff*Rb/(Rb - R_eff). An R_eff of 9999 ohms
        // gives about 10000.1 ohms.
        double inferred = effectiveThevenin * TipBleederOhms / (TipBleederOhms - effectiveThevenin);
        return inferred < TipOhmFloor || inferred > TipOhmCeiling ? double.NaN : inferred;
    }

    /// The tip voltage at which the tip resistance equals TipOhmFloor, taken in parallel with the bleeder.
    public static double TipMilliVoltsAtFloor()
    {
        const double inferredOhms = TipOhmFloor;
        double low = 1e-9;
        double high = 1.2;
        // Ten ohms in parallel with 1 Mohm is 10*1e6/1000010, which is about 9.9999 ohms.
        double eq = inferredOhms * TipBleederOhms / (TipBleederOhms + inferredOhms);
        for (int i = 0; i < 60; i++)
        {
            double mid = 0.5 * (low + high);
            // There is no tip voltage term here: the tip drop is I*eq, so both resistances are
            // folded into the load.
            double residual = TipEffectiveSourceMilliVolts(mid) - mid * (TipSourceOhms + eq);
            if (residual > 0)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        double root = 0.5 * (low + high);
        // The floor voltage is the solved current times the parallel resistance, by Ohm's law
        // across the tip.
        return root * eq;
    }

    /// Code->mA: raw-offset counts times a device-provided LSB.
    public static double MilliAmpsFromCounts(int rawCounts, double offsetCounts, double milliAmpsPerCount) =>
        (rawCounts - offsetCounts) * milliAmpsPerCount;

    /// The current ceiling for a given LSB: the shunt that LSB implies, at the INA226's full scale.
    /// `milliAmpsPerCount` must be the firmware-provided LSB.
    public static double CeilingMilliAmps(double milliAmpsPerCount)
    {
        if (milliAmpsPerCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(milliAmpsPerCount));
        }

        // The shunt implied by the LSB is 81.92/32768/LSB. At 0.05 mA per count that is 0.05 ohm,
        // which gives the 1638.4 mA ceiling.
        return CeilingMilliAmpsFromShuntOhms(Ina226ShuntFullScaleMilliVolts / 32_768.0 / milliAmpsPerCount);
    }

    /// The shunt branch ceiling is a function of R_shunt: the INA226's full-scale voltage over the shunt.
    public static double CeilingMilliAmpsFromShuntOhms(double shuntOhms)
    {
        if (shuntOhms <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(shuntOhms));
        }

        // A 0.05 ohm shunt gives 81.92 / 0.05 = 1638.4 mA, the LegacyShuntCeilingMilliAmps value.
        return Ina226ShuntFullScaleMilliVolts / shuntOhms;
    }

    /// Current LSB = 81.92 mV / 32768 / R_shunt; the minimum resolvable current is one LSB.
    public static double LsbMilliAmpsFromShuntOhms(double shuntOhms) =>
        CeilingMilliAmpsFromShuntOhms(shuntOhms) / 32_768.0;
}
