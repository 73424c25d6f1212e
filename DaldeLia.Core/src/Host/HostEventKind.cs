/*
 * Enumerates the kinds of event the host reports, including telnet events.
 */
namespace DaldeLia.Core.Host;

public enum HostEventKind
{
    Status,
    SourceFailed,
    RecordingStopped,
    TelnetStartStop,
    TelnetLoFreq,
    TelnetStatus,
}
