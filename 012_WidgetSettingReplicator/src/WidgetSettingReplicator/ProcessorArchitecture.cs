/*
 * Declares an internal enum with two members, x86 and x64.
 */
using System.ComponentModel.Design;
using System.Data.SQLite;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WidgetSettingReplicator
{
    internal enum ProcessorArchitecture
    {
        /// <summary>
        /// Value 0, so an unassigned ProcessorArchitecture field defaults to x86.
        /// </summary>
        x86,
        x64
    }
}
