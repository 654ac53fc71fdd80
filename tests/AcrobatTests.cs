/*
 * Checks through the test host how AcrobatRetreiver decides when to look up a document. Only
 * windows of the process named "11768" are asked, and a failed lookup sets the private _disabled
 * flag. A repeated window title reuses the previous result instead of looking again. Private
 * fields are read and written by reflection to watch that state and to reset it between calls.
 */
using System.Linq;
using HostRunner;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Acrobat;
using Xunit;

namespace Tests
{
    public class AcrobatTests
    {
        /// <summary>
        /// The folder is disposed as soon as the plugins are loaded. Single requires the plugin to
        /// register exactly one IDocumentRetreiver, and the cast requires it to be
        /// AcrobatRetreiver.
        /// </summary>
        static AcrobatRetreiver Register()
        {
            using (var folder = new TestFolder())
            {
                var host = new Host(typeof(AcrobatRetreiver).Assembly.Location, folder.Path);
                host.LoadPlugins();
                return (AcrobatRetreiver)host.Services.GetAll<IDocumentRetreiver>().Single();
            }
        }

        static ApplicationInfo App(string process, string title) => new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 7 };

        [Fact]
        public void Only_the_readers_process_is_asked_and_a_failed_lookup_disables_the_retriever()
        {
            var retriever = Register();

            // Another process name gives null without a lookup, so the flag stays false.
            Assert.Null(retriever.GetDocument(App("notepad", "a.pdf")));
            Assert.False((bool)Reflect.Field(retriever, "_disabled"));

            // The process name is the hidden table entry 11768; with no automation here the lookup fails.
            Assert.Null(retriever.GetDocument(App("11768", "a.pdf")));
            Assert.True((bool)Reflect.Field(retriever, "_disabled"));
        }

        [Fact]
        public void The_same_title_reuses_the_last_result_and_a_new_title_looks_again()
        {
            var retriever = Register();
            Assert.Null(retriever.GetDocument(App("11768", "a.pdf")));

            // Clearing the flag shows whether the next call looks again. With the same title it
            // does not, so the flag stays false. With b.pdf it does, fails, sets the flag and
            // keeps the new title.
            Reflect.SetField(retriever, "_disabled", false);
            Assert.Null(retriever.GetDocument(App("11768", "a.pdf")));
            Assert.False((bool)Reflect.Field(retriever, "_disabled"));

            Assert.Null(retriever.GetDocument(App("11768", "b.pdf")));
            Assert.True((bool)Reflect.Field(retriever, "_disabled"));
            Assert.Equal("b.pdf", Reflect.Field(retriever, "_windowTitle"));
        }
    }
}
