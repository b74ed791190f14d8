/*
 * Holds one constant contact address for reports, inlined into callers at compile time.
 */
namespace LineageStatusMonitor;

public static class ReportContact
{
    public const string Email = "reports@statusmonitor.example";
}
