/*
 * Immutable record of Android release, build and kernel details, with each field wrapped in
 * Evidence.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record AndroidInfo(
    Evidence<string> AndroidVersion,
    Evidence<int> SdkLevel,
    Evidence<string> BuildId,
    Evidence<string> BuildFingerprint,
    Evidence<string> SecurityPatch,
    Evidence<string> KernelVersion);
