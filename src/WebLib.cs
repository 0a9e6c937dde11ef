using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CBWebKomponente;

namespace mcePhone
{
    /// <summary>
    /// The mcePhone library's access to Skype: it attaches to the client, hands Skype's call and
    /// voicemail events on, and gives the texts in the user's language and the contacts' pictures.
    /// </summary>
    public class WebLib
    {
        public delegate void OnCallStatusChangedHandler(int callID, int Status);
        public delegate void OnVoiceMailStatusChangedHandler(object SkypeVoiceMail, int Status);

        public event OnCallStatusChangedHandler evtOnCallStatusChanged;
        public event OnVoiceMailStatusChangedHandler evtOnVoiceMailStatusChanged;

        public CBSkypeLib.Skype SkypeObject;

        // The folder that holds this library, its translations and pictures.
        private readonly string sDir = Path.GetDirectoryName(typeof(WebLib).Assembly.Location);
        private readonly Dictionary<string, string> dictTranslations = new Dictionary<string, string>();

        public void Init(bool blnListener, bool blnLog)
        {
            SkypeObject = new CBSkypeLib.Skype();
            if (blnListener)
            {
                SkypeObject.CallStatus += (call, status) => evtOnCallStatusChanged?.Invoke(call.CallID, (int)status);
                SkypeObject.VoiceMailStatus += (voicemail, status) => evtOnVoiceMailStatusChanged?.Invoke(voicemail, (int)status);
            }
            if (blnLog)
            {
                SkypeObject.CallStatus += (call, status) => ToolsLib.LogStr("Skype call " + call.CallID + ": " + status);
                SkypeObject.VoiceMailStatus += (voicemail, status) => ToolsLib.LogStr("Skype voicemail " + voicemail.VoiceMailID + ": " + status);
            }
            // lang\<language>.txt: a line a text, the English text, a tab, the translation.
            string sLangFile = Path.Combine(sDir, "lang", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".txt");
            if (File.Exists(sLangFile))
                foreach (string sLine in File.ReadAllLines(sLangFile))
                {
                    string[] parts = sLine.Split('\t');
                    if (parts.Length == 2)
                        dictTranslations[parts[0]] = parts[1];
                }
            SkypeObject.Attach();
        }

        public string getTranslation(string sNative)
        {
            string sTranslation;
            return dictTranslations.TryGetValue(sNative, out sTranslation) ? sTranslation : sNative;
        }

        // The contact's picture web\images\<handle>.png, or the add-in's own where there is none.
        public string getUserImage(string sHandle)
        {
            string sImage = Path.Combine(sDir, "web", "images", sHandle + ".png");
            return File.Exists(sImage) ? sImage : Path.Combine(sDir, "mcePhone Thumbnail.PNG");
        }
    }
}
