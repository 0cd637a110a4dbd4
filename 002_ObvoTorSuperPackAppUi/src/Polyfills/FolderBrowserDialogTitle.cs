// Polyfill for FolderBrowserDialog.UseDescriptionForTitle (.NET Core 3.0+; net48 has none), as a C# 14 extension
// property so the call sites stay as written. net48's folder dialog (SHBrowseForFolder) has a fixed title and always
// shows the description above the folder tree, so there is nothing to switch: set is accepted, get reports false.
namespace System.Windows.Forms;

public static class FolderBrowserDialogTitlePolyfill
{
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
