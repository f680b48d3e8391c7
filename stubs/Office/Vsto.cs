// Stand-in for Office's ribbon interfaces (Microsoft.Office.Core) and the VSTO runtime
// (Microsoft.Office.Tools…, Microsoft.VisualStudio.Tools.Applications.Runtime), which no package
// registry serves. Only what the add-in calls: the add-in base class that the runtime drives through
// IEntryPoint, its host item, its ribbon service and the designer's collections. "Laufzeit" is the
// host side: the runtime object that hands the add-in its factory and its services.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [Guid("000C0396-0000-0000-C000-000000000046")]
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    [Guid("000C0395-0000-0000-C000-000000000046")]
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>How the runtime drives an add-in: load, bind, start, shut down.</summary>
    public interface IEntryPoint
    {
        void Initialize(IServiceProvider hostContext);
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
    }

    /// <summary>Cached data of a document; an Outlook add-in has none.</summary>
    public interface IDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { Index = index; }
        public int Index { get; }
    }
}

namespace Microsoft.Office.Tools
{
    public sealed class CustomTaskPaneCollection : ISupportInitialize, IDisposable
    {
        private int _init;
        public void BeginInit() { _init++; }
        public void EndInit() { _init--; }
        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public interface RibbonFactory { }

    public abstract class RibbonCollectionBase
    {
        private readonly RibbonFactory _factory;
        protected RibbonCollectionBase(RibbonFactory factory) { _factory = factory; }

        /// <summary>The add-in's designer ribbons shown in one window (this add-in has only its XML ribbon).</summary>
        protected T GetRibbonContextCollection<T>(object context) where T : RibbonCollectionBase
        {
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { _factory }, null);
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    using Microsoft.Office.Core;
    using Microsoft.Office.Tools.Ribbon;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;

    public interface Factory
    {
        RibbonFactory GetRibbonFactory();
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider,
            string primaryCookie, string identifier, object containerComponent);
    }

    public interface IFormRegion { }

    public class FormRegionCollectionBase : ReadOnlyCollection<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list) : base(list) { }
    }

    /// <summary>Host: the runtime's factory and service provider for one loaded add-in.</summary>
    public sealed class Laufzeit : Factory, RibbonFactory, IServiceProvider
    {
        private readonly Interop.Outlook.Application _anwendung;
        public Laufzeit(Interop.Outlook.Application anwendung) { _anwendung = anwendung; }

        public RibbonFactory GetRibbonFactory() { return this; }

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider,
            string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection();
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(Interop.Outlook.Application) ? _anwendung : null;
        }
    }

    public abstract class OutlookAddInBase : IEntryPoint, ISupportInitialize
    {
        private readonly IServiceProvider _dienste;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _dienste = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected IDataHost DataHost => null;

        protected T GetHostItem<T>(Type type, string primaryCookie) where T : class
        {
            return (T)_dienste.GetService(type);
        }

        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() { Startup?.Invoke(this, EventArgs.Empty); }
        protected virtual void OnShutdown() { Shutdown?.Invoke(this, EventArgs.Empty); }
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() { return null; }

        /// <summary>What Office asks the add-in for; the ribbon is asked for by its interface's GUID.</summary>
        public object RequestService(Guid serviceGuid)
        {
            return serviceGuid == typeof(IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;
        }

        public IList<IFormRegion> GetFormRegions() { return new List<IFormRegion>(); }

        public object GetFormRegions(object window, Type collectionType)
        {
            return Activator.CreateInstance(collectionType, new object[] { new List<IFormRegion>() });
        }

        void IEntryPoint.Initialize(IServiceProvider hostContext) { Initialize(); }
        void IEntryPoint.InitializeDataBindings() { InitializeDataBindings(); }
        void IEntryPoint.FinishInitialization() { FinishInitialization(); }
        void IEntryPoint.OnShutdown() { OnShutdown(); }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }
}
