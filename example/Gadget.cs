// Plays the gadget script's part, which on Windows creates ClipboarderNet220 through COM: it
// creates the class and drives it as the script does, with the script's values given as
// Name=Value arguments. A number not given is 0, a text not given is empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Clipboarder;

namespace Gadget
{
    /// <summary>
    /// A script function: the class's InvokeMember("") calls its default member.
    /// </summary>
    [DefaultMember("Call")]
    public class ScriptFunction
    {
        private readonly Func<object[], object> body;

        public ScriptFunction(Func<object[], object> body)
        {
            this.body = body;
        }

        public object Call(params object[] args)
        {
            return body(args);
        }
    }

    public static class Program
    {
        private static Dictionary<string, string> Values;

        private static string Text(string Name)
        {
            string Value;
            return Values.TryGetValue(Name, out Value) ? Value : "";
        }

        private static int Number(string Name, int Otherwise = 0)
        {
            string Value;
            return Values.TryGetValue(Name, out Value) ? int.Parse(Value) : Otherwise;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Values = args.Select(arg => arg.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");

            ClipboarderNet220 clipboarder = new ClipboarderNet220();
            clipboarder.CheckVersion(Number("Version", 220));
            clipboarder.Init(
                new ScriptFunction(size => { Console.WriteLine("NewSize " + size[0]); return null; }),
                // A name not given fails, as the script's lookup would.
                new ScriptFunction(name => Values[(string)name[0]]),
                new ScriptFunction(setting => { Console.WriteLine("WriteSetting " + setting[0] + " = " + setting[1]); return null; }),
                Directory.GetCurrentDirectory());

            string SoundFile = clipboarder.GetSoundFile(Text("SoundFile"), Text("SoundFileTitle"));
            Console.WriteLine("SoundFile " + SoundFile);

            clipboarder.SetSettings(Number("prevVersion"), Number("UseHotkeys"), Number("HotKeyModifer1"), Text("HotKey1"), Number("HotKeyModifer2"), Text("HotKey2"), Number("MaxContents"), Number("FixedVisibleContents"), Number("UseGlass"), Number("UseAnimation"), Number("UseNumpadHotkey"), Number("UseForeground"), Text("UseSave"), Number("UseSound"), SoundFile, Text("Browser"), Number("MonitoringClipboard"), Number("UseHotkeyUnformatted"));
            clipboarder.Dispose();
        }
    }
}
