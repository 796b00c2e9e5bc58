using GenieTake.Core;

namespace GenieTake.Engine.Background;

/// <summary>
/// Validates a choice before anything is saved, then applies it. No model is fetched unless the mode
/// actually needs the person's outline. A failed apply can be rolled back by the caller: it changes
/// nothing, so there is nothing to undo.
/// </summary>
public static class BackgroundChoice
{
    public static Task<Result> ApplyAsync(
        BackgroundEffect effect, BackgroundMode mode, string? imagePath, bool waitForModel)
        => Task.Run(async () =>
        {
            // Numbers are read from settings files, where "3" deserialises perfectly well.
            if (!Enum.IsDefined(mode))
            {
                // The raw number is shown because an undefined value has no name to print.
                return Result.Fail($"Unknown background effect {(int)mode}.");
            }

            byte[]? replacement = null;
            if (mode == BackgroundMode.Image)
            {
                if (imagePath is null)
                {
                    return Result.Fail("Choose a background picture first.");
                }

                var loaded = BackgroundImage.Load(imagePath);
                if (!loaded.Ok)
                {
                    return Result.Fail(loaded.Error);
                }

                replacement = loaded.Value;
            }

            // The mode is set only after the picture has loaded, so a missing or unreadable
            // picture leaves the effect exactly as it was.
            effect.SetMode(mode, replacement);
            if (waitForModel)
            {
                // A load fault is recorded in the effect's Failure, so the choice itself still
                // counts as applied.
                try { await effect.Loaded; } catch (Exception) { }
            }

            return Result.Success;
        });

    /// <summary>
    /// Restores the saved choice at start: returns a message only when the settings had to change,
    /// because that is the one thing the person should not be left to discover. Blurring needs
    /// nothing but the device, so it is what is left when a picture cannot be restored.
    /// </summary>
    public static async Task<string?> RestoreAtStartAsync(
        BackgroundEffect effect, BackgroundMode mode, string? imagePath, bool modelMissing)
    {
        // None needs no work, and without a model there is nothing to restore, so neither produces
        // a message.
        if (mode == BackgroundMode.None || modelMissing)
        {
            return null;
        }

        try
        {
            var restored = await ApplyAsync(effect, mode, imagePath, waitForModel: false);
            if (restored.Ok)
            {
                return null;
            }

            // Only a picture has a fallback; a failed blur is reported as it stands.
            if (mode != BackgroundMode.Image)
            {
                return $"Background effect not restored at start: {restored.Error}";
            }

            // The fallback always blurs at full strength, whatever strength was set before.
            effect.BlurStrength = 100;
            var fallback = await ApplyAsync(effect, BackgroundMode.Blur, imagePath: null, waitForModel: false);
            return $"Background picture not restored at start ({restored.Error}); " +
                $"{(fallback.Ok ? "blurring instead." : $"blurring failed too: {fallback.Error}")}";
        }
        catch (Exception e)
        {
            // Failures ApplyAsync does not turn into a Result, such as an undecodable file or a
            // disposed effect, end up here.
            return $"Background effect not restored at start: {e.Message}";
        }
    }
}
