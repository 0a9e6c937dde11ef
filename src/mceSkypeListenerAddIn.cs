/*
 * Runs inside Windows Media Center as a background add-in that shows on-screen dialogs for Skype
 * events. Initialize creates the two status tables. Launch reads install paths from the registry
 * and builds the WebLib object that supplies Skype events, data and translations. It then installs
 * the window hook, optionally shows a startup summary, and pumps messages forever. The two event
 * handlers use the tables to show at most one dialog per call or voicemail status, and each dialog
 * choice either navigates to a page of the local web UI or changes the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Windows.Forms;
using Microsoft.MediaCenter.AddIn;
using System.Threading;
using CBWebKomponente;
using mcePhone;
using Galvira.Utils;

namespace MediaCenter.mceSkypeListener.AddIn
{
    public class mceSkypeListenerAddIn : NativeWindow, IAddInModule, IAddInEntryPoint
    {
        #region Private Fields

        //Access to the Media Center AddInHost, which you can use to communicate with the MCML UI 
        //and access system services.
        private AddInHost mAddinHost;

        // installed dll location
        private string InstallDir;
        /// <summary>
        /// Created in Launch and used by both handlers and getTranslation, so any translation
        /// before Launch succeeds would dereference a null field.
        /// </summary>
        private mcePhone.WebLib mobjSkypeAccess;

        /// <summary>
        /// Maps "K" plus a voicemail ID, for example "K7", to the last status handled for it, so
        /// repeated events for the same status do not reopen the dialog.
        /// </summary>
        private Hashtable htVoiceMailStates;
        /// <summary>
        /// Same scheme as the voicemail table but keyed by call ID; the two tables are separate, so
        /// equal IDs cannot collide.
        /// </summary>
        private Hashtable htCallStates;
        
        #endregion

        #region Constructor

        //Constructs the class that represents the functionality of the add-in.
        public mceSkypeListenerAddIn()
        {
        }

        #endregion
        
        #region Implementation of IAddInModule methods

        /// <summary>
        /// Used once in Launch to find Skype's main window by class name; the window title is
        /// passed as null, so only the class has to match.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Receives the window handle found by FindWindow; if no such window exists, the zero
        /// handle is passed on unchanged.
        /// </summary>
        [DllImport("SkypeWinHk.dll")]
        private static extern IntPtr StartHook(IntPtr HandleofTarget, IntPtr HandleOfApp);

        /// <summary>
        /// Called from Uninitialize to pair with the StartHook call made in Launch.
        /// </summary>
        [DllImport("SkypeWinHk.dll")]
        private static extern IntPtr StopHook();

        /// <summary>
        /// The returned handle is an int here and is not stored by the caller.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int CreateMutex(
           IntPtr lpMutexAttributes,
           bool bInitialOwner,
           string lpName);


        /// <summary>
        /// Runs before Launch, so both tables exist before Launch subscribes the handlers that read
        /// and write them.
        /// </summary>
        void IAddInModule.Initialize(System.Collections.IDictionary dictAppInfo, System.Collections.IDictionary dictEntryPoint)
        {
            // Requests initial ownership of a mutex with a fixed name; the result is ignored.
            CreateMutex(IntPtr.Zero, true, "mcePhoneListenerMUTEX");
            htVoiceMailStates = new Hashtable();
            htCallStates = new Hashtable();
        }

        void IAddInModule.Uninitialize()
        {          
            StopHook();
        }

        #endregion

        #region Implementation of IAddInEntryPoint method

        //This method is invoked by the host when this add-in is launched.
        unsafe void IAddInEntryPoint.Launch(AddInHost host)
        {
            mAddinHost = host;

            // Fallback for InstallDir: the Skype path plus a backslash, for example "C:\X" becomes
            // "C:\X\".
            string skypepath = RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\skype\phone", "SkypePath", "") + @"\";
            // InstallDir is joined directly to file names such as "mcePhone Thumbnail.PNG", so the
            // stored value must end with a backslash.
            InstallDir = RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\calrevik\mcePhone", "InstallDir", skypepath);
            try
            {
                mobjSkypeAccess = new WebLib();
                mobjSkypeAccess.evtOnCallStatusChanged += new WebLib.OnCallStatusChangedHandler(mobjSkypeAccess_OnCallStatusChanged);
                mobjSkypeAccess.evtOnVoiceMailStatusChanged += new WebLib.OnVoiceMailStatusChangedHandler(mobjSkypeAccess_OnVoiceMailStatusChanged);
                // If construction, subscription or Init throws, the error is logged and Launch
                // returns without hooking, without the startup summary and without the message
                // loop.
                mobjSkypeAccess.Init(true, false);
            }
            catch (Exception error)
            {
                ToolsLib.LogStr(error.ToString());
                return;
            }

            /* SKYPE FUNCTION HOOKING */
            IntPtr HandleofTarget = FindWindow("tSkMainForm.UnicodeClass", null);
            StartHook(HandleofTarget, IntPtr.Zero);

            // The startup summary is off unless the value is exactly "1", because the default is
            // "0".
            if (RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\calrevik\mcePhone", "InfoOnStart", "0") == "1")
            {
                int cntmissedcalls = mobjSkypeAccess.SkypeObject.MissedCalls.Count;
                int cntvoicemails = mobjSkypeAccess.SkypeObject.VoiceMails.Count;
                int cntunplayed = 0;
                // Counts only unplayed voicemails, for example 3 voicemails with 1 unplayed give
                // cntunplayed = 1.
                for (int i = 0; i < cntvoicemails; i++)
                {
                   if (mobjSkypeAccess.SkypeObject.VoiceMails[i].Status == CBSkypeLib.SkypeVoiceMailStatus.vmsUnplayed)
                       cntunplayed++;
                }
                string sInfo = "";
                if (cntmissedcalls > 0)
                {
                    // getTranslation swaps the count in for "$1", so 3 missed calls give "You have
                    // 3 missed calls." when the translated text keeps "$1".
                    sInfo = getTranslation("You have $1 missed calls.", cntmissedcalls.ToString()) + "\r\n";
                }
                if (cntunplayed > 0)
                {
                    sInfo += getTranslation("$1 Voicemails are unplayed.", cntunplayed.ToString()) + "\r\n";
                }

                // No dialog is shown when both counts are zero, so sInfo is only used when it has
                // at least one line.
                if (cntmissedcalls > 0 || cntunplayed > 0)
                {
                    object[] buttons = { getTranslation("Open mcePhone"), getTranslation("Hide") };
                    ToolsLib.LogStr("Startinfo: " + sInfo);

                    int result = mAddinHost.HostControl.Dialog(sInfo, getTranslation("mcePhone for Skype Info"), buttons, 5, true, InstallDir + @"mcePhone Thumbnail.PNG", null);
                    // The switch treats 100 as the first button ("Open mcePhone") and 101 as
                    // "Hide", and any other result falls through with no action.
                    switch (result)
                    {
                        case 100:
                            mAddinHost.HostControl.NavigateToPage(new Guid("{3798c7a7-c31f-46c4-9782-655f64b5920f}"), InstallDir + @"web\main.html");
                            break;
                       case 101:
                            break;
                    }
              }
            }

            /* EVENT LOOP - TERMINATED BY MEDIACENTER (!!!) */
            while (true)
            {
                // Launch never returns; sleeping 10 ms and then calling DoEvents keeps this thread
                // processing Windows messages without busy-spinning.
                Thread.Sleep(10);
                Application.DoEvents();
            }
        }
        #endregion

        /// <summary>
        /// Only an incoming PSTN or peer-to-peer call that reaches the ringing state is handled,
        /// and every other status change is ignored.
        /// </summary>
        private void mobjSkypeAccess_OnCallStatusChanged(int callID, int Status)
        {
            CBSkypeLib.Call call = mobjSkypeAccess.SkypeObject.GetCallByID(callID);
                CBSkypeLib.SkypeCallProgress NewStatus = (CBSkypeLib.SkypeCallProgress)Status;
                if (NewStatus == CBSkypeLib.SkypeCallProgress.cpsRinging)
                    if (call.Type == CBSkypeLib.SkypeCallType.cltIncomingPSTN || call.Type == CBSkypeLib.SkypeCallType.cltIncomingP2P)
            {
                // Shows the dialog unless the setting is changed from its default of "1"; the
                // status is recorded even when it is off.
                if (RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\calrevik\mcePhone", "ShowIncoming", "1") == "1")
                {
                    // Do-not-disturb returns before the status is recorded, so a later ringing
                    // event is still treated as new.
                    if (mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsDoNotDisturb)
                        return;
                    // A repeated ringing event for a call already recorded as ringing returns
                    // here, so the dialog appears once per call.
                    if (htCallStates.Contains("K" + call.CallID.ToString()))
                        if ((CBSkypeLib.SkypeCallProgress)htCallStates["K" + call.CallID.ToString()] == NewStatus)
                            return;

                    object[] buttons = { getTranslation("Pick up"), getTranslation("Reject"), getTranslation("Hide") };
                    ToolsLib.LogStr("incoming call " + call.CallID + ": " + call.PartnerDisplayname + " img: " + mobjSkypeAccess.getUserImage(call.PartnerHandle));

                    // The caller's picture comes from getUserImage for the partner handle and is
                    // shown as the dialog image.
                    int result = mAddinHost.HostControl.Dialog(call.PartnerDisplayname, getTranslation("Incoming Skype call"), buttons, 10, true, mobjSkypeAccess.getUserImage(call.PartnerHandle), null);
                    switch (result)
                    {
                        case 100:
                            // Picking up is done by setting the call's status before opening the
                            // call page.
                            call.Status = CBSkypeLib.SkypeCallProgress.cpsInProgress;
                            // The subpage is URL-encoded, so call 42 gives
                            // "subpage=call.html%3Fcallid%3D42", which decodes to
                            // "call.html?callid=42".
                            mAddinHost.HostControl.NavigateToPage(new Guid("{3798c7a7-c31f-46c4-9782-655f64b5920f}"),
                                "file://" + InstallDir + @"web\main.html?subpage=call.html%3Fcallid%3D" + call.CallID);
                            break;

                        case 101:
                            call.Status = CBSkypeLib.SkypeCallProgress.cpsCancelled;
                            break;
                        case 102:
                            break;
                    }
                }
                    // Stores NewStatus for the call, adding the key on first sight and overwriting
                    // it afterwards.
                    if (htCallStates.Contains("K" + call.CallID.ToString()))
                    htCallStates["K" + call.CallID.ToString()] = NewStatus;
                else
                    htCallStates.Add("K" + call.CallID.ToString(), NewStatus);
            }
        }

        private void mobjSkypeAccess_OnVoiceMailStatusChanged(object SkypeVoiceMail, int Status)
        {
            // The event passes the voicemail as object, so this cast throws if the object is any
            // other type.
            CBSkypeLib.VoiceMail voicemail = (CBSkypeLib.VoiceMail)SkypeVoiceMail;
            CBSkypeLib.SkypeVoiceMailStatus NewStatus = (CBSkypeLib.SkypeVoiceMailStatus)Status;
            // Only incoming voicemails that become unplayed are handled.
            if (NewStatus == CBSkypeLib.SkypeVoiceMailStatus.vmsUnplayed && voicemail.Type == CBSkypeLib.SkypeVoiceMailType.vmtIncoming)
            {
                if (RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\calrevik\mcePhone", "ShowVoicemails", "1") == "1")
                {
                    // Unlike the call handler, the duplicate check comes before the online-status
                    // check.
                    if (htVoiceMailStates.Contains("K" + voicemail.VoiceMailID.ToString()))
                        if ((CBSkypeLib.SkypeVoiceMailStatus)htVoiceMailStates["K" + voicemail.VoiceMailID.ToString()] == NewStatus)
                            return;
                    // An early return here for these online states also skips recording the
                    // status, so the same voicemail can show a dialog after the user's status
                    // changes.
                    if (mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsDoNotDisturb ||
                        mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsNotAvailable ||
                        mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsSkypeMe ||
                        mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsSkypeOut ||
                        mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsUnknown)
                        return;

                    object[] buttons = { getTranslation("Play"), getTranslation("Hide") };
                    ToolsLib.LogStr("incoming voicemail " + voicemail.VoiceMailID + ": " + voicemail.PartnerDisplayname);
                    int result = mAddinHost.HostControl.Dialog(voicemail.PartnerDisplayname, getTranslation("New Skype voicemail"), buttons, 10, true, mobjSkypeAccess.getUserImage(voicemail.PartnerHandle), null);
                    switch (result)
                    {
                        case 100:
                            // Voicemail 7 gives the subpage
                            // "calllist.html?cmd=playvoicemail&vmid=7" after decoding.
                            mAddinHost.HostControl.NavigateToPage(new Guid("{3798c7a7-c31f-46c4-9782-655f64b5920f}"), "file://" + InstallDir + @"web\main.html?subpage=calllist.html%3Fcmd%3Dplayvoicemail%26vmid%3D" + voicemail.VoiceMailID);
                            break;
                        case 101:
                            break;
                    }
                }
                // Records the status whether or not the ShowVoicemails setting allowed a dialog.
                if (htVoiceMailStates.Contains("K" + voicemail.VoiceMailID.ToString()))
                    htVoiceMailStates["K" + voicemail.VoiceMailID.ToString()] = NewStatus;
                else
                    htVoiceMailStates.Add("K" + voicemail.VoiceMailID.ToString(), NewStatus);
            }
        }

        #region Implementation of IDisposable

        bool mblnDisposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //Performs the work of disposing of the add-in.
        private void Dispose(bool disposing)
        {
            if (!mblnDisposed)
            {
                if (disposing)
                {
                }
            }

            // The flag is set on every call, so a later Dispose or the finalizer does nothing new.
            mblnDisposed = true;
        }

        //Shows a message dialog for the specified text and caption.
        private void ShowMessage(string text, string caption)
        {
            // The single button is given as the integer value of DialogResult.OK instead of a
            // caption string.
            object[] buttons = { (int)DialogResult.OK };

            mAddinHost.HostControl.Dialog(text, caption, buttons, 10, true, null, null);
        }

        /// <summary>
        /// The "$1" placeholder is replaced in the translated pattern, not in the native text, and
        /// every occurrence is replaced.
        /// </summary>
        private string getTranslation(string sNative, string sParam1)
        {
            string sTranslationPattern = getTranslation(sNative);
            sTranslationPattern = sTranslationPattern.Replace("$1", sParam1);
            return sTranslationPattern;
        }

        private string getTranslation(string sNative)
        {
            // All translation goes through the WebLib object, so it needs a successful start in
            // Launch first.
            return mobjSkypeAccess.getTranslation(sNative);
        }
        #endregion

        //Cleans up any resources being used.
        ~mceSkypeListenerAddIn()
        {
            // Passes false so that only the unmanaged-safe part of Dispose runs during
            // finalization.
            Dispose(false);
        }
    }
}
