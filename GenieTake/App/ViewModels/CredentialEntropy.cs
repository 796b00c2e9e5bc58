using System.Text;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The extra secret that ties an encrypted credential to this app.
/// </summary>
/// <remarks>
/// It has to stay fixed: change it and credentials saved before could no longer be decrypted. A
/// credential encrypted under the name this app had before is also tried.
/// </remarks>
public static class CredentialEntropy
{
    /// <summary>
    /// Each read gives a new array, so a caller changing the bytes cannot alter later reads.
    /// </summary>
    public static byte[] Current => "QuariRo account credential"u8.ToArray();

    /// <summary>
    /// The entropy from what this app was called before it was QuariRo.
    /// </summary>
    public static byte[] Legacy => Encoding.UTF8.GetBytes("Selsano account credential");

    /// <summary>
    /// Decrypts a credential under whichever name it was encrypted with.
    /// </summary>
    /// <remarks>
    /// Also says whether it took the legacy entropy.
    /// </remarks>
    /// <param name="unprotect">
    /// Decrypts with the entropy given, throwing <see cref="InvalidDataException"/> when it is the
    /// wrong one.
    /// </param>
    public static (byte[] Bytes, bool Legacy) Unprotect(byte[] data, Func<byte[], byte[], byte[]> unprotect)
    {
        try
        {
            // Current is tried first, so credentials saved by this version take one attempt. Only
            // InvalidDataException falls back; any other exception propagates.
            return (unprotect(data, Current), false);
        }
        catch (InvalidDataException)
        {
            // If the legacy entropy is wrong too, this call's exception reaches the caller.
            return (unprotect(data, Legacy), true);
        }
    }
}
