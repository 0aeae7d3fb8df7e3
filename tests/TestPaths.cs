using System;
using System.IO;

namespace Evdevo.BrisaRa.Tests
{
    static class TestPaths
    {
        /// <summary>
        /// The checkout: the first folder above the tests' output that holds the solution.
        /// </summary>
        public static readonly string RepositoryRoot = FindRepositoryRoot();

        static string FindRepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "BrisaRa.slnx")))
                directory = directory.Parent;
            return directory.FullName;
        }
    }
}
