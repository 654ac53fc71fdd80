/*
 * Adds a document retriever for the PDF application to the host and registers it as a plugin. The
 * host first calls CheckForProcess to match the foreground process, then GetDocumentInfo, which
 * reuses the last result while the window title stays the same. Determine walks a chain of objects
 * by reflection, from the application to the document's properties, and turns the title value into
 * a file path. The _disabled flag is shared between these calls: Determine sets it on failure and
 * GetDocumentInfo honours it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Acrobat
{
    [DocumentRetreiverAttribute(DocumentCacheOption = DocumentCacheOption.Agressive)]
    public class AcrobatRetreiver : DocumentRetreiverBase
    {
        /// <summary>
        /// When true, GetDocumentInfo returns null without querying anything further.
        /// </summary>
        private bool _disabled;
        /// <summary>
        /// The window title whose result is held in _documentInfo; together they form a one-entry
        /// cache.
        /// </summary>
        private string _windowTitle;
        private DocumentInfo _documentInfo;

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            // Compares the resolved process name with a table string, using a comparison mode that
            // is also read from a table.
            return string.Equals(application.ProcessName, StringTable.GetString(11768), (StringComparison)ResourceArrays.GetInt(0));
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            if (_disabled)
            {
                return null;
            }
            // On a repeated title, the cached value is returned even if it is null, so a failed
            // lookup is not retried until the title changes.
            if (string.Equals(_windowTitle, application.WindowTitle))
            {
                return _documentInfo;
            }
            _documentInfo = Determine();
            // The title is read again after creation, so the cache key is whatever title is
            // current at that moment.
            _windowTitle = application.WindowTitle;
            return _documentInfo;
        }

        private DocumentInfo Determine()
        {
            object acrobatApp = null;
            object activeDocument = null;
            object pdDocument = null;
            object documentProperties = null;
            object title = null;
            try
            {
                // Each object is obtained from the previous one, so a null or failing step throws
                // and ends up in the catch.
                acrobatApp = Activator.CreateInstance(Type.GetTypeFromProgID(StringTable.GetString(11744)));
                activeDocument = Invoke(acrobatApp, StringTable.GetString(11731), (BindingFlags)ResourceArrays.GetInt(1), null);
                pdDocument = Invoke(activeDocument, StringTable.GetString(11718), (BindingFlags)ResourceArrays.GetInt(1), null);
                documentProperties = Invoke(pdDocument, StringTable.GetString(11725), (BindingFlags)ResourceArrays.GetInt(1), null);
                title = Invoke(documentProperties, StringTable.GetString(11569), (BindingFlags)ResourceArrays.GetInt(2), null);
                if (title != null)
                {
                    string path = title.ToString();
                    // Only titles that pass this check become documents; any other title falls
                    // through to the null return.
                    if (path.StartsWith(StringTable.GetString(11580), StringComparison.Ordinal))
                    {
                        // Slices the path, then inserts a table string at the index where a given
                        // character is found.
                        path = path.Substring(ResourceArrays.GetInt(3), ResourceArrays.GetInt(3)).Insert(path.IndexOf((char)ResourceArrays.GetInt(4)), StringTable.GetString(11578));
                        path = path.Replace((char)ResourceArrays.GetInt(5), (char)ResourceArrays.GetInt(6));
                        DocumentInfo document = new DocumentInfo();
                        document.Name = Path.GetFileName(path);
                        document.Path = path;
                        document.DocumentType = DocumentTypes.File;
                        return document;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
                // The flag's new value comes from a table entry, so it is not fixed to true here.
                _disabled = ResourceArrays.GetInt(3) != 0;
            }
            finally
            {
                // Releases in reverse order of acquisition, and only the objects that were
                // actually obtained before any failure.
                if (documentProperties != null)
                {
                    Marshal.ReleaseComObject(documentProperties);
                }
                if (pdDocument != null)
                {
                    Marshal.ReleaseComObject(pdDocument);
                }
                if (activeDocument != null)
                {
                    Marshal.ReleaseComObject(activeDocument);
                }
                if (acrobatApp != null)
                {
                    Marshal.ReleaseComObject(acrobatApp);
                }
            }
            return null;
        }

        private static object Invoke(object instance, string member, BindingFlags flags, params object[] args)
        {
            // Invokes the member on the instance's runtime type with the given flags and no
            // binder.
            return instance.GetType().InvokeMember(member, flags, null, instance, args);
        }
    }

    [Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            // Registers one shared retriever instance with the host's service registry.
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new AcrobatRetreiver());
        }
    }
}
