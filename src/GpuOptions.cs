/*
 * Holds two graphics-related helpers for the launcher. VulkanSupported loads vulkan-1.dll, creates
 * and destroys a bare Vulkan instance, and reports whether that worked. ApplyHighPerf adds or
 * removes per-executable high-performance GPU preference values under a registry key. It relies on
 * a caller-held set of the entries it wrote, so that turning the toggle off removes only those
 * entries.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace AlnoRel
{
    public static class GpuOptions
    {
        public const string DxvkDll = "dxvk_d3d9.dll";

        // ------------------------------------------------------------------
        // High-performance GPU preference. Windows reads the per-user
        // HKCU\Software\Microsoft\DirectX\UserGpuPreferences key at process
        // start: value = executable path, data = "GpuPreference=2;"
        // (2 = high performance). Entries are created only where none exists,
        // and the ones we created are removed again when the toggle goes off.
        // ------------------------------------------------------------------
        public const string GpuKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
        /// <summary>
        /// The exact string written and later compared before deleting, so any difference in it
        /// means an entry is left in place.
        /// </summary>
        public const string HighPerfValue = "GpuPreference=2;";
        /// <summary>
        /// The original and renamed client executables; both get an entry because either may be the
        /// one launched.
        /// </summary>
        public static string[] ClientPaths()
        {
            return new string[] { GameLauncher.ClientPath, GameLauncher.RenamedClientPath };
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string name);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr mod, string name);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr mod);

        /// <summary>
        /// StdCall matches the calling convention Vulkan uses on 32-bit Windows; on 64-bit there is
        /// a single convention.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        delegate int VkCreateInstance(ref VkInstanceCreateInfo ci, IntPtr alloc, out IntPtr inst);

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        delegate void VkDestroyInstance(IntPtr inst, IntPtr alloc);

        /// <summary>
        /// Field order and sequential layout mirror the C struct so it can be passed by reference;
        /// zeroed fields mean no application info, layers or extensions.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct VkInstanceCreateInfo
        {
            public int sType;
            public IntPtr pNext;
            public uint flags;
            public IntPtr pApplicationInfo;
            public uint enabledLayerCount;
            public IntPtr ppEnabledLayerNames;
            public uint enabledExtensionCount;
            public IntPtr ppEnabledExtensionNames;
        }

        /// <summary>True if a Vulkan loader and driver are present, so a
        /// dxvk_d3d9.dll shim can initialize. Success criterion is
        /// vkCreateInstance returning VK_SUCCESS; the created handle is
        /// destroyed on the way out.</summary>
        public static bool VulkanSupported()
        {
            IntPtr mod = IntPtr.Zero;
            try
            {
                mod = LoadLibraryW("vulkan-1.dll");
                if (mod == IntPtr.Zero) return false;
                // vkDestroyInstance is optional here; without it the check still succeeds and the
                // instance is not destroyed.
                IntPtr pCreate = GetProcAddress(mod, "vkCreateInstance");
                IntPtr pDestroy = GetProcAddress(mod, "vkDestroyInstance");
                if (pCreate == IntPtr.Zero) return false;
                VkCreateInstance create = (VkCreateInstance)System.Runtime.InteropServices.Marshal
                    .GetDelegateForFunctionPointer(pCreate, typeof(VkCreateInstance));
                VkInstanceCreateInfo ci;
                ci = new VkInstanceCreateInfo();
                ci.sType = 1; // VK_STRUCTURE_TYPE_INSTANCE_CREATE_INFO
                IntPtr inst;
                // 0 is VK_SUCCESS; a nonzero result or a null handle counts as no usable driver.
                int r = create(ref ci, IntPtr.Zero, out inst);
                if (r != 0 || inst == IntPtr.Zero) return false;
                if (pDestroy != IntPtr.Zero)
                {
                    ((VkDestroyInstance)System.Runtime.InteropServices.Marshal
                        .GetDelegateForFunctionPointer(pDestroy, typeof(VkDestroyInstance)))(inst, IntPtr.Zero);
                }
                return true;
            }
            catch (Exception) { return false; }
            finally { if (mod != IntPtr.Zero) FreeLibrary(mod); }
        }

        /// <summary>
        /// written is state owned by the caller and shared between calls: an on call adds the paths
        /// it created, and an off call removes them.
        /// </summary>
        public static void ApplyHighPerf(bool on, IEnumerable<string> exePaths, HashSet<string> written, string keyPath)
        {
            try
            {
                // CreateSubKey opens the key, creating it if absent, with write access.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    if (k == null) return;
                    if (on)
                    {
                        // Write only entries that do not exist: an existing
                        // per-app choice is kept.
                        foreach (string p in exePaths)
                        {
                            object cur = k.GetValue(p);
                            if (cur == null)
                            {
                                k.SetValue(p, HighPerfValue, RegistryValueKind.String);
                                written.Add(p);
                            }
                        }
                    }
                    else
                    {
                        // Iterates over a copy because entries are removed from written inside the
                        // loop.
                        foreach (string p in new List<string>(written))
                        {
                            object cur = k.GetValue(p);
                            // A value the user has since changed is kept, but it is still dropped
                            // from written.
                            if (cur is string && (string)cur == HighPerfValue)
                                k.DeleteValue(p, false);
                            written.Remove(p);
                        }
                    }
                }
            }
            catch (Exception ex) { GameLauncher.Log("gpu preference: " + ex.Message); }
        }
    }
}
