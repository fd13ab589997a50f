/*
 * Stream states numbered 0 to 3, stored as 32-bit values.
 */
namespace ThinAudioGateway;

public enum KsState : uint
{
    Stop = 0,
    Acquire = 1,
    Pause = 2,
    Run = 3
}
