/*
 * Four severity levels, declared in ascending order from Info to Critical.
 */
namespace Valrorio.Core.PhoneInspector.Diagnostics
{
    public enum LogSeverity { Info, Warning, Error, Critical }
}
