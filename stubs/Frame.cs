// Stand-in for the client's frame (RALMETEC.Frame.Plugin): the plug-in base class and the host
// that loads plug-ins, keeps their registered objects and delivers broadcasts. Not the real frame.
using RALMETEC.Frame.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RALMETEC.Frame.Plugin
{
    /// <summary>
    /// Base of every plug-in; the host calls load() once and BeforeTerminating() on shutdown.
    /// </summary>
    public abstract class AbstractPlugin
    {
        public virtual int Tag { get; set; }
        public abstract int PluginKey { get; }
        public abstract string PluginName { get; }
        public abstract string Description { get; }
        public abstract string Author { get; }

        /// <summary>
        /// The host that loaded this plug-in.
        /// </summary>
        public PluginHost Application { get; internal set; }

        internal void Load()
        {
            load();
        }

        protected virtual void load()
        {
            LogHelper.Info(PluginName + " loaded");
        }

        public virtual void BeforeTerminating()
        {
        }

        public virtual void onNotify(string name, object o)
        {
        }

        protected void registerObject(string name, object obj)
        {
            Application.Register(name, obj);
        }
    }

    /// <summary>
    /// Host stand-in: loads plug-ins in PluginKey order, keeps the objects they register by name,
    /// hands each broadcast to every loaded plug-in and ends them on shutdown.
    /// </summary>
    public class PluginHost
    {
        private readonly List<AbstractPlugin> plugins = new List<AbstractPlugin>();
        private readonly ConcurrentDictionary<string, object> objects = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Raised with each broadcast as it is handed to the plug-ins.
        /// </summary>
        public event Action<string, object> Broadcasting;

        public IDictionary<string, object> Objects => objects;

        public void Load(params AbstractPlugin[] toLoad)
        {
            foreach (AbstractPlugin plugin in toLoad.OrderBy(p => p.PluginKey))
            {
                plugin.Application = this;
                plugins.Add(plugin);
                plugin.Load();
            }
        }

        public object GetObject(string name)
        {
            return objects.TryGetValue(name, out object o) ? o : null;
        }

        internal void Register(string name, object obj)
        {
            objects[name] = obj;
        }

        public void BroadCast(string name, object o)
        {
            Broadcasting?.Invoke(name, o);
            foreach (AbstractPlugin plugin in plugins)
            {
                plugin.onNotify(name, o);
            }
        }

        public void Terminate()
        {
            foreach (AbstractPlugin plugin in plugins)
            {
                plugin.BeforeTerminating();
            }
        }
    }
}
