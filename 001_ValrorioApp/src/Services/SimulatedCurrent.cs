/*
 * Produces two synthetic waveforms as functions of time in seconds. Shunt walks through the fixed
 * Envelopes table at a constant rate, interpolating linearly between neighbouring entries and
 * wrapping back to the start. Bus picks a stepped level from a repeating 60-second cycle, ramps
 * linearly from the previous level during the first EdgeSeconds after each step, and adds a small
 * sum-of-sines ripple whose size depends on the level. Both are static functions of their argument
 * and change no state, so callers may sample any time in any order.
 */
using System;

namespace Valrorio.App.Services
{
    /// <summary>
    /// Synthetic waveforms used only when no probe is attached. They are invented,
    /// not a model of any recording.
    /// </summary>
    internal static class SimulatedCurrent
    {
        /// <summary>Bus coil amplitude.</summary>
        public const double BusAmplitude = 5.047091;

        /// <summary>
        /// Envelope positions stepped through per second of simulated time.
        /// </summary>
        private const double PitchMilliseconds = 200.7097;

        /// <summary>Bus rail supply.</summary>
        public const double BusSupplyVolts = 5.047091;

        /// <summary>
        /// The period of the bus stepping, in seconds.
        /// </summary>
        public const double CycleSeconds = 60.0;

        /// <summary>
        /// How long the move from one bus level to the next takes, in seconds.
        /// </summary>
        private const double EdgeSeconds = 0.008;

