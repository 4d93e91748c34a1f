/*
 * Represents one C# source file loaded as a plugin. The constructor registers it with its manager
 * under the file name. Load compiles the source with CS-Script into an Assembly, and CallHook
 * invokes methods from that assembly by name. Load errors go to the manager's exception callback
 * rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace ZALDENEX.Libiray.Plugins
{
    public class Plugin
    {
        public FileInfo FileInfo { get; private set; } = null;
        public string Path => FileInfo?.FullName;
        public PluginManager Manager { get; private set; }
        public string Name = string.Empty;
        public Assembly Assembly { get; private set; }
        internal Plugin(PluginManager manager, string path)
        {
            try
            {
                Manager = manager;
                FileInfo = new FileInfo(path);

                // Strips the last three characters, the ".cs" extension, so Chat.cs is named Chat.
                // Adding a name that is already listed throws, and the catch reports it.
                Name = FileInfo.Name.Remove(FileInfo.Name.Length - 3, 3);

                Manager.ListPlugins.Add(Name, this);
            }
            catch (Exception exc)
            {
                Manager.CallBack_Exception?.Invoke(new Exception("Exception to init <" + path + "> plugin: " + exc.Message));
            }


        }

        ~Plugin()
        {
            FileInfo = null;
            Assembly = null;
            Timer = null;
        }


        System.Timers.Timer Timer;

        internal void Load()
        {
            if (Path == string.Empty)
                return;

            bool isLoaded = false;

            try
            {
                Assembly = CSScriptLibrary.CSScript.LoadCode(File.ReadAllText(Path));

                isLoaded = true;
            }
            catch (Exception exc)
            {
                Manager.CallBack_Exception?.Invoke(new Exception("Exception to load <" + Path + "> plugin: " + exc.Message));
            }

            // The manager is told only after compilation succeeds. A file that fails stays in
            // ListPlugins but not LoadedPlugins, so later scans skip it.
            if(isLoaded)
                Manager.PluginLoaded(this);
        }

        public object CallHook(string hookMethod, params object[] args)
        {
            if (Assembly != null)
            {
                // Looks for a type whose name matches the plugin name, ignoring case, and a public
                // method on it; null is returned if either is missing. An instance method gets a
                // fresh instance on every call, so instance fields do not persist between hooks.
                var method = Assembly.GetTypes().FirstOrDefault(o => o.Name.ToLower() == Name.ToLower())?.GetMethod(hookMethod, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                if (method == null)
                    return null;

                return method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.ReflectedType), args);
            }

            return null;
        }
    }
}
