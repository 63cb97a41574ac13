/*
 * Declares view hooks: setup with a WPF text view, a selection-count query, and a close notice.
 */
using Microsoft.VisualStudio.Text.Editor;

namespace DradaVia.VisualAssist.Interop
{
  public interface ITextViewShim15_8
  {
    void Init(IWpfTextView wpfTxtView);
    int TextViewHasMultipleSelections();
    void TextViewClosed();
  }
}
