// Stand-in for the host framework's Medulla: marks a field whose value the host shows on its monitor.
using System;

namespace Medulla
{
    [AttributeUsage(AttributeTargets.Field)]
    public class IOObjectMonitorAttribute : Attribute
    {
    }
}
