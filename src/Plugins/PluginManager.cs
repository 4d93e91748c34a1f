/*
 * Watches a directory for .cs files: it creates and loads a Plugin for each new file name and
 * drops plugins whose file has gone. ScanDirectory reschedules itself with a one-second one-shot
 * timer, so after Initialization the scans, and the OnLoadPlugin and OnUnloadPlugin events, run on
 * timer threads. ListPlugins holds every file name seen, while LoadedPlugins holds only those that
 * compiled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALDENEX.Libiray.Network;
using Lidgren.Network;
using System.IO;
using CSScriptLibrary;

namespace ZALDENEX.Libiray.Plugins
{
    public class PluginManager
    {
        public string Path { get; private set; } = string.Empty;
        internal Dictionary<string, Plugin> ListPlugins = new Dictionary<string, Plugin>();
        internal Dictionary<string, Plugin> LoadedPlugins = new Dictionary<string, Plugin>();
        public Action<Exception> CallBack_Exception { get; private set; }

        public PluginManager(string path, Action<Exception> callback_Exception = null)
        {
            Path = path;
            CallBack_Exception = callback_Exception;
        }

        public void Initialization()
        {
            ScanDirectory();
        }

        public void ScanDirectory()
        {
            // If the directory is missing, no next scan is scheduled, and watching stops until
            // ScanDirectory is called again.
            if (Directory.Exists(Path))
            {
                string[] files = Directory.GetFiles(Path);

                for (int i = 0; i < files.Length; i++)
                {
                    if (files[i].Substring(files[i].Length - 3, 3) == ".cs")
                    {
                        var filename = files[i].Split('/', '\\');

                        var filenameWhithoutExtension = filename[filename.Length - 1].Remove(filename[filename.Length - 1].Length - 3, 3);
                        
                        // Only new names are loaded, so edits to a file already listed are not
                        // picked up.
                        if (!ListPlugins.ContainsKey(filenameWhithoutExtension))
                        {
                            var pluginObject = new Plugin(this, Path + "/" + filenameWhithoutExtension + ".cs");

                            pluginObject.Load();
                        }
                    }
                }

                // ToList copies the matches first, so entries can be removed from ListPlugins
                // during the loop.
                foreach (var plugin in ListPlugins.Values.Where(o => !File.Exists(o.Path)).ToList())
                {
                    ListPlugins.Remove(plugin.Name);
                    PluginUnloaded(plugin);
                }

                // Scheduling the next scan only after this one finishes keeps scans from
                // overlapping, even when one scan takes longer than a second.
                Helper.setTimeout(ScanDirectory, 1);
            }
        }


        public event Native.Handler_PluginManager_OnLoadPlugin OnLoadPlugin;

        public event Native.Handler_PluginManager_OnUnloadPlugin OnUnloadPlugin;


        internal void PluginLoaded(Plugin plugin)
        {
            LoadedPlugins[plugin.Name] = plugin;

            OnLoadPlugin?.Invoke(this, plugin);
        }

        internal void PluginUnloaded(Plugin plugin)
        {
            if (LoadedPlugins.ContainsKey(plugin.Name))
                LoadedPlugins.Remove(plugin.Name);

            OnUnloadPlugin?.Invoke(this, plugin);
        }
    }
}
