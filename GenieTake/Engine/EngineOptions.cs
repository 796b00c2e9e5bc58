namespace GenieTake.Engine;

/// <summary>How <see cref="GenieTakeEngine.StartAsync"/> brings the engine up.</summary>
public sealed record EngineOptions
{
    /// <summary>Whether the engine publishes its output as a virtual camera of its own. The Mac's
    /// Camera Extension delivers the feed there, so the Mac engine runs without one.</summary>
    public bool CreateVirtualCamera { get; init; }

    /// <summary>The app-data folder: the Clip Library and the overlay settings are kept in it.</summary>
    public required string DataFolder { get; init; }

    /// <summary>Where the face models are, for the pets that follow, react to or climb on a face.</summary>
    public required string FaceModelsFolder { get; init; }
}
