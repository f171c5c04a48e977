/*
 * Adds and removes the registry entries that mark a COM-registered class as an ActiveX control,
 * under HKEY_CLASSES_ROOT\CLSID\{guid}: an empty Control subkey and a MiscStatus subkey holding
 * the flags.
 */
using System;
using Microsoft.Win32;

namespace NewCrystalWrapper
{
    /// <summary>
    /// Marks a class registered for COM as an ActiveX control, so that COM containers offer and host it.
    /// </summary>
    internal static class ComRegistration
    {
        // OLEMISC_RECOMPOSEONRESIZE | OLEMISC_INSIDEOUT | OLEMISC_ACTIVATEWHENVISIBLE | OLEMISC_SETCLIENTSITEFIRST
        private const int MiscStatus = 0x1 | 0x80 | 0x100 | 0x20000;

        private static string ClassKey(Type t)
        {
            // The "B" format puts the GUID in braces, the form CLSID key names use.
            return @"CLSID\" + t.GUID.ToString("B");
        }

        public static void RegisterControl(Type t)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ClassKey(t)))
            {
                key.CreateSubKey("Control").Close();
                using (RegistryKey misc = key.CreateSubKey("MiscStatus"))
                {
                    // The empty name sets the default value, written as the decimal string
                    // "131457" (0x20181).
                    misc.SetValue("", MiscStatus.ToString());
                }
            }
        }

        public static void UnregisterControl(Type t)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClassKey(t), true))
            {
                // OpenSubKey gives null for a class never registered, so nothing is removed then.
                if (key != null)
                {
                    // With false, a missing subkey is not an error; the CLSID key itself stays.
                    key.DeleteSubKey("Control", false);
                    key.DeleteSubKey("MiscStatus", false);
                }
            }
        }
    }
}
