// Stand-in for the host's views: the add-timeline wizard's base types, messages, commands,
// translations and help topics. The host's windows are not rebuilt: messages go to the log.
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }

    public enum MessageButtons
    {
        Ok,
        Cancel,
    }

    /// <summary>What the add-timeline wizard works on: the edited timeline, or the timelines it adds.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = [];
        public List<Timeline> UpdatedTimelines { get; } = [];

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }
        public virtual bool IsLastPage => false;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<MessageButtons> CloseRequested;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(this, result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public static class ViewHelper
    {
        public static Task<MessageButtons> ShowMessage(object owner, string title, string message, MessageButtons buttons)
        {
            ApplicationLog.WriteInfo($"{title}: {message}");
            // No dialog waits for a choice here: the caller always gets back the same buttons
            // value it passed in, as if the user had pressed it.
            return Task.FromResult(buttons);
        }

        public static void ShowError(object owner, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool canExecute = true;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host ships no translations here: every key stands for itself.</summary>
    public class KeyTranslator : ITranslator
    {
        public string GetTranslation(string key) => key;

        public string this[string key] => GetTranslation(key);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public static class Translation
    {
        public static Finkit.ManicTime.Common.KeyTranslator Current { get; } = new();
    }
}

namespace Finkit.ManicTime.Plugins.Translation
{
    public static class PluginTranslator
    {
        public static Finkit.ManicTime.Common.ITranslator Translator { get; } = new Finkit.ManicTime.Common.KeyTranslator();
    }
}
