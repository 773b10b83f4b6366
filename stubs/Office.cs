// Stand-in for Office interop (Microsoft.Office.Interop.Word, .Excel, .PowerPoint and
// Microsoft.Office.Core): a plain, in-process Office with only the members that the handlers call,
// and those a person at the Office window uses (save, save-as and close a document). An application
// holds its open documents. Opening a missing file fails with a COMException. Save, save-as and
// close raise the application's before-save and before-close events with the document's current
// full name (save-as is a person's Save As, through its dialog), and a cancel is honoured. An
// export writes a copy of the document's bytes: nothing is rendered. There are no windows: a
// window handle is a number of this process.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace OfficeStandIn
{
    public abstract class OfficeApplication
    {
        private static int lastWindowHandle;
        /// <summary>
        /// In real Office a window handle is a system window handle; here each application takes
        /// the next number of a process-wide counter, starting at 1, so handles differ but name no
        /// window.
        /// </summary>
        internal readonly int WindowHandle = Interlocked.Increment(ref lastWindowHandle);
        internal readonly List<OfficeFile> Files = new List<OfficeFile>();

        internal abstract bool IsSaveCancelled(OfficeFile file, bool saveAsUI);
        internal abstract bool IsCloseCancelled(OfficeFile file);

        // The application ends; files still open are closed unsaved.
        public void Quit()
        {
            Files.Clear();
        }
    }

    public abstract class OfficeFile
    {
        private readonly OfficeApplication owner;
        private readonly byte[] content;
        public string FullName { get; private set; }

        protected OfficeFile(OfficeApplication owner, string fileName)
        {
            FullName = Path.GetFullPath(fileName);
            if (!File.Exists(FullName)) throw new COMException("The file does not exist: " + FullName);
            content = File.ReadAllBytes(FullName);
            this.owner = owner;
            owner.Files.Add(this);
        }

        public void Save()
        {
            // Save writes back the bytes read at open, since nothing here edits a document, where
            // real Office writes the document's current content.
            if (!owner.IsSaveCancelled(this, false)) File.WriteAllBytes(FullName, content);
        }

        public void SaveAs(string FileName)
        {
            if (owner.IsSaveCancelled(this, true))
            {
                return;
            }
            FullName = Path.GetFullPath(FileName);
            File.WriteAllBytes(FullName, content);
        }

        // Closes without saving.
        public void Close()
        {
            if (!owner.IsCloseCancelled(this)) owner.Files.Remove(this);
        }

        protected void Export(string path)
        {
            // Real export renders the document as PDF or XPS; this stub copies the bytes read at
            // open, so every ExportAsFixedFormat ignores its format argument.
            File.WriteAllBytes(path, content);
        }
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoFalse,
        msoTrue
    }
}

namespace Microsoft.Office.Interop.Word
{
    using OfficeStandIn;

