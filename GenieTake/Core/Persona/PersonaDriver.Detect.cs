namespace GenieTake.Core.Persona;

public sealed partial class PersonaDriver
{
    /// <summary>
    /// Finds the face, then its landmarks. While the landmarks we were tracking still sit on
    /// the detected face they are refined at the tracking scale; otherwise the five detected
    /// points seed a wide crop and that result is refined in turn.
    /// </summary>
    private DriveOutcome DetectAndLandmarks(ReadOnlyNv12Image frame, bool wasTracking)
    {
        if (_networks.Detect(frame) is not { } face)
            return DriveOutcome.NoFace;
        if (wasTracking && CropGeometry.TrackIsOnFace(_track, face.Box))
            return Landmarks(frame, _track, CropGeometry.TrackScale);
        FivePoints five = face.Landmarks;
        DriveOutcome seeded = Landmarks(frame, five, CropGeometry.SeedScale);
        return seeded == DriveOutcome.Driven ? Landmarks(frame, _track, CropGeometry.TrackScale) : seeded;
    }
}
