/*
 * Plain data classes for weighted pattern matching, with no methods. A predicate carries its
 * weight, fired and available flags and the actual value it saw. A hit groups its predicates with
 * raw and final scores, twin-suppression fields and separator details. A weights object holds
 * thresholds and per-predicate weights, and a result keeps the ranked and shown lists of hits plus
 * notes about a prior.
 */
using System;
using System.Collections.Generic;
namespace Valrorio.Lite.App.Analysis{public sealed class PatternPredicate{public string Id="";public string Text;public double Weight;public bool Fired=false;public bool Available=true;public string Actual;}
/// <summary>
/// A new hit starts with both scores at 0, PriorFactor at 1, SuppressedAsTwin false and every
/// separator and twin string empty. Its Predicates list is created with the object, so callers can
/// add to it without a null check.
/// </summary>
public sealed class PatternHit{public string Id;public string Name;public string Meaning;public double RawScore=0;public double Score=0;public double TwinWeight=0;public bool SuppressedAsTwin=false;public double PriorFactor=1;public List<PatternPredicate> Predicates=new List<PatternPredicate>();public string Separator="";public string SeparatorOtherId="";public string SeparatorPredicateId="";public string SeparatorPredicateText="";public string SeparatorActual="";public string TwinId="";public string TwinName="";public string TwinReason="";}
/// <summary>
/// Defaults are set inline, so a new instance is a complete set of values. Thresholds carry their
/// units or a fraction, ratio or count in their names, while the P-prefixed fields are weights
/// named as they stand. PriorUp (1.15) and PriorDown (0.85) each sit 0.15 away from 1.
/// </summary>
public sealed class PatternWeights{public int Version=1;public double ScoreFloor=0.60;public int ShowMax=3;public double DeadIdleMilliAmps=2.0;public double HardShortSaturatedFraction=0.9;public double RailSagMilliVolts=300.0;public double PeriodicIntervalCv=0.25;public double ProtectionDutyMax=0.20;public double AmplitudeTrendRatio=1.5;public double AmplitudeFlatTolerance=0.2;public double FinalActivityRippleMilliAmps=2.0;public double LastChangeEarlyFraction=0.7;public double FlatLevelToleranceFraction=0.15;public double PartialSaturationFraction=0.05;public int MinPeriodicEvents=3;public double HighLevelMilliAmps=100.0;public double RegulatedShortSpikeRatio=4.0;public double PriorUp=1.15;public double PriorDown=0.85;public double P1IdleLow=2.0;public double P1NoEvents=2.0;public double P1FinalAtIdle=1.0;public double P2HighDraw=2.0;public double P2RailSag=3.0;public double P3FlatSingle=2.0;public double P3AboveIdle=1.5;public double P3EndsFlat=1.5;public double P3NoInrush=1.0;public double P4MinEvents=1.5;public double P4RegularSpacing=2.0;public double P4AmpFlat=3.0;public double P4DutyLow=1.0;public double P5MinEvents=1.5;public double P5AmpRising=3.0;public double P5AttemptStructure=1.5;public double P6InrushPresent=1.0;public double P6ManyStates=1.5;public double P6LastChangeEarly=2.0;public double P6FinalQuiet=3.0;public double P7InrushPresent=1.0;public double P7ManyStates=1.5;public double P7EndsHigh=1.5;public double P7FinalActive=3.0;public double P8DownTrend=2.5;public double P8FirstAboveLast=2.0;public double P8NoIdlePrefix=1.0;public double P9NotClipped=2.5;public double P9HighFlat=2.0;public double P9NoInrush=1.5;public double P9NoStaircase=1.5;public double P10SatPartial=3.0;public double P10SatRuns=1.5;public double P11SpikeNotHeld=4.0;public double P11NoRailSag=1.5;public double P11LowFinal=1.5;public double P11HasAttempt=1.0;public double P1aIdleLow=1.5;public double P1aNoEvents=1.5;public double P1aPadNeverRose=3.0;public double P1bPadRose=1.5;public double P1bPressNotSeen=3.0;public double P1bNoEvents=1.0;public double P1cPadRose=1.0;public double P1cPressSeen=1.5;public double P1cNoEvents=1.5;public double P1cFinalAtIdle=1.5;public double P3NoPmicSurge=1.0;public double P6PmicSurgePresent=1.0;public double P7PmicSurgePresent=1.0;public double P9NoPmicSurge=1.5;}
/// <summary>
/// Ranked and Shown are separate lists, and all strings start empty, so a new result holds no null
/// members.
/// </summary>
public sealed class PatternResult{public List<PatternHit> Ranked=new List<PatternHit>();public List<PatternHit> Shown=new List<PatternHit>();public bool PriorChangedOrder=false;public string TableName="";public string TableReason="";public string PriorNote="";public string PriorComplaint="";public List<string> PriorOrderWithout=new List<string>();public string NoMatchNote="";}}
