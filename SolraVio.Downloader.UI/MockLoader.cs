/*
 * Creates mock objects by loading a test assembly found relative to the calling assembly, then
 * invoking a static parameterless Create method on the named type.
 */
using System.IO;
using System.Reflection;

namespace SolraVio.Downloader.UI {
    static class MockLoader {
        private static Assembly _testAssembly;

        public static T Load<T>(string mockClassName) where T : class {
            // The assembly is loaded on the first call and cached, so later calls reuse it.
            if (_testAssembly == null) {
                var assemblyPath = Path.Combine(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), @"..\..\Source\Tests\SolraVio.Downloader.Tests\bin", "Release")), "SolraVio.Downloader.Tests.dll");
                _testAssembly = Assembly.LoadFrom(assemblyPath);
            }
            var typeName = "SolraVio.Downloader.Tests." + mockClassName;
            // The result is null when Create returns something that is not a T.
            return _testAssembly.GetType(typeName).GetMethod("Create").Invoke(null, null) as T;
        }
    }
}
