/*
 * Drives a client-side update cycle through one static UptodataRoot that every instance shares.
 * The static constructor sets Root's remote metafile name and folder once, and each instance
 * constructor then points Root at a new FTP connection and loads a local metafile, replacing the
 * previous instance's setup. Initialize copies the UI callbacks into both this object and Root,
 * and it must run before ReportComponents or DownloadComponents, which call AddNode and
 * ExcludeComponent without null checks. The usual order is CheckForUpdates, ReportComponents, the
 * user's MarkSelected or MarkUnselected choices, DownloadComponents, InstallComponents, and
 * finally Close.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.ComponentModel;
using System.Windows.Forms;

using System.Security.Cryptography;
using Compression = System.IO.Compression;

using AuxiliaryLibrary;
using UptodataHeaderSpace;
using UptodataRootSpace;
using SandboxHeaderSpace;


namespace UptodataAPI
{
        /// <summary>
        /// Success is true with an empty message on success, and false with a short error text
        /// otherwise.
        /// </summary>
        public delegate void UptodataActionDelegate(bool Success, string ErrorSuccess);


    public class UptodataClientAPI : IDisposable
    {
        public event UptodataActionDelegate FinishedUpdatingEvent;
        public event UptodataActionDelegate CheckingForUpdatesEvent;


        /// <summary>
        /// Static, so every instance reads and overwrites the same metafile paths, FTP connection
        /// and callbacks.
        /// </summary>
        static UptodataRoot Root;
        readonly SoftwareDescription[] SoftwareIDs;
        /// <summary>
        /// Holds the GUIDs of components the user unchecked; DownloadComponents drops them from
        /// ComponentContainer before downloading.
        /// </summary>
        public List<string> UnselectedComponents;

        bool Resume;

        RestoreProgressDelegate RestoreProgress;
        ExcludeComponentDelegate ExcludeComponent;
        HighlightComponentDelegate HighlightComponent;
        SetStatusStripDelegate SetStatusStrip;
        AddNodeDelegate AddNode;
        ReportProgressDelegate ReportProgress;

        /// <summary>
        /// Replaced by the out argument of Root.DownloadComponents; Close passes it on only when it
        /// holds at least one component.
        /// </summary>
        UptodataComponentContainer UpdatedComponents = new UptodataComponentContainer();
        /// <summary>
        /// Stays null until ReportComponents assigns it, and Find, DownloadComponents and
        /// InstallComponents all dereference it.
        /// </summary>
        public UptodataComponentContainer ComponentContainer;

        bool NeedsUpdating = false;

        public string DefaultRemoteName { get { return Root.DefaultRemoteName; } }
        public string DefaultRemoteFolder { get { return Root.DefaultRemoteFolder; } }

        /// <summary>
        /// Reads Root's base container, not the filtered ComponentContainer of this instance.
        /// </summary>
        public bool UpdatesExist { get { return Root.BaseComponentContainer.Count > 0;  } }


        /// <summary>
        /// Runs once per process, before the first instance is constructed.
        /// </summary>
        static UptodataClientAPI()
        {
            //Sets the default values for the client
            //Default Hostname
            //Default Path on server
            Root = new UptodataRoot();
            Root.RemoteMetafile = Root.DefaultRemoteName;
            Root.RemoteMetafileFolder = Root.DefaultRemoteFolder;
        }

        // Class Constructor
        // This class will update the local computer using the files on the server
        public UptodataClientAPI(SoftwareDescription[] SoftwareIDs, Account FtpAccount, string MetafilePath)
        {
            UnselectedComponents = new List<string>();
            this.SoftwareIDs = SoftwareIDs;

            //OEM Is Based In The First Subcomponent So Both Softwares Should Have The Same Product OEM
            Root.MetafileFullPath = Utilities.AllUsersPath + @"\" + SoftwareIDs[0].OEM.Name + @"\" + SoftwareIDs[0].Product.FullName + @"\" + UptodataHeader.MetafileName;

            //Set FTP connection
            Root.FtpConnection = new FTP(FtpAccount);
            Root.FtpConnection.ReportProgress = ReportProgress;

            // Loads from the path the caller passes in, not from the MetafileFullPath composed
            // above.
            Root.LoadLocalMetafile(MetafilePath);
        }

        public void Initialize(UptodataRootSpace.UptodataRoot.DelegateStruct APIDelegateStruct)
        {
            Root.Exit = APIDelegateStruct.Exit;

            // The chained assignment gives this field and Root the same delegate instance.
            Root.RestoreProgress = this.RestoreProgress = APIDelegateStruct.RestoreProgress;
            this.ExcludeComponent = APIDelegateStruct.ExcludeComponent;
            Root.HighlightComponent = this.HighlightComponent = APIDelegateStruct.HighlightComponent;
            Root.SetStatusStrip = this.SetStatusStrip = APIDelegateStruct.SetStatusStrip;
            this.AddNode = APIDelegateStruct.AddNode;
            // A single progress callback is shared by the FTP connection, Root and this object.
            Root.FtpConnection.ReportProgress = Root.ReportProgress = this.ReportProgress = APIDelegateStruct.ReportProgress;
            Root.InvokeAppShutDown = APIDelegateStruct.InvokeAppShutDown;
        }

        /********************************************
         * Download Components
         ********************************************/
        public bool DownloadComponents(BackgroundWorker Worker)
        {
            //Make Sure All Unwanted Components Are Flagged
            foreach (string GUID in UnselectedComponents)
            {
                // The UI is told about each exclusion before the component leaves the container.
                ExcludeComponent(GUID, ComponentStatusEnum.IsUnselected);
                ComponentContainer.Remove(GUID);
            }

            //No Need To Continue If There Are No Components
            if (ComponentContainer.Count < 1) return false;

            // The size is scaled by 1024; for example, a CompressedSize of 250 becomes 256000 and
            // is then widened to double by SetTransferSize.
            SetTransferSize((ulong)(ComponentContainer.CompressedSize * 1024));

            return Root.DownloadComponents(ComponentContainer, Worker, Root.FtpConnection, out UpdatedComponents);
        }

        /*
         * Install Components
         */
        public bool InstallComponents(BackgroundWorker Worker)
        {
            string ErrorMessage = string.Empty;

            // Installs from ComponentContainer and raises FinishedUpdatingEvent with the outcome,
            // if anyone subscribed.
            if (Root.InstallComponents(ComponentContainer, Worker))
            {
                if (FinishedUpdatingEvent != null)
                    FinishedUpdatingEvent(true, ErrorMessage);

                return true;
            }
            else
            {
                if (FinishedUpdatingEvent != null)
                    FinishedUpdatingEvent(false, "Failed updating");

                return false;
            }
        }

        /*
         * Report Components
         */
        public bool ReportComponents()
        {
            bool Success = false;

            // The out argument replaces ComponentContainer entirely with the set Root computes for
            // these software IDs.
            Root.ReportComponents(out ComponentContainer, SoftwareIDs); //Creates Updated Component Container

            foreach (UptodataComponent Component in ComponentContainer)
            {
                // Every component sets this, including removals and silent installs, so the result
                // is simply whether the container is non-empty.
                Success = true;   //There's at least one upgrade

                if (Component.IsRemove)
                {
                    // Removal components are listed in RemoveComponents and never get a tree node.
                    ComponentContainer.RemoveComponents.Add(Component.GUID);
                    continue;
                }

                // Silent components stay in the container, so they are still downloaded and
                // installed, only without a node.
                if (Component.IsSilentInstall)
                    continue;  //No point in telling the client


                TreeNode Node = new TreeNode(Component.Name, 0, 0);
                Node.Name = Component.GUID;
                // Nodes start checked, matching an empty UnselectedComponents list.
                Node.Checked = true;
                Node.NodeFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F,
                        System.Drawing.FontStyle.Regular,
                        System.Drawing.GraphicsUnit.Point);
                    AddNode(Node);
            }

            return Success;
        }




        public void Close()
        {
            if (UpdatedComponents == null || UpdatedComponents.Count <= 0) return;

            Root.UpdateComponents(UpdatedComponents);
        }

        public void MarkUnselected(string GUID)
        {
            // The check keeps each GUID in the list at most once.
            if (!UnselectedComponents.Contains(GUID))
                UnselectedComponents.Add(GUID);
        }

        public void MarkSelected(string GUID)
        {
            if (UnselectedComponents.Contains(GUID))
                UnselectedComponents.Remove(GUID);
        }

        public UptodataComponent Find(string GUID)
        {
            // Returns null for a GUID that ReportComponents did not produce.
            if (ComponentContainer.Contains(GUID))
                return ComponentContainer[GUID];

            else return null;


        }

        /*
         * Check For Updates
         */
        public bool CheckForUpdates(BackgroundWorker Worker)
        {
            string ErrorMessage = string.Empty;

            // Connects only when the connection is not already open.
            if (!Root.FtpConnection.Connected)
            {
                if (!Root.FtpConnection.Connect())
                {
                    ErrorMessage = "Failed to connect to server";


                    if (CheckingForUpdatesEvent != null)
                        CheckingForUpdatesEvent(false, ErrorMessage);


                    // A connection failure both raises the event and throws, while a failed
                    // metafile download only returns false.
                    throw new Exception(ErrorMessage);
                }
            }

            if (Root.DownloadMetafile(Worker, Root.FtpConnection, false))
            {
                if(CheckingForUpdatesEvent != null)
                    CheckingForUpdatesEvent(true, ErrorMessage);

                return true;
            }
            else
            {
                if (CheckingForUpdatesEvent != null)
                    CheckingForUpdatesEvent(false, "Failed checking for updates");

                return false;
            }
        }

        public void SetTransferSize(double TotalSize)
        {
            Root.SetTransferSize(TotalSize);
        }
        /// <summary>
        /// Disposes the static Root, which every other instance also uses.
        /// </summary>
        public void Dispose()
        {
            Root.Dispose();
        }
    }
}
