// Stand-in for Microsoft.Office.Interop.Outlook (the Outlook program's automation objects), written for CalvaRex:
// only the members CalvaRex calls. Outlook is not here, so starting it fails with a clear message, as the real
// interop fails on a machine without Outlook; nothing is ever sent or shown.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>The Outlook program.</summary>
    public class Application
    {
        /// <summary>Starts Outlook; here it cannot be started.</summary>
        public Application()
        {
            throw NotAvailable();
        }

        public NameSpace GetNamespace(string Type)
        {
            throw NotAvailable();
        }

        public object CreateItem(OlItemType ItemType)
        {
            throw NotAvailable();
        }

        // REGDB_E_CLASSNOTREG: what COM reports when Outlook is not installed.
        private static COMException NotAvailable()
        {
            return new COMException("Microsoft Outlook is not available", unchecked((int)0x80040154));
        }
    }

    /// <summary>A MAPI session.</summary>
    public interface NameSpace
    {
        void Logon(object Profile, object Password, object ShowDialog, object NewSession);
        void Logoff();
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
    }

    /// <summary>A mail folder such as the Inbox.</summary>
    public interface MAPIFolder
    {
        Items Items { get; }
    }

    /// <summary>The items of a folder; Restrict keeps those matching a filter.</summary>
    public interface Items : System.Collections.IEnumerable
    {
        Items Restrict(string Filter);
    }

    /// <summary>An e-mail message.</summary>
    public interface MailItem
    {
        string Subject { get; set; }
        string To { get; set; }
        string CC { get; set; }
        string BCC { get; set; }
        string HTMLBody { get; set; }
        Attachments Attachments { get; }
        string SenderEmailAddress { get; }
        System.DateTime ReceivedTime { get; }
        void SaveAs(string Path, object Type);
        void Send();
        void Display(object Modal);
    }

    public interface Attachments
    {
        Attachment Add(object Source, object Type);
        int Count { get; }
        Attachment this[object Index] { get; }
    }

    public interface Attachment
    {
        PropertyAccessor PropertyAccessor { get; }
        string FileName { get; }
        void SaveAsFile(string Path);
    }

    public interface PropertyAccessor
    {
        void SetProperty(string SchemaName, object Value);
    }

    /// <summary>An advanced search; CalvaRex names it only as a handler's parameter.</summary>
    public interface Search
    {
    }

    public enum OlItemType
    {
        olMailItem = 0
    }

    public enum OlDefaultFolders
    {
        olFolderInbox = 6
    }

    public enum OlSaveAsType
    {
        olMSG = 3
    }

    public enum OlAttachmentType
    {
        olByValue = 1,
        olEmbeddeditem = 5
    }
}
