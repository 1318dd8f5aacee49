/*
 * Loads an optional pipe-delimited remapping table from remapProvider.txt under WiRNSMain.aPath
 * into a SortedList. Each entry is keyed by the trimmed first field, and the next three fields are
 * held in a ProviderRemap value. A missing file yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace WiRNS
{
    public class RemapProvider
    {
        public static System.Collections.SortedList ProviderRenames()
        {
            System.Collections.SortedList remapProvider = new System.Collections.SortedList();
            string remapProviderFile = WiRNSMain.aPath + "\\remapProvider.txt";
            string line;

            if (File.Exists(remapProviderFile))
            {
                System.IO.StreamReader fp = new System.IO.StreamReader(remapProviderFile, System.Text.Encoding.Default);
                while ((line = fp.ReadLine()) != null)
                {
                    // Lines starting with # and empty lines are skipped. A line of only spaces
                    // still gets through, then fails parsing below and is dropped.
                    if (!line.StartsWith("#") && line.Length > 0)
                    {
                        string[] lineArray = line.Split('|');
                        try {
                            ProviderRemap pr = new ProviderRemap();
                            pr.name = lineArray[1].Trim();
                            pr.device = lineArray[2].Trim();
                            pr.type = lineArray[3].Trim();
                            // Lines with fewer than four fields throw here and are silently
                            // dropped by the empty catch, as is a duplicate key. So the first line
                            // with a given key wins, and fields past the fourth are ignored.
                            remapProvider.Add(lineArray[0].Trim(), pr);
                        }
                        catch{}
                    }
                }
                fp.Close();
            }
            return remapProvider;
        }

        /// <summary>
        /// Holds the three trimmed fields that follow the key on each remap line.
        /// </summary>
        public struct ProviderRemap
        {
            public string name;
            public string device;
            public string type;
        }
    }
}
