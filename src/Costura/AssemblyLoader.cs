/*
 * Loads referenced assemblies that are packed into this executable as deflate-compressed manifest
 * resources. Attach hooks the app domain's AssemblyResolve event once. Each request first checks a
 * cache of names already known to be absent, then assemblies already loaded with the same name and
 * culture, then the embedded resource tables. Symbols are loaded too when a matching entry exists.
 * Names not found are cached so repeat requests return at once. The static constructor fills the
 * tables before any lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, since resolve events can arrive on several threads at once.
        /// </summary>
        static object nullCacheLock = new object();
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lowercase simple name, culture-prefixed when the request has one, to its resource
        /// name.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Keyed like assemblyNames; only decryptercomponents has a symbol resource.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("decryptercomponents", "costura.decryptercomponents.dll.compressed");
            symbolNames.Add("decryptercomponents", "costura.decryptercomponents.pdb.compressed");
            assemblyNames.Add("entityframework", "costura.entityframework.dll.compressed");
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Attach()
        {
            // Exchange sets the flag to 1 and returns the old value. Even under a race, only the
            // first caller sees 0 and adds the handler.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // The cache is keyed by the full requested name, so the same simple name with a
                // different version is looked up again.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var name = new AssemblyName(e.Name);
            // Version and public key are ignored here; only name and culture are matched.
            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // The name is cached even when the retargetable load below then succeeds.
                    nullCache[e.Name] = true;
                }

                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is needed to load retargetable assemblies
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                // Gives null cultures an empty name, so they compare equal to the invariant
                // culture.
                return "";
            }
            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                // Both comparisons ignore case, so "DecrypterComponents" matches
                // "decryptercomponents".
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // For example, "DecrypterComponents" with culture "de" becomes
            // "de.decryptercomponents". That key has no table entry here, so the method returns
            // null.
            var resourceName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                resourceName = requestedAssemblyName.CultureInfo.Name + "." + resourceName;
            }

            byte[] assemblyData;

            using (var stream = LoadStream(assemblyNames, resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                // The assembly bytes are read in full before the symbol lookup, so both streams
                // are never open together.
                assemblyData = ReadStream(stream);
            }
            using (var stream = LoadStream(symbolNames, resourceName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        static byte[] ReadStream(Stream stream)
        {
            // A single Read of the whole length is enough for the MemoryStream that LoadStream
            // returns for compressed resources.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // Null for names absent from the table; the callers' using blocks accept null.
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        static Stream LoadStream(string fullName)
        {
            var assembly = Assembly.GetExecutingAssembly();

            // Compressed resources are inflated fully into memory. The resource and deflate
            // streams are disposed, and the memory copy is rewound so readers start at byte 0.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = assembly.GetManifestResourceStream(fullName))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            // Uncompressed resources are returned as the raw manifest stream.
            return assembly.GetManifestResourceStream(fullName);
        }
    
        private static void CopyTo(Stream source, Stream destination)
        {
            // Copies in 81,920-byte chunks until Read returns 0.
            var array = new byte[81920];
            int count;
            while ((count = source.Read(array, 0, array.Length)) != 0)
            {
                destination.Write(array, 0, count);
            }
        }

        /// <summary>
        /// Zero until Attach runs, and changed only through Interlocked.Exchange.
        /// </summary>
        static int isAttached;
    }
}

#pragma warning disable 1591

// ReSharper disable InconsistentNaming
internal class ProcessedByFody
{
    /// <summary>
    /// Version strings of the Fody and Costura build tools, kept as constants.
    /// </summary>
    internal const string FodyVersion = "4.0.2.0";
    internal const string Costura = "3.3.2.0";
}
// ReSharper restore InconsistentNaming

#pragma warning restore 1591