        /// <summary>
        /// The shunt envelope, in counts, repeated end to end.
        /// </summary>
        private static readonly short[] Envelopes = {
            13, 31, 42, 125, 138, 138, 137, 138, 138, 138, 140, 140, 141, 140, 140, 140, 143, 141, 157, 196, 225, 214, 217, 216, 187, 165, 165, 165, 165, 253, 215, 212, 195, 284, 217, 183, 188, 179, 283, 338, 236, 282, 337, 332, 267, 301, 326, 253, 331, 218, 254, 269, 320, 327, 200, 242, 266, 315, 343, 331, 186, 263, 270, 333, 313, 222, 265, 365, 231, 266, 302, 266, 322, 343, 244, 296, 299, 168, 168, 184, 243, 249, 227, 233, 192, 245, 232, 242, 234, 236, 241, 209, 191, 227, 290, 252, 270, 297, 344, 342, 213, 261, 300, 342, 300, 344, 321, 228, 268, 217, 323, 222, 296, 349, 361, 359, 255, 300, 286, 366, 338, 301, 269, 294, 367, 245, 243, 262, 361, 338, 222, 289, 342, 258, 345, 295, 247, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 191, 190, 191, 191, 191, 191, 191, 192, 191, 190, 185, 186, 146, 147, 146, 147, 146, 146, 147, 146, 146, 147, 146, 146, 147, 146, 147, 147, 146, 147, 146, 146, 146, 146, 146, 146, 147, 146, 146, 147, 146, 146, 147, 146, 147, 147, 146, 147, 146, 147, 147, 146, 147, 146, 146, 147, 146, 146, 141, 142, 142, 141, 182, 193, 193, 153, 174, 212, 211, 261, 221, 220, 270, 277, 244, 238, 249, 271, 295, 270, 270, 265, 270, 270, 267, 267, 269, 269, 269, 269, 269, 269, 268, 269, 268, 269, 268, 269, 269, 269, 267, 270, 269, 270, 270, 270, 267, 260, 269, 267, 275, 275, 271, 275, 275, 272, 267, 274, 275, 274, 274, 274, 274, 274, 274, 274, 274, 274, 274, 274, 274, 271, 274, 274, 275, 275, 275, 271, 265, 274, 254, 216, 180, 176, 179, 179, 176, 179, 178, 182, 233, 221, 197, 263, 194, 153, 153, 153, 153, 153, 153, 153, 153, 153, 153, 164, 195, 208, 198, 200, 212, 231, 232, 212, 230, 231, 212, 203, 212, 208, 256, 199, 195, 232, 222, 216, 212, 212, 224, 223, 211, 212, 216, 212, 219, 211, 211, 201, 230, 221, 205, 194, 227, 223, 197, 205, 205, 198, 194, 242, 220, 211, 211, 212, 212, 213, 212, 213, 213, 213, 231, 219, 213, 213, 213, 213, 213, 213, 213, 213, 213, 213, 227, 213, 213, 213, 213, 213, 232, 231, 212, 213, 213, 213, 213, 194, 203, 161, 162, 190, 197, 196, 195, 153, 154, 156, 155, 155, 155, 153, 179, 152, 151, 155, 155, 159, 198, 198, 198, 174, 194, 194, 194, 194, 194, 179, 179, 165, 197, 197, 197, 197, 197, 198, 198, 198, 197, 207, 207, 208, 211, 210, 211, 208, 211, 211, 215, 213, 219, 171, 170, 212, 202, 293, 296, 296, 296, 296, 304, 295, 296, 297, 296, 296, 296, 297, 303, 296, 296, 297, 303, 303, 303, 303, 305, 305, 305, 305, 305, 305, 305, 301, 305, 305, 305, 305, 305, 305, 305, 305, 305, 305, 305, 305, 305, 305, 314, 314, 349, 356, 354, 313, 313, 313, 313, 313, 313, 313, 312, 354, 347, 307, 307, 307, 307, 307, 307, 306, 307, 307, 307, 307, 307, 306, 306, 307, 307, 307, 307, 307, 307, 307, 306, 306, 307, 307, 306, 307, 307, 307, 307, 306, 307, 306, 306, 307, 307, 307, 307, 307, 306, 306, 307, 307, 306, 307, 307, 307, 306, 307, 307, 307, 307, 306, 306, 307, 307, 307, 307, 306, 306, 306, 306, 306, 306, 307, 307, 307, 307, 306, 306, 307, 306, 306, 306, 306, 306, 306, 306, 306, 547, 553, 509, 565, 527, 512, 550, 530, 539, 498, 477, 457, 474, 531, 513, 472, 458, 469, 473, 466, 438, 439, 438, 438, 438, 438, 439, 439, 438, 438, 421, 459, 450, 417, 540, 518, 520, 518, 519, 518, 480, 518, 518, 483, 523, 571, 562, 518, 519, 518, 481, 518, 517, 482, 518, 518, 519, 518, 519, 518, 482, 607, 608, 481, 518, 607, 517, 518, 609, 607, 484, 517, 608, 568, 518, 518, 607, 607, 519, 518, 518, 517, 518, 534, 574, 574, 591, 584, 584, 593, 591, 600, 583, 550, 588, 594, 586, 591, 598, 609, 592, 597, 605, 550, 593, 596, 586, 592, 584, 591, 575, 571, 525, 490, 525, 525, 525, 525, 525, 525, 525, 527, 525, 490, 525, 525, 491, 525, 525, 637, 636, 592, 590, 588, 535, 534, 534, 575, 562, 561, 562, 563, 562, 561, 562, 561, 524, 561, 561, 562, 562, 561, 561, 561, 561, 562, 525, 562, 561, 561, 561, 562, 562, 561, 561, 562, 524, 561, 562, 562, 561, 561, 564, 561, 580, 567, 535, 573, 595, 536, 562, 589, 575, 572, 644, 572, 535, 580, 611, 538, 594, 568, 575, 572, 572, 634, 598, 634, 630, 603, 677, 629, 619, 623, 635, 631, 588, 632, 630, 604, 639, 628, 630, 621, 631, 619, 584, 632, 619, 595, 620, 623, 628, 613, 621, 632, 590, 637, 630, 587, 621, 628, 642, 636, 639, 633, 627, 635, 633, 538, 566, 523, 523, 523, 524, 523, 523, 523, 522, 486, 523, 523, 522, 523, 524, 523, 523, 524, 523, 486, 522, 522, 522, 523, 522, 523, 523, 523, 523, 489, 525, 524, 524, 524, 676, 586, 571, 573, 640, 618, 614, 629, 614, 587, 581, 594, 592, 594, 592, 598, 589, 592, 546, 596, 565, 565, 522, 524, 522, 519, 522, 522, 486, 522, 522, 522, 602, 573, 572, 630, 588, 578, 548, 565, 526, 530, 530, 530, 593, 566, 522, 525, 483, 523, 510, 510, 510, 509, 512, 509, 510, 510, 487, 567, 559, 503, 526, 525, 524, 522, 523, 533, 503, 535, 535, 517, 536, 536, 536, 537, 513, 620, 581, 524, 535, 516, 667, 597, 601, 584, 586, 588, 552, 583, 577, 551, 573, 576, 578, 650, 582, 583, 588, 620, 620, 596, 621, 619, 549, 526, 528, 525, 490, 530, 533, 508, 557, 499, 500, 499, 502, 500, 462, 499, 499, 461, 499, 499, 499, 499, 503, 501
        };

        /// <summary>
        /// The start of each bus step within one cycle, in seconds.
        /// </summary>
        private static readonly double[] StepTimes = { 0.0, 2.5, 5.0, 7.5, 10.0, 12.5, 15.0, 17.5, 20.0, 22.5, 25.0, 27.5, 30.0, 32.5, 35.0, 37.5, 40.0, 42.5, 45.0, 47.5, 50.0, 52.5, 55.0, 57.5 };

        /// <summary>
        /// The bus level held from the matching step time onwards.
        /// </summary>
        private static readonly double[] StepLevels = { 0.0, 1805.0, 3940.0, 450.0, 0.0, 1855.0, 3940.0, 500.0, 0.0, 1775.0, 3940.0, 470.0, 0.0, 2315.0, 3940.0, 620.0, 0.0, 1115.0, 3940.0, 280.0, 0.0, 865.0, 3940.0, 55.0 };

