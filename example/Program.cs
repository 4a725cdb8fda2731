/*
 * Runs One Update Cycle Against An FTP Server From The Command Line, Printing Every Callback And
 * Step Result To The Console. It Builds One Software Description And An Account, Then Hands
 * Console Printers To Initialize As Callbacks. After That It Calls CheckForUpdates,
 * ReportComponents, MarkUnselected For Each Extra Argument, DownloadComponents, InstallComponents,
 * Close And Dispose, In That Order.
 */
using System;
using System.ComponentModel;

using AuxiliaryLibrary;
using SandboxHeaderSpace;
using UptodataAPI;
using UptodataRootSpace;

namespace UptodataExample
{
    //Runs One Update: Example [host[:port]] [metafile] [GUIDs to untick]
    class Program
    {
        static void Main(string[] Args)
        {
            // When ALLUSERSPROFILE Is Unset, Points It At An AllUsers Folder Under The Working
            // Directory, So Utilities.AllUsersPath Is No Longer Null.
            if (Utilities.AllUsersPath == null)
                Environment.SetEnvironmentVariable("ALLUSERSPROFILE", Environment.CurrentDirectory + "/AllUsers");

            SoftwareDescription Software = new SoftwareDescription { OEM = new OEMDescription { Name = "Sample" }, Product = new ProductDescription { FullName = "Sample Tool 1.0" } };
            Account FtpAccount = new Account { Host = Args.Length > 0 ? Args[0] : "localhost:2121", UserName = "uptodata", Password = "uptodata" };
            UptodataClientAPI Client = new UptodataClientAPI(new[] { Software }, FtpAccount, Args.Length > 1 ? Args[1] : "installed/Uptodata.xml");
            Action<object> Print = Console.WriteLine;
            Client.Initialize(new UptodataRoot.DelegateStruct {
                Exit = () => Print("Exit"), InvokeAppShutDown = () => Print("Shutting down"), RestoreProgress = () => { }, HighlightComponent = GUID => { },
                ExcludeComponent = (GUID, Status) => Print(Status + " " + GUID), SetStatusStrip = Console.WriteLine, AddNode = Node => Print(Node.Name + " " + Node.Text),
                ReportProgress = Percent => Print(Percent + "%") });

            // Never Cancelled, So CancellationPending Stays False Throughout.
            BackgroundWorker Worker = new BackgroundWorker();
            Print("CheckForUpdates " + Client.CheckForUpdates(Worker) + ", UpdatesExist " + Client.UpdatesExist);
            Print("ReportComponents " + Client.ReportComponents());
            // Arguments From The Third On Are Component GUIDs, Unticked After ReportComponents And
            // Before The Download.
            for (int i = 2; i < Args.Length; i++)
                Client.MarkUnselected(Args[i]);
            Print("DownloadComponents " + Client.DownloadComponents(Worker));
            Print("InstallComponents " + Client.InstallComponents(Worker));
            Client.Close();
            Client.Dispose();
        }
    }
}
