/*
 * Holds The FTP Account And A Thin FtpWebRequest Client. FTP Builds Each Request From The
 * Account's Host And Credentials, And Connect Probes The Server By Listing Its Root. Download
 * Streams A Remote File To Disk, Adds To Transferred And Reports A Percentage Of TransferSize.
 * Both Counters Are Public State That Callers Set And Reset Between Downloads.
 */
using System;
using System.IO;
using System.Net;

namespace AuxiliaryLibrary
{
    public delegate void ReportProgressDelegate(int Percent);

    public class Account
    {
        public string Host, UserName, Password;
    }

    public static class Utilities
    {
        /// <summary>
        /// Null When The Variable Is Unset.
        /// </summary>
        public static string AllUsersPath { get { return Environment.GetEnvironmentVariable("ALLUSERSPROFILE"); } }
    }

    public class FTP : IDisposable
    {
        readonly Account FtpAccount;
        public ReportProgressDelegate ReportProgress;
        /// <summary>
        /// Transferred Keeps Growing Across Download Calls Until A Caller Resets It, So One
        /// TransferSize Can Cover Several Files.
        /// </summary>
        public double TransferSize, Transferred;    //Bytes
        public bool Connected;

        public FTP(Account FtpAccount)
        {
            this.FtpAccount = FtpAccount;
        }

        WebResponse Request(string RemotePath, string Method)
        {
            FtpWebRequest Request = (FtpWebRequest)WebRequest.Create("ftp://" + FtpAccount.Host + "/" + RemotePath);
            Request.Method = Method;
            Request.Credentials = new NetworkCredential(FtpAccount.UserName, FtpAccount.Password);
            return Request.GetResponse();
        }

        public bool Connect()
        {
            try
            {
                Request("", WebRequestMethods.Ftp.ListDirectory).Close();
                return Connected = true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public void Download(string RemotePath, string LocalPath, bool Resume)
        {
            //No Caller Resumes
            using (WebResponse Response = Request(RemotePath, WebRequestMethods.Ftp.DownloadFile))
            using (Stream Source = Response.GetResponseStream())
            using (Stream Target = File.Create(LocalPath))
            {
                byte[] Buffer = new byte[8192];
                for (int Read; (Read = Source.Read(Buffer, 0, Buffer.Length)) > 0; )
                {
                    Target.Write(Buffer, 0, Read);
                    Transferred += Read;
                    // Skipped While TransferSize Is Zero, Which Avoids Dividing By It; 490 Of 1000
                    // Bytes Reports 49.
                    if (ReportProgress != null && TransferSize > 0)
                        ReportProgress((int)(Transferred * 100 / TransferSize));
                }
            }
        }

        public void Dispose()
        {
            Connected = false;
        }
    }
}
