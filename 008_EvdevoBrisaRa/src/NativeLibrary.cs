/*
 * Extracts a native library embedded as an assembly resource (optionally gzip-compressed) to a
 * temporary file, loads it and hands out its exports as delegates. GetInstance shares one instance
 * per assembly and resource format through weak references, so an instance lives only while
 * something holds it. Owners registered on an instance are kept reachable by it, and its finalizer
 * disposes them, unloads the module and deletes the file. Load instead extracts under the
 * library's own file name and loads the module immediately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    public class NativeLibrary
    {
        /// <summary>
        /// Keyed by (assembly, resourceFormat) tuples; each value weakly points to the shared
        /// instance, or to nothing once it is collected.
        /// </summary>
        static readonly Dictionary<object, WeakReference> map = new Dictionary<object, WeakReference>();

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static NativeLibrary GetInstance(object owner, Assembly assembly, string resourceFormat, bool gzipped)
        {
            // Tuple equality is structural, so repeated calls with the same assembly and format
            // hit one entry; gzipped is not part of the key, so a cached instance is returned
            // whatever flag a later caller passes.
            var key = Tuple.Create(assembly, resourceFormat);

            WeakReference weakReference = null;
            NativeLibrary nativeLibrary = null;

            if (map.TryGetValue(key, out weakReference))
                nativeLibrary = (NativeLibrary)weakReference.Target;

            if (nativeLibrary == null)
            {
                nativeLibrary = CreateInstance(assembly, resourceFormat, gzipped);

                // An entry whose target was collected is reused rather than replaced.
                if (weakReference != null)
                    weakReference.Target = nativeLibrary;
                else
                    map[key] = new WeakReference(nativeLibrary);
            }

            // An owner passed twice is listed twice.
            nativeLibrary.Owners.Add(owner);

            return nativeLibrary;
        }

        /// <summary>
        /// Loads the library at once, for the life of the process, from a file of its own name in a
        /// new temporary directory, so that a DllImport of that name finds the module loaded.
        /// </summary>
        public static NativeLibrary Load(string libraryName, Assembly assembly, string resourceFormat, bool gzipped)
        {
            var nativeLibrary = CreateInstance(assembly, resourceFormat, gzipped, libraryName + ".dll");
            nativeLibrary.EnsureLoaded();
            return nativeLibrary;
        }

        static NativeLibrary CreateInstance(Assembly assembly, string resourceFormat, bool gzipped, string libraryFileName = null)
        {
            // With WordSizeBits 64, a format "lib{0}.bin" yields "lib64.bin".
            string resourceName = string.Format(resourceFormat, Constants.WordSizeBits);
            string libraryPath = libraryFileName == null ? Path.GetTempFileName() : Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, libraryFileName);

            try
            {
                // Slots stay null when gzip is off or a step throws, so the finally block disposes
                // only what was opened.
                var streams = new Stream[3];

                try
                {
                    streams[0] = assembly.GetManifestResourceStream(resourceName);

                    if (gzipped)
                        streams[1] = new GZipStream(streams[0], CompressionMode.Decompress);

                    streams[2] = File.OpenWrite(libraryPath);
                    (streams[1] ?? streams[0]).WriteTo(streams[2]);
                }
                finally
                {
                    foreach (var stream in streams)
                        stream.DisposeQuietly();
                }

                return new NativeLibrary(libraryPath);
            }
            catch
            {
                // A failed extraction removes the partial file before the exception propagates.
                File.Delete(libraryPath);
                throw;
            }
        }

        NativeLibrary(string libraryPath)
        {
            LibraryPath = libraryPath;
            Owners = new List<object>();
        }

        ~NativeLibrary()
        {
            foreach (var owner in Owners)
            {
                (owner as IDisposable).DisposeQuietly();
            }

            // The module is freed before the file is deleted, because Windows keeps a loaded
            // module's file in use.
            LibraryHandle.DisposeQuietly();

            File.Delete(LibraryPath);
        }

        string LibraryPath
        {
            get;
            set;
        }

        HandleMinder LibraryHandle
        {
            get;
            set;
        }

        List<object> Owners
        {
            get;
            set;
        }

        void EnsureLoaded()
        {
            if (LibraryHandle == null)
            {
                // The handle is released with FreeLibrary when disposed.
                LibraryHandle = HandleMinder.CreateWithFunc(NativeMethods.LoadLibrary(LibraryPath), NativeMethods.FreeLibrary);
            }
        }
        
        public TDelegate GetFunction<TDelegate>(string name)
        {
            EnsureLoaded();

            var functionPointer = NativeMethods.GetProcAddress((IntPtr)LibraryHandle, name);

            if (functionPointer == IntPtr.Zero)
                throw new InvalidOperationException("Unable to find exported function: " + name);

            // The cast goes through object because TDelegate carries no Delegate constraint.
            return (TDelegate)(object)Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(TDelegate));
        }
    }
}
