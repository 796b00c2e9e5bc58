using System;

namespace GenieTake.App.ViewModels;

/// <summary>What acceptance turns the photo into.</summary>
public interface IPersonaPortrait : IDisposable
{
    /// <summary>Recaptured from the camera.</summary>
    void RecaptureNeutral();
}
