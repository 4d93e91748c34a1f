/*
 * Tests PluginManager on fresh temporary folders of .cs files. Initialization loads each file as a
 * plugin and raises OnLoadPlugin, and CallHook runs methods by name. Files added later load,
 * deleted ones unload, and a file that fails to compile is reported through the handler while the
 * others still load. Loading must also work with no load handler set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZALDENEX.Libiray.Plugins;

namespace ZALDENEX.Libiray.Tests
{
    public class PluginTests
    {
        static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void LoadsEveryPluginAndCallsItsHooks()
        {
            var path = NewFolder();
            // First has a static Add and an instance Twice, so hooks of both kinds are called.
            File.WriteAllText(Path.Combine(path, "First.cs"), "public class First { public static int Add(int a, int b) { return a + b; } public int Twice(int a) { return a * 2; } }");
            // Second uses the library's Helper, so plugin code must compile against assemblies
            // already loaded.
            File.WriteAllText(Path.Combine(path, "Second.cs"), "public class Second { public static string Name() { return ZALDENEX.Libiray.Helper.Json.Encode(\"second\"); } }");
            var loaded = new BlockingCollection<Plugin>();
            var manager = new PluginManager(path);
            manager.OnLoadPlugin += (m, plugin) => loaded.Add(plugin);
            manager.Initialization();

            // The plugins may load in either order, so they are sorted by name to put First before
            // Second.
            var plugins = new[] { NetworkTests.Take(loaded), NetworkTests.Take(loaded) }.OrderBy(o => o.Name).ToArray();
            // CallHook returns the method's result: Add(2, 3) gives 5 and Twice(4) gives 8.
            Assert.Equal(5, plugins[0].CallHook("Add", 2, 3));
            Assert.Equal(8, plugins[0].CallHook("Twice", 4));
            Assert.Equal("\"second\"", plugins[1].CallHook("Name"));
            // A hook that does not exist gives null instead of throwing.
            Assert.Null(plugins[0].CallHook("Missing"));

            // A file written after Initialization is still picked up and loaded.
            File.WriteAllText(Path.Combine(path, "Third.cs"), "public class Third { }");
            Assert.Equal("Third", NetworkTests.Take(loaded).Name);
        }

        [Fact]
        public void BrokenFileIsReportedAndDeletedFileUnloads()
        {
            var path = NewFolder();
            File.WriteAllText(Path.Combine(path, "Broken.cs"), "public class Broken {");
            File.WriteAllText(Path.Combine(path, "Gone.cs"), "public class Gone { }");
            var errors = new List<Exception>();
            var loaded = new List<string>();
            var unloaded = new BlockingCollection<string>();
            var manager = new PluginManager(path, errors.Add);
            manager.OnLoadPlugin += (m, plugin) => loaded.Add(plugin.Name);
            manager.OnUnloadPlugin += (m, plugin) => unloaded.Add(plugin.Name);
            manager.Initialization();

            // The broken file does not stop Gone from loading.
            Assert.Equal(new[] { "Gone" }, loaded);
            // The error names the full file path inside angle brackets, followed by the compile
            // detail.
            Assert.StartsWith("Exception to load <" + Path.Combine(path, "Broken.cs") + "> plugin: ", Assert.Single(errors).Message);

            File.Delete(Path.Combine(path, "Gone.cs"));
            // Deleting the file raises OnUnloadPlugin with the plugin's name.
            Assert.Equal("Gone", NetworkTests.Take(unloaded));
        }

        [Fact]
        public void LoadsWithNoLoadHandler()
        {
            var path = NewFolder();
            File.WriteAllText(Path.Combine(path, "Lone.cs"), "public class Lone { }");
            var unloaded = new BlockingCollection<Plugin>();
            var manager = new PluginManager(path);
            manager.OnUnloadPlugin += (m, plugin) => unloaded.Add(plugin);
            manager.Initialization();

            File.Delete(Path.Combine(path, "Lone.cs"));
            // The unloaded plugin still carries its Assembly, even though no load handler was
            // attached.
            Assert.NotNull(NetworkTests.Take(unloaded).Assembly);
        }
    }
}
