// Polyfill for TextBox.PlaceholderText (.NET Core 3.0+; net48 has none), as a C# 14 extension property
// so the call sites stay as written. It sets the Windows cue banner (EM_SETCUEBANNER).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public static class TextBoxPlaceholderPolyfill
{
    private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Texts.TryGetValue(box, out var t) ? t : "";
            set
            {
                Texts.Remove(box);
                Texts.Add(box, value ?? "");
                void Apply() { try { SendMessage(box.Handle, 0x1501, (IntPtr)1, value ?? ""); } catch { } }
                if (box.IsHandleCreated) Apply(); else box.HandleCreated += (_, _) => Apply();
            }
        }
    }
}