        /// <summary>
        /// The shunt envelope at a given time, interpolated between neighbouring
        /// positions and wrapping around at the end.
        /// </summary>
        public static double Shunt(double seconds)
        {
            // Any non-negative time maps to a position in [0, count), so the table repeats end to
            // end.
            int count = Envelopes.Length;
            // The constant is used as positions per second. For example, 1.0 s gives position
            // 200.7097.
            double position = seconds * PitchMilliseconds;
            // The C# % operator on doubles keeps the sign of the dividend, so a negative time
            // leaves a negative remainder. The next step corrects it.
            position %= count;
            if ( position < 0.0 )
                position += count;

            // Once the position is non-negative, truncation acts as floor. For example, position
            // 2.25 gives low 2 and fraction 0.25.
            int low = ( int ) position;
            double fraction = position - low;
            // After the last entry, interpolation runs toward entry 0. This keeps the wrap
            // continuous instead of indexing past the end.
            int high = low + 1;
            if ( high >= count )
                high = 0;

            // Continuing the example, entries 42 and 125 give 42 + 83 × 0.25 = 62.75 counts.
            return Envelopes[low] + ( Envelopes[high] - Envelopes[low] ) * fraction;
        }

        /// <summary>
        /// The simulated bus drive: a stepped level repeating every cycle, with a
        /// short ramp after each step and a little ripple on top.
        /// </summary>
        public static double Bus(double seconds)
        {
            // The cycle is 60 seconds long. Negative times are wrapped the same way as in Shunt.
            double phase = seconds % CycleSeconds;
            if ( phase < 0.0 )
                phase += CycleSeconds;

            // Before any ramp, this is the level held at this point in the cycle. For example,
            // phase 3.0 falls in the step starting at 2.5, so the level is 1805.
            double level = LevelAt( phase );
            // This is the time since the current step began; 0.5 s in the example above.
            double sinceStep = phase - StepStart( phase );
            double noise;
            // Only the first 8 ms after a step are ramped, so the level moves gradually instead of
            // jumping.
            if ( sinceStep < EdgeSeconds )
            {
                // Looking 1 ms before the step start gives the level of the previous step. At the
                // start of the cycle this is -0.001, which LevelAt wraps to 59.999, so the ramp
                // starts from the last level of the previous cycle (55).
                double previous = LevelAt( StepStart( phase ) - 0.001 );
                // Worked example: at phase 2.504 the fraction is 0.004 / 0.008 = 0.5. The previous
                // level is 0, so the result is 902.5.
                double fraction = sinceStep / EdgeSeconds;
                level = previous + ( level - previous ) * fraction;
            }

            // Ripple stays within [-1, 1]. Levels above 100 therefore vary by up to ±4, and lower
            // levels by up to ±1.2.
            noise = level > 100.0 ? 4.0 : 1.2;
            // The ripple uses the absolute time, not the wrapped phase.
            return level + Ripple( seconds * 1.7 ) * noise;
        }

        /// <summary>
        /// This is the start of the step that contains the phase. It depends on StepTimes being in
        /// ascending order and starting at 0.0, so every phase in [0, 60) matches at least the
        /// first entry.
        /// </summary>
        private static double StepStart(double phase)
        {
            // Handles a negative phase the same way as LevelAt.
            if ( phase < 0.0 )
                phase += CycleSeconds;

            double start = 0.0;
            // Scans every entry and keeps the last one that does not lie after the phase. With 24
            // entries, a linear scan is enough.
            for ( int i = 0; i < StepTimes.Length; i++ )
            {
                if ( phase >= StepTimes[ i ] )
                    start = StepTimes[ i ];
            }

            return start;
        }

        /// <summary>
        /// Returns the StepLevels entry at the same index as the step StepStart would choose. The
        /// two arrays are paired index for index, and each has 24 entries.
        /// </summary>
        private static double LevelAt(double phase)
        {
            // Needed because Bus calls this with StepStart minus 0.001, which is -0.001 at the
            // first step of the cycle.
            if ( phase < 0.0 )
                phase += CycleSeconds;

            // Stays 0.0 only when no step time lies at or before the phase.
            double level = 0.0;
            for ( int i = 0; i < StepTimes.Length; i++ )
            {
                if ( phase >= StepTimes[ i ] )
                    level = StepLevels[ i ];
            }

            return level;
        }

        /// <summary>
        /// Averages three sines, which keeps the result within [-1, 1]. The caller scales it by the
        /// noise amplitude.
        /// </summary>
        private static double Ripple(double x)
        {
            return ( Math.Sin( x * 1013.0 ) + Math.Sin( x * 2477.0 ) + Math.Sin( x * 4001.0 ) ) / 3.0;
        }
    }
}
