// Stand-in for the host program Windows Media Center and its add-in SDK: the interfaces and host
// members that the add-in uses, and a Main that does Media Center's part in starting an add-in.
// Notices and navigations go to the console; a notice's answer is the next line of standard input.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Microsoft.MediaCenter.AddIn
{
    public interface IAddInModule
    {
        void Initialize(IDictionary appInfo, IDictionary entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public delegate void DialogCallback(int result);

    public class AddInHost
    {
        public HostControl HostControl { get; } = new HostControl();
    }

    public class HostControl
    {
        private readonly TextReader input = Console.In;
        private readonly TextWriter output = Console.Out;

        // Returns 100 for the first button, 101 for the second, ...; 0 for any other answer.
        public int Dialog(string text, string caption, object buttons, int timeout, bool isModal, string imagePath, DialogCallback callback)
        {
            output.WriteLine("Dialog: " + caption);
            output.WriteLine("  text: " + text);
            output.WriteLine("  image: " + imagePath);
            int count = 0;
            foreach (object button in (IEnumerable)buttons)
                output.WriteLine("  [" + ++count + "] " + button);
            output.Flush();
            int answer;
            if (int.TryParse(input.ReadLine(), out answer) && answer >= 1 && answer <= count)
                return 99 + answer;
            return 0;
        }

        public void NavigateToPage(Guid page, string url)
        {
            output.WriteLine("NavigateToPage: " + page.ToString("B") + " " + url);
            output.Flush();
        }
    }

    public static class MediaCenterHost
    {
        // Arguments: the add-in's assembly path and class name.
        public static void Main(string[] args)
        {
            // Media Center shows any language: the script and the notices are UTF-8.
            Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
            object addIn = Assembly.LoadFrom(args[0]).CreateInstance(args[1], false);
            IAddInModule module = (IAddInModule)addIn;
            module.Initialize(new Hashtable(), new Hashtable());
            Console.CancelKeyPress += delegate { module.Uninitialize(); };
            Thread launch = new Thread(() => ((IAddInEntryPoint)addIn).Launch(new AddInHost()));
            launch.IsBackground = true;
            launch.Start();
            launch.Join();
            module.Uninitialize();
        }
    }
}
