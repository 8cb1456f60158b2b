// Stand-in for Microsoft.Office.Interop.Word (the Word program's automation objects), written for CalvaRex:
// only the members CalvaRex calls. Word itself is not here: the objects keep what they are given, and running a
// macro fails saying that it needs the Word program.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>The Word program.</summary>
    public partial class Application
    {
        private readonly Documents documents = new Documents();

        /// <summary>The documents open in this Word instance.</summary>
        public Documents Documents
        {
            get { return documents; }
        }

        public bool Visible { get; set; }

        public WdWindowState WindowState { get; set; }

        /// <summary>Runs a macro with one argument; here no macro host exists, so it fails.</summary>
        public object Run(string MacroName, ref object varg1)
        {
            throw new COMException("Cannot run the macro '" + MacroName + "': running VBA macros needs the Word program.");
        }
    }

    /// <summary>The collection of open documents.</summary>
    public class Documents
    {
        /// <summary>Opens a document; here it only remembers the file name.</summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly,
            ref object AddToRecentFiles, ref object PasswordDocument, ref object PasswordTemplate, ref object Revert,
            ref object WritePasswordDocument, ref object WritePasswordTemplate, ref object Format, ref object Encoding,
            ref object Visible, ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog,
            ref object XMLTransform)
        {
            return new Document(FileName as string);
        }
    }

    /// <summary>An open document (a .docx file).</summary>
    public partial class Document
    {
        internal readonly string fileName;

        internal Document(string fileName)
        {
            this.fileName = fileName;
        }
    }

    public enum WdWindowState
    {
        wdWindowStateMinimize = 2
    }
}
