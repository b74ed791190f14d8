/*
 * Levels numbered one to three; a default-initialized value is zero and matches no member.
 */
namespace LineageStatusMonitor;

public enum FrameLevel
{
    Outer = 1,
    Inner = 2,
    Field = 3,
}
