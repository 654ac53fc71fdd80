/*
 * The call proxies that AcrobatRetreiver goes through, each joined to the one method or framework
 * call that its arguments and result fit.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Acrobat
{
    static class TextMatcher
    {
        public static bool Matches(string text, string value, StringComparison comparison) => string.Equals(text, value, comparison);
    }

    static class ProcessNameResolver
    {
        public static string GetProcessName(ApplicationInfo application) => application.ProcessName;
    }

    static class WindowTitleReader
    {
        public static string GetTitle(ApplicationInfo application) => application.WindowTitle;
    }

    static class TitleComparer
    {
        public static bool AreEqual(string a, string b) => string.Equals(a, b);
    }

    static class DocumentFactory
    {
        public static DocumentInfo Create(AcrobatRetreiver retreiver) => retreiver.Determine();
    }

    static class DocumentRetreiverFactory
    {
        public static object Create() => new AcrobatRetreiver();
    }

    /// <summary>Finds the automation class registered under a program id (COM).</summary>
    static class AssemblyResolver
    {
        public static Type Resolve(string progId) => Type.GetTypeFromProgID(progId);
    }

    static class ObjectLoader
    {
        public static object Load(Type type) => Activator.CreateInstance(type);
    }

    static class ReflectionMemberAccessor
    {
        public static object Access(object instance, string member, BindingFlags flags, params object[] args) =>
            AcrobatRetreiver.Invoke(instance, member, flags, args);
    }

    static class ObjectTypeResolver
    {
        public static Type Resolve(object instance) => instance.GetType();
    }

    static class MethodInvoker
    {
        public static object Invoke(Type type, string member, BindingFlags flags, Binder binder, object instance, object[] args) =>
            type.InvokeMember(member, flags, binder, instance, args);
    }

    static class ObjectToStringConverter
    {
        public static string Convert(object value) => value.ToString();
    }

    static class StringChecker
    {
        public static bool Check(string text, string value) => text.StartsWith(value, StringComparison.Ordinal);
    }

    static class StringSlicer
    {
        public static string Slice(string text, int start, int length) => text.Substring(start, length);
    }

    static class StringInserter
    {
        public static string Insert(string text, string value, int index) => text.Insert(index, value);
    }

    static class CharIndexFinder
    {
        public static int Find(string text, int character) => text.IndexOf((char)character);
    }

    static class StringCharReplacer
    {
        public static string Replace(string text, char oldChar, char newChar) => text.Replace(oldChar, newChar);
    }

    static class DocumentInfoCreator
    {
        public static DocumentInfo Create() => new DocumentInfo();
    }

    static class DocumentNameReader
    {
        public static string Read(string path) => Path.GetFileName(path);
    }

    static class DocumentTitleSetter
    {
        public static void Set(DocumentInfo document, string name) => document.Name = name;
    }

    static class DocumentPathSetter
    {
        public static void Set(DocumentInfo document, string path) => document.Path = path;
    }

    static class DocumentTypeSetter
    {
        public static void Set(DocumentInfo document, string type) => document.DocumentType = type;
    }

    static class ErrorLogger
    {
        public static void Log(Exception exception) => ExceptionLogger.Log(exception);
    }

    static class ComObjectReleaser
    {
        public static void Release(object value) => Marshal.ReleaseComObject(value);
    }
}
