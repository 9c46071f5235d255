/*
 * Lists the four modes a client session can run in, with fixed values.
 */
namespace LORNEREX.Client;

public enum SessionMode
{
    Host = 0,
    Sandbox = 1,
    Join = 2,
    Yard = 3,
}
