/*
 * Merges weighted sub-progresses into one console percentage. Each GetReporter call adds a share
 * worth totalPct; its callback scales a value to that share, sums every share and prints the
 * rounded total only when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
	public class ProgressReport
	{
		private int _progressPctLast;
		private readonly List<ProgressShare> _subProgresses = new List<ProgressShare>();

		public Action<long> GetReporter(long totalValue, double totalPct)
		{
			var subProgress = new ProgressShare();
			var pct = totalPct;
			_subProgresses.Add(subProgress);

			return value =>
			{
				// E.g. totalValue 200, totalPct 40: value 50 gives 10, anything over 200 gives 40.
				subProgress.Percentage = Math.Max(Math.Min(value, totalValue), 0) * pct / totalValue;

				var totalProgress = _subProgresses.Sum(x => x.Percentage);
				ReportProgress(Convert.ToInt32(totalProgress));
			};
		}

		private void ReportProgress(int totalProgress)
		{
			if (_progressPctLast != totalProgress)
			{
				_progressPctLast = totalProgress;
				Console.WriteLine(totalProgress.ToString());
			}
		}

		public void ReportCompleted()
		{
			ReportProgress(100);
		}

		internal class ProgressShare
		{
			public double Percentage { get; set; }
		}
	}
}
