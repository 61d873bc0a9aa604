/*
 * Applies one HeapSetInformation setting to each heap of the process, using at most the first 100
 * handles that GetProcessHeaps reports.
 */
using System;
using System.Runtime.InteropServices;

namespace Velneto.RetailPlatform.RpCommonCode
{
    public class LowFragmentationHeaps
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern UInt32 GetProcessHeaps(UInt32 NumberOfHeaps, IntPtr[] ProcessHeaps);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int HeapSetInformation(
                            IntPtr HeapHandle,
                            int HeapInformationClass,
                            ref int HeapInformation,
                            UInt32 HeapInformationLength);

        /// <summary>
        /// Sets low fragmentation heaps for the Win2K server...
        /// </summary>
        public static void SetLowFragmentationHeaps()
        {
            IntPtr[] heaps = new IntPtr[100];

            // The returned count is the process's total heap count and can be larger than the 100
            // slots filled here.
            UInt32 howMany = GetProcessHeaps(100, heaps);

            int HeapCompatabilityInformation = 2;

            // Also bounding by heaps.Length keeps the index inside the array when more than 100
            // heaps exist.
            for (UInt32 i = 0; i < howMany && i < heaps.Length; i++)
            {
                // The 4 is the byte size of the int passed by reference.
                HeapSetInformation(heaps[i], 0, ref HeapCompatabilityInformation, 4);
            }
        }
    }
}
