/*
 * Bridges a script host to a native clipboard library that ships as a 32-bit and a 64-bit DLL,
 * exposing its public methods to late-bound COM callers. CheckVersion has to run first: it warns
 * on a script/.NET version mismatch and picks the native bitness by trying the 32-bit export and
 * falling back to the 64-bit one on any exception. Init then wraps three script function objects
 * in delegates and passes them, with the gadget path, to the native create call, keeping the
 * returned handle in Pointer. SetSettings converts script integers and hotkey strings into typed
 * native arguments, and Dispose releases the handle. Native code calls back through NewSize,
 * Localized and WriteSetting, which invoke the stored script functions by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Clipboarder
{
    /// <summary>
    /// AutoDispatch exposes the public members through IDispatch, so script callers bind by name at
    /// run time.
    /// </summary>
    [ProgId("Clipboarder.ClipboarderNet220")]
    [Guid("460BD50A-CC02-45FE-9A4A-981B48D26B98")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class ClipboarderNet220 : IDisposable
    {
        //#####################################################################
        //# CONST
        //#####################################################################

        private const int Version = 220;

        /// <summary>
        /// DllImport resolves a library only when one of its functions is first called, so only the
        /// DLL that matches the process bitness has to load.
        /// </summary>
        const string NativeDLL32 = "Clipboarder.32.220.dll";
        const string NativeDLL64 = "Clipboarder.64.220.dll";

        //#####################################################################
        //# VAR
        //#####################################################################

        long Pointer;
        /// <summary>
        /// Stays false until CheckVersion catches a failure of the 32-bit call; Init, Dispose and
        /// SetSettings branch on it, so CheckVersion must come before them.
        /// </summary>
        bool Is64 = false;
        object jsNewSize;
        /// <summary>
        /// Holding the delegates in fields keeps them reachable while native code keeps their
        /// function pointers, so the garbage collector cannot reclaim them between callbacks.
        /// </summary>
        private NewSizeProc NewSizeCallback;
        object jsLocalized;
        private LocalizedProc LocalizedCallback;
        object jsWriteSetting;
        private WriteSettingProc WriteSettingCallback;

        //#####################################################################
        //# IMPORT
        //#####################################################################

        [DllImport(NativeDLL32, EntryPoint = "CreateNative32", CharSet = CharSet.Unicode)]
        static extern long CreateNative32(NewSizeProc Proc1, LocalizedProc Proc2, WriteSettingProc Proc3, string GadgetPath);

        [DllImport(NativeDLL32, EntryPoint = "ReleaseNative32")]
        static extern void ReleaseNative32(long Pointer);

        [DllImport(NativeDLL32, EntryPoint = "CheckVersionNative32")]
        static extern void CheckVersionNative32(int Version);

        /// <summary>
        /// Each bool is marshalled as a 4-byte Win32 BOOL by default and each string as UTF-16, and
        /// the argument order must match the native export exactly.
        /// </summary>
        [DllImport(NativeDLL32, EntryPoint = "SetSettingsNative32", CharSet = CharSet.Unicode)]
        static extern void SetSettingsNative32(long Pointer, int PrevVersion, bool UseHotkeys, int HotKeyModifer1, int HotKey1, int HotKeyModifer2, int HotKey2, int MaxContents, int FixedVisibleContents, bool UseGlass, bool UseAnimation, bool UseNumpadHotkey, bool UseForeground, string UseSave, bool UseSound, string SoundFile, string Browser, bool MonitoringClipboard, bool UseHotkeyUnformatted);

        [DllImport(NativeDLL64, EntryPoint = "CreateNative64", CharSet = CharSet.Unicode)]
        static extern long CreateNative64(NewSizeProc Proc1, LocalizedProc Proc2, WriteSettingProc Proc3, string GadgetPath);

        [DllImport(NativeDLL64, EntryPoint = "ReleaseNative64")]
        static extern void ReleaseNative64(long Pointer);

        [DllImport(NativeDLL64, EntryPoint = "CheckVersionNative64")]
        static extern void CheckVersionNative64(int Version);

        [DllImport(NativeDLL64, EntryPoint = "SetSettingsNative64", CharSet = CharSet.Unicode)]
        static extern void SetSettingsNative64(long Pointer, int PrevVersion, bool UseHotkeys, int HotKeyModifer1, int HotKey1, int HotKeyModifer2, int HotKey2, int MaxContents, int FixedVisibleContents, bool UseGlass, bool UseAnimation, bool UseNumpadHotkey, bool UseForeground, string UseSave, bool UseSound, string SoundFile, string Browser, bool MonitoringClipboard, bool UseHotkeyUnformatted);

        //#####################################################################
        //# PUBLIC
        //#####################################################################

        public void Init(object jsNewSize, object jsLocalized, object jsWriteSetting, string GadgetPath)
        {

            //init javascript callback functions

            this.jsNewSize = jsNewSize;
            // Each delegate is bound to this instance, so the callbacks reach the script objects
            // stored just above.
            this.NewSizeCallback = new NewSizeProc(this.NewSize);

            this.jsLocalized = jsLocalized;
            this.LocalizedCallback = new LocalizedProc(this.Localized);

            this.jsWriteSetting = jsWriteSetting;
            this.WriteSettingCallback = new WriteSettingProc(this.WriteSetting);

            // The handle comes from the same bitness that CheckVersion chose, and the later
            // Release and SetSettings calls must use that same branch.
            if (this.Is64)
            {
                this.Pointer = CreateNative64(this.NewSizeCallback, this.LocalizedCallback, this.WriteSettingCallback, GadgetPath);
            }
            else
            {
                this.Pointer = CreateNative32(this.NewSizeCallback, this.LocalizedCallback, this.WriteSettingCallback, GadgetPath);
            }

        }

        public void Dispose()
        {
            if (this.Is64)
            {
                ReleaseNative64(this.Pointer);
            }
            else
            {
                ReleaseNative32(this.Pointer);
            }
        }

        public void CheckVersion(int Version)
        {

            //check if javascript-version is different from c#-version

            if (ClipboarderNet220.Version != Version)
            {
                // A mismatch only shows a warning, and the bitness check below still runs.
                MessageBox.Show("Version " + Version + " (Javascript) ungleich " + ClipboarderNet220.Version + " (.NET)", "Clipboarder");
            }

            //determine if 64-bit or 32-bit calls of DLL-functions

            try
            {
                // Any exception switches to 64-bit, for example when the 32-bit DLL cannot be
                // loaded into a 64-bit process.
                CheckVersionNative32(ClipboarderNet220.Version);
            }
            catch (Exception)
            {
                this.Is64 = true;
                // If this call also throws, the exception goes back to the script caller and Is64
                // stays true.
                CheckVersionNative64(ClipboarderNet220.Version);
            }
        }

        public String GetSoundFile(string SoundFile, string SoundFileTitle)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                // The dialog opens in the folder of the current sound file.
                openFileDialog.InitialDirectory = Path.GetDirectoryName(SoundFile);
                // The filter has two pairs: the first lists only .wav files and the second lists
                // all files.
                openFileDialog.Filter = "*.wav|*.wav|*.*|*.*";
                openFileDialog.RestoreDirectory = true;
                openFileDialog.Title = SoundFileTitle;

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    return openFileDialog.FileName;
                }
                else
                {
                    // On cancel the caller gets its own path back unchanged, so the setting stays
                    // as it was.
                    return SoundFile;
                }
            }
        }

        /// <summary>
        /// Script flags arrive as integers, and any nonzero value becomes true in the native call.
        /// </summary>
        public void SetSettings(int prevVersion, int UseHotkeys, int HotKeyModifer1, string HotKey1, int HotKeyModifer2, string HotKey2, int MaxContents, int FixedVisibleContents, int UseGlass, int UseAnimation, int UseNumpadHotkey, int UseForeground, string UseSave, int UseSound, string SoundFile, string Browser, int MonitoringClipboard, int UseHotkeyUnformatted)
        {
            int HotKey1Int = 0;
            if (HotKey1 != null && HotKey1.Length > 0)
            {
                // Only the first character counts: uppercase letters and digits pass their
                // character code, which equals their Windows virtual-key code. For example, "K"
                // gives 75, "7" gives 55, and lowercase "k", punctuation, null or an empty string
                // give 0.
                if (HotKey1[0] >= 'A' && HotKey1[0] <= 'Z' || HotKey1[0] >= '0' && HotKey1[0] <= '9')
                {
                    HotKey1Int = HotKey1[0];
                }
                else if (HotKey1[0] == ' ')
                {
                    // A space maps to 32, the virtual-key code for the space bar.
                    HotKey1Int = 32;
                }
            }

            int HotKey2Int = 0;
            if (HotKey2 != null && HotKey2.Length > 0)
            {
                if (HotKey2[0] >= 'A' && HotKey2[0] <= 'Z' || HotKey2[0] >= '0' && HotKey2[0] <= '9')
                {
                    HotKey2Int = HotKey2[0];
                }
                else if (HotKey2[0] == ' ')
                {
                    HotKey2Int = 32;
                }
            }

            if (this.Is64)
            {
                SetSettingsNative64(this.Pointer, prevVersion, UseHotkeys != 0, HotKeyModifer1, HotKey1Int, HotKeyModifer2, HotKey2Int, MaxContents, FixedVisibleContents, UseGlass != 0, UseAnimation != 0, UseNumpadHotkey != 0, UseForeground != 0, UseSave, UseSound != 0, SoundFile, Browser, MonitoringClipboard != 0, UseHotkeyUnformatted != 0);
            }
            else
            {
                SetSettingsNative32(this.Pointer, prevVersion, UseHotkeys != 0, HotKeyModifer1, HotKey1Int, HotKeyModifer2, HotKey2Int, MaxContents, FixedVisibleContents, UseGlass != 0, UseAnimation != 0, UseNumpadHotkey != 0, UseForeground != 0, UseSave, UseSound != 0, SoundFile, Browser, MonitoringClipboard != 0, UseHotkeyUnformatted != 0);
            }
        }

        //#####################################################################
        //# INTERNAL
        //#####################################################################

        internal void NewSize(int size)
        {
            // invoke the javascript function object itself
            jsNewSize.GetType().InvokeMember("", BindingFlags.InvokeMethod, null, jsNewSize, new object[] { size });
        }

        /// <summary>
        /// Native code passes a key name and a buffer, and the text the script function returns for
        /// that key is written into the buffer.
        /// </summary>
        internal void Localized(string Name, IntPtr Local)
        {
            string returnValue;

            try
            {
                // The empty member name calls the script function object itself, and a non-string
                // result throws inside the try, so it becomes error text.
                returnValue = (string)jsLocalized.GetType().InvokeMember("", BindingFlags.InvokeMethod, null, jsLocalized, new object[] { Name });
            }
            catch (Exception ex)
            {
                // A failing script call still yields text, so the native side gets a readable
                // message rather than an untouched buffer.
                returnValue = "Error: " + Name + ": " + ex.Message;
            }

            if (returnValue != null)
            {
                // Copies at most 3*1024-1 = 3071 UTF-16 characters (6142 bytes) with no
                // terminating zero. A 5000-character result is cut to 3071 characters, and a null
                // result leaves the buffer untouched.
                Marshal.Copy(returnValue.ToCharArray(), 0, Local, Math.Min(returnValue.Length, 3*1024-1));
            }
        }

        internal void WriteSetting(string Var, string Val)
        {
            // Passes the setting name and value to the script function, and any exception it
            // throws goes back to the native caller.
            jsWriteSetting.GetType().InvokeMember("", BindingFlags.InvokeMethod, null, jsWriteSetting, new object[] { Var, Val });
        }

        //#####################################################################
        //# CALLBACKS
        //#####################################################################

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void NewSizeProc(int size);

        /// <summary>
        /// Name arrives as an ANSI string, while the text written back into Local is UTF-16.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        delegate void LocalizedProc(string Name, IntPtr Local);

        /// <summary>
        /// Both strings are marshalled as UTF-16, unlike the ANSI name in LocalizedProc.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        delegate void WriteSettingProc(string Var, string Val);
    }
}
