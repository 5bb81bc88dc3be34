namespace Valrorio.Lite.App.ViewModels;

/// <summary>
/// Seven row statuses numbered 0 to 6; Info is the zero default.
/// </summary>
public enum RowStatus
{
    Info = 0,
    Verified = 1,
    Reported = 2,
    Restricted = 3,
    NotAvailable = 4,
    NotSupported = 5,
    Unknown = 6
}
