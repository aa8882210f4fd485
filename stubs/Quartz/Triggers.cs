// Stand-in for Quartz.NET 1.0 (not served by any registry here): a small working replacement
// with only the members that Valbeto.JobScheduler calls, written from those callers.
using System;
using System.Text.RegularExpressions;
using Cronos;

namespace Quartz
{
	public abstract class Trigger
	{
		protected Trigger(string name, string group)
		{
			this.Name = name;
			this.Group = group ?? Scheduler.DefaultGroup;
			this.Priority = 5;
			this.MisfireInstruction = Quartz.MisfireInstruction.SmartPolicy;
		}

		public string Name { get; private set; }

		public string Group { get; private set; }

		public int Priority { get; set; }

		public int MisfireInstruction { get; set; }

		internal string JobName { get; set; }

		internal string JobGroup { get; set; }

		internal DateTime? PreviousFireTimeUtc { get; set; }

		internal DateTime? NextFireTimeUtc { get; set; }

		public DateTime? GetPreviousFireTimeUtc()
		{
			return this.PreviousFireTimeUtc;
		}

		public DateTime? GetNextFireTimeUtc()
		{
			return this.NextFireTimeUtc;
		}

		/// <summary>The first fire time, when the trigger is scheduled.</summary>
		internal abstract DateTime? ComputeFirstFireTimeUtc(DateTime nowUtc);

		/// <summary>The fire time after the given one, or null when the trigger is done.</summary>
		internal abstract DateTime? GetFireTimeAfter(DateTime afterUtc);
	}

	/// <summary>
	/// Fires once, at its start time (or as soon as a worker is free when that time has passed).
	/// </summary>
	public class SimpleTrigger : Trigger
	{
		private readonly DateTime _startTimeUtc;

		public SimpleTrigger(string name, DateTime startTimeUtc)
			: base(name, null)
		{
			this._startTimeUtc = startTimeUtc;
		}

		internal override DateTime? ComputeFirstFireTimeUtc(DateTime nowUtc)
		{
			return this._startTimeUtc;
		}

		internal override DateTime? GetFireTimeAfter(DateTime afterUtc)
		{
			return null;
		}
	}

	/// <summary>
	/// Fires on a Quartz cron expression (seconds first, '?' allowed, day-of-week 1 = Sunday), in local time.
	/// </summary>
	public class CronTrigger : Trigger
	{
		private static readonly Regex DayNumber = new Regex(@"(?<![#\d])\d+");

		private string _expressionString;
		private CronExpression _expression;

		public CronTrigger(string name, string group, string cronExpression)
			: base(name, group)
		{
			this.CronExpressionString = cronExpression;
		}

		public string CronExpressionString
		{
			get { return this._expressionString; }
			set
			{
				this._expression = Parse(value);
				this._expressionString = value;
			}
		}

		internal override DateTime? ComputeFirstFireTimeUtc(DateTime nowUtc)
		{
			return this.GetFireTimeAfter(nowUtc);
		}

		internal override DateTime? GetFireTimeAfter(DateTime afterUtc)
		{
			return this._expression.GetNextOccurrence(DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc), TimeZoneInfo.Local);
		}

		// Cronos counts the days of the week from 0 = Sunday, Quartz from 1 = Sunday.
		private static CronExpression Parse(string expression)
		{
			string[] fields = (expression ?? string.Empty).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

			if (fields.Length != 6)
				throw new FormatException("A cron expression has six fields, seconds first: '" + expression + "'.");

			string[] items = fields[5].Split(',');
			for (int i = 0; i < items.Length; i++)
			{
				int slash = items[i].IndexOf('/');
				string range = slash < 0 ? items[i] : items[i].Substring(0, slash);
				string step = slash < 0 ? string.Empty : items[i].Substring(slash);

				items[i] = DayNumber.Replace(range, m => (int.Parse(m.Value) - 1).ToString()) + step;
			}
			fields[5] = string.Join(",", items);

			return CronExpression.Parse(string.Join(" ", fields), CronFormat.IncludeSeconds);
		}
	}
}
