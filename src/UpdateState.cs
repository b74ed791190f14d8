/*
 * Seven update-check states; Idle, valued zero, is the default value.
 */
namespace LineageStatusMonitor;

public enum UpdateState
{
    Idle,
    Checking,
    Newer,
    Same,
    LocalNewer,
    NotConfigured,
    Failed,
}
