using GenieTake.Core;

namespace GenieTake.App.ViewModels;

public sealed partial class MainViewModel : Observable
{
    /// <summary>An edit made to the open project's timeline, remembered so it can be undone and redone.</summary>
    private sealed record EditStep(Project Before, Project After);

    /// <summary>A still the editor painted: which footage item placed it, the picture, and where it sits.</summary>
    private sealed class DrawingState
    {
        public string Id;
        public string Path;
        public PixelRect At;
        public List<DrawStroke> Strokes { get; } = [];
        public bool Forgotten;
    }

    /// <summary>An <see cref="IProgress{T}"/> that passes each message to an <see cref="Action{T}"/>.</summary>
    private sealed class ProgressLine(Action<string> report) : IProgress<string>
    {
        private readonly Action<string> _report = report;

        /// <summary>
        /// Runs the action at once on the reporting thread; unlike Progress&lt;T&gt;, nothing is
        /// posted to a synchronization context.
        /// </summary>
        public void Report(string value) => _report(value);
    }

    /// <summary>An AI service wrapped so a missing AI runtime is fetched before any of it is used.</summary>
    private sealed class RuntimeFirst : IPhotoAi
    {
        private readonly IPhotoAi _ai;
        private readonly MainViewModel _vm;

        /// <param name="ai">The service that needs the runtime.</param>
        /// <param name="vm">The view model that fetches the runtime.</param>
        public RuntimeFirst(IPhotoAi ai, MainViewModel vm) { _ai = ai; _vm = vm; }

        public async Task<Result<string>> DownloadAsync(PhotoAiTool tool, IProgress<double> progress)
        {
            // The runtime check must come first; when it returns false, the wrapped service is
            // never asked to download.
            if (!await _vm.EnsureAiAsync("Photo's AI needs the AI runtime.", "Photo's AI", BackgroundAddOns))
                return Result<string>.Fail("Photo's AI needs the AI runtime download first. Retry to download it.");

            // A null AddOns counts the same as a missing add-on folder, so when the engine uses
            // the add-on, the call fails here and never reaches the wrapped download.
            if (_vm._engine.UsesAiAddOn && _vm.AddOns?.Folder(AiAddOnId) == null)
                return Result<string>.Fail("Photo's AI is not available in this build.");

            return await _ai.DownloadAsync(tool, progress);
        }

        public Task<IPhotoRemover> LoadAsync(PhotoAiTool tool, string modelPath) =>
            _ai.LoadAsync(tool, modelPath);
    }
}
