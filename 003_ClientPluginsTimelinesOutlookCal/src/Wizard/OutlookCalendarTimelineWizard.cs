/*
 * Backs a single-page wizard step where the user picks Outlook calendar folders, a title, an
 * update interval and whether categories are used, then builds or updates an Outlook calendar
 * timeline from those choices. OutlookCalendarModelItem pairs each folder with a checkbox flag
 * that raises change notifications. On view load the page lists every folder, and when editing it
 * restores the timeline's checked folders, name, interval and category setting. On moving next it
 * validates the interval, builds calendar entries, requests a year of events into the timeline and
 * records it in the wizard state as new or updated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
	/// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
	public class OutlookCalendarModelItem : INotifyPropertyChanged
	{
		private bool _isChecked;

		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				if (_isChecked == value)
					return;
				_isChecked = value;
				OnPropertyChanged(nameof(IsChecked));
			}
		}

		private OutlookCalendarFolder _outlookCalendarFolder;

		public OutlookCalendarFolder OutlookCalendarFolder
		{
			get { return _outlookCalendarFolder; }
			set
			{
				if (ReferenceEquals(_outlookCalendarFolder, value))
					return;
				_outlookCalendarFolder = value;
				OnPropertyChanged(nameof(OutlookCalendarFolder));
			}
		}

		/// <summary>
		/// Starting with an empty handler lets OnPropertyChanged invoke the event without a null
		/// check.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private string _updateInterval;
		private string _title;
		private List<OutlookCalendarModelItem> _outlookCalendars;
		private bool _connectionStatusVisible;
		private Exception _error;
		private bool _useCategories;

		public string UpdateInterval
		{
			get { return _updateInterval; }
			set
			{
				if (_updateInterval == value)
					return;
				_updateInterval = value;
				OnPropertyChanged(nameof(UpdateInterval));
			}
		}

		public string Title
		{
			get { return _title; }
			set
			{
				if (_title == value)
					return;
				_title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public List<OutlookCalendarModelItem> OutlookCalendars
		{
			get { return _outlookCalendars; }
			set
			{
				if (ReferenceEquals(_outlookCalendars, value))
					return;
				_outlookCalendars = value;
				OnPropertyChanged(nameof(OutlookCalendars));
			}
		}

		public bool ConnectionStatusVisible
		{
			get { return _connectionStatusVisible; }
			set
			{
				if (_connectionStatusVisible == value)
					return;
				_connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
			}
		}
		public Exception Error
		{
			get { return _error; }
			set
			{
				if (ReferenceEquals(_error, value))
					return;
				_error = value;
				OnPropertyChanged(nameof(Error));
			}
		}

		/// <summary>
		/// When OutlookCalendars is null the comparison is against null and yields false. The
		/// property has no setter, so its change is raised by hand in OnViewLoaded.
		/// </summary>
		public bool MultipleCalendars => OutlookCalendars?.Count() > 1;

		public bool UseCategories
		{
			get { return _useCategories; }
			set
			{
				if (_useCategories == value)
					return;
				_useCategories = value;
				OnPropertyChanged(nameof(UseCategories));
			}
		}

		public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory)
		{
			_timelineFactory = timelineFactory;
			_timelineEntityFactory = timelineEntityFactory;
			Header = Localizer.Default("Client_Timeline_OutlookCalendar");
			Title = Localizer.Default("Client_Timeline_OutlookCalendar");
			UpdateInterval = "5";
			HelpTopic = WebTopics.HelpAddOutlookTimeline;
			UseCategories = true;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			var outlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders();
			OutlookCalendars = outlookCalendars.Select(x => new OutlookCalendarModelItem() { OutlookCalendarFolder = x }).ToList();
			// A lone folder is preselected, so a user with one calendar can finish without ticking
			// anything.
			if (OutlookCalendars.Count() == 1)
				OutlookCalendars[0].IsChecked = true;

			if (State.EditedTimeline != null)
			{
				// Folders are matched to the edited timeline by Name, not Id, so two folders
				// sharing a name are both checked.
				EnumerableHelper.Each(OutlookCalendars.Where(IsInTimeline), x => x.IsChecked = true);
				this.Title = string.IsNullOrWhiteSpace(State.EditedTimeline.Name) ? Localizer.Default("Client_Timeline_OutlookCalendar") : State.EditedTimeline.Name;
				// TotalMinutes is a double, so 5 minutes gives "5". A fractional value such as
				// "1.5" later fails int.TryParse and is reset to "5".
				this.UpdateInterval = State.EditedTimeline.DataUpdateInterval.TotalMinutes.ToString();
				this.UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
			}
			OnPropertyChanged(nameof(MultipleCalendars));
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// The body runs on the application dispatcher because it reads and sets bound
			// properties. Task.Run wraps the blocking Invoke so the caller gets a task.
			return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
			{
				int interval;
				// A blank or non-integer interval such as "abc" becomes "5", so Convert.ToInt32 in
				// CreateAndSaveTimelines receives a parseable value on this path.
				if (string.IsNullOrWhiteSpace(UpdateInterval) || !int.TryParse(UpdateInterval, out interval))
					UpdateInterval = "5";
				if (CreateAndSaveTimelines())
					return true;
				// Reached on any failure, including when no calendar is checked.
				ConnectionStatusVisible = true;
				return false;
			}));
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// Returning null together with IsLastPage true makes this the final wizard page.
			return null;
		}

		public override bool IsLastPage => true;

		private bool IsInTimeline(OutlookCalendarModelItem item)
		{
			// Only called after EditedTimeline has been checked for null.
			return ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(x => x.Name == item.OutlookCalendarFolder.Name);
		}

		private int GetCalendarColor(string name)
		{
			if (State.EditedTimeline != null)
			{
				// If two stored calendars share this name, SingleOrDefault throws. The exception
				// is caught in CreateAndSaveTimelines and kept in Error.
				var calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(x => x.Name == name);
				if (calendar != null)
					return calendar.Color;
			}
			// New or unmatched calendars get mid grey (128, 128, 128), while calendars already on
			// the edited timeline keep their stored colour.
			return ColorHelper.FromRgb(128, 128, 128);
		}

		private bool CreateAndSaveTimelines()
		{
			try
			{
				var calendars = OutlookCalendars.Where(x => x.IsChecked).Select<OutlookCalendarModelItem, OutlookCalendar>(x => {
					OutlookCalendar calendar = new OutlookCalendar();
					calendar.OutlookCalendarId = x.OutlookCalendarFolder.Id;
					calendar.Name = x.OutlookCalendarFolder.Name;
					calendar.Color = GetCalendarColor(x.OutlookCalendarFolder.Name);
					return calendar;
				}).ToList();
				// Nothing checked returns false without setting Error.
				if (calendars.Count() == 0)
					return false;

				OutlookCalendarTimeline timeline;
				if (State.EditedTimeline == null)
				{
					// A timeline is created through the factory only when no existing one is being
					// edited.
					timeline = (OutlookCalendarTimeline)_timelineFactory.CreateTimeline(OutlookCalendarLoaderPlugin.TimelineTypeName, nameof(OutlookCalendarTimeline));
					EditLayerController.CheckPath(timeline, "c-Outlook-Calendar");
				}
				else
				{
					timeline = (OutlookCalendarTimeline)State.EditedTimeline;
				}
				timeline.Name = string.IsNullOrWhiteSpace(Title) ? Localizer.Default("Client_Timeline_OutlookCalendar") : Title;
				// Blank falls back to 60 minutes, though CanMoveToNextPage normally replaces a
				// blank with "5" first.
				timeline.DataUpdateInterval = TimeSpan.FromMinutes((string.IsNullOrWhiteSpace(UpdateInterval) ? 60 : Convert.ToInt32(UpdateInterval)));
				timeline.OutlookCalendars = calendars;
				timeline.UseCategories = UseCategories;
				timeline.Calendars = "";
				// Requests events from now until one year ahead. The group and activity factories
				// bind new entities to this timeline. If this throws, the timeline is not added to
				// the state.
				OutlookCalendarImporter.GetEvents(calendars, UseCategories,
					() => _timelineEntityFactory.Create<Group>(timeline),
					() => _timelineEntityFactory.Create<Activity>(timeline),
					Clock.Now().DateTime, Clock.Now().AddYears(1).DateTime);
				// An edited timeline goes to UpdatedTimelines and a new one to NewTimelines.
				if (State.EditedTimeline == null)
					State.NewTimelines.Add(timeline);
				else
					State.UpdatedTimelines.Add(timeline);
			}
			catch (Exception ex)
			{
				// Keeps the exception for the view, and CanMoveToNextPage then sets
				// ConnectionStatusVisible.
				Error = ex;
				return false;
			}
			return true;
		}
	}
}
