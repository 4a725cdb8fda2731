using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using AuxiliaryLibrary;
using SandboxHeaderSpace;
using UptodataAPI;
using UptodataRootSpace;
using Xunit;

namespace UptodataTests
{
    //Each Test Serves sample/ On 127.0.0.1 With pyftpdlib
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit Builds A New Instance For Each Test, So Each Test Gets Its Own Folder.
        /// </summary>
        readonly string Folder = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
        readonly List<string> Calls = new List<string>();
        readonly Process Server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 2122 -u uptodata -P uptodata -d ../../../../sample") { UseShellExecute = false, RedirectStandardError = true });

        public UpdateTests()
        {
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", Folder);
            // Blocks Until The Server Logs That It Is Starting, So No Test Connects Too Early.
            while (!Server.StandardError.ReadLine().Contains("starting FTP server")) { }
        }

        public void Dispose()
        {
            Server.Kill();
            Server.WaitForExit();
            Directory.Delete(Folder, true);
        }

        UptodataClientAPI CreateClient(string Password)
        {
            SoftwareDescription Software = new SoftwareDescription { OEM = new OEMDescription(), Product = new ProductDescription { FullName = "Sample Tool 1.0" } };
            UptodataClientAPI Client = new UptodataClientAPI(new[] { Software }, new Account { Host = "127.0.0.1:2122", UserName = "uptodata", Password = Password }, Folder + "/Uptodata.xml");
            Client.Initialize(new UptodataRoot.DelegateStruct {
                Exit = () => Calls.Add("Exit"), InvokeAppShutDown = () => Calls.Add("ShutDown"), RestoreProgress = () => Calls.Add("Restore"),
                ExcludeComponent = (GUID, Status) => Calls.Add(Status + GUID), HighlightComponent = Calls.Add, SetStatusStrip = Calls.Add,
                AddNode = Node => Calls.Add(Node.Name + Node.Checked), ReportProgress = Percent => Calls.Add(Percent + "%") });
            // Success And Message Are Joined, As In FalseFailed checking for updates.
            UptodataActionDelegate Record = (Success, Message) => Calls.Add(Success + Message);
            Client.CheckingForUpdatesEvent += Record;
            Client.FinishedUpdatingEvent += Record;
            return Client;
        }

        [Fact]
        public void UpdateRunsFromCheckToRecordAndStopsWhenCancelled()
        {
            //Installed: Legacy, Which The Server Removes, And An Older Viewer
            File.WriteAllText(Folder + "/Legacy.txt", "");
            // Lists Legacy And The Viewer By GUID With No Version, So The Viewer Differs From Any
            // Versioned Remote Entry.
            File.WriteAllText(Folder + "/Uptodata.xml", "<ArrayOfUptodataComponent><UptodataComponent GUID='47f44583' /><UptodataComponent GUID='ce2083b9' /></ArrayOfUptodataComponent>");
            UptodataClientAPI Client = CreateClient("uptodata");
            BackgroundWorker Worker = new BackgroundWorker(), Cancelled = new BackgroundWorker { WorkerSupportsCancellation = true };
            // CancelAsync Needs WorkerSupportsCancellation, And It Sets CancellationPending Before
            // Any Call Uses The Worker.
            Cancelled.CancelAsync();
            Assert.False(Client.CheckForUpdates(Cancelled));
            Assert.True(Client.CheckForUpdates(Worker) && Client.UpdatesExist && Client.ReportComponents());
            Assert.Equal("Editor", Client.Find("6dd08bbd").Name);
            Assert.Null(Client.Find("9b7a29c2"));   //Another Product's

            Client.MarkUnselected("6dd08bbd");
            Client.MarkUnselected("ce2083b9");
            // Reticking Restores The Viewer, So Of The Two Unticked Components Only The Editor
            // Stays Out Of The Download.
            Client.MarkSelected("ce2083b9");
            Assert.True(Client.DownloadComponents(Worker));
            // A Cancelled Install Shuts Down, Restores And Exits Before The First Component, Then
            // Reports Failure, Installing Nothing.
            Assert.False(Client.InstallComponents(Cancelled));
            Assert.True(Client.InstallComponents(Worker));
            // Download Percentages Come From Bytes Transferred Over The Total, And Install
            // Percentages From Components Handled Out Of Three.
            Assert.Equal("FalseFailed checking for updates,True,ce2083b9True,6dd08bbdTrue,IsUnselected6dd08bbd,Restore,ce2083b9,Downloading Viewer,49%,"
                + "eb532b17,Downloading Runtime,100%,47f44583,Downloading Legacy,ShutDown,Restore,Exit,FalseFailed updating,ShutDown,Restore,"
                + "ce2083b9,Installing Viewer,33%,eb532b17,Installing Runtime,66%,47f44583,Installing Legacy,100%,True", string.Join(",", Calls));
            Assert.Equal("Viewer of version 1.1\n", File.ReadAllText(Folder + "/Viewer.txt"));
            // Legacy Was A Removal, So Its Installed File Is Deleted Rather Than Extracted.
            Assert.False(File.Exists(Folder + "/Legacy.txt"));
            Client.Close();
            Client.Dispose();

            //The Next Update Finds Only What Was Left Unticked
            Calls.Clear();
            Client = CreateClient("uptodata");
            Assert.True(Client.CheckForUpdates(Worker) && Client.ReportComponents());
            // Only The Still Unticked Editor Is Reported, Since The Installed Viewer, Runtime And
            // Legacy No Longer Differ.
            Assert.Equal(new[] { "True", "6dd08bbdTrue" }, Calls);
            Assert.Empty(Client.ComponentContainer.RemoveComponents);
        }

        [Fact]
        public void RefusedLoginFailsTheCheck()
        {
            // A Wrong Password Records Failed to connect to server And Then Throws A Plain
            // Exception.
            Assert.Throws<Exception>(() => CreateClient("wrong").CheckForUpdates(null));
            Assert.Equal(new[] { "FalseFailed to connect to server" }, Calls);
        }
    }
}
