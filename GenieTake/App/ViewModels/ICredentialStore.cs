namespace GenieTake.App.ViewModels;

/// <summary>Remembers who is signed in, in Windows' credential store. Cleared only by an explicit sign-out.</summary>
public interface ICredentialStore
{
    /// <summary>
    /// Null when nothing has been saved, or after Delete.
    /// </summary>
    StoredCredential? Load();
    void Save(StoredCredential credential);
    /// <summary>
    /// Only an explicit sign-out should reach this.
    /// </summary>
    void Delete();
}
