namespace GenieTake.App.ViewModels;

/// <summary>The photo a persona is made from.</summary>
public interface IPersonaPhoto
{
    /// <summary>
    /// The file the persona is built from.
    /// </summary>
    string Path { get; }

}
