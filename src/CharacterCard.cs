/*
 * Holds one character card's WPF controls alongside its monitor service, countdown, target window
 * and profile as public fields, so the code that builds and updates the card shares one object.
 */
using System.Windows.Controls;

namespace LineageStatusMonitor;

public class CharacterCard
{
    public TextBox Name, Skill, Minutes;
    public ComboBox Job;
    public TextBlock SelectionHint, Binding, Clock, Status, MonitorStatus, Alert;
    public TextBlock VitalStatus, MpStatus, ItemStatus;
    public StackPanel BuffRows;
    public Button StartMonitor, StopMonitor;
    public AutoMonitorService? Monitor;
    public Countdown Timer = new();
    public bool ApplyingSettings;
    public int StopVersion;
    public TargetWindow? Target;
    public Profile? Profile;
}
