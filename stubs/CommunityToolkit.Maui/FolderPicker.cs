// Stand-in for CommunityToolkit.Maui: FolderPicker, written from the callers in this repository; not the library's code.
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Primitives;

namespace CommunityToolkit.Maui.Core.Primitives
{
    public record Folder(string Path);
}

namespace CommunityToolkit.Maui.Storage
{
    public record FolderPickerResult(Folder? Folder)
    {
        [MemberNotNullWhen(true, nameof(Folder))]
        public bool IsSuccessful => Folder is not null;
    }

    public static class FolderPicker
    {
        /// <summary>
        /// There is no folder dialog on Linux: the path is asked for with a prompt on the app's
        /// window, filled in with initialPath. Cancel, or a folder that does not exist, is no success.
        /// </summary>
        public static async Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken)
        {
            var page = Application.Current!.Windows[0].Page!;
            string? path = await page.DisplayPromptAsync("Select folder", "Folder path", initialValue: initialPath);
            return new(Directory.Exists(path) ? new Folder(path) : null);
        }
    }
}
