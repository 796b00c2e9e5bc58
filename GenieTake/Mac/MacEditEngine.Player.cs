using System.Runtime.InteropServices;

namespace GenieTake.Mac;

internal sealed partial class MacEditEngine
{
    /// <summary>The native player, made on first use; its pictures come to OnPicture with this engine.</summary>
    unsafe IntPtr Player()
    {
        using (_playerLock.EnterScope())
        {
            if (_player != 0) return _player;
            _self = GCHandle.Alloc(this);
            IntPtr player = Native.EditPlayerNew(&OnPicture, (void*)GCHandle.ToIntPtr(_self));
            if (player == 0)
            {
                _self.Free();
                throw new InvalidOperationException("The preview player could not be made.");
            }
            _player = player;
            return player;
        }
    }
}
