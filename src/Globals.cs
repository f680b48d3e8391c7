using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using D = System.Diagnostics;
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using OfficeTools = Microsoft.Office.Tools;
namespace ElveVo {
    /// <summary>
    /// Provides access to the add-in, its ribbons and its form regions during the current session.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
    internal sealed partial class Globals {
        
        private static ThisAddIn _ThisAddIn;

        private static Microsoft.Office.Tools.Outlook.Factory _factory;

        private static ThisRibbonCollection _ThisRibbonCollection;

        private static ThisFormRegionCollection _ThisFormRegionCollection;

        private Globals() {
        }
        
        /// <summary>
        /// Gets the current instance of the add-in; it can be set only once.
        /// </summary>
        internal static ThisAddIn ThisAddIn {
            // Set once at startup; a second assignment throws NotSupportedException.
            get {
                return global::ElveVo.Globals._ThisAddIn;
            }
            set {
                if ((global::ElveVo.Globals._ThisAddIn == null)) {
                    global::ElveVo.Globals._ThisAddIn = value;
                }
                else {
                    throw new global::System.NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Gets the factory of the add-in; it can be set only once.
        /// </summary>
        internal static Microsoft.Office.Tools.Outlook.Factory Factory {
            get {
                return _factory;
            }
            set {
                if ((_factory == null)) {
                    _factory = value;
                }
                else {
                    throw new global::System.NotSupportedException();
                }
            }
        }
        
        /// <summary>
        /// Gets the collection of the add-in's ribbons.
        /// </summary>
        internal static ThisRibbonCollection Ribbons {
            get {
                if ((_ThisRibbonCollection == null)) {
                    // Created on first use; this needs Factory to be set already, or it throws.
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }

        /// <summary>
        /// Gets the collection of the add-in's form regions.
        /// </summary>
        internal static ThisFormRegionCollection FormRegions {
            get {
                if ((_ThisFormRegionCollection == null)) {
                    // Created on first use through ThisAddIn, so it must not be read before the
                    // add-in is assigned.
                    _ThisFormRegionCollection = new ThisFormRegionCollection(ThisAddIn.GetFormRegions());
                }
                return _ThisFormRegionCollection;
            }
        }
    }
    
    /// <summary>
    /// A collection of the add-in's ribbons.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase {
        
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : 
                base(factory) {
        }
        
        /// <summary>
        /// Returns the ribbons of the specified inspector window.
        /// </summary>
        internal ThisRibbonCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector] {
            get {
                return this.GetRibbonContextCollection<ThisRibbonCollection>(inspector);
            }
        }
        
        /// <summary>
        /// Returns the ribbons of the specified explorer window.
        /// </summary>
        internal ThisRibbonCollection this[Microsoft.Office.Interop.Outlook.Explorer explorer] {
            get {
                return this.GetRibbonContextCollection<ThisRibbonCollection>(explorer);
            }
        }
    }
    
    /// <summary>
    /// Provides access to the form regions of the add-in.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class ThisFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase {
        
        public ThisFormRegionCollection(global::System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list) {
        }
        
        #region WindowFormRegionCollection

        /// <summary>
        /// Returns the form regions that are currently active in the specified Explorer window.
        /// </summary>
        internal WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Explorer explorer] {
            get {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(explorer, typeof(WindowFormRegionCollection))));
            }
        }
        
        /// <summary>
        /// Returns the form regions that are currently active in the specified Inspector window.
        /// </summary>
        internal WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector] {
            get {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(inspector, typeof(WindowFormRegionCollection))));
            }
        }
        #endregion
    }
    
    /// <summary>
    /// Represents the form regions of one Outlook window.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase {
        
        public WindowFormRegionCollection(global::System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list) {
        }
    }
}