    public delegate void DocumentBeforeSaveHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);
    public delegate void DocumentBeforeCloseHandler(Document Doc, ref bool Cancel);

    public enum WdExportFormat
    {
        wdExportFormatPDF,
        wdExportFormatXPS
    }

    public enum WdSaveOptions
    {
        wdDoNotSaveChanges
    }

    public class Application : OfficeApplication
    {
        /// <summary>
        /// In real Office, setting Visible shows or hides the window; here, as in the Excel class,
        /// the value is only stored.
        /// </summary>
        public bool Visible { get; set; }
        public Documents Documents { get; }
        public Window ActiveWindow => new Window(WindowHandle);
        public event DocumentBeforeSaveHandler DocumentBeforeSave;
        public event DocumentBeforeCloseHandler DocumentBeforeClose;

        public Application()
        {
            Documents = new Documents(this);
        }

        internal override bool IsSaveCancelled(OfficeFile file, bool saveAsUI)
        {
            bool cancel = false;
            DocumentBeforeSave?.Invoke((Document)file, ref saveAsUI, ref cancel);
            return cancel;
        }

        internal override bool IsCloseCancelled(OfficeFile file)
        {
            bool cancel = false;
            DocumentBeforeClose?.Invoke((Document)file, ref cancel);
            return cancel;
        }
    }

    public class Window
    {
        public int Hwnd { get; }

        internal Window(int hwnd)
        {
            Hwnd = hwnd;
        }
    }

    public class Documents
    {
        private readonly Application owner;

        internal Documents(Application owner)
        {
            this.owner = owner;
        }

        public Document Open(string FileName)
        {
            return new Document(owner, FileName);
        }
    }

    public class Document : OfficeFile
    {
        public Application Application { get; }

        internal Document(Application application, string fileName) : base(application, fileName)
        {
            Application = application;
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat)
        {
            Export(OutputFileName);
        }

        public void Close(WdSaveOptions SaveChanges)
        {
            Close();
        }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    using OfficeStandIn;

    public delegate void WorkbookBeforeSaveHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void WorkbookBeforeCloseHandler(Workbook Wb, ref bool Cancel);

    public enum XlFixedFormatType
    {
        xlTypePDF,
        xlTypeXPS
    }

    public class Application : OfficeApplication
    {
        public bool Visible { get; set; }
        public int Hwnd => WindowHandle;
        public Workbooks Workbooks { get; }
        public event WorkbookBeforeSaveHandler WorkbookBeforeSave;
        public event WorkbookBeforeCloseHandler WorkbookBeforeClose;

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        internal override bool IsSaveCancelled(OfficeFile file, bool saveAsUI)
        {
            bool cancel = false;
            WorkbookBeforeSave?.Invoke((Workbook)file, saveAsUI, ref cancel);
            return cancel;
        }

        internal override bool IsCloseCancelled(OfficeFile file)
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke((Workbook)file, ref cancel);
            return cancel;
        }
    }

    public class Workbooks
    {
        private readonly Application owner;

        internal Workbooks(Application owner)
        {
            this.owner = owner;
        }

        public Workbook Open(string Filename)
        {
            return new Workbook(owner, Filename);
        }
    }

    public class Workbook : OfficeFile
    {
        public Application Application { get; }

        internal Workbook(Application application, string fileName) : base(application, fileName)
        {
            Application = application;
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, string Filename)
        {
            Export(Filename);
        }

        public void Close(bool SaveChanges)
        {
            if (SaveChanges) Save();
            Close();
        }
    }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    using Microsoft.Office.Core;
    using OfficeStandIn;

    public delegate void PresentationBeforeSaveHandler(Presentation Pres, ref bool Cancel);
    public delegate void PresentationBeforeCloseHandler(Presentation Pres, ref bool Cancel);

    public enum PpFixedFormatType
    {
        ppFixedFormatTypePDF,
        ppFixedFormatTypeXPS
    }

    public class Application : OfficeApplication
    {
        public int HWND => WindowHandle;
        public Presentations Presentations { get; }
        public event PresentationBeforeSaveHandler PresentationBeforeSave;
        public event PresentationBeforeCloseHandler PresentationBeforeClose;

        public Application()
        {
            Presentations = new Presentations(this);
        }

        // The event has no Save As flag.
        internal override bool IsSaveCancelled(OfficeFile file, bool saveAsUI)
        {
            bool cancel = false;
            PresentationBeforeSave?.Invoke((Presentation)file, ref cancel);
            return cancel;
        }

        internal override bool IsCloseCancelled(OfficeFile file)
        {
            bool cancel = false;
            PresentationBeforeClose?.Invoke((Presentation)file, ref cancel);
            return cancel;
        }
    }

    public class Presentations
    {
        private readonly Application owner;

        internal Presentations(Application owner)
        {
            this.owner = owner;
        }

        // There are no windows here: WithWindow changes nothing.
        public Presentation Open(string FileName, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            return new Presentation(owner, FileName);
        }
    }

    public class Presentation : OfficeFile
    {
        public Application Application { get; }

        internal Presentation(Application application, string fileName) : base(application, fileName)
        {
            Application = application;
        }

        public void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType)
        {
            Export(Path);
        }
    }
}
