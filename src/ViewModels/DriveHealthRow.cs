/*
 * Builds console rows from a drive health report. Each DriveHealthRow computes all of its text
 * once, in the constructor, from one DriveHealthInfo: model fallback, bus/type/size summary,
 * verdict label, wear details and a bullet list of issues. Properties are get-only, so a language
 * change affects only rows built afterwards through From. From maps every drive in the report and
 * returns an empty list when the report is null.
 */
using System.Globalization;
using System.Linq;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.ViewModels;

/// <summary>
/// One physical drive as shown in the console: a header line with the verdict, model and basic
/// attributes, followed by a second line with the NVMe wear details.
/// </summary>
public class DriveHealthRow
{
    public DriveHealthRow(DriveHealthInfo drive)
    {
        Status  = drive.Status;
        // An empty model name falls back to a localized label carrying the disk number.
        Model   = drive.Model.Length > 0 ? drive.Model : Loc.F("DriveHealth.Disk", drive.DiskNumber);
        // Empty parts are filtered out before joining, so no stray separators appear. A size of
        // zero or less is dropped, and 1000 GB renders as "1,000 GB" under invariant N0.
        Summary = string.Join(" · ", new[]
        {
            drive.BusType, drive.MediaType,
            drive.SizeGb > 0 ? drive.SizeGb.ToString("N0", CultureInfo.InvariantCulture) + " GB" : string.Empty,
        }.Where(s => s.Length > 0));
        // Any status outside Good, Caution and Bad, including Unknown, gets the Unknown label.
        StatusText = Loc.T(Status switch
        {
            DriveHealthStatus.Good    => "DriveHealth.Status.Good",
            DriveHealthStatus.Caution => "DriveHealth.Status.Caution",
            DriveHealthStatus.Bad     => "DriveHealth.Status.Bad",
            _                         => "DriveHealth.Status.Unknown",
        });

        var parts = new List<string>();
        // Remaining life is 100 minus percentage used, clamped at 0. Used 12 gives 88, and used
        // 130 gives 0 instead of a negative number.
        if (drive.PercentageUsed is { } used) parts.Add(Loc.F("DriveHealth.Life", Math.Max(0, 100 - used)));
        if (drive.AvailableSparePercent is { } spare) parts.Add(Loc.F("DriveHealth.Spare", spare));
        if (drive.TemperatureCelsius is { } temp) parts.Add(Loc.F("DriveHealth.Temp", temp));
        // Hours use invariant grouping, so 12345 becomes "12,345". Written TB is rounded to one
        // decimal, so 3.456 becomes "3.5".
        if (drive.PowerOnHours is { } hours) parts.Add(Loc.F("DriveHealth.Hours", hours.ToString("N0", CultureInfo.InvariantCulture)));
        if (drive.DataWrittenTb is { } tb) parts.Add(Loc.F("DriveHealth.Written", tb.ToString("0.0", CultureInfo.InvariantCulture)));
        if (drive.MediaErrors is { } errors) parts.Add(Loc.F("DriveHealth.MediaErrors", errors));
        // Each part appears only when its value is known. If none is known, Details is empty.
        Details = string.Join("  ·  ", parts);

        // An Unknown verdict shows the no-data text instead of the issue list, so HasIssues is
        // true for it. Other verdicts join one "• " bullet per issue with newlines, giving "" and
        // HasIssues false when there are no issues.
        Issues = Status == DriveHealthStatus.Unknown
            ? Loc.T("DriveHealth.NoData")
            : string.Join("\n", drive.Issues.Select(i => "• " + Loc.T(IssueKey(i))));
    }

    public DriveHealthStatus Status { get; }          // visual states ride this enum
    public string Model { get; }                      // bold title
    public string Summary { get; }                    // bus · type · capacity
    public string StatusText { get; }                 // GOOD / CAUTION / BAD / NO DATA
    public string Details { get; }                    // life · spare · temperature · hours · written · media errors
    public string Issues { get; }                     // bullet list of problems (empty when none)
    public bool HasIssues => Issues.Length > 0;

    /// <summary>
    /// Issue values not listed here fall back to the generic Windows-warning text.
    /// </summary>
    private static string IssueKey(DriveHealthIssue issue) => issue switch
    {
        DriveHealthIssue.SpareBelowThreshold => "DriveHealth.Issue.SpareBelowThreshold",
        DriveHealthIssue.ReliabilityDegraded => "DriveHealth.Issue.ReliabilityDegraded",
        DriveHealthIssue.ReadOnly            => "DriveHealth.Issue.ReadOnly",
        DriveHealthIssue.BackupFailed        => "DriveHealth.Issue.BackupFailed",
        DriveHealthIssue.FailurePredicted    => "DriveHealth.Issue.FailurePredicted",
        DriveHealthIssue.WindowsUnhealthy    => "DriveHealth.Issue.WindowsUnhealthy",
        DriveHealthIssue.Overheated          => "DriveHealth.Issue.Overheated",
        DriveHealthIssue.WornOut             => "DriveHealth.Issue.WornOut",
        DriveHealthIssue.NearingWearLimit    => "DriveHealth.Issue.NearingWearLimit",
        DriveHealthIssue.MediaErrors         => "DriveHealth.Issue.MediaErrors",
        DriveHealthIssue.UncorrectedErrors   => "DriveHealth.Issue.UncorrectedErrors",
        _                                    => "DriveHealth.Issue.WindowsWarning",
    };

    /// <summary>
    /// A null report gives an empty list rather than null. Rows are built eagerly with ToList.
    /// </summary>
    public static IReadOnlyList<DriveHealthRow> From(DriveHealthReport? report) =>
        report?.Drives.Select(d => new DriveHealthRow(d)).ToList() ?? [];
}
