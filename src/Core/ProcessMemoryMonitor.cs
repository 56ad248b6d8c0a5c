/*
 * Measures the live memory of the host process plus every process reported by the WebView2
 * environment, summing working set and private bytes into one rounded snapshot. It also offers a
 * managed-heap collection call. Each measurement step is wrapped separately, so a process that is
 * missing or inaccessible is skipped without breaking the total.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Collections.Generic;

namespace GalteVio.Core
{
    /// <summary>
    /// Snapshot of the browser's process memory usage.
    /// </summary>
    public readonly struct MemorySnapshot
    {
        /// <summary>The working set (RAM) currently allocated to GalteVio + active WebView2 children (in MB).</summary>
        public double WorkingMb { get; }
        /// <summary>The private physical memory usage (in MB).</summary>
        public double PrivateMb { get; }
        /// <summary>Active OS processes belonging to this GalteVio instance.</summary>
        public int ProcessCount { get; }

        public MemorySnapshot(double workingMb, double privateMb, int processCount)
        {
            WorkingMb = workingMb;
            PrivateMb = privateMb;
            ProcessCount = processCount;
        }
    }

    public static class ProcessMemoryMonitor
    {
        /// <summary>
        /// Queries the OS for the live memory footprint of GalteVio and all its active WebView2 child processes.
        /// </summary>
        public static MemorySnapshot CaptureBrowserMemory(Microsoft.Web.WebView2.Core.CoreWebView2Environment env)
        {
            long totalWorking = 0;
            long totalPrivate = 0;
            int processCount = 0;
            // Process ids already summed; skipping repeats keeps the host from being counted twice
            // if the environment also lists it.
            var counted = new HashSet<int>();

            // 1. Add current process (WPF host)
            try
            {
                using (var main = Process.GetCurrentProcess())
                {
                    // Refreshes the values the Process object may have cached, so the readings are
                    // current.
                    main.Refresh();
                    counted.Add(main.Id);
                    totalWorking += main.WorkingSet64;
                    totalPrivate += main.PrivateMemorySize64;
                    processCount++;
                }
            }
            catch { }

            // 2. Add all tracked WebView2 child processes in the environment
            if (env != null)
            {
                try
                {
                    var infos = env.GetProcessInfos();
                    foreach (var pinfo in infos)
                    {
                        int pid = pinfo.ProcessId;
                        // Ids of zero or below are ignored. HashSet.Add returns false for an id
                        // already counted, which both tests and records the id in one call.
                        if (pid > 0 && counted.Add(pid))
                        {
                            try
                            {
                                using (var p = Process.GetProcessById(pid))
                                {
                                    totalWorking += p.WorkingSet64;
                                    totalPrivate += p.PrivateMemorySize64;
                                    processCount++;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // Converts bytes to megabytes rounded to one decimal, for example 157,286,400 bytes
            // gives 150.0. The count is clamped to at least 1 even when every query failed.
            return new MemorySnapshot(
                Math.Round(totalWorking / 1024.0 / 1024.0, 1),
                Math.Round(totalPrivate / 1024.0 / 1024.0, 1),
                Math.Max(1, processCount)
            );
        }

        /// <summary>
        /// Requests a non-blocking optimized garbage collection of managed memory.
        /// </summary>
        public static void OptimizeManagedMemory()
        {
            try
            {
                // Optimized mode lets the runtime skip the collection if it judges it not
                // worthwhile, and false asks for it not to block.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, false);
                // Blocks until queued finalizers have run.
                GC.WaitForPendingFinalizers();
            }
            catch { }
        }
    }
}
