/*
 * Stand-in for the desktop client's services that the plug-ins are handed (translator, object
 * builder, service locator) and its wizard page base, view control and small helpers. Plain
 * working behaviour; the WPF types compile here but do not run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Markup;
using Finkit.ManicTime.Plugins.Timelines;

[assembly: XmlnsDefinition("http://oblatix.com/ui/viewcontrol", "Finkit.ManicTime.Client.Main.Views")]

namespace Finkit.ManicTime.Common
{
    /// <summary>There are no translations here: a key translates to itself.</summary>
    public interface ITranslator
    {
        string Translate(string key);
    }

    public class Translator : ITranslator
    {
        public string Translate(string key) => key;
    }

    public static class Localizer
    {
        public static string Default(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddOutlookTimeline = "HelpAddOutlookTimeline";
        public const string HelpAddGoogleTimeline = "HelpAddGoogleTimeline";
        public const string HelpAddExchangeTimeline = "HelpAddExchangeTimeline";
    }

    public static class Desktop
    {
        public static class ApplicationFeatures
        {
            public const int BasicFeatureLevel = 1;
        }
    }

    /// <summary>A command of a view: its action and whether it can be run now.</summary>
    public class DelegateCommand
    {
        readonly Action _execute;

        public DelegateCommand(Action execute) => _execute = execute;

        public bool IsEnabled { get; set; } = true;

        public void Execute()
        {
            if (IsEnabled)
                _execute();
        }
    }

    /// <summary>The client shows an error to the user; here it is logged.</summary>
    public static class ErrorHandler
    {
        public static void Handle(Exception exception, object owner)
        {
            if (exception != null)
                ExceptionLogger.Log(exception);
        }
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    using System.Globalization;
    using System.Resources;

    /// <summary>There are no translations here: a name gives itself.</summary>
    public class NameResourceManager : ResourceManager
    {
        public override string GetString(string name) => name;
        public override string GetString(string name, CultureInfo culture) => name;
    }
}

namespace Finkit.ManicTime.Common
{
    using System.Resources;
    using Finkit.ManicTime.Common.Localization;

    /// <summary>The client's localised strings.</summary>
    public static class R
    {
        public static ResourceManager ResourceManager { get; } = new NameResourceManager();

        public static string GetString(string name) => ResourceManager.GetString(name);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    using System.Security.Cryptography;
    using System.Text;

    public interface IPasswordEncryptor
    {
        string Decrypt(string encrypted);
    }

    /// <summary>Keeps stored passwords protected for the current user (DPAPI), as base64 text.</summary>
    public class PasswordEncryptor : IPasswordEncryptor
    {
        public string Encrypt(string password) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

        public string Decrypt(string encrypted) =>
            Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class ThreadPoolUtility
    {
        public static void ScheduleOnThreadPool(Action action) => Task.Run(action);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public static class Clock
    {
        public static DateTimeOffset Now() => DateTimeOffset.Now;
    }

    public static class ColorHelper
    {
        public static int FromRgb(byte red, byte green, byte blue) => unchecked((int)0xFF000000) | (red << 16) | (green << 8) | blue;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class EnumerableHelper
    {
        public static void Each<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>();
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    using Finkit.ManicTime.Shared.ObjectBuilding;
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    /// <summary>
    /// Builds a class through its widest constructor, each parameter taken from the host's
    /// services or, for a class, built the same way.
    /// </summary>
    public class ObjectBuilder : IObjectBuilder, IServiceLocator
    {
        readonly List<object> _services;

        public ObjectBuilder(IEnumerable<object> services)
        {
            _services = services.ToList();
            _services.Add(this);
        }

        public T Build<T>() => (T)Build(typeof(T));

        public T GetInstance<T>() => Build<T>();

        public object Build(Type type)
        {
            var service = _services.FirstOrDefault(type.IsInstanceOfType)
                          ?? _services.OfType<ServiceRegistry>().Select(r => r.Resolve(type, Construct)).FirstOrDefault(s => s != null);
            if (service != null)
                return service;
            return Construct(type);
        }

        object Construct(Type type)
        {
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException("The host has no service of type " + type);
            // The widest constructor whose parameters the host can give: no plain values.
            var constructor = type.GetConstructors()
                .Where(c => c.GetParameters().All(p => !p.ParameterType.IsValueType && p.ParameterType != typeof(string) && !p.ParameterType.IsArray))
                .OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Build(p.ParameterType)).ToArray());
        }
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline CreateTimeline(string typeName, string genericTypeName);
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> NewTimelines { get; } = new List<Timeline>();
        public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();
    }

    /// <summary>One page of a wizard: its state, header, help topic and the move to the next page.</summary>
    public abstract class WizardModel<T> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public T State { get; set; }
        public string Header { get; set; }
        public string HelpTopic { get; set; }
        public bool IsBusy { get; set; }
        public bool NextEnabled { get; set; } = true;
        /// <summary>How the wizard was closed, once a page asked to close it.</summary>
        public MessageButtons? CloseMessage { get; private set; }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<T> GetNextPage();

        /// <summary>Called when the user cancels the wizard.</summary>
        protected virtual void OnCancel()
        {
        }

        public void Cancel() => OnCancel();

        protected void PostCloseMessage(MessageButtons button) => CloseMessage = button;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>The client's timeline layers are UI; a new timeline's layer path is not kept here.</summary>
    public static class EditLayerController
    {
        public static void CheckPath(Timeline timeline, string path)
        {
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }
}
