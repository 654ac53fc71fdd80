/*
 * Adds a document retriever for the PDF application to the host and registers it as a plugin. The
 * host first calls CheckForProcess to match the foreground process, then GetDocumentInfo, which
 * reuses the last result while the window title stays the same. Determine walks a chain of objects
 * by reflection, from the application to the document's properties, and turns the title value into
 * a file path. The _disabled flag is shared between these calls: Determine sets it on failure and
 * GetDocumentInfo honours it.
 */
using System;
using System.Reflection;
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
            return TextMatcher.Matches(ProcessNameResolver.GetProcessName(application), StringTable.GetString(11768), (StringComparison)ResourceArrays.GetInt(0));
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            if (_disabled)
            {
                return null;
            }
            // On a repeated title, the cached value is returned even if it is null, so a failed
            // lookup is not retried until the title changes.
            if (TitleComparer.AreEqual(_windowTitle, WindowTitleReader.GetTitle(application)))
            {
                return _documentInfo;
            }
            _documentInfo = DocumentFactory.Create(this);
            // The title is read again after creation, so the cache key is whatever title is
            // current at that moment.
            _windowTitle = WindowTitleReader.GetTitle(application);
            return _documentInfo;
        }

        internal DocumentInfo Determine()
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
                acrobatApp = ObjectLoader.Load(AssemblyResolver.Resolve(StringTable.GetString(11744)));
                activeDocument = ReflectionMemberAccessor.Access(acrobatApp, StringTable.GetString(11731), (BindingFlags)ResourceArrays.GetInt(1), null);
                pdDocument = ReflectionMemberAccessor.Access(activeDocument, StringTable.GetString(11718), (BindingFlags)ResourceArrays.GetInt(1), null);
                documentProperties = ReflectionMemberAccessor.Access(pdDocument, StringTable.GetString(11725), (BindingFlags)ResourceArrays.GetInt(1), null);
                title = ReflectionMemberAccessor.Access(documentProperties, StringTable.GetString(11569), (BindingFlags)ResourceArrays.GetInt(2), null);
                if (title != null)
                {
                    string path = ObjectToStringConverter.Convert(title);
                    // Only titles that pass this check become documents; any other title falls
                    // through to the null return.
                    if (StringChecker.Check(path, StringTable.GetString(11580)))
                    {
                        // Slices the path, then inserts a table string at the index where a given
                        // character is found.
                        path = StringInserter.Insert(StringSlicer.Slice(path, ResourceArrays.GetInt(3), ResourceArrays.GetInt(3)), StringTable.GetString(11578), CharIndexFinder.Find(path, ResourceArrays.GetInt(4)));
                        path = StringCharReplacer.Replace(path, (char)ResourceArrays.GetInt(5), (char)ResourceArrays.GetInt(6));
                        DocumentInfo document = DocumentInfoCreator.Create();
                        DocumentTitleSetter.Set(document, DocumentNameReader.Read(path));
                        DocumentPathSetter.Set(document, path);
                        DocumentTypeSetter.Set(document, DocumentTypes.File);
                        return document;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex);
                // The flag's new value comes from a table entry, so it is not fixed to true here.
                _disabled = ResourceArrays.GetInt(3) != 0;
            }
            finally
            {
                // Releases in reverse order of acquisition, and only the objects that were
                // actually obtained before any failure.
                if (documentProperties != null)
                {
                    ComObjectReleaser.Release(documentProperties);
                }
                if (pdDocument != null)
                {
                    ComObjectReleaser.Release(pdDocument);
                }
                if (activeDocument != null)
                {
                    ComObjectReleaser.Release(activeDocument);
                }
                if (acrobatApp != null)
                {
                    ComObjectReleaser.Release(acrobatApp);
                }
            }
            return null;
        }

        internal static object Invoke(object instance, string member, BindingFlags flags, params object[] args)
        {
            // Invokes the member on the instance's runtime type with the given flags and no
            // binder.
            return MethodInvoker.Invoke(ObjectTypeResolver.Resolve(instance), member, flags, null, instance, args);
        }
    }

    [Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            // Registers one shared retriever instance with the host's service registry.
            serviceRegistry.RegisterInstance<IDocumentRetreiver>((IDocumentRetreiver)DocumentRetreiverFactory.Create());
        }
    }
}
