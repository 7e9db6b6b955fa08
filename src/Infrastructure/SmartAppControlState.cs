/*
 * States for Windows Smart App Control, including Unavailable and Unknown cases.
 */
using Microsoft.Win32;
using Velopack;

namespace Brilalin.LordaZo.Infrastructure;

internal enum SmartAppControlState
{
    Unavailable,
    Off,
    Enforced,
    Evaluation,
    Unknown,
}
