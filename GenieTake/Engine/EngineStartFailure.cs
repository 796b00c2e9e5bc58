/*
 * Lists engine start failure reasons, with None as the zero default.
 */
namespace GenieTake.Engine
{
    public enum EngineStartFailure
    {
        None = 0,
        OutputFeed = 1,
        VirtualCamera = 2,
        CameraOwnedElsewhere = 3,
    }
}
