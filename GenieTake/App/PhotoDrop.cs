using System;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace GenieTake.App;

/// <summary>What the photo editor does with files dropped on it.</summary>
internal static class PhotoDrop
{
    /// <summary>Opens each dropped file that is a picture Photo can open; other items are passed over.</summary>
    public static async Task AcceptDropAsync(this PhotoViewModel photo, DataPackageView data)
    {
        if (!data.Contains(StandardDataFormats.StorageItems))
            return;
        foreach (IStorageItem item in await data.GetStorageItemsAsync())
        {
            if (item is IStorageFile && PhotoViewModel.CanOpen(item.Path))
                await photo.OpenFileAsync(item.Path);
        }
    }
}
