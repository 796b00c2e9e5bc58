using System;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>One teacher's place on one person's screen.</summary>
public interface IMarkupConnection : IDisposable
{
    /// <summary>
    /// Text only. Pictures go through SendPicture.
    /// </summary>
    void Send(string text);

    /// <summary>JPEG bytes rather than something decoded.</summary>
    void SendPicture(byte[] jpeg);
}

/// <summary>
/// Nothing leaves before Admitted. Disposing ends the feed.
/// </summary>
public interface IMarkupPictureFeed : IDisposable
{
    /// <summary>The teacher opened the page on the device: from here the device's picture can leave.</summary>
    void Admitted();
}

/// <summary>Starts sending pictures of <c>target</c> over a connection.</summary>
public interface IMarkupPictures
{
    /// <summary>
    /// Failure comes back in the Result rather than as a feed.
    /// </summary>
    Result<IMarkupPictureFeed> Start(IMarkupConnection to, CaptureCandidate target);
}
