/*
 * Off is zero, so an uninitialized ScheduleMode field means no schedule.
 */
namespace TorsaNia
{
    public enum ScheduleMode { Off, Interval, Daily }
}
