/*
 * Declares the COM-visible contract for the Slack client: a dual interface with a fixed GUID and
 * fixed dispatch ids, so both early-bound and late-bound COM callers can reach it. Each method
 * returns an empty string on success and error text on failure. Results come back through out
 * parameters.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;

namespace ValdaTec
{
    /// <summary>
    /// The GUID and DispId values identify the interface to registered COM clients, so they must
    /// not change while such clients exist.
    /// </summary>
    [Guid("C5B3383C-3B2F-4980-9AD9-EE60E38235C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISlack
    {
        [DispId(1)]
        string Environment(out string executionpath, out string[] assemblynames, out string[] assemblypaths);
        [DispId(2)]
        string Initialize(string token, string licensekey);
        [DispId(3)]
        string InitializeEx();
        [DispId(5)]
        string PostMessage(string channel, string message, out string threadts);
        [DispId(6)]
        string PostMessageThreaded(string channel, string message, string threadts);
        [DispId(7)]
        string UploadFile(string channel, string filepath, string initialcomment, out string fileid, out string fileuri);
        [DispId(8)]
        string SetConversations();
        [DispId(9)]
        string SetUsers();
        [DispId(10)]
        string GetConversations(out string[] conversations);
        [DispId(11)]
        string GetUsers(out string[] users);
        [DispId(12)]
        string SetSlackConfiguration(string name, string icon, string emoji);
        [DispId(13)]
        string CheckLicenseKey(string licensekey);
        [DispId(14)]
        string GetConversationMembers(string channelname, out string[] members);
    }
}
