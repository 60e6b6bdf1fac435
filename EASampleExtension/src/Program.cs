/*
 * Registers an assembly-resolve handler that loads the EA interop library from the working
 * directory. If arguments are given, it prints them and uses the first to find matching EA
 * application objects in the COM Running Object Table. It then writes a message through each
 * matched object's Repository. Main must register the handler before run executes, since run uses
 * EA types from that library.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Linq;

internal class Program
{
    /// <summary>
    /// Both parameters are ignored. The file is always taken from the current working directory,
    /// and null is returned on any load failure, so the runtime still reports the original bind
    /// error.
    /// </summary>
    private static Assembly LoadEAIntropAssembly(string assemblyName, Version assemblyVer)
    {
        Assembly assembly = null;

        try
        {
            string directory = Directory.GetCurrentDirectory();
            assembly = Assembly.LoadFile(directory + @"\interop.ea.dll");
        }
        catch
        {
        }

        return assembly;
    }

    // resolution event handler used to handle the loading of the EA interop assembly that the AddIn may require.
    private static Assembly domain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        // This handler is called only when the common language runtime tries to bind to the assembly and fails.
        var assemblyNameInfo = args.Name.Split(',');
        System.Diagnostics.Debug.Assert(((assemblyNameInfo.Length > 0) && (!string.IsNullOrEmpty(assemblyNameInfo[0]))),
                                        "Invalid assembly name arguments passed to domain_AssemblyResolve");

        var assemblyName = assemblyNameInfo[0];
        var assemblyVer = assemblyNameInfo.Length > 1 ? new Version(assemblyNameInfo[1].Substring(9)) : null;

        Assembly myAssembly = null;

        // Only Interop.EA is resolved here. Every other name returns null, so the runtime's normal
        // failure proceeds.
        switch (assemblyName)
        {
            case "Interop.EA":
                myAssembly = LoadEAIntropAssembly(assemblyName, assemblyVer);
                break;

            default:
                break;

        }

        return myAssembly;
    }

    static void Main(string[] args)
    {
        // Setup up an event handler so we can resolve any assemblies not already loaded before the AddIn tries to use them
        AppDomain domain = AppDomain.CurrentDomain;
        // This must come before test.run is called, because that method references EA types whose
        // assembly may only bind through this handler.
        domain.AssemblyResolve += new ResolveEventHandler(domain_AssemblyResolve);

        if (args.Count() > 0)
        {
            foreach (string arg in args)
            {
                Console.WriteLine(arg);
            }
            // For an argument "1234" the search becomes "Sparx.EA.App:1234". Only args[0] is used.
            var search = "Sparx.EA.App:" + args[0];
            var test = new EASampleExtension.EALoader();
            test.run(search);
        }
    }
}

namespace EASampleExtension
{
    internal class EALoader
    {
        [System.Runtime.InteropServices.DllImport("ole32.dll")]
        public static extern int GetRunningObjectTable(int reserved,
                                               out System.Runtime.InteropServices.ComTypes.IRunningObjectTable prot);
        [System.Runtime.InteropServices.DllImport("ole32.dll")]
        private static extern int CreateBindCtx(uint reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);
        /// <summary>
        /// Returns every running object whose moniker display name begins with "!" plus the
        /// pattern. On any HRESULT failure or exception, it returns what it has collected so far,
        /// possibly an empty list.
        /// </summary>
        private static List<object> GetActiveObjects(string StartPattern)
        {
            List<object> itfs = new List<object>();
            try
            {
                System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot;
                int res = GetRunningObjectTable(0, out rot);
                if (res != 0)
                {
                    return itfs;
                }
                System.Runtime.InteropServices.ComTypes.IEnumMoniker enumMon;
                rot.EnumRunning(out enumMon);
                var monikers = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
                var fetched = System.IntPtr.Zero;
                System.Runtime.InteropServices.ComTypes.IBindCtx bindCtx;
                res = CreateBindCtx(0, out bindCtx);
                if (res != 0)
                {
                    return itfs;
                }
                // The display names are compared with a leading "!", so the pattern gets the same
                // prefix. The test is a case-insensitive prefix match.
                StartPattern = "!" + StartPattern;
                // Fetches one moniker per call and stops when Next no longer returns S_OK (0). No
                // fetched count is requested.
                while (enumMon.Next(1, monikers, fetched) == 0)
                {
                    string s;
                    monikers[0].GetDisplayName(bindCtx, null, out s);
                    if (s.StartsWith(StartPattern, StringComparison.OrdinalIgnoreCase))
                    {
                        object result;
                        // Only objects the table returns successfully are kept.
                        res = rot.GetObject(monikers[0], out result);
                        if (res == 0)
                        {
                            itfs.Add(result);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e);
            }
            return itfs;
        }

        public void run(string search)
        {
            List<object> itfs = GetActiveObjects(search);

            foreach (object item in itfs)
            {
                // Each matched object is assumed to expose EA.App, and the cast throws if it does
                // not.
                EA.App a = (EA.App)item;
                a.Repository.WriteOutput("System", "Something Smart", 0);
            }
        }
    }
}
