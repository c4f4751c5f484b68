/*
 * Tests drive ClipboarderNet220 the way the gadget's script does, handing it recording
 * ScriptFunction callbacks and checking what comes back. Run goes through CheckVersion, Init,
 * SetSettings and Dispose with fixed values and turns the WriteSetting calls into a name-to-value
 * map. CloseWhenShown lets tests that open a modal dialog finish by closing that dialog from a
 * timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The dialog tests share one message loop and Application.OpenForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Clipboarder.Tests
{
    /// <summary>
    /// A script function as the gadget's script hands it over: InvokeMember("") calls its default member.
    /// </summary>
    [DefaultMember("Call")]
    public class ScriptFunction
    {
        /// <summary>
        /// Records each call's argument array in call order, so tests can check how many calls were
        /// made and with what.
        /// </summary>
        public readonly List<object[]> Calls = new List<object[]>();
        private readonly Func<object[], object> body;

        /// <summary>
        /// With no body, Call only records the arguments and returns null.
        /// </summary>
        public ScriptFunction(Func<object[], object> body = null)
        {
            this.body = body;
        }

        public object Call(params object[] args)
        {
            Calls.Add(args);
            return body == null ? null : body(args);
        }
    }

    public class ClipboarderNet220Tests
    {
        /// <summary>
        /// xUnit makes a new test-class instance for each test, so this list holds only the NewSize
        /// calls of the current test.
        /// </summary>
        private readonly ScriptFunction newSize = new ScriptFunction();

        /// <summary>
        /// Starts the native side as the script does and returns what it writes back at Dispose.
        /// </summary>
        private Dictionary<string, string> Run(ScriptFunction localized, string hotKey1 = "K", int checkedVersion = 220)
        {
            var writeSetting = new ScriptFunction();
            var clipboarder = new ClipboarderNet220();
            clipboarder.CheckVersion(checkedVersion);
            clipboarder.Init(newSize, localized, writeSetting, "/gadget");
            // Arguments follow the script's order, so 5 is FixedVisibleContents, 2 is UseGlass and
            // " " is HotKey2.
            clipboarder.SetSettings(219, 1, 2, hotKey1, 3, " ", 50, 5, 2, 0, 1, 0, "Save", 1, "/sounds/x.wav", "firefox", 1, 0);
            clipboarder.Dispose();
            // A setting written twice would make ToDictionary throw, so each name must come back
            // exactly once.
            return writeSetting.Calls.ToDictionary(call => (string)call[0], call => (string)call[1]);
        }

        /// <summary>
        /// Shows a dialog through show, closes the open form titled title from a WinForms timer, and returns that form.
        /// </summary>
        private static Form CloseWhenShown(string title, Action show)
        {
            Form closed = null;
            // A WinForms timer ticks on the thread's message loop, which the modal dialog runs, so
            // Tick fires while show is still blocked.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Polls every 200 ms until a form with this title is open, then stops the
                    // timer and closes it.
                    closed = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title);
                    if (closed != null)
                    {
                        timer.Stop();
                        closed.Close();
                    }
                };
                timer.Start();
                show();
            }
            // Fails if show returned before any matching form appeared.
            Assert.NotNull(closed);
            return closed;
        }

        [Fact]
        public void GetSoundFileCancelledReturnsOldPath()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string soundFile = Path.Combine(folder, "old.wav");
            // An existing, empty file is given as the old path.
            File.WriteAllBytes(soundFile, new byte[0]);
            string result = null;

            // Closing the dialog instead of picking a file is the cancelled case, which should
            // return the old path unchanged.
            CloseWhenShown("some title", () => result = new ClipboarderNet220().GetSoundFile(soundFile, "some title"));

            Assert.Equal(soundFile, result);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SettingsTravelToNativeSideAndBack()
        {
            var written = Run(new ScriptFunction(args => "Clipboard"));

            // Expected size is FixedVisibleContents times 20: 5 gives 100.
            Assert.Equal(new object[] { 5 * 20 }, Assert.Single(newSize.Calls));
            Assert.Equal("/gadget", written["GadgetPath"]);
            Assert.Equal("Clipboard", written["Title"]);
            // Hotkeys come back as character codes: 'K' is 75 and a space is 32.
            Assert.Equal("75", written["HotKey1"]);
            Assert.Equal("32", written["HotKey2"]);
            Assert.Equal("1", written["UseGlass"]);
            Assert.Equal("0", written["UseAnimation"]);
            Assert.Equal("Save", written["UseSave"]);
            Assert.Equal("/sounds/x.wav", written["SoundFile"]);
        }

        [Theory]
        [InlineData("7", "55")]
        [InlineData("k", "0")]
        [InlineData("", "0")]
        [InlineData(null, "0")]
        public void HotkeyOnlyMapsUppercaseLettersDigitsAndSpace(string hotKey, string expected)
        {
            Assert.Equal(expected, Run(new ScriptFunction(args => "Clipboard"), hotKey)["HotKey1"]);
        }

        [Fact]
        public void LocalizedReportsScriptErrorsAndCutsLongTexts()
        {
            string failed = Run(new ScriptFunction(args => { throw new InvalidOperationException("no text"); }))["Title"];
            Assert.StartsWith("Error: Title: ", failed);

            string cut = Run(new ScriptFunction(args => new string('x', 5000)))["Title"];
            // A 5000-character text is expected to be cut to 3071 characters.
            Assert.Equal(new string('x', 3071), cut);
        }

        [Fact]
        public void VersionMismatchIsShownAndStartGoesOn()
        {
            Dictionary<string, string> written = null;

            // The mismatch is expected to show a message box titled Clipboarder, and Run should go
            // on once it is closed.
            Form messageBox = CloseWhenShown("Clipboarder", () => written = Run(new ScriptFunction(args => "Clipboard"), checkedVersion: 219));

            // Mono's message box keeps its text in this field.
            string text = (string)messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox);
            Assert.Equal("Version 219 (Javascript) ungleich 220 (.NET)", text);
            Assert.Equal("Clipboard", written["Title"]);
        }
    }
}
