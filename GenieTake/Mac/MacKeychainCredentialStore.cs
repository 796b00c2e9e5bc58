using System.IO;
using System.Text.Json;

using GenieTake.App;
using GenieTake.App.ViewModels;

namespace GenieTake.Mac;

/// <summary>Keeps the sign-in in the login Keychain behind one item (the service).</summary>
internal sealed class MacKeychainCredentialStore(string service) : ICredentialStore
{
    private const string Account = "sign-in";

    /// <summary>Errors the Keychain returns for an item it will not hand over without asking for
    /// a password: interaction not allowed (-25308) and authorisation failed (-25293).</summary>
    private static readonly int[] OtherTool = { -25308, -25293 };

    /// <returns>The saved sign-in, or null when there is none.</returns>
    /// <exception cref="InvalidDataException">The saved sign-in cannot be put to use: a differently
    /// signed build of GenieTake wrote it, or the Keychain would ask for a password. Signing in
    /// again replaces it.</exception>
    public StoredCredential? Load()
    {
        // The item is found by the service given at construction together with the fixed account,
        // so each service holds exactly one sign-in.
        int status = Native.KeychainLoad(service, Account, out byte[]? secret);
        if (status == Native.KeychainNotFound)
        {
            return null;
        }

        // These two statuses are kept apart from other failures so the message can say that
        // signing in again replaces the item.
        if (OtherTool.Contains(status))
        {
            throw new InvalidDataException(
                $"the Keychain item was saved by a differently signed GenieTake, and reading it would ask for your password (error {status}); signing in replaces it");
        }

        if (status != 0 || secret is null)
        {
            throw new InvalidDataException($"The Keychain could not read the saved sign-in (error {status}).");
        }

        // A stored JSON null deserialises to null and is reported as an empty sign-in, never
        // returned as "no sign-in".
        return JsonSerializer.Deserialize(secret, CredentialJson.Default.StoredCredential)
            ?? throw new InvalidDataException("The saved sign-in is empty.");
    }

    public void Save(StoredCredential credential)
    {
        byte[] secret = JsonSerializer.SerializeToUtf8Bytes(credential, CredentialJson.Default.StoredCredential);
        int status = Native.KeychainSave(service, Account, secret);
        if (status != 0)
        {
            throw new InvalidDataException($"The Keychain could not save the sign-in (error {status}).");
        }
    }

    public void Delete()
    {
        int status = Native.KeychainDelete(service, Account);
        // Removing an item that is not there counts as success, so Delete can run when nothing was
        // saved.
        if (status != 0 && status != Native.KeychainNotFound)
        {
            throw new InvalidDataException($"The Keychain could not remove the saved sign-in (error {status}).");
        }
    }
}
