/*
 * Drives The Update Steps Over FTP And Keeps The Installed List. LoadLocalMetafile Must Run First,
 * Because DownloadMetafile Compares The Downloaded Remote Metafile With LocalComponents To Fill
 * BaseComponentContainer. ReportComponents Then Picks The Entries For Given Products,
 * DownloadComponents Fetches Their Archives Beside The Metafile, InstallComponents Extracts Or
 * Deletes Files Beside The Local Metafile, And UpdateComponents Writes The Result Back. Both
 * Transfer Steps Run Through HandleComponents, Which Calls The Public Callbacks Without Null
 * Checks, So Each Callback Must Be Set.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Serialization;

using AuxiliaryLibrary;
using UptodataHeaderSpace;
using SandboxHeaderSpace;

namespace UptodataRootSpace
{
    public delegate void RestoreProgressDelegate();
    public delegate void ExcludeComponentDelegate(string GUID, ComponentStatusEnum Status);
    public delegate void HighlightComponentDelegate(string GUID);
    public delegate void SetStatusStripDelegate(string Status);
    public delegate void AddNodeDelegate(TreeNode Node);

    public class UptodataRoot : IDisposable
    {
        public struct DelegateStruct
        {
            public MethodInvoker Exit, InvokeAppShutDown;
            public RestoreProgressDelegate RestoreProgress;
            public ExcludeComponentDelegate ExcludeComponent;
            public HighlightComponentDelegate HighlightComponent;
            public SetStatusStripDelegate SetStatusStrip;
            public AddNodeDelegate AddNode;
            public ReportProgressDelegate ReportProgress;
        }

        public MethodInvoker Exit, InvokeAppShutDown;
        public RestoreProgressDelegate RestoreProgress;
        public HighlightComponentDelegate HighlightComponent;
        public SetStatusStripDelegate SetStatusStrip;
        public ReportProgressDelegate ReportProgress;

        public string RemoteMetafile, RemoteMetafileFolder, MetafileFullPath;
        public FTP FtpConnection;
        public UptodataComponentContainer BaseComponentContainer = new UptodataComponentContainer();

        public readonly string DefaultRemoteName = UptodataHeader.MetafileName, DefaultRemoteFolder = "Uptodata";
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UptodataComponentContainer));

        //The Local Metafile Lists What Is Installed In Its Folder
        string LocalMetafilePath;
        /// <summary>
        /// Null Until LoadLocalMetafile Runs.
        /// </summary>
        UptodataComponentContainer LocalComponents;

        /// <summary>
        /// Archives And The Copy Of The Remote Metafile Both Land In The Folder Of
        /// MetafileFullPath.
        /// </summary>
        string DownloadFolder { get { return Path.GetDirectoryName(MetafileFullPath); } }

        static UptodataComponentContainer ReadMetafile(string MetafilePath)
        {
            // A Missing File Reads As Empty, So On A First Run Every Remote Component Counts As
            // Not Installed.
            if (!File.Exists(MetafilePath)) return new UptodataComponentContainer();

            using (Stream Metafile = File.OpenRead(MetafilePath))
                return (UptodataComponentContainer)Serializer.Deserialize(Metafile);
        }

        public void LoadLocalMetafile(string MetafilePath)
        {
            LocalMetafilePath = MetafilePath;
            LocalComponents = ReadMetafile(MetafilePath);
        }

        public bool DownloadMetafile(BackgroundWorker Worker, FTP Ftp, bool Resume)
        {
            try
            {
                // File.Create In Download Needs The Folder To Exist.
                Directory.CreateDirectory(DownloadFolder);
                Ftp.Download(RemoteMetafileFolder + "/" + RemoteMetafile, MetafileFullPath, Resume);
                // Cancellation Is Only Checked After The Whole Metafile Has Arrived.
                if (Worker.CancellationPending) return false;

                //Keeps What Is New Or Changed, And Removals Of What Is Installed
                BaseComponentContainer.Clear();
                foreach (UptodataComponent Component in ReadMetafile(MetafileFullPath))
                {
                    bool Installed = LocalComponents.Contains(Component.GUID);
                    // Parses As IsRemove ? Installed : (!Installed || Versions Differ). A Removal
                    // Entry Is Kept Only If It Is Installed, And Any Other Entry If It Is Absent
                    // Or Installed At Another Version, So Installed 1.0 Against Remote 1.1 Is
                    // Kept. The Indexer Runs Only When The Component Is Installed.
                    if (Component.IsRemove ? Installed : !Installed || LocalComponents[Component.GUID].Version != Component.Version)
                        BaseComponentContainer.Add(Component);
                }
                return true;
            }
            catch
            {
                // Any Failure, Whether From The Transfer, The XML Or A Duplicate GUID, Gives
                // False.
                return false;
            }
        }

        /// <summary>
        /// Keeps BaseComponentContainer's Order, Reporting A Component Only If Some Description's
        /// Product.FullName Equals Its SoftwareID.
        /// </summary>
        public void ReportComponents(out UptodataComponentContainer Container, SoftwareDescription[] SoftwareIDs)
        {
            Container = new UptodataComponentContainer();
            foreach (UptodataComponent Component in BaseComponentContainer)
                if (Array.Exists(SoftwareIDs, Software => Software.Product.FullName == Component.SoftwareID))
                    Container.Add(Component);
        }

        /// <summary>
        /// Calls RestoreProgress Once, Then For Each Component Checks Cancellation, Highlights It,
        /// Shows Action Plus Its Name And Runs Handle. Cancellation Calls Exit And Returns False.
        /// Any Exception Stops The Loop And Returns False, Leaving Later Components Unhandled.
        /// </summary>
        bool HandleComponents(UptodataComponentContainer Container, BackgroundWorker Worker, string Action, Action<UptodataComponent> Handle)
        {
            RestoreProgress();
            try
            {
                foreach (UptodataComponent Component in Container)
                {
                    if (Worker.CancellationPending)
                    {
                        Exit();
                        return false;
                    }

                    HighlightComponent(Component.GUID);
                    SetStatusStrip(Action + Component.Name);
                    Handle(Component);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool DownloadComponents(UptodataComponentContainer Container, BackgroundWorker Worker, FTP Ftp, out UptodataComponentContainer Updated)
        {
            // Out Parameters Cannot Be Used Inside A Lambda, So The Lambda Adds To This Local,
            // Which Is The Same Container As Updated.
            UptodataComponentContainer Downloaded = Updated = new UptodataComponentContainer();
            return HandleComponents(Container, Worker, "Downloading ", Component =>
            {
                // Removal Entries Have No Archive To Fetch But Are Still Recorded, So
                // UpdateComponents Can Drop Them From The Installed List.
                if (!Component.IsRemove)
                    Ftp.Download(RemoteMetafileFolder + "/" + Component.FileName, Path.Combine(DownloadFolder, Component.FileName), false);
                Downloaded.Add(Component);
            });
        }

        public bool InstallComponents(UptodataComponentContainer Container, BackgroundWorker Worker)
        {
            // Runs Before Anything Else, Even When The Worker Is Already Cancelled.
            InvokeAppShutDown();
            // Counts Handled Components For Progress; With Three, Integer Division Gives 33, 66
            // And 100.
            int Done = 0;
            return HandleComponents(Container, Worker, "Installing ", Component =>
            {
                //An Archive Holds One File, Named As The Archive Without .gz
                string InstallFolder = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(LocalMetafilePath))).FullName;
                // Drops Only The Last Extension, So Viewer.txt.gz Installs As Viewer.txt.
                string InstalledFile = Path.Combine(InstallFolder, Path.GetFileNameWithoutExtension(Component.FileName));
                // Deletion Follows The Container's RemoveComponents List Of GUIDs, Not The
                // Component's IsRemove Flag.
                if (Container.RemoveComponents.Contains(Component.GUID))
                    File.Delete(InstalledFile);
                else
                    using (Stream Archive = new GZipStream(File.OpenRead(Path.Combine(DownloadFolder, Component.FileName)), CompressionMode.Decompress))
                    using (Stream Installed = File.Create(InstalledFile))
                        Archive.CopyTo(Installed);

                ReportProgress(++Done * 100 / Container.Count);
            });
        }

        public void UpdateComponents(UptodataComponentContainer Updated)
        {
            // Removing Before Adding Replaces An Entry With The Same GUID Instead Of Throwing On A
            // Duplicate Key; Removal Entries Are Only Removed.
            foreach (UptodataComponent Component in Updated)
            {
                LocalComponents.Remove(Component.GUID);
                if (!Component.IsRemove)
                    LocalComponents.Add(Component);
            }

            // Rewrites The Whole Local Metafile From LocalComponents.
            using (Stream Metafile = File.Create(LocalMetafilePath))
                Serializer.Serialize(Metafile, LocalComponents);
        }

        /// <summary>
        /// Zeroes Transferred, So FTP.Download Counts Percentages Against TotalSize From Here On;
        /// FtpConnection Must Be Set.
        /// </summary>
        public void SetTransferSize(double TotalSize)
        {
            FtpConnection.TransferSize = TotalSize;
            FtpConnection.Transferred = 0;
        }

        public void Dispose()
        {
            FtpConnection.Dispose();
        }
    }
}
