// Stand-in for the Skype client and its access library CBSkypeLib: it plays Skype from lines of
// standard input ("status <status>", "call <id> <type> <status> <handle> <name...>",
// "voicemail <id> <type> <status> <handle> <name...>", enum names without their prefix).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CBSkypeLib
{
    public enum SkypeCallProgress { cpsRinging, cpsInProgress, cpsCancelled, cpsMissed }
    public enum SkypeCallType { cltIncomingPSTN, cltIncomingP2P, cltOutgoingPSTN, cltOutgoingP2P }
    public enum SkypeOnlineStatus { olsOnline, olsDoNotDisturb, olsNotAvailable, olsSkypeMe, olsSkypeOut, olsUnknown }
    public enum SkypeVoiceMailStatus { vmsUnplayed, vmsPlayed }
    public enum SkypeVoiceMailType { vmtIncoming, vmtOutgoing }

    public delegate void CallStatusHandler(Call call, SkypeCallProgress status);
    public delegate void VoiceMailStatusHandler(VoiceMail voiceMail, SkypeVoiceMailStatus status);

    public class Call
    {
        internal TextWriter output;
        internal SkypeCallProgress status;
        public int CallID { get; internal set; }
        public SkypeCallType Type { get; internal set; }
        public string PartnerHandle { get; internal set; }
        public string PartnerDisplayname { get; internal set; }

        // Setting the status asks Skype to answer or end the call.
        public SkypeCallProgress Status
        {
            get { return status; }
            set
            {
                status = value;
                output.WriteLine("Skype: call " + CallID + " set to " + value);
                output.Flush();
            }
        }
    }

    public class VoiceMail
    {
        public int VoiceMailID { get; internal set; }
        public SkypeVoiceMailType Type { get; internal set; }
        public SkypeVoiceMailStatus Status { get; internal set; }
        public string PartnerHandle { get; internal set; }
        public string PartnerDisplayname { get; internal set; }
    }

    public class Skype
    {
        private readonly TextReader input = Console.In;
        private readonly TextWriter output = Console.Out;
        private readonly List<Call> calls = new List<Call>();
        private System.Windows.Forms.Timer timer;

        public event CallStatusHandler CallStatus;
        public event VoiceMailStatusHandler VoiceMailStatus;

        public SkypeOnlineStatus CurrentUserStatus { get; private set; } = SkypeOnlineStatus.olsUnknown;
        public List<Call> MissedCalls { get { return calls.Where(c => c.Status == SkypeCallProgress.cpsMissed).ToList(); } }
        public List<VoiceMail> VoiceMails { get; } = new List<VoiceMail>();

        public Call GetCallByID(int id)
        {
            return calls.Find(c => c.CallID == id);
        }

        // Reads what Skype already holds, up to the first status line, then reads the rest one line
        // a timer tick on this thread, raising the events.
        public void Attach()
        {
            string line;
            do
            {
                line = input.ReadLine();
                if (line == null)
                    throw new InvalidOperationException("Skype is not running");
            } while (!Read(line, false));
            timer = new System.Windows.Forms.Timer { Interval = 10 };
            timer.Tick += delegate
            {
                line = input.ReadLine();
                if (line != null)
                    Read(line, true);
                else
                {
                    timer.Stop();
                    output.WriteLine("Skype: end of input");
                    output.Flush();
                }
            };
            timer.Start();
        }

        // Applies one line; true where it was a status line. Only lines read after attaching raise events.
        private bool Read(string line, bool raise)
        {
            string[] words = line.Split(new[] { ' ' }, 6, StringSplitOptions.RemoveEmptyEntries);
            Call call = null;
            VoiceMail vm = null;
            try
            {
                if (words[0] == "status" && words.Length == 2)
                {
                    CurrentUserStatus = (SkypeOnlineStatus)Enum.Parse(typeof(SkypeOnlineStatus), "ols" + words[1]);
                    return true;
                }
                int id = int.Parse(words[1]);
                if (words[0] == "call" && words.Length == 6)
                {
                    SkypeCallType type = (SkypeCallType)Enum.Parse(typeof(SkypeCallType), "clt" + words[2]);
                    SkypeCallProgress status = (SkypeCallProgress)Enum.Parse(typeof(SkypeCallProgress), "cps" + words[3]);
                    call = GetCallByID(id);
                    if (call == null)
                        calls.Add(call = new Call { CallID = id, output = output });
                    call.Type = type;
                    call.status = status;
                    call.PartnerHandle = words[4];
                    call.PartnerDisplayname = words[5];
                }
                else if (words[0] == "voicemail" && words.Length == 6)
                {
                    SkypeVoiceMailType type = (SkypeVoiceMailType)Enum.Parse(typeof(SkypeVoiceMailType), "vmt" + words[2]);
                    SkypeVoiceMailStatus status = (SkypeVoiceMailStatus)Enum.Parse(typeof(SkypeVoiceMailStatus), "vms" + words[3]);
                    vm = VoiceMails.Find(v => v.VoiceMailID == id);
                    if (vm == null)
                        VoiceMails.Add(vm = new VoiceMail { VoiceMailID = id });
                    vm.Type = type;
                    vm.Status = status;
                    vm.PartnerHandle = words[4];
                    vm.PartnerDisplayname = words[5];
                }
                else
                    throw new FormatException();
            }
            catch (Exception)
            {
                output.WriteLine("Skype: cannot read line: " + line);
                output.Flush();
                return false;
            }
            if (raise && call != null && CallStatus != null)
                CallStatus(call, call.Status);
            if (raise && vm != null && VoiceMailStatus != null)
                VoiceMailStatus(vm, vm.Status);
            return false;
        }
    }
}
