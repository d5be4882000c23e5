/*
 * Provides Checkpoint, an empty static method that callers invoke as a trace point.
 */
using System.Security.Principal;

namespace Diagnostics
{
    class TraceHelper
    {
        internal static void Checkpoint() { }
    }
}
