/*
 * Resolves assembly loads the runtime cannot satisfy, using DLLs stored as embedded resources in
 * the executing assembly. Attach hooks ResolveAssembly to the current AppDomain's AssemblyResolve
 * event once. Each resolve checks a cache of names that failed before, then the assemblies already
 * loaded, then the embedded resources. Resource lookup uses two static tables that map a
 * lowercase, optionally culture-prefixed name to a resource name. Resources ending in .compressed
 * are inflated with Deflate into memory before Assembly.Load reads the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, which resolve callbacks on several threads may read and write.
        /// </summary>
        private static readonly Object nullCacheLock;
        /// <summary>
        /// Holds full requested names (e.Name) that matched nothing, so a later request for the
        /// exact same string returns null at once; entries are never removed.
        /// </summary>
        private static readonly Dictionary<String, Boolean> nullCache;
        private static readonly Dictionary<String, String> assemblyNames;
        private static readonly Dictionary<String, String> symbolNames;

        /// <summary>
        /// Fills the tables before any resolve can run; only costura has a symbol entry, so every
        /// other assembly loads without symbols.
        /// </summary>
        static AssemblyLoader()
        {
            nullCacheLock = new Object();
            nullCache = new Dictionary<String, Boolean>();
            assemblyNames = new Dictionary<String, String>();
            symbolNames = new Dictionary<String, String>();
            assemblyNames.Add("bouncycastle.crypto", "costura.bouncycastle.crypto.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("icsharpcode.sharpziplib", "costura.icsharpcode.sharpziplib.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("npoi", "costura.npoi.dll.compressed");
            assemblyNames.Add("npoi.ooxml", "costura.npoi.ooxml.dll.compressed");
            assemblyNames.Add("npoi.openxml4net", "costura.npoi.openxml4net.dll.compressed");
            assemblyNames.Add("npoi.openxmlformats", "costura.npoi.openxmlformats.dll.compressed");
            assemblyNames.Add("system.diagnostics.diagnosticsource", "costura.system.diagnostics.diagnosticsource.dll.compressed");
        }

        /// <summary>
        /// Maps a null culture to the empty string, so it compares equal to a neutral culture,
        /// whose Name is also empty.
        /// </summary>
        private static String CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture only, case-insensitively; version and public key
        /// token are not compared. Returns the first match in GetAssemblies order, or null.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            Assembly[] assemblies = currentDomain.GetAssemblies();

            foreach (Assembly assembly in assemblies)
            {
                AssemblyName assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0 at end of stream.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            Byte[] buffer = new Byte[81920];
            Int32 read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Inflates a .compressed resource completely into a MemoryStream rewound to 0, so the
        /// resource and Deflate streams can be disposed before returning; any other name returns
        /// the raw resource stream.
        /// </summary>
        private static Stream LoadStream(String fullName)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (Stream stream = currentAssembly.GetManifestResourceStream(fullName))
                using (DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    MemoryStream memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    memoryStream.Position = 0;

                    return memoryStream;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the name has no table entry, which callers read as not embedded.
        /// </summary>
        private static Stream LoadStream(Dictionary<String, String> resourceNames, String name)
        {
            String resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the buffer from Length and issues a single Read call.
        /// </summary>
        private static Byte[] ReadStream(Stream stream)
        {
            Byte[] buffer = new Byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<String, String> assemblyNames, Dictionary<String, String> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the lookup key: Newtonsoft.Json with neutral culture becomes newtonsoft.json,
            // which maps to costura.newtonsoft.json.dll.compressed. A culture such as fr goes in
            // front as fr.name, and that culture part is not lowercased.
            String requestedAssemblyNameCI = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                requestedAssemblyNameCI = requestedAssemblyName.CultureInfo.Name + "." + requestedAssemblyNameCI;
            }

            Byte[] assemblyData;

            using (Stream assemblyStream = LoadStream(assemblyNames, requestedAssemblyNameCI))
            {
                if (assemblyStream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(assemblyStream);
            }

            // Symbols are optional: with a symbol entry the DLL is loaded together with its symbol
            // bytes, otherwise from its bytes alone.
            using (Stream symbolsStream = LoadStream(symbolNames, requestedAssemblyNameCI))
            {
                if (symbolsStream != null)
                {
                    Byte[] symbolData = ReadStream(symbolsStream);

                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Resolve an embedded assembly.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">AssemblyResolve event arguments.</param>
        /// <returns>The resolved <see cref="T:System.Reflection.Assembly" />, or null.</returns>
        /// <exception cref="T:System.NullReferenceException">If <see cref="P:System.ResolveEventArgs.Name" /> is null or empty.</exception>
        /// <exception cref="T:System.ApplicationException">If <see cref="P:System.ResolveEventArgs.Name" /> is invalid.</exception>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // The lock covers only the dictionary access, so two threads can search for the same
            // name at the same time.
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            AssemblyName requestedAssemblyName = new AssemblyName(e.Name);

            // Returns an assembly already in the AppDomain instead of loading a second copy from
            // the resources.
            Assembly assembly = ReadExistingAssembly(requestedAssemblyName);

            if (assembly != null)
            {
                return assembly;
            }

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                // Caches the name as missing before the retargetable fallback, so even if
                // Assembly.Load succeeds below, a repeat request for the same name returns null
                // from the cache.
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName); // Load non-resolved when requested name is retargetable.
                }
            }

            return assembly;
        }

        private static Int32 isAttached;

        /// <summary>
        /// Attach the assembly resolve event.
        /// </summary>
        /// <seealso cref="M:Costura.AssemblyLoader.ResolveAssembly" />
        public static void Attach()
        {
            // Exchange sets the flag and returns the old value atomically, so only the first
            // caller, even among concurrent ones, subscribes the handler; a second subscription
            // would make every resolve run twice.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += AssemblyLoader.ResolveAssembly;
        }
    }
}
