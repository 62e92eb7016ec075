/*
 * Joins subPath onto the directory stored in the "Global Path" value under HKLM, returning "" if
 * the key or value is missing or the read fails.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Brimerel.Prometheus.IO {
    public class GlobalPath {
        public static string GetPath(string subPath) {
            // A null or empty subPath becomes ".". A 64-bit process (IntPtr.Size 8) reads the
            // Wow6432Node view.
            subPath = subPath == "" || subPath == null ? "." : subPath;
            try {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(
                    IntPtr.Size > 4 ? @"SOFTWARE\Wow6432Node\Brimerel Exactive" : @"SOFTWARE\Brimerel Exactive")) {
                    if (root != null) {
                        string result = (string)root.GetValue("Global Path");
                        if (result != null) {
                            return Path.Combine(result, subPath);
                        }
                    }
                }
            } catch {
            }
            return "";
        }
    }
}
