namespace GenieTake.Core.Pets;

/// <summary>Which value of a part's pose a track animates.</summary>
public enum PoseChannel { OffsetX, OffsetY, Rotation, ScaleX, ScaleY }

/// <summary>How a key is reached from the one before it.</summary>
public enum Ease { Linear, InOut, Hold }

/// <summary>A pet that can be told to play a clip and asked what it is doing.</summary>
public interface IPetBody
{
    Result Command(string clip, long now);

    PetActivity Activity(long now);
}
