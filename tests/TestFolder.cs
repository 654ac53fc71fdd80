/*
 * Gives each test a folder of its own under the temp path, with a helper that writes text files
 * into it, and deletes the folder on dispose. Reflect reads or sets instance fields by name
 * through reflection.
 */
using System;
using System.IO;

namespace Tests
{
    /// <summary>A fresh folder under the temp path, deleted on dispose.</summary>
    sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// The Path initializer runs before this body, so the folder name exists when the directory
        /// is created.
        /// </summary>
        public TestFolder() => Directory.CreateDirectory(Path);

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance gets a new, unique
        /// folder name.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mt-tests-" + Guid.NewGuid().ToString("N"));

        public string File(string relative, string text)
        {
            // A rooted relative path makes Path.Combine return it unchanged, so the file may land
            // outside the folder.
            var file = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, text);
            return file;
        }

        public void Dispose()
        {
            // Deleting is recursive, and an IOException such as a file still held open is
            // swallowed so it cannot fail the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    static class Reflect
    {
        public static object Field(object instance, string name) =>
            instance.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(instance);

        public static void SetField(object instance, string name, object value) =>
            instance.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(instance, value);
    }
}
