/*
 * Lists the four mixer buses a sound can route through, with fixed values.
 */
namespace LORNEREX.Client.Audio;

public enum AudioBus
{
    Sfx = 0,
    Ambience = 1,
    Ui = 2,
    Music = 3,
}
