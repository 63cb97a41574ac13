using System;
using System.Reflection;

namespace VAOpsWPF
{
    /// <summary>
    /// A page that another package (the code inspections package) hands to the options dialog
    /// through ICodeInspectionsPageService. The dialog shows Content and tells the page when it is
    /// loaded, activated, applied and cleaned up; the package's page overrides what it handles.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public abstract class VaOpsPage
    {
        /// <summary>
        /// What the dialog shows for this page.
        /// </summary>
        public abstract object Content { get; }

        /// <summary>
        /// Content is loaded in the dialog.
        /// </summary>
        public virtual void WPFDialogPageLoaded()
        {
        }

        /// <summary>
        /// The page was shown again.
        /// </summary>
        public virtual void OnPageActivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The dialog was saved: the page applies its changes.
        /// </summary>
        public virtual void OnPageApply(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The dialog is gone: the page releases what it holds.
        /// </summary>
        public virtual void OnPageCleanup(object sender, EventArgs e)
        {
        }
    }
}
